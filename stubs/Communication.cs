// Stand-in for the host's communication layer: parameter descriptions, job statuses and
// handlers, and PCMCommunicationWrapper, which runs each parameter job at once on the caller's
// thread against the relay behind the selected navigator object (see Relay.cs).
using System;

using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;

namespace DRAVEVIO.PCM.PCMInterfaces.Communication
{
	public enum ParameterJobStatus
	{
		JobDone,
		InProgress,
		Terminated,
		Finished,
		CommError,
		DialUpNoModem
	}

	public enum ParameterJobControl
	{
		ReturnIfError
	}

	public enum FileJobStatus
	{
	}

	public delegate void PCMParameterJobReadyEvent(ParameterJobStatus status, PCMParameterDescription[] data);
	public delegate void PCMParameterJobStatusEvent(ParameterJobStatus status, PCMParameterDescription[] data, int index, int totalCount);

	//------------------------------------------------------------------
	// class PCMParameterDescription - one relay parameter and its value
	//------------------------------------------------------------------
	public class PCMParameterDescription
	{
		public PCMParameterDescription(string name)
		{
			Name = name;
		}

		public PCMParameterDescription(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; set; }
		public object Value { get; set; }
	}

	public class PCMFileDescription
	{
		public byte[] Bytes { get; set; }
	}

	public class PCMReservationInfo
	{
	}
}

namespace DRAVEVIO.PCM.Communication
{
	//------------------------------------------------------------------
	// class PCMCommunicationWrapper
	//------------------------------------------------------------------
	public class PCMCommunicationWrapper
	{
		private Relay relay;

		// Stored only: every job here is answered at once.
		public int RetryCount { get; set; }
		public int RetryDelay { get; set; }

		public PCMParameterJobReadyEvent PCMParameterJobReadyEventHandler { get; set; }
		public PCMParameterJobStatusEvent PCMParameterJobStatusEventHandler { get; set; }

		//------------------------------------------------------------------
		// BeginSession() - talks to the relay behind the selected object
		//------------------------------------------------------------------
		public PCMReservationInfo BeginSession(IPCMNavigatorStructureObject nso, string address, string client, string user)
		{
			relay = ((NavigatorObject)nso).Relay;
			return new PCMReservationInfo();
		}

		//------------------------------------------------------------------
		// EndSession()
		//------------------------------------------------------------------
		public void EndSession()
		{
			relay = null;
		}

		//------------------------------------------------------------------
		// StartParameterReadJob() - sets each Value from the relay
		//------------------------------------------------------------------
		public void StartParameterReadJob(PCMParameterDescription[] data, ParameterJobControl control)
		{
			for (int i = 0; i < data.Length; i++)
			{
				data[i].Value = relay.Read(data[i].Name);
				if (data[i].Value == null)
				{
					// The relay does not hold this parameter.
					if (PCMParameterJobStatusEventHandler != null)
					{
						PCMParameterJobStatusEventHandler(ParameterJobStatus.CommError, data, i, data.Length);
					}
					PCMParameterJobReadyEventHandler(ParameterJobStatus.CommError, data);
					return;
				}
			}
			PCMParameterJobReadyEventHandler(ParameterJobStatus.JobDone, data);
		}

		//------------------------------------------------------------------
		// StartParameterWriteJob() - hands each value to the relay
		//------------------------------------------------------------------
		public void StartParameterWriteJob(PCMParameterDescription[] data, ParameterJobControl control)
		{
			foreach (PCMParameterDescription parameter in data)
			{
				relay.Write(parameter.Name, parameter.Value.ToString());
			}
			PCMParameterJobReadyEventHandler(ParameterJobStatus.JobDone, data);
		}
	}
}
