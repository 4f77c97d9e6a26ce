// Stand-in for the maker's base library DRCommDispatcherBase 2.0: the dispatcher state, job
// statuses and handlers, the abstract base class of the relay dispatchers with its shared
// read handlers, event senders and COMTRADE saving, and the recording information list.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;

using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.Utility;

namespace DRAVEVIO.FI.DRCommDispatcherBase_2_0
{
	public enum DRJobStatus
	{
		OK,
		Idle,
		Stopped,
		AlreadyTriggered,
		IEDBusy,
		ProtocolError,
		ErrorReadingFile,
		OtherError
	}

	public delegate void PCMDRJobStatusEvent(DRJobStatus status);
	public delegate void PCMDRJobReadyEvent(DRJobStatus status);
	public delegate void PCMDRRecordingSavedEvent(DRJobStatus status);

	public class DRState
	{
		public PCMCommunicationWrapper CommunicationWrapper { get; set; }
		public IPCMNavigatorStructureObject NavigatorStructureObject { get; set; }
	}

	//------------------------------------------------------------------
	// class RecordingInformationCollection
	//------------------------------------------------------------------
	public class RecordingInformationCollection
	{
		private ArrayList items = new ArrayList();

		public void Add(object item)
		{
			items.Add(item);
		}

		public void Clear()
		{
			items.Clear();
		}

		//------------------------------------------------------------------
		// GetDataTable() - a column per public property of the items, a row per item
		//------------------------------------------------------------------
		public DataTable GetDataTable()
		{
			DataTable table = new DataTable();
			if (items.Count == 0)
			{
				return table;
			}
			PropertyInfo[] properties = items[0].GetType().GetProperties();
			foreach (PropertyInfo property in properties)
			{
				table.Columns.Add(property.Name, property.PropertyType);
			}
			foreach (object item in items)
			{
				DataRow row = table.NewRow();
				foreach (PropertyInfo property in properties)
				{
					row[property.Name] = property.GetValue(item) ?? DBNull.Value;
				}
				table.Rows.Add(row);
			}
			return table;
		}
	}

	//------------------------------------------------------------------
	// class DRCommDispatcherBase
	//------------------------------------------------------------------
	public abstract class DRCommDispatcherBase
	{
		protected DRState state;
		protected PCMCommunicationWrapper cw;
		protected COMTRADEData comtrade;
		protected ManualResetEvent singleShotEvent = new ManualResetEvent(false);
		protected ParameterJobStatus jobStatus;
		protected PCMParameterDescription[] jobDesc;
		protected bool stopRequest = false;

		public DRState State
		{
			get { return state; }
			set { state = value; }
		}

		public string ActiveRecordID { get; set; }
		public string RecordingPath { get; set; }
		public string RecordingName { get; set; }

		public PCMDRJobStatusEvent PCMDRJobStatusEventHandler { get; set; }
		public PCMDRJobReadyEvent PCMDRJobReadyEventHandler { get; set; }
		public PCMDRRecordingSavedEvent PCMDRRecordingSavedEventHandler { get; set; }

		public abstract bool IsNumberOfRecordingsAvailable(DRState state);
		public abstract int GetNumberOfRecordings(DRState state, ref bool boolPossiblyMore);
		public abstract DataTable GetAvailableRecordingsData(DRState state);
		public abstract bool IsExecuteManualTrigPossible(DRState state);
		public abstract void ExecuteManualTrig(DRState state);
		public abstract bool IsClearLEDsPossible(DRState state);
		public abstract void ClearLEDs(DRState state);
		public abstract bool IsUploadIEDRecordingSubsetPossible(DRState state);
		public abstract void UploadIEDRecordings(DRState state, string strSavePath);
		public abstract void UploadIEDRecordings(DRState state, ArrayList alRecordingIds, string strSavePath);
		public abstract bool IsDeleteRecordingSubsetPossible(DRState state);
		public abstract void DeleteRecordings(DRState state);
		public abstract void DeleteRecordings(DRState state, ArrayList alRecordingIds);
		public abstract void DeleteRecordings(ArrayList alRecordingsIds);
		public abstract bool IsMapFileAvailable(DRState state);
		public abstract string GetMapFile(DRState state);

		//------------------------------------------------------------------
		// readReady() - ready handler of a single read job
		//------------------------------------------------------------------
		protected void readReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			jobStatus = status;
			jobDesc = data;
			singleShotEvent.Set();
		}

		//------------------------------------------------------------------
		// readStatusReady() - status handler of a single read job
		//------------------------------------------------------------------
		protected void readStatusReady(ParameterJobStatus status, PCMParameterDescription[] data, int index, int totalCount)
		{
			if (status == ParameterJobStatus.CommError)
			{
				jobStatus = status;
				singleShotEvent.Set();
			}
		}

		protected void sendStatus(DRJobStatus status)
		{
			if (PCMDRJobStatusEventHandler != null)
			{
				PCMDRJobStatusEventHandler(status);
			}
		}

		protected void sendReadyEvent(DRJobStatus status)
		{
			if (PCMDRJobReadyEventHandler != null)
			{
				PCMDRJobReadyEventHandler(status);
			}
		}

		//------------------------------------------------------------------
		// sendData() - saves the recording, then tells the saved and ready handlers
		//------------------------------------------------------------------
		protected void sendData(DRJobStatus status)
		{
			string name = Path.GetFileNameWithoutExtension(RecordingName);
			if (string.IsNullOrEmpty(name))
			{
				name = comtrade.DeviceID + "_" + ActiveRecordID;
			}
			DRJobStatus saved = DRJobStatus.OK;
			try
			{
				comtrade.Save(RecordingPath, name);
			}
			catch (Exception exc) when ((exc is IOException) || (exc is UnauthorizedAccessException))
			{
				saved = DRJobStatus.ErrorReadingFile;
			}
			if (PCMDRRecordingSavedEventHandler != null)
			{
				PCMDRRecordingSavedEventHandler(saved);
			}
			sendReadyEvent(status);
		}

		//------------------------------------------------------------------
		// decodeDigitalSample() - bit k of the word to digital channel k
		//------------------------------------------------------------------
		protected void decodeDigitalSample(int word)
		{
			for (int k = 0; k < comtrade.DigitalChannelCount; k++)
			{
				comtrade.AddDigitalSample(k, (word >> k) & 1);
			}
		}
	}
}
