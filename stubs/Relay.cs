// Stand-in for the A-series relay (a device): its parameters and its one stored recording,
// loaded from the lines of a text file. '#' lines and blank lines are skipped, name=value sets
// a parameter, and every other line is one sample line of the recording.
using System;
using System.Collections;

namespace DRAVEVIO.PCM.Communication
{
	//------------------------------------------------------------------
	// class Relay
	//------------------------------------------------------------------
	public class Relay
	{
		private Hashtable parameters = new Hashtable();
		private ArrayList sampleLines = new ArrayList();
		// Next item of the 000V247/000V248 stream: 0 is the descriptor, then the sample lines.
		private int streamPosition = 0;

		public Relay(string[] lines)
		{
			foreach (string text in lines)
			{
				string line = text.Trim();
				if ((line.Length == 0) || line.StartsWith("#"))
				{
					continue;
				}
				int separator = line.IndexOf('=');
				if (separator < 0)
				{
					sampleLines.Add(line);
				}
				else
				{
					parameters[line.Substring(0, separator)] = line.Substring(separator + 1);
				}
			}
		}

		//------------------------------------------------------------------
		// Read() - null for a parameter the relay does not hold
		//------------------------------------------------------------------
		public string Read(string name)
		{
			if ((name == "000V247") || (name == "000V248"))
			{
				int position = streamPosition++;
				if (position == 0)
				{
					return (string)parameters["000V248"];
				}
				if (position <= sampleLines.Count)
				{
					return (string)sampleLines[position - 1];
				}
				return "";
			}
			return (string)parameters[name];
		}

		//------------------------------------------------------------------
		// Write()
		//------------------------------------------------------------------
		public void Write(string name, string value)
		{
			parameters[name] = value;
			if (name == "000V246")
			{
				switch (value)
				{
					case "0":
						// The recording is deleted.
						parameters["000M016"] = "0";
						break;
					case "4":
						// A new recording of the same samples.
						parameters["000M016"] = "1";
						break;
					case "2":
						streamPosition = 0;
						break;
				}
			}
		}
	}
}
