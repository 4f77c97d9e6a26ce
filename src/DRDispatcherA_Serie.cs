using System;
using System.Threading;
using System.Collections;
using DRAVEVIO.PCM.Utility.Exceptions;
using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.Utility.Logging;
using DRAVEVIO.PCM.Utility;
using DRAVEVIO.FI.DRCommDispatcherBase_2_0;

namespace DRAVEVIO.PCM.DRCON
{
	internal class DRDispatcherA_Serie : DRCommDispatcherBase, IDisposable
	{
		protected PCMParameterDescription[] pdata;

		protected volatile PCMParameterDescription currentParameter;
		protected PCMParameterDescription pdV247 = null;
		protected PCMParameterDescription pdV248 = null;

		protected int aCount, dCount;
		protected int realACount, realDCount;
		protected PCMFileDescription headerFile = null;
		protected volatile int channelCounter;
		private int sampleLines = 0;

		protected volatile int dataFormat;

		protected double[] scalingFactors;
		protected double[] channelConstant;

		protected Hashtable parameterTable;

		protected ASerieHeader header;
		
		protected ManualResetEvent readEvent;
		protected ManualResetEvent restartReadEvent;
		protected ManualResetEvent writeEvent;

		protected ManualResetEvent fileEvent = null;

		protected ParameterJobStatus parameterJobStatus;

		protected volatile FileJobStatus fileJobStatus;

		private bool stopReading = false;

		/// <summary>
		/// Constructor
		/// </summary>
		public DRDispatcherA_Serie()
		{
			channelCounter = 0;
			parameterTable = new Hashtable();
			header = new ASerieHeader();

			readEvent = new ManualResetEvent(false);
			restartReadEvent = new ManualResetEvent(false);
			writeEvent = new ManualResetEvent(false);
		
			// IED file jobs
			fileEvent = new ManualResetEvent(false);
		}

		#region DRView functions



		public override bool IsNumberOfRecordingsAvailable(DRState state)
		{
			return true;
		}
		/// <summary>
		/// Returns the number of recordings currently available in the tool. 
		/// Also the boolPossiblyMore parameter is set to false. ASerie recordings is not spontaneous
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override int GetNumberOfRecordings(DRState state, ref bool boolPossiblyMore)
		{
			this.State = state;
			cw = state.CommunicationWrapper;
			return GetNumberOfRecordings(state.NavigatorStructureObject, ref boolPossiblyMore);
		}



		/// <summary>
		/// Returns the recording information of the recordings currently available in the tool.
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override System.Data.DataTable GetAvailableRecordingsData(DRState state)
		{
			this.State = state;
			cw = state.CommunicationWrapper;
			comtrade = new COMTRADEData();
			comtrade.COMTRADEDataFileType = DataFileType.DAT;
			return readInformation();
		}

		/// <summary>
		/// Returns "true" (as default)
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override bool IsExecuteManualTrigPossible(DRState state)
		{
			return true;
		}

		/// <summary>
		/// Triggers a recording
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override void ExecuteManualTrig(DRState state)
		{
			this.State = state;
			cw = state.CommunicationWrapper;
			remoteTriggering();
		}
		
		/// <summary>
		/// returns "false" (as default)
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override bool IsClearLEDsPossible(DRState state)
		{
			return false;
		}

		public override void ClearLEDs(DRState state)
		{
		}




		/// <summary>
		/// Returns "true"
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override bool IsUploadIEDRecordingSubsetPossible(DRState state)
		{
			return true;
		}

		/// <summary>
		/// Uploads all recordings of the IED
		/// </summary>
		/// <param name="state"></param>
		/// <param name="strSavePath"></param>
		/// <returns></returns>
		public override void UploadIEDRecordings(DRState state, string strSavePath)
		{
			this.State = state;			
			cw = state.CommunicationWrapper;
			comtrade = new COMTRADEData();
			comtrade.COMTRADEDataFileType = DataFileType.DAT;
			readInformation();
			Upload();
		}

		/// <summary>
		/// Uploads the specified recordings of the IED
		/// </summary>
		/// <param name="state"></param>
		/// <param name="alRecordingIds"></param>
		/// <param name="strSavePath"></param>
		/// <returns></returns>
		public override void UploadIEDRecordings(DRState state, ArrayList alRecordingIds, string strSavePath)
		{
			this.State = state;
			cw = state.CommunicationWrapper;
			comtrade = new COMTRADEData();
			comtrade.COMTRADEDataFileType = DataFileType.DAT;
			readInformation();
			Upload();
		}

		/// <summary>
		/// Returns "true" for ARGE IEDs
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override bool IsDeleteRecordingSubsetPossible(DRState state)
		{
			return true;
		}

		/// <summary>
		/// Deletes all recordings in the tool
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override void DeleteRecordings(DRState state)
		{			
			this.State = state;
			cw = state.CommunicationWrapper;
			DeleteRecordings(new ArrayList());
		}

		/// <summary>
		/// [recordingIds are not in use]
		/// </summary>
		/// <param name="state"></param>
		/// <param name="alRecordingIds"></param>
		/// <returns></returns>
		public override void DeleteRecordings(DRState state, ArrayList alRecordingIds)
		{			
			this.State = state;
			cw = state.CommunicationWrapper;
			DeleteRecordings(alRecordingIds);
			sendReadyEvent(DRJobStatus.OK);
		}

		/// <summary>
		/// Returns "false" (as default)
		/// </summary>
		/// <param name="state"></param>
		/// <returns></returns>
		public override bool IsMapFileAvailable(DRState state)
		{
			return false;
		}

		public override string GetMapFile(DRState state)
		{
			return null;
		}
		#endregion

		
		

		/// <summary>
		/// Deletes all recordings currently in the tool's context.
		/// </summary>
		public override void DeleteRecordings(ArrayList alRecordingsIds)
		{					
			// Recording ids are ignored. Writing "0" to V246 clears the single recording the relay
			// keeps.
			pdata = new PCMParameterDescription[1];		
			pdata[0] = new PCMParameterDescription("000V246", "0"); 
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};

			// The retry settings are shared state on cw and are reset before every job, because
			// each method needs different values. VL dial-up always gets 9 retries, 10 s apart.
			cw.RetryCount = 4;
			cw.RetryDelay = 3000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(writeReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(writeStatus);
							
			writeEvent.Reset();
			cw.StartParameterWriteJob(pdata, ParameterJobControl.ReturnIfError);
			
			bool bReturned;
			// The default timeout in the write event: 60 should be enough for other dialup-TCP/IPDirect connections,
			// but PSTN dialup may need a little bit longer time to delete a recording
			if(isVLDialup)
			{
				bReturned = writeEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = writeEvent.WaitOne(60000, false);		
			}

			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout when trying to clear DR memory!");
			}
		}

		protected void writeReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// save the job status
			jobStatus = status;

			// DialUpNoModem does not release writeEvent, so the caller waits for the whole timeout
			// and then throws a timeout error.
			if (status != ParameterJobStatus.DialUpNoModem)
			{
				writeEvent.Set();
			}
		}

		protected void writeStatus(ParameterJobStatus status, PCMParameterDescription[] description, int index, int totalCount)
		{
			// save the job status
			jobStatus = status;

			// allow the reader to terminate if an communication error has occurred
			if (status == ParameterJobStatus.CommError)
			{
				// A communication error releases the waiter early. The ready callback may still
				// fire later and set the event again.
				writeEvent.Set();
			}
		}		
		/// <summary>
		/// Returns the number of recordings currently available in the tool
		/// Called from exception analyzer
		/// </summary>
		/// <param name="nsoSelectedObject"></param>
		/// <param name="boolPossiblyMore"></param>
		/// <returns></returns>
		public int GetNumberOfRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ref bool boolPossiblyMore)
		{
			int retInt = -1;

			// ASerie datatypes always present only the latest recording
			// Recording id is without meaning
			PCMParameterDescription[] pd = new PCMParameterDescription[1];
			pd[0] = new PCMParameterDescription("000M016");
			// Check if the comm-type is VL + Terminal TCPIP
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(nsoSelectedObject);
			}
			catch 
			{};

			cw.RetryCount = 9;
			cw.RetryDelay = 6000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(base.readReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(base.readStatusReady);
							
			singleShotEvent.Reset();
			cw.StartParameterReadJob(pd, ParameterJobControl.ReturnIfError);
			
			bool bReturned;
			// The default timeout in the write event: 60 should be enough for other dialup-TCP/IPDirect connections,
			// but PSTN dialup may need a little bit longer time to delete a recording
			if(isVLDialup)
			{
				bReturned = singleShotEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = singleShotEvent.WaitOne(60000, false);		
			}

			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						if(jobDesc.LongLength > 0)
						{
							// M016 is taken directly as the recording count. The relay keeps at
							// most one recording, and 0 means none.
							retInt = int.Parse((string)(jobDesc[0].Value));
						}
						else
						{
							throw new PCMToolException("Invalid return value");
						}
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout!");
			}
			// This is set only on success. An exception leaves the caller's flag unchanged.
			boolPossiblyMore = false;
			return retInt;
		}

		#region Page requests

		/// <summary>
		/// Reads the recorder's entire state and forms a ASerie DR header from the reply
		/// </summary>
		protected System.Data.DataTable readInformation()
		{
			RecordingInformationASerie recInfo = new RecordingInformationASerie();

			pdata = new PCMParameterDescription[1];		
			// Writing "2" to V246 must finish before the 15-parameter read. A failure here throws,
			// and nothing is read.
			pdata[0] = new PCMParameterDescription("000V246", "2");
			
			// Check if the comm-type is VL + Terminal TCPIP
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};

			cw.RetryCount = 9;
			cw.RetryDelay = 6000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(writeReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(writeStatus);

			writeEvent.Reset();
			cw.StartParameterWriteJob(pdata, ParameterJobControl.ReturnIfError);

			bool bReturned;
			// The default timeout in the write event: 60 should be enough for other dialup-TCP/IPDirect connections,
			// but PSTN dialup may need a little bit longer time to delete a recording
			if(isVLDialup)
			{
				bReturned = writeEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = writeEvent.WaitOne(60000, false);		
			}
			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout when writing initialize to recorder!");
			}

			// The index order matters: defineParameters tests index 5 (M016). V248 and V240 are
			// used later by decodeInformation and by the time calculations.
			pdata = new PCMParameterDescription[15];
			pdata[0] = new PCMParameterDescription("000M011");
			pdata[1] = new PCMParameterDescription("000M012");
			pdata[2] = new PCMParameterDescription("000M013");
			pdata[3] = new PCMParameterDescription("000M014");
			pdata[4] = new PCMParameterDescription("000M015");
			pdata[5] = new PCMParameterDescription("000M016");
			pdata[6] = new PCMParameterDescription("000M017");
			pdata[7] = new PCMParameterDescription("000M018");
			pdata[8] = new PCMParameterDescription("000M019");
			pdata[9] = new PCMParameterDescription("000M020");
			pdata[10] = new PCMParameterDescription("000V249");
			pdata[11] = new PCMParameterDescription("000V246");
			pdata[12] = new PCMParameterDescription("F");
			pdata[13] = new PCMParameterDescription("000V248");
			pdata[14] = new PCMParameterDescription("000V240");
			
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(defineParameters);

			RecordingInformationCollection recCollection = new RecordingInformationCollection();
			readEvent.Reset();
			
			cw.RetryCount = 5;
			cw.RetryDelay = 5000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartParameterReadJob(pdata, ParameterJobControl.ReturnIfError);

			if(isVLDialup)
			{
				bReturned = readEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = readEvent.WaitOne(25000, false);		
			}
			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:

						recCollection.Clear();
						
						recInfo.RecordingIdentity = 1;
						recInfo.AIChannelsUsed = int.Parse((string)parameterTable["000M013"]);
						recInfo.BIChannelsUsed = int.Parse((string)parameterTable["000M014"]);
						recInfo.SystemFreq = int.Parse((string)parameterTable["000M019"]);
						recInfo.SamplingFrequency = int.Parse((string)parameterTable["000M015"]);
						recInfo.RecorderId = (string)parameterTable["000M018"];
						if(state.NavigatorStructureObject.Kernel.DebugModeEnabled)
						{
							new PCMToolMessage("File transfer mode was: " + (string)parameterTable["000M017"],  DRAVEVIO.PCM.Utility.Logging.Category.Debug);
							new PCMToolMessage("Data format was: " + (string)parameterTable["000M012"],  DRAVEVIO.PCM.Utility.Logging.Category.Debug);
						}
						recInfo.IEDType = ((string)parameterTable["F"]);
						recInfo.ObjectName = ((string)parameterTable["000M020"]);
						recInfo.IEDName = "";
						recInfo.StationId = "";
						recInfo.IEDNumber = "";
						recInfo.RecordingNumber = "1";
						// V240 is the post-trigger percentage. Pre-trigger is its complement, so
						// V240 = 75 gives "75%" post and "25%" pre.
						recInfo.PostTriggeringTimeSetting =parameterTable["000V240"].ToString() + "%"; 
						recInfo.PreTriggeringTimeSetting = ( 100 - int.Parse((string)parameterTable["000V240"]) ).ToString() +"%";
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout!");
			}
			
				
			// The handler is called directly, not from a job, so comtrade and the channel counts
			// are filled from parameterTable. comtrade is created by GetAvailableRecordingsData
			// and by UploadIEDRecordings before this runs.
			readInformationReady(ParameterJobStatus.Finished, new PCMParameterDescription[]  {});	
			recInfo.TrigDateTime = comtrade.TriggerPointTimeStamp.ToString();
			  
			// If both trigger channels are set, the analog one wins because it is assigned last.
			if(comtrade.TriggeringChannelD != -1) recInfo.TrigChannel = comtrade.TriggeringChannelD.ToString();
			if(comtrade.TriggeringChannelA != -1) recInfo.TrigChannel = comtrade.TriggeringChannelA.ToString();

			// Calculate the pre-triggering time

			decimal numdPercent = 100- int.Parse((string)parameterTable["000V240"]);
			int numSamples = System.Convert.ToInt32(parameterTable["000M011"].ToString());
			int numFrequency = System.Convert.ToInt32(parameterTable["000M019"].ToString()); 
			decimal duration = System.Convert.ToDecimal(numSamples) / System.Convert.ToDecimal(numFrequency);
			decimal prerecording = numdPercent / 100 *  duration;
			
			// Calculate the total recording time
			recInfo.TotalRecordingTime = duration.ToString();
			// Calculate the actual TriggerInstant and set the DDHHMMSS field
			recInfo.PreTriggeringTime = prerecording.ToString();
			// Calculate the post trigger
			decimal numPost =  System.Convert.ToDecimal(parameterTable["000V240"].ToString()) / 100 * duration; 
			recInfo.PostTriggeringTime = numPost.ToString();
			// Change all channels from undefined to something
			readChannelInformation();
			
			// Get the StationId from the parent structure
			string strStationId = "EMPTY";
			try
			{

				IPCMNavigatorStructureObject parent = null;
				if (( parent = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.StationUnit))!= null)
					strStationId = parent.Caption;
			}
			catch{}

			recInfo.StationId = strStationId;

			// Get the IEDName from the parent structure
			string strIEDName = "EMPTY";
			try
			{
				IPCMNavigatorStructureObject parent = null;
				if (( parent = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.IED))!= null)
					strIEDName = parent.Caption;
				// The SIRIOrganizer caption is used only when no IED ancestor was found.
				if(strIEDName == "EMPTY")
				{
					if(( parent = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.SIRIOrganizer))!= null)
						strIEDName = parent.Caption;
				}
			}
			catch{}

			recInfo.IEDName = strIEDName;
			recCollection.Add(recInfo);

			if (bReturned)
			{
				// The recording id is set to 0 by the ST function
				if (int.Parse((string)(parameterTable["000M016"])) == 0)
				{
					// Recording not present, clearing the returned recording informations
					recCollection.Clear();
				}
			}

			return recCollection.GetDataTable();
		}
		#endregion

		#region interpreting functions

		/// <summary>
		/// received header is decoded and placed into tthe FormHeaderInput struct
		/// </summary>
		/// <param name="str"></param>
		protected void readInformationReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			decodeInformation(parameterTable["000V248"].ToString());

			comtrade.LineFrequency = int.Parse(parameterTable["000M019"].ToString());	
			comtrade.StationName = parameterTable["000M020"].ToString();
			comtrade.DeviceID = parameterTable["000M018"].ToString();
			comtrade.AddSamplingRate(double.Parse(parameterTable["000M015"].ToString()));
						
			this.aCount = int.Parse(parameterTable["000M013"].ToString());
			this.dCount = int.Parse(parameterTable["000M014"].ToString());	
			dataFormat = int.Parse(parameterTable["000M012"].ToString());
		}

		/// <summary>
		/// received header is decoded and placed into tthe FormHeaderInput struct. Reading the analog and digital channel parameters.
		/// </summary>
		protected void readChannelInformation()
		{
			// This method builds the read list from the channel bitmasks. Bits 0..3 of aCount
			// select analog channels and bits 0..7 of dCount select digital channels. Each analog
			// channel reads 3 parameters and each digital channel reads 1. For example, aCount = 5
			// (bits 0 and 2) and dCount = 3 give 3·2 + 2 = 8 parameters.
			int i, j;
			int numParameters = 0;
			realACount = 0;
			realDCount = 0;
			
			j = 0;

			byte byteChannelsUsed = 0;

			byte[] checkByte = new byte[8]; 
			checkByte[0] = 0x01; 
			checkByte[1] = 0x02;   
			checkByte[2] = 0x04; 
			checkByte[3] = 0x08; 
			checkByte[4] = 0x10; 
			checkByte[5] = 0x20; 
			checkByte[6] = 0x40; 
			checkByte[7] = 0x80; 
			// A count above 255 makes Convert.ToByte throw. The exception is swallowed, and the
			// byte keeps its previous value.
			try
			{
				byteChannelsUsed = System.Convert.ToByte(aCount);
			}
			catch{}
			long[] channelsUsed = new long[4];
			for(int k = 0; k < channelsUsed.Length; k++)
			{

				channelsUsed[k] = byteChannelsUsed & checkByte[k];
				if(channelsUsed[k] > 0)
				{
					numParameters += 3;
				}
			}

			try
			{
				byteChannelsUsed = System.Convert.ToByte(dCount);
			}
			catch{}

			long[] digChannelsUsed = new long[8];
			for(int k = 0; k < digChannelsUsed.Length; k++)
			{
				digChannelsUsed[k] = byteChannelsUsed & checkByte[k];
				if(digChannelsUsed[k] > 0)
				{
					numParameters ++;
				}
			}


			this.pdata = new PCMParameterDescription[numParameters];

			// This order (all analog triples first, then digital) is what
			// readChannelInformationReady relies on: data[i*3..i*3+2] for analog channel i, then
			// data[realACount*3 + i] for the digital channels.
			for(int k = 0; k< channelsUsed.Length; k++)
			{
				if(channelsUsed[k] > 0)
				{
					realACount ++;
					// Parameter names come from the bit position k, so channel bit 2 reads V254,
					// M062 and M082 even when bit 1 is unused.
					i = 252 + k;
					this.pdata[j] = new PCMParameterDescription("000V" + i); j++;

					i = 60 + k;
					this.pdata[j] = new PCMParameterDescription("000M0" + i); j++;

					i = 80 + k;
					this.pdata[j] = new PCMParameterDescription("000M0" + i); j++;
				}
				
			}
			
			for(int k = 0; k < digChannelsUsed.Length; k++)
			{
				if(digChannelsUsed[k] > 0)
				{
					realDCount ++;
					i = 40 + k;
					this.pdata[j] = new PCMParameterDescription("000M0" + i); j++;
				}

			}
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};

			cw.RetryCount = 5;
			cw.RetryDelay = 5000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readChannelInformationReady);

			readEvent.Reset();
			cw.StartParameterReadJob(pdata, ParameterJobControl.ReturnIfError);
			bool bReturned;
			if(isVLDialup)
			{
				bReturned = readEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = readEvent.WaitOne(25000, false);		
			}

			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout!");
			}
		}

		/// <summary>
		/// Decodes recpit, storing in predefined internal struct variables. called from  <see cref="readInformationReady"/>
		/// </summary>
		/// <param name="str"></param>
		protected void decodeInformation(string str)
		{
			

			TimeStamp trigTime;
			ushort dataChannels;
			ushort checkwrd;
			int indexTrigA, indexTrigD, i;
			
			string[] split;
			// The recording descriptor is split on '-', ' ', '.' and ';'. Fields 0..6 are the
			// two-digit year (offset by 2000), month, day, hour, minute, second and milliseconds.
			// Field 8 is the hex channel word.
			split = str.Split(new char[4] {'-',' ','.',';'});

			TimeStamp dateTime;
			
			// possibly read something wrong, since the string does not contain the necessary data
			if(split.Length > 7)
			{

				trigTime = new TimeStamp();
				trigTime.Year = 2000 + int.Parse(split[0]);
				trigTime.Month = int.Parse(split[1]);
				trigTime.Day = int.Parse(split[2]);
				trigTime.Hour = int.Parse(split[3]);
				trigTime.Minutes = int.Parse(split[4]);
				// Milliseconds become a fractional part of seconds. For example, 12 and 345 give
				// 12.345.
				trigTime.Seconds = int.Parse(split[5]) + int.Parse(split[6])/1000m;

				dataChannels = UInt16.Parse(split[8], System.Globalization.NumberStyles.HexNumber);
				checkwrd = 0xFFFF;
				indexTrigA = -1;
				indexTrigD = -1;
				
				// The loop runs from bit 15 down to bit 0, so a lower index found later overwrites
				// a higher one. Indexes 0..3 count as analog and the rest as digital. Each index
				// stays -1 when nothing matches, and the comtrade fields are then left untouched.
				for(i = 15; i > -1; i--)
				{
					if((((checkwrd & dataChannels) >> i) & 0x0001) != 0x0000)
					{
						if(i <= 3)
						{
							
							indexTrigA = i;
						}
						else
						{
							indexTrigD = i;
						}

					}
				}

				if(indexTrigA != -1)
				{
					comtrade.TriggeringChannelA = indexTrigA;
				}

				if(indexTrigD != -1)
				{
					comtrade.TriggeringChannelD = indexTrigD;
				}

				comtrade.TriggerPointTimeStamp = trigTime;
				// The pre-trigger share is 100 − V240 percent of the duration M011 / M019. For
				// example, M011 = 1000 and M019 = 50 give a duration of 20. With V240 = 75, the
				// pre-trigger time is 25% of 20 = 5, so the first sample is stamped 5 s before the
				// trigger.
				decimal numdPercent = 100 - int.Parse((string)parameterTable["000V240"]);  
				int numSamples = System.Convert.ToInt32(parameterTable["000M011"].ToString());
				int numFrequency = System.Convert.ToInt32(parameterTable["000M019"].ToString()); 
				decimal duration = System.Convert.ToDecimal(numSamples) / System.Convert.ToDecimal(numFrequency);
				decimal prerecording = numdPercent / 100 *  duration;
				// The trigger time is cloned before subtracting, so TriggerPointTimeStamp keeps
				// the original value.
				dateTime = trigTime.Clone();
				dateTime.subtract(prerecording);
				comtrade.DataValueTimeStamp = dateTime;

			}
		}

		#endregion


		/// <summary>
		/// Restarts the reading of the sample data
		/// </summary>
		protected void restartReading()
		{
			PCMParameterDescription[] pd = new PCMParameterDescription[1];
			pd[0] = new PCMParameterDescription("000V248");

			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterRestartReadStatus);
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(restartReadingReady);
			
			restartReadEvent.Reset();
			// Check if the comm-type is VL + Terminal TCPIP
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartParameterReadJob(pd, ParameterJobControl.ReturnIfError);

			bool bReturned;
			if(isVLDialup)
			{
				bReturned = restartReadEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = restartReadEvent.WaitOne(12000, false);		
			}
			if (bReturned)
			{
				if(parameterJobStatus == ParameterJobStatus.JobDone)
				{
					// Wait for the commreadjob to send the appropriate event
				}
				else
				{
					sendReadyEvent(DRJobStatus.OtherError);
				}
			}
			else
			{
				sendReadyEvent(DRJobStatus.OtherError);
			}
		}

		/// <summary>
		/// Reads a parameter.
		/// </summary>
		protected void readParameter()
		{
			if (!stopRequest)
			{
				pdata[0] = currentParameter;
				cw.StartParameterReadJob(pdata, ParameterJobControl.ReturnIfError);
			}
			else
			{
				sendStatus(DRJobStatus.Stopped);
			}
		}

		/// <summary>
		/// Decodes recpit, storing in predefined internal struct variables. called from  <see cref="readRecordingReady"/>
		/// </summary>
		/// <param name="str"></param>
		protected void decodeData(string str)
		{
			// decodeData must be called exactly five times per sample line, in the order analog
			// 0..3 and then digital. channelCounter counts 0..4 and wraps after the digital word,
			// so one missed or extra call shifts every following value onto the wrong channel.
			++sampleLines;
			int tmp;
			System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();

			if(channelCounter < 4)
			{
				switch (dataFormat)
				{
					case 401:

						// The hex raw value is multiplied by channelConstant (20·√2 ≈ 28.284) and
						// rounded to int. For example, "0010" = 16 gives 452.55, which rounds to
						// 453. Formats 401 and 402 are decoded the same way.
						tmp = System.Convert.ToInt32(long.Parse(str, System.Globalization.NumberStyles.HexNumber) * channelConstant[channelCounter]);
						comtrade.AddAnalogSample(channelCounter, tmp);
						break;
				
					case 402:

						tmp = System.Convert.ToInt32(long.Parse(str, System.Globalization.NumberStyles.HexNumber) * channelConstant[channelCounter]);
						comtrade.AddAnalogSample(channelCounter, tmp);
						break;

					// Any other data format reports a protocol error, but the counter still
					// advances so the five-value cycle stays aligned.
					default:
						sendStatus(DRJobStatus.ProtocolError);
						break;
				}
			}
			else
			{
				// Slot 4 of the cycle is the digital word, parsed as hex into a 16-bit value.
				decodeDigitalSample(Int16.Parse(str, System.Globalization.NumberStyles.HexNumber));
			}
			channelCounter ++;
			if(channelCounter > 4) 
				// Reset channel counter
				channelCounter = 0;
		}
		
		/// <summary>
		/// Starts the upload of ARGE recording
		/// </summary>
		public void Upload()
		{
			#region  StationId
			// Get the StationId from the parent structure
			string strStationId = "EMPTY";
			try
			{

				IPCMNavigatorStructureObject parent;
				if (( parent = GetParentNso(state.NavigatorStructureObject, DataStructureObjectType.StationUnit))!= null)
					strStationId = parent.Caption;
			}
			catch{}
			comtrade.StationName = strStationId;
			#endregion  StationId

			#region SoftwareNameAndVersion
			try
			{
				DRAVEVIO.PCM.PCMInterfaces.IPCMTool drhTool = state.NavigatorStructureObject.Kernel.GetToolDescriptorInstance("DRHToolPCM600");
	
				string sName = "";
				string sVersion = "";
				sName = drhTool.Name;
				sVersion = drhTool.GetType().Assembly.FullName;
				sVersion = sVersion.Substring(sVersion.IndexOf("Version="));
				sVersion = sVersion.Substring(8,  sVersion.IndexOf(",") - 8);
				comtrade.SoftwareName = sName;
				comtrade.SoftwareVersion = sVersion;			
			}
			catch{}
			#endregion SoftwareNameAndVersion

			// The recording to upload, is always set to 1
			ActiveRecordID = "1";
			try
			{
				new PCMToolMessage("Uploading disturbance recordings. This may take minutes.", DRAVEVIO.PCM.Utility.Logging.Category.UserAction, "", state.NavigatorStructureObject.ToString());
			}
			catch{}

			readParameters();
			
		}


		/// <summary>
		/// Reads both instant parameters.
		/// </summary>
		protected void readParameters()
		{
			PCMParameterDescription[] pd = new PCMParameterDescription[1];
			pd[0] = new PCMParameterDescription("000V247");
			
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(parameterStatus);
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readRecordingReady);
			
			readEvent.Reset();
			// Check if the comm-type is VL + Terminal TCPIP
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};
			cw.RetryCount = 5;
			cw.RetryDelay = 2000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.StartParameterReadJob(pd, ParameterJobControl.ReturnIfError);

			bool bReturned;
			if(isVLDialup)
			{
				bReturned = readEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = readEvent.WaitOne(12000, false);		
			}
			// A JobDone status means the chain continues from the ready handler. This method
			// returns without waiting for the whole upload.
			if (bReturned)
			{
				if(parameterJobStatus == ParameterJobStatus.JobDone)
				{
					// Wait for the commreadjob to send the appropriate event
				}
				else
				{
					sendReadyEvent(DRJobStatus.OtherError);
				}
			}
			else
			{
				sendReadyEvent(DRJobStatus.OtherError);
			}
		}





		
		/// <summary>
		/// Starts a triggering of ASerie recording
		/// </summary>
		public virtual void remoteTriggering()
		{

			// Check if the recorder is allready triggered
			pdata = new PCMParameterDescription[1];

			// V246 is read first. A nonzero value reports AlreadyTriggered and returns without
			// writing, so an existing recording is not overwritten.
			pdata[0] = new PCMParameterDescription("000V246");
			// Check if the comm-type is VL + Terminal TCPIP
			bool isVLDialup = false;
			try
			{
				isVLDialup = IsParentVLDialup(state.NavigatorStructureObject);
			}
			catch 
			{};
			cw.RetryCount = 3;
			cw.RetryDelay = 2000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(readReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(readStatusReady);
							
			singleShotEvent.Reset();
			cw.StartParameterReadJob(pdata, ParameterJobControl.ReturnIfError);
			
			bool bReturned;
			// The default timeout in the write event: 60 should be enough for other dialup-TCP/IPDirect connections,
			// but PSTN dialup may need a little bit longer time to delete a recording
			if(isVLDialup)
			{
				bReturned = singleShotEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = singleShotEvent.WaitOne(12000, false);		
			}
			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						
						if(int.Parse(jobDesc[0].Value.ToString()) != 0)
						{
							sendStatus(DRJobStatus.AlreadyTriggered);
							return;
						}
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout when trying to clear DR memory!");
			}

			pdata = new PCMParameterDescription[1];		
			// The trigger is written only after the check above read 0. Status goes out through
			// remoteTriggeringReady, which also releases writeEvent.
			pdata[0] = new PCMParameterDescription("000V246", "4"); 
			cw.RetryCount = 4;
			cw.RetryDelay = 3000;
			if(isVLDialup)
			{
				cw.RetryCount = 9;
				cw.RetryDelay = 10000;
			}
			cw.PCMParameterJobReadyEventHandler = new PCMParameterJobReadyEvent(remoteTriggeringReady);
			cw.PCMParameterJobStatusEventHandler = new PCMParameterJobStatusEvent(writeStatus);
							
			writeEvent.Reset();
			cw.StartParameterWriteJob(pdata, ParameterJobControl.ReturnIfError);
			
			// The default timeout in the write event: 60 should be enough for other dialup-TCP/IPDirect connections,
			// but PSTN dialup may need a little bit longer time to delete a recording
			if(isVLDialup)
			{
				bReturned = writeEvent.WaitOne(90000, false);		
			}
			else
			{
				bReturned = writeEvent.WaitOne(60000, false);		
			}

			if (bReturned)
			{
				switch (jobStatus)
				{
					case ParameterJobStatus.JobDone:
						break;

					case ParameterJobStatus.CommError:
						throw new PCMToolException("Communication error!");

					default:
						throw new PCMToolException(jobStatus.ToString());
				}
			}
			else
			{
				throw new PCMToolException("Timeout when trying to clear DR memory!");
			}
		}

		private IPCMNavigatorStructureObject GetParentNso(IPCMNavigatorStructureObject selectedNso, DataStructureObjectType dsot)
		{
			IPCMNavigatorStructureObject leaderNso = selectedNso;
			try
			{
				// The walk goes up the navigator tree until the requested type is found. It stops
				// with null at SUBSTATION, at the root, or on any exception.
				while (leaderNso.Dso.DataStructureObjectType != dsot)
				{
					leaderNso = leaderNso.GetParent();
					if ((leaderNso == null) || (leaderNso.Dso.DataStructureObjectType == DataStructureObjectType.SUBSTATION))
					{
						leaderNso = null;
						break;
					}
				}
			}
			catch
			{
				leaderNso = null;
			}
			return leaderNso;
		}

		/// <summary>
		/// This returns true only when the nearest COMMUNICATION ancestor has a ConnectionType
		/// property equal to VL. Every other case, including exceptions, returns false, which
		/// selects the shorter timeouts.
		/// </summary>
		private bool IsParentVLDialup(IPCMNavigatorStructureObject selectedNso)
		{
			IPCMNavigatorStructureObject leaderNso = selectedNso;
			try
			{
				while (leaderNso.Dso.DataStructureObjectType != DataStructureObjectType.COMMUNICATION)
				{
					leaderNso = leaderNso.GetParent();
					if ((leaderNso == null) || (leaderNso.Dso.DataStructureObjectType == DataStructureObjectType.SUBSTATION))
					{
						leaderNso = null;
						break;
					}
				}
			}
			catch
			{
				leaderNso = null;
			}
			if((leaderNso != null) && (leaderNso.Dso != null))
			{
				if((leaderNso.Dso.DataStructureObjectType == DataStructureObjectType.COMMUNICATION) && (leaderNso.Dso.HasProperty("ConnectionType")))
				{
					if((Connection)leaderNso.Dso.GetPropertyValue("ConnectionType") == Connection.VL)
					{
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// This function is used by the DRH and has to be exceuted before the writing to recorder
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		protected virtual void remoteTriggeringReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			if(status == ParameterJobStatus.JobDone)
			{
				sendStatus(DRJobStatus.OK);
			}

			else
			{
				sendStatus(DRJobStatus.OtherError);
			}	
			// writeEvent is set on every outcome. Otherwise remoteTriggering would wait out the
			// full timeout and throw.
			writeEvent.Set();
		}


		/// <summary>
		/// Called from the CommReadJob
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		private void parameterStatus(ParameterJobStatus status, PCMParameterDescription[] data, int index, int total)
		{
			// Any status other than JobDone, InProgress or Terminated ends the wait early and
			// reports an error.
			if(	(status != ParameterJobStatus.JobDone) && (status != ParameterJobStatus.InProgress) &&
				(status != ParameterJobStatus.Terminated))
			{
				jobStatus = status;
				readEvent.Set();
				sendStatus(DRJobStatus.OtherError);
			}
		}

		/// <summary>
		/// Called from the CommReadJob
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		private void parameterRestartReadStatus(ParameterJobStatus status, PCMParameterDescription[] data, int index, int total)
		{
			// This is the same rule as parameterStatus, but it releases the restartReading wait.
			if(	(status != ParameterJobStatus.JobDone) && (status != ParameterJobStatus.InProgress) &&
				(status != ParameterJobStatus.Terminated))
			{
				restartReadEvent.Set();
				sendStatus(DRJobStatus.OtherError);
			}
		}
		
		/// <summary>
		/// Called back from CommReadJob
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		private void defineParameters(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			int i;

			if(status == ParameterJobStatus.JobDone)
			{
				// data[5] is M016 because of the order the read list was built in readInformation.
				// A value of 0 leaves parameterTable unchanged and reports IEDBusy, and the waiter
				// is released with Terminated, so that it reads nothing from the table.
				if(int.Parse((string)(data[5].Value)) != 0)
				{
					for(i = 0; i < data.Length; i++)
					{
						if(parameterTable.ContainsKey(data[i].Name) == false)
						{
							parameterTable.Add(data[i].Name, data[i].Value);
						}
						else
						{
							parameterTable[data[i].Name] = data[i].Value;
						}
					}
				}
				else
				{
					sendStatus(DRJobStatus.IEDBusy);
					status = ParameterJobStatus.Terminated;
				}
			}
			else
			{
				sendStatus(DRJobStatus.OtherError);
			}
			// jobStatus is set before readEvent is released, so the waiting thread sees this job's
			// status.
			jobStatus = status;
			readEvent.Set();
		}


		/// <summary>
		/// Reads the analog and digital channel information
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		protected void readChannelInformationReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			int i;
			AnalogChannel ach;
			DigitalChannel dch;
			double dTemp;
			string sTemp;
			string[] strSplitted;
			char[] delim = new char[1] {','};
			System.Globalization.NumberFormatInfo numberformat = new System.Globalization.NumberFormatInfo();
			numberformat.NumberDecimalSeparator = ".";

			if(status != ParameterJobStatus.DialUpNoModem)
			{
				// Both arrays are sized by realACount, which readChannelInformation sets. That
				// method must run first, or the indexes will not match the reply.
				scalingFactors = new double[realACount];
				channelConstant = new double[realACount];

				for(i = 0; i < realACount;   i++)
				{
					dTemp = double.Parse((string)(data[i*3].Value));
					// The first value of each triple, times 20, is the scaling factor. The channel
					// multiplier is the primary value divided by this factor. For example, a first
					// value of 5 gives 100, and a primary "2000,A" gives a multiplier of 20 with
					// unit "A".
					scalingFactors[i] = dTemp * 20d;
					channelConstant[i] = 20d * Math.Sqrt(2d);
					
					ach = new AnalogChannel();
					// Channel numbers are sequential from 1 and do not follow the bit position
					// that selected the channel.
					ach.ChannelNumber = i+1;
					ach.ChannelID = (string)(data[i*3+1].Value);

					sTemp = (string)(data[i*3+2].Value);

					strSplitted = sTemp.Split(delim);
					try
					{
						// The primary value uses "." as its decimal separator regardless of
						// culture. The text after the comma is taken as the unit.
						dTemp = System.Convert.ToDouble(strSplitted[0], numberformat);
					}
					catch{}
					ach.ChannelMultiplier = dTemp / scalingFactors[i];
					ach.Unit = strSplitted[1];
					comtrade.AddChannel(ach);
				}
				for(i = 0; i < realDCount;   i++)
				{
					dch = new DigitalChannel();
					dch.ChannelNumber = i+1;
					dch.ChannelID = (string)(data[realACount*3 +i].Value);
					comtrade.AddChannel(dch);
				}
			}
			jobStatus = status;
			readEvent.Set();
		}

		protected void restartReadingReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			parameterJobStatus = status;
			// This mirrors readRecordingReady for the V248 half of the alternation: decode one
			// line, release restartReading, then go back to reading V247.
			if(status != ParameterJobStatus.DialUpNoModem)
			{
				// Check that read data is not NULL
				if(((data[0].Value != null ) && (((string)(data[0].Value)).Length > 0 )) && (data[0].Value.ToString() != "" ))
				{
					// Status okay, we have got something
					// Decode the string
					for(int i = 0; i < 4; i++)
					{
						// Each sample line is 18 characters: four 4-character hex analog values,
						// then a 2-character hex digital word. The fifth decodeData call completes
						// the cycle of five and sets channelCounter back to 0.
						decodeData(data[0].Value.ToString().Substring(i * 4, 4));
					}

					// Skip V248.00 
					decodeData(data[0].Value.ToString().Substring(16, 2));
					
					restartReadEvent.Set();
					readParameters();
				}
				else 
				{
					restartReadEvent.Set();
					sendData(DRJobStatus.Idle);
				}
			}
			else
			{
				// A modem failure re-reads V248 through restartReading without counting attempts.
				new PCMToolMessage("Failed to read data from "+data[0].Name+". Re-reading.", DRAVEVIO.PCM.Utility.Logging.Category.UserAction, "");
				// something went wrong, re-reading the current parameter
				currentParameter = data[0];
				restartReading();
			}
		}
			
		/// <summary>
		/// Called from the CommReadJob.
		/// </summary>
		/// <param name="status"></param>
		/// <param name="data"></param>
		protected void readRecordingReady(ParameterJobStatus status, PCMParameterDescription[] data)
		{
			// Upload runs as a chain of callbacks. This handler decodes one line and starts
			// restartReading, whose ready handler decodes the next line and calls readParameters
			// again. The chain ends only when a read returns an empty value, which sends Idle.
			parameterJobStatus = status;
			if(status != ParameterJobStatus.DialUpNoModem)
			{
				// toggle to the other parameter
				if (currentParameter == pdV247)
				{
					currentParameter = pdV248;
				}
				else
				{
					currentParameter = pdV247;
				}

				// Check that read data is not NULL
				if((data[0].Value != null ) && (((string)(data[0].Value)).Length > 0 ))
				{
					// Status okay, we have got something
					// Decode the string
					for(int i = 0; i < 4; i++)
					{
						decodeData(data[0].Value.ToString().Substring(i * 4, 4));
					}

					decodeData(data[0].Value.ToString().Substring(16, 2));
					// The waiting readParameters call is released before the next read starts. The
					// next read re-arms restartReadEvent, not readEvent, so the two waits do not
					// collide.
					readEvent.Set();
					restartReading();
				}
				else 
				{
					readEvent.Set();
					sendData(DRJobStatus.Idle);
				}
			}
			else
			{
				new PCMToolMessage("Failed to read data from "+data[0].Name+". Re-reading.", DRAVEVIO.PCM.Utility.Logging.Category.UserAction, "");
				// something went wrong, re-reading the current parameter
				currentParameter = data[0];
				readParameter();
			}
		}

		/// <summary>
		/// Dispose closes the wait handles and drops references.
		/// </summary>
		public void Dispose()
		{
			readEvent?.Close();
			restartReadEvent?.Close();
			writeEvent?.Close();
			fileEvent?.Close();
			pdV247 = null;
			pdV248 = null;
			pdata = null;
			currentParameter = null;
			scalingFactors = null;
			channelConstant = null;
			parameterTable = null;
			header = null;
			readEvent = null;
			restartReadEvent = null;
			writeEvent = null;
			headerFile = null;
			fileEvent = null;
		}
	}


}
