// Stand-in for the host's logging and exception types. The plug-in constructs both as
// statements to report, so constructing one writes it out: a message to standard output, an
// exception to standard error.
using System;

namespace DRAVEVIO.PCM.Utility.Logging
{
	public enum Category
	{
		Comment,
		Debug,
		UserAction
	}

	public class PCMToolMessage
	{
		public PCMToolMessage(string text, Category category)
		{
			Console.WriteLine(category + ": " + text);
		}

		public PCMToolMessage(string text, Category category, string source) : this(text, category)
		{
		}

		public PCMToolMessage(string text, Category category, string source, string target) : this(text, category)
		{
		}
	}
}

namespace DRAVEVIO.PCM.Utility.Exceptions
{
	public class PCMToolException : Exception
	{
		public PCMToolException(string message) : base(message)
		{
			Console.Error.WriteLine("Error: " + message);
		}

		public PCMToolException(Exception exc) : base(exc.Message, exc)
		{
			Console.Error.WriteLine("Error: " + exc.Message);
		}
	}
}
