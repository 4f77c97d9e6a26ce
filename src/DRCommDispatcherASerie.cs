using System;
using System.Data;
using System.Collections;
using System.IO;



using DRAVEVIO.FI.DRCommDispatcherBase_2_0;


using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.ProjectDataServer;
using DRAVEVIO.PCM.Utility.Exceptions;
using DRAVEVIO.PCM.Utility.Logging;
using DRAVEVIO.PCM.Communication;

// internal enum for type of DRJob

namespace DRAVEVIO.PCM.DRCON
{
	/// <summary>
	/// Job kinds for the asynchronous callbacks. The handlers compare against the value last stored
	/// in drJobType, so a job started before the previous one's callback arrives changes which
	/// handler runs.
	/// </summary>
	internal enum DRJobType
	{
		ManualTrig = 0,
		ClearLeds,
		DeleteRecordings,
		DeleteRecordingsNext,
		UploadRecordings,
		UploadRecordingNext
	}

	//------------------------------------------------------------------
	// class DRCommDispatcherASerie
	//------------------------------------------------------------------
	public class DRCommDispatcherASerie : IPCMDRDispatcher, IDisposable
	{
		// SWC542 = ASERIW
		private const string REF542_ID_STRING_SUB = "542";

		// SPCD = DRIVE
		private const string SPCD_ID_STRING_BEGINNING = "SPCD";
		/// <summary>
		/// Identification substrings. None of these constants is read anywhere in this class.
		/// </summary>
		private const string SPCD3D55_ID_STRING_SUB = "3D55";
		private const string SPCD3D53_ID_STRING_SUB = "3D53";

		// SPCR = SPCJ = SPCU = REFX
		private const string SPCR_ID_STRING_BEGINNING = "SPCR";
		private const string SPCR8C27_ID_STRING_SUB = "8C27";

		//******************************************************************
		// Add global variables here.
		//******************************************************************
		// Note: Following variable may be shared by more than one threads. All access must be synchronized.
		// eventhandler reference
		private ExecuteManualTrigHandler	manualTrigHandler;

		// eventhandler reference
		private ClearLEDsHandler			clearLEDsHandler;

		// eventhandler reference
		private DeleteRecordingHandler		deleteRecordingHandler;

		// eventhandler reference
		private UploadIEDRecordingHandler	uploadIEDRecordingHandler;

		//fault record file extensions
		private string[]					MEDREC16_ID_STRING_BEGINNING_ARRAY = { "REF", "REX" };

		// Note: The following variables are *NOT* supposed to be accessed by more than one dispatcher thread.
		//			One dispatcher thread would be created for each object selected in the LocalDisplay when a DRTool is selected.
		//			So, more than one dispatcher threads are possible at a time, each handling a different IED.
		private DRJobType					drJobType;
		/// <summary>
		/// Owned by this instance. It is set once in the constructor and cleared in Dispose, after
		/// which every public method returns its default without doing anything.
		/// </summary>
		private DRCommDispatcherBase		activeDRDispatcher = null;
		private DRState						state = null;
		/// <summary>
		/// Starts true because no session is open yet. Each job method sets it false before
		/// starting, and each completion path sets it true after EndSession. setupCommunication
		/// reads it to close a session left open by an earlier job.
		/// </summary>
		private bool						endSessionCalled = true;
		private string						savePath = null;

		/// <summary>
		/// Custom accessors wrap every add and remove in lock(this), so subscribers can change
		/// while a callback thread is reading the handler fields under the same lock.
		/// </summary>
		public event ExecuteManualTrigHandler OnExecuteManualTrig		//event for execute manual trig job
		{
			add
			{
				lock(this)
				{
					manualTrigHandler += value; 
				}
			}
			remove
			{
				lock(this)
				{
					manualTrigHandler -= value;
				}
			}
		}
		
		public event ClearLEDsHandler onClearLEDs						//event for clear LEDs job
		{
			add
			{
				lock(this)
				{
					clearLEDsHandler += value; 
				}
			}
			remove
			{
				lock(this)
				{
					clearLEDsHandler -= value;
				}
			}
		}
		
		public event DeleteRecordingHandler onDeleteRecording			//event for delete recording job
		{
			add
			{
				lock(this)
				{
					deleteRecordingHandler += value;
				}
			}
			remove
			{
				lock(this)
				{
					deleteRecordingHandler -= value;
				}
			}
		}

		public event UploadIEDRecordingHandler onUploadIEDRecording		//event for upload recording job
		{
			add
			{
				lock(this)
				{
					uploadIEDRecordingHandler += value;
				}
			}
			remove
			{
				lock(this)
				{
					uploadIEDRecordingHandler -= value;
				}
			}
		}

		//******************************************************************
		// Implement methods here.
		//******************************************************************
		//------------------------------------------------------------------
		// constructor
		//------------------------------------------------------------------
		public DRCommDispatcherASerie()
		{
			state	= null;
			activeDRDispatcher = new DRDispatcherA_Serie();
		}

		//------------------------------------------------------------------
		// JobStatusHandler
		//------------------------------------------------------------------
		private void JobStatusHandler(DRJobStatus status)
		{
			// Runs on the dispatcher's callback thread. The lock serialises it with event
			// subscription and with setupCommunication.
			lock(this)
			{
				// Check for some error first.
				if(status != DRJobStatus.OK)
				{
					// If there is some error, end the session here.
					if(state.CommunicationWrapper != null)
					{
						// On any non-OK status the session is ended whatever the job type, so no
						// job-ready callback is needed to release the relay.
						state.CommunicationWrapper.EndSession();
						endSessionCalled = true;
					}

					// Create an exception for the error status.
					new PCMToolException(status.ToString());
				}
				else
				{
					// Check for manual triggering.
					if(drJobType == DRJobType.ManualTrig)
					{		
						// Callback handler for manual triggering
						if(manualTrigHandler != null)
						{
							// End communication session here
							state.CommunicationWrapper.EndSession();
							// The flag is set and the session ended before the subscriber is
							// called, so a subscriber that starts a new job sees no open session.
							endSessionCalled = true;
							manualTrigHandler(state.NavigatorStructureObject);
						}
					}
				}
			}
		}

		//------------------------------------------------------------------
		// JobReadyEventHandler
		//------------------------------------------------------------------
		private void JobReadyEventHandler(DRJobStatus status)
		{
			// Completion callback for every job except manual triggering. The job type stored at
			// start decides which subscriber is told.
			lock(this)
			{
				// Check for clear LEDs.
				if(drJobType == DRJobType.ClearLeds)
				{	
					// Callback handler for clearing LEDs.
					if(clearLEDsHandler != null)
					{
						// End communication session here
						state.CommunicationWrapper.EndSession();
						// The session is ended only when a subscriber exists. With no subscriber
						// the session stays open and endSessionCalled stays false until the next
						// setupCommunication or Dispose.
						endSessionCalled = true;
						clearLEDsHandler(state.NavigatorStructureObject);
					}
				}
				else 
				{
					// Check for deleting all or single recordings
					if ( drJobType == DRJobType.DeleteRecordings )
					{
						// Callback handler for deletion of recordings.
						if(deleteRecordingHandler != null)
						{
							// End communication session here
							state.CommunicationWrapper.EndSession();
							endSessionCalled = true;
							deleteRecordingHandler(state.NavigatorStructureObject);
						}						
					}
					else 
					{
		
						// Check for deleting a subset of recordings
						if(drJobType == DRJobType.DeleteRecordingsNext)
						{
							// Callback handler for deletion of recordings.
							if(deleteRecordingHandler != null)
							{
								// End communication session here
								state.CommunicationWrapper.EndSession();
								endSessionCalled = true;
								deleteRecordingHandler(state.NavigatorStructureObject);
							}
						}
						else
						{
							// Upload all recordings.
							if(drJobType == DRJobType.UploadRecordings)
							{	
								// Callback handler for uploading recordings.
								if(uploadIEDRecordingHandler != null)
								{
									// End communication session here
									state.CommunicationWrapper.EndSession();
									endSessionCalled = true;
									// The record id is read from the dispatcher at callback time,
									// so it reflects the recording the dispatcher last handled.
									uploadIEDRecordingHandler(state.NavigatorStructureObject, activeDRDispatcher.ActiveRecordID);
								}
							}
							else 
							{
							
								// Check for upload recording. If only a subset is uploaded.
								if(drJobType == DRJobType.UploadRecordingNext)
								{	
									// End communication session here
									state.CommunicationWrapper.EndSession();
									// Unlike the other branches, the session is ended here even
									// when there is no upload subscriber.
									endSessionCalled = true;

									// Callback handler for uploading recordings.
									if(uploadIEDRecordingHandler != null)
									{
										uploadIEDRecordingHandler(state.NavigatorStructureObject, activeDRDispatcher.ActiveRecordID);
										// The second call passes a null record id, after the call
										// carrying the real id. Subscribers receive two calls for
										// one upload.
										uploadIEDRecordingHandler(state.NavigatorStructureObject, null);
									}
								}
							}
						}
					}
				}
			}
		}
		//------------------------------------------------------------------
		// RecordingSavedHandler
		//  - Save job is done.
		//------------------------------------------------------------------
		private void RecordingSavedHandler(DRJobStatus status)
		{
			// Check if the file was saved successfully.
			if( status == DRJobStatus.OK )
			{
				//	Recording saved, start Deleting the files
				new PCMToolMessage("Saving of file succeeded. Starting to delete the recording from IED.", Category.Comment);
				// After a successful save, the recording is removed from the relay within the
				// upload's session. drJobType stays as the upload set it, so the upload's ready
				// callback tells the upload subscriber.
				activeDRDispatcher.DeleteRecordings( state );
			}
			// Check if saving failed
			if( status == DRJobStatus.ErrorReadingFile )
			{	
				//	Saving failed
				new PCMToolMessage("Saving of file failed. Not deleting file.", Category.Comment);
				// If there is some error, terminate session with an exception.
				throw new PCMToolException( status.ToString() );
			}
		}

		//------------------------------------------------------------------
		// SavePath
		//------------------------------------------------------------------
		//get/set property for savepath;
		private string SavePath		
		{
			// Holds the last path passed to an upload call. It is stored before the dispatcher is
			// called and passed straight to it.
			get{return savePath;}
			set{savePath = value;}
		}
		//------------------------------------------------------------------
		// setupCommunication
		//------------------------------------------------------------------
		private void setupCommunication()
		{
			// Idempotent: it creates the state and wrapper only when missing, and closes a session
			// still marked open. It must run before BeginSession so two sessions never overlap on
			// one wrapper.
			lock(this)
			{
				// Make sure a DRState exists.
				if(state == null)
				{
					state = new DRState();
				}

				// Setup the communication wrapper.
				if( state.CommunicationWrapper == null )
				{
					// The wrapper is created once and reused for every later job until Dispose.
					state.CommunicationWrapper = new PCMCommunicationWrapper();
				}

				// End a session if it is not already ended.
				if(!endSessionCalled)
				{
					state.CommunicationWrapper.EndSession();
					endSessionCalled = true;
				}
			}
		}

		//------------------------------------------------------------------
		// InitializeDRConn()
		//------------------------------------------------------------------
		public void InitializeDRConn(IPCMNavigatorStructureObject nso)
		{
		}
		
		//------------------------------------------------------------------
		// IsNumberOfRecordingsAvailable()
		//------------------------------------------------------------------
		public bool IsNumberOfRecordingsAvailable(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			// Capability queries pass null to the dispatcher instead of the selected object. The
			// answer depends only on the dispatcher type and opens no session.
			bool			returnValue = false;

			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsNumberOfRecordingsAvailable(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
			
			return returnValue;
		}
		
		//------------------------------------------------------------------
		// GetNumberOfRecordings()
		//------------------------------------------------------------------
		public System.Int32 GetNumberOfRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ref System.Boolean boolPossiblyMore)
		{
			// -1 is returned when the dispatcher is gone, so callers can tell that case apart from
			// a relay with zero recordings.
			System.Int32	numberOfRecordings = -1;

			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					// Each synchronous query opens its own session and closes it before returning.
					// If the query throws, the session stays marked open, and the next
					// setupCommunication closes it.
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to get the number of recordings now.
					this.endSessionCalled = false;
					numberOfRecordings = activeDRDispatcher.GetNumberOfRecordings(state,ref boolPossiblyMore);

					// End communication session here.
					state.CommunicationWrapper.EndSession();
					endSessionCalled = true;
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}

			return numberOfRecordings;
		}
		
		//------------------------------------------------------------------
		// GetAvailableRecordingsData()
		//------------------------------------------------------------------
		public DataTable GetAvailableRecordingsData(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			DataTable	recordingsInfo = null;

			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to get the information now.
					this.endSessionCalled = false;
					recordingsInfo = activeDRDispatcher.GetAvailableRecordingsData(state);

					// End communication session here.
					state.CommunicationWrapper.EndSession();
					endSessionCalled = true;
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}

			// Null means the dispatcher has already been disposed.
			return recordingsInfo;
		}
		
		//------------------------------------------------------------------
		// IsExecuteManualTrigPossible()
		//------------------------------------------------------------------
		public bool	IsExecuteManualTrigPossible(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			bool			returnValue = false;
			
			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsExecuteManualTrigPossible(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}

			return returnValue;
		}

		//------------------------------------------------------------------
		// ExecuteManualTrig()
		//------------------------------------------------------------------
		public void ExecuteManualTrig(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					// Manual triggering registers only the status handler. Completion is therefore
					// reported through JobStatusHandler with an OK status, not through
					// JobReadyEventHandler.
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to do the manual triggering now.
					// Set up the event handler for status change.
					// This function would return when the operation is complete.
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					// The flag and job type must be set before the dispatcher call, because its
					// callbacks may arrive before the call returns.
					this.endSessionCalled = false;
					this.drJobType = DRJobType.ManualTrig;
					activeDRDispatcher.ExecuteManualTrig(state);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}

		//------------------------------------------------------------------
		// IsClearLEDsPossible()
		//------------------------------------------------------------------
		public bool IsClearLEDsPossible(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			bool			returnValue = false;

			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsClearLEDsPossible(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}

			return returnValue;
		}

		//------------------------------------------------------------------
		// ClearLEDs()
		//------------------------------------------------------------------
		public void ClearLEDs(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to clear the LEDs now.
					// Set up the event handler for status change.
					// This function would return when the operation is complete.
					activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					this.endSessionCalled = false;
					this.drJobType = DRJobType.ClearLeds;
					activeDRDispatcher.ClearLEDs(state);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}

		//------------------------------------------------------------------
		// IsUploadIEDRecordingSubsetPossible()
		//------------------------------------------------------------------
		public bool IsUploadIEDRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			bool			returnValue = false;

			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsUploadIEDRecordingSubsetPossible(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}

			return returnValue;
		}
		
		//------------------------------------------------------------------
		// UploadIEDRecordings() - Uploads single recordings off the IED
		//------------------------------------------------------------------
		public void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, string strSavePath)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Clear PCM handler attributes
					activeDRDispatcher.RecordingPath = "";
					activeDRDispatcher.RecordingName = "";

					// Check user input
					if (( strSavePath != null )&& (!strSavePath.Equals("")))
					{
						//Check if the string is a directory or a file, which need not exist yet
						if (System.IO.Directory.Exists(strSavePath))
						{
							activeDRDispatcher.RecordingPath = strSavePath;
							activeDRDispatcher.RecordingName = "";
						}
						else
						{
							// Assign user path or name
							activeDRDispatcher.RecordingPath	= System.IO.Path.GetDirectoryName(strSavePath);
							// For a file path, the directory receives the recording and the file
							// name sets its name. For example, C:\rec\a.cfg gives path C:\rec and
							// name a.cfg.
							activeDRDispatcher.RecordingName	= System.IO.Path.GetFileName(strSavePath);
						}
					}

					// Get the user name from UMS.
					IPCMUserManagement	ums		= (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string				user	= ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject	= nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to upload the recordings now.
					activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					// Registering the saved handler makes a successful save trigger deletion of
					// the recording from the relay.
					activeDRDispatcher.PCMDRRecordingSavedEventHandler = new PCMDRRecordingSavedEvent( RecordingSavedHandler );
					this.endSessionCalled	= false;
					this.SavePath			= strSavePath;
					// Set jobtype for just one recording
					this.drJobType			= DRJobType.UploadRecordingNext;
					activeDRDispatcher.UploadIEDRecordings(state, SavePath);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}

		//------------------------------------------------------------------
		// UploadIEDRecordings() - Uploads all recordings
		//------------------------------------------------------------------
		public void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds, string strSavePath)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Need to clear path and name
					activeDRDispatcher.RecordingPath	= "";
					activeDRDispatcher.RecordingName	= "";

					// Check user input
					if (( strSavePath != null )&& (!strSavePath.Equals("")))
					{
						//Check if the string is a directory or a file, which need not exist yet
						if (System.IO.Directory.Exists(strSavePath))
						{
							activeDRDispatcher.RecordingPath	= strSavePath;
							activeDRDispatcher.RecordingName	= "";
						}
						else
						{
							// Assign user path or name
							activeDRDispatcher.RecordingPath	= System.IO.Path.GetDirectoryName(strSavePath);
							activeDRDispatcher.RecordingName	= System.IO.Path.GetFileName(strSavePath);
						}
					}
					// Get the user name from UMS.
					IPCMUserManagement	ums		= (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string				user	= ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject	= nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to upload the recordings now.
					// Set up the event handler for status change.
					// This function would return when the operation is complete.
					activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					activeDRDispatcher.PCMDRRecordingSavedEventHandler = new PCMDRRecordingSavedEvent( RecordingSavedHandler );
					this.endSessionCalled	= false; 
					this.SavePath			= strSavePath;
					// Uploading the selected list uses the UploadRecordings type, and the ready
					// callback is then forwarded once with the active record id.
					this.drJobType			= DRJobType.UploadRecordings;
					activeDRDispatcher.UploadIEDRecordings(state, alRecordingIds, SavePath);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}
		//------------------------------------------------------------------
		// IsDeleteRecordingSubsetPossible()
		//------------------------------------------------------------------
		public bool IsDeleteRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			bool			returnValue = false;

			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsDeleteRecordingSubsetPossible(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
			
			return returnValue;
		}

		//------------------------------------------------------------------
		// DeleteRecordings() - Deletes only one handled recording
		//------------------------------------------------------------------
		public void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to delete the recordings now.
					// Set up the event handler for status change.
					// This function would return when the operation is complete.
					activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					this.endSessionCalled = false;
					this.drJobType = DRJobType.DeleteRecordingsNext;
					activeDRDispatcher.DeleteRecordings(state);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}
		//------------------------------------------------------------------
		// DeleteRecordings() - Deletes all selected recordings
		//------------------------------------------------------------------
		public void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds)
		{
			if(activeDRDispatcher != null)
			{
				try
				{
					// Get the user name from UMS.
					IPCMUserManagement ums = (IPCMUserManagement)(nsoSelectedObject.Kernel.GetToolDescriptorInstance("UMS"));
					string user = ums.GetUserName();

					// Setup communication.
					setupCommunication();

					// Start communication with the selected object.
					state.NavigatorStructureObject = nsoSelectedObject;
					state.CommunicationWrapper.BeginSession(nsoSelectedObject, "127.0.0.1", "DRCommDispatcher", user);

					// We're ready to delete the recordings now.
					// Set up the event handler for status change.
					// This function would return when the operation is complete.
					activeDRDispatcher.PCMDRJobReadyEventHandler = new PCMDRJobReadyEvent(JobReadyEventHandler);
					activeDRDispatcher.PCMDRJobStatusEventHandler = new PCMDRJobStatusEvent(JobStatusHandler);
					this.endSessionCalled = false;
					this.drJobType = DRJobType.DeleteRecordings;
					activeDRDispatcher.DeleteRecordings(state, alRecordingIds);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
		}
		
		//------------------------------------------------------------------
		// IsMapFileAvailable()
		//------------------------------------------------------------------
		public bool IsMapFileAvailable(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			// Determines whether a Map file is available or not.
			bool returnValue = false;
			
			if(activeDRDispatcher != null)
			{
				try
				{
					returnValue = activeDRDispatcher.IsMapFileAvailable(null);
				}
				catch(System.Exception exc)
				{
					throw new PCMToolException(exc);
				}
			}
			
			return returnValue;

		}
		
		//------------------------------------------------------------------
		// GetMapFile()
		//------------------------------------------------------------------
		public System.String GetMapFile(IPCMNavigatorStructureObject nsoSelectedObject)
		{
			// We don't use a Map file for A series devices.
			return null;
		}

		//------------------------------------------------------------------
		// Dispose()
		//------------------------------------------------------------------
		public void Dispose()
		{
			//Q: Is it OK to call EndSession() twice?
			//A: If it has been attempted to communicate some data already and
			// then we call it 2nd time, it will throw an exception!
			try
			{
				// Errors from ending an already ended session are ignored. The catch also covers a
				// null state when no job ever ran, in which case the state and wrapper stay set.
				this.state.CommunicationWrapper.EndSession();
				this.state.CommunicationWrapper = null;
				this.state = null;
			}
			catch{}

			// Reset event handlers
			manualTrigHandler = null;
			clearLEDsHandler = null;
			deleteRecordingHandler = null;
			uploadIEDRecordingHandler = null;

			// After this the public methods do nothing and return their defaults: false, -1 or
			// null.
			this.activeDRDispatcher = null;
		}
	}
}
