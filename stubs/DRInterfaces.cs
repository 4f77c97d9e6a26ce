// Stand-in for the host's disturbance-recorder tool interface: what the host calls on the
// dispatcher it loads, and the handlers through which the dispatcher reports finished jobs.
using System;
using System.Collections;
using System.Data;

namespace DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces
{
	public delegate void ExecuteManualTrigHandler(IPCMNavigatorStructureObject nsoSelectedObject);
	public delegate void ClearLEDsHandler(IPCMNavigatorStructureObject nsoSelectedObject);
	public delegate void DeleteRecordingHandler(IPCMNavigatorStructureObject nsoSelectedObject);
	public delegate void UploadIEDRecordingHandler(IPCMNavigatorStructureObject nsoSelectedObject, string recordingId);

	public interface IPCMDRDispatcher
	{
		event ExecuteManualTrigHandler OnExecuteManualTrig;
		event ClearLEDsHandler onClearLEDs;
		event DeleteRecordingHandler onDeleteRecording;
		event UploadIEDRecordingHandler onUploadIEDRecording;

		void InitializeDRConn(IPCMNavigatorStructureObject nso);
		bool IsNumberOfRecordingsAvailable(IPCMNavigatorStructureObject nsoSelectedObject);
		int GetNumberOfRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ref bool boolPossiblyMore);
		DataTable GetAvailableRecordingsData(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsExecuteManualTrigPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void ExecuteManualTrig(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsClearLEDsPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void ClearLEDs(IPCMNavigatorStructureObject nsoSelectedObject);
		bool IsUploadIEDRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, string strSavePath);
		void UploadIEDRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds, string strSavePath);
		bool IsDeleteRecordingSubsetPossible(IPCMNavigatorStructureObject nsoSelectedObject);
		void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject);
		void DeleteRecordings(IPCMNavigatorStructureObject nsoSelectedObject, ArrayList alRecordingIds);
		bool IsMapFileAvailable(IPCMNavigatorStructureObject nsoSelectedObject);
		string GetMapFile(IPCMNavigatorStructureObject nsoSelectedObject);
	}
}
