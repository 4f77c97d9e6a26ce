using System;

namespace DRAVEVIO.PCM.DRCON
{
	//-------------------------------------------------------------------------------------
	// RecordingInformationASerie
	// - One row of the recording list: readInformation fills it, and each public property
	//   becomes a column of the list's DataTable.
	//-------------------------------------------------------------------------------------
	internal class RecordingInformationASerie
	{
		public int RecordingIdentity { get; set; }
		public string RecordingNumber { get; set; }
		public string RecorderId { get; set; }
		public string IEDType { get; set; }
		public string ObjectName { get; set; }
		public string IEDName { get; set; }
		public string IEDNumber { get; set; }
		public string StationId { get; set; }
		public int AIChannelsUsed { get; set; }
		public int BIChannelsUsed { get; set; }
		public int SystemFreq { get; set; }
		public int SamplingFrequency { get; set; }
		public string TrigDateTime { get; set; }
		public string TrigChannel { get; set; }
		public string TotalRecordingTime { get; set; }
		public string PreTriggeringTime { get; set; }
		public string PostTriggeringTime { get; set; }
		public string PreTriggeringTimeSetting { get; set; }
		public string PostTriggeringTimeSetting { get; set; }
	}
}
