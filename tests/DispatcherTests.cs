/*
 * Tests DRCommDispatcherASerie through its host interface against a Relay built from parameter
 * lines, and checks ASerieHeader.Parse on a hand-built header. Each dispatcher test calls connect
 * to build a fresh relay behind a three-level navigator tree. It then runs a job and checks the
 * relay's parameters afterwards, the returned table or written files, and counters fed by the
 * dispatcher's events. The handlers are attached once in the constructor, so counts build up
 * across jobs within one test unless reset. xUnit builds a new class instance for each test, so
 * every test starts with a fresh dispatcher and zero counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.DRCON;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Communication;
using DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces;
using DRAVEVIO.PCM.Utility.Exceptions;
using Xunit;

namespace DRAVEVIO.PCM.DRCON.Tests
{
	//------------------------------------------------------------------
	// The jobs, through DRCommDispatcherASerie as the host calls it
	//------------------------------------------------------------------
	public class DispatcherTests
	{
		// A relay holding one recording of two sample lines: four analog and two digital
		// channels, 10 s recording window (500 / 50) with 60% post-trigger.
		private static readonly string[] relayLines =
		{
			"000M011=500", "000M012=401", "000M013=15", "000M014=3", "000M015=1000", "000M016=1",
			"000M017=1", "000M018=R7", "000M019=50", "000M020=Bay 7", "000V240=60", "000V246=4",
			"000V249=0", "F=A", "000V248=25-01-01 00.00.02.500;0;0004",
			"000V252=5", "000M060=I1", "000M080=2000,A", "000V253=5", "000M061=I2", "000M081=2000,A",
			"000V254=5", "000M062=I3", "000M082=2000,A", "000V255=2", "000M063=U0", "000M083=100,kV",
			"000M040=D1", "000M041=D2",
			"001000010002000302",
			"002000000000000001"
		};

		/// <summary>
		/// Replaced on every connect call; tests read its parameters after a job to see what the
		/// dispatcher wrote back.
		/// </summary>
		private Relay relay;
		private NavigatorObject ied;
		/// <summary>
		/// Held through the host interface so the tests call the same members the host does; only
		/// CapabilitiesAndDispose disposes it.
		/// </summary>
		private IPCMDRDispatcher dispatcher = new DRCommDispatcherASerie();
		private int deleteEvents, triggerEvents;
		/// <summary>
		/// Collects the recording id passed with each upload event, so a test can check which
		/// recording was reported.
		/// </summary>
		private List<string> uploadedIds = new List<string>();

		public DispatcherTests()
		{
			dispatcher.onDeleteRecording += nso => deleteEvents++;
			dispatcher.OnExecuteManualTrig += nso => triggerEvents++;
			dispatcher.onUploadIEDRecording += (nso, id) => uploadedIds.Add(id);
		}

		//------------------------------------------------------------------
		// connect() - the relay (less the parameter dropped, plus the lines added) behind an
		// IED of a host tree
		//------------------------------------------------------------------
		private void connect(string dropped, params string[] added)
		{
			// With dropped null the filter prefix is just "=", which no line starts with, so
			// nothing is removed. Added lines go after the originals, and the tests count on such
			// a later line overriding the earlier value of the same parameter.
			relay = new Relay(relayLines.Where(line => !line.StartsWith(dropped + "=")).Concat(added).ToArray());
			PCMKernel kernel = new PCMKernel();
			kernel.Register("UMS", new UserManagement("tester"));
			NavigatorObject substation = new NavigatorObject("Substation", DataStructureObjectType.SUBSTATION, null, kernel, null);
			NavigatorObject unit = new NavigatorObject("Unit 7", DataStructureObjectType.StationUnit, substation, kernel, null);
			// The relay is given only to the IED node; the list's StationId and IEDName come from
			// the unit and IED names, not from the relay.
			ied = new NavigatorObject("Relay 3", DataStructureObjectType.IED, unit, kernel, relay);
		}

		[Fact]
		public void CountReadsTheRelaysRecordings()
		{
			connect(null);
			bool possiblyMore = true;

			// possiblyMore starts true so the assertion shows the call actually clears it.
			Assert.Equal(1, dispatcher.GetNumberOfRecordings(ied, ref possiblyMore));
			Assert.False(possiblyMore);
		}

		[Fact]
		public void ListGivesOneRowComputedFromTheRelay()
		{
			connect(null);

			DataTable table = dispatcher.GetAvailableRecordingsData(ied);

			DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
			Assert.Equal(15, row["AIChannelsUsed"]);
			Assert.Equal(3, row["BIChannelsUsed"]);
			Assert.Equal(50, row["SystemFreq"]);
			Assert.Equal(1000, row["SamplingFrequency"]);
			Assert.Equal("R7", row["RecorderId"]);
			Assert.Equal("01/01/2025,00:00:02.500000", row["TrigDateTime"]);
			Assert.Equal("2", row["TrigChannel"]);
			// The recording window is 500 / 50 = 10 s; with 60% post-trigger that gives 6.0 s
			// after and 4.0 s (40%) before the trigger.
			Assert.Equal("10", row["TotalRecordingTime"]);
			Assert.Equal("4.0", row["PreTriggeringTime"]);
			Assert.Equal("6.0", row["PostTriggeringTime"]);
			Assert.Equal("40%", row["PreTriggeringTimeSetting"]);
			Assert.Equal("60%", row["PostTriggeringTimeSetting"]);
			Assert.Equal("Unit 7", row["StationId"]);
			Assert.Equal("Relay 3", row["IEDName"]);

			// The recording is gone: no values of the earlier list are reported
			connect(null, "000M016=0");
			// With the recording count set to 0, listing throws instead of returning an empty
			// table.
			Assert.Throws<PCMToolException>(() => dispatcher.GetAvailableRecordingsData(ied));
		}

		[Fact]
		public void ManualTriggerTriggersAnIdleRelayOnly()
		{
			// The relay starts idle here with no recording; the trigger writes 4 and a recording
			// count of 1 back.
			connect(null, "000V246=0", "000M016=0");
			dispatcher.ExecuteManualTrig(ied);

			Assert.Equal(1, triggerEvents);
			Assert.Equal("4", relay.Read("000V246"));
			Assert.Equal("1", relay.Read("000M016"));

			// With 000V246 at 1 the trigger is refused: no event is raised and the parameter is
			// left as it was.
			connect(null, "000V246=1");
			triggerEvents = 0;
			dispatcher.ExecuteManualTrig(ied);

			Assert.Equal(0, triggerEvents);
			Assert.Equal("1", relay.Read("000V246"));
		}

		[Fact]
		public void UploadWritesComtradeFilesAndDeletesTheRecording()
		{
			connect(null);
			string folder = Directory.CreateTempSubdirectory().FullName;

			dispatcher.UploadIEDRecordings(ied, folder);

			string[] cfg = File.ReadAllLines(Path.Combine(folder, "R7_1.cfg"));
			// Four analog plus two digital channels give the six on this line.
			Assert.Equal("6,4A,2D", cfg[1]);
			Assert.Equal("1,I1,,,A,20,0,0,453,905,1,1,P", cfg[2]);
			Assert.Equal("4,U0,,,kV,2.5,0,0,0,85,1,1,P", cfg[5]);
			Assert.Equal("2,D2,,,0", cfg[7]);
			Assert.Equal("1000,2", cfg[10]);
			// The start stamp lies four seconds before the trigger stamp on the next line,
			// matching the 4.0 s pre-trigger time of the list.
			Assert.Equal("31/12/2024,23:59:58.500000", cfg[11]);
			Assert.Equal("01/01/2025,00:00:02.500000", cfg[12]);
			string[] dat = File.ReadAllLines(Path.Combine(folder, "R7_1.dat"));
			Assert.Equal(new[] { "1,0,453,28,57,85,0,1", "2,1000,905,0,0,0,1,0" }, dat);
			Assert.Equal("0", relay.Read("000M016"));
			Assert.Contains("1", uploadedIds);
			// The upload clears the recording on the relay yet raises no delete event; only
			// DeleteRecordings does that.
			Assert.Equal(0, deleteEvents);

			// A save path naming a new file in an existing folder names the recording
			connect(null);
			// A reconnect restores the recording, since the previous upload cleared it.
			dispatcher.UploadIEDRecordings(ied, Path.Combine(folder, "new.cfg"));
			Assert.True(File.Exists(Path.Combine(folder, "new.dat")));

			// A folder that does not exist makes the upload throw rather than create the folder.
			Assert.Throws<PCMToolException>(() => dispatcher.UploadIEDRecordings(ied, new ArrayList(), Path.Combine(folder, "missing", "x")));
		}

		[Fact]
		public void DeleteClearsTheRecordingAndTellsTheSubscriber()
		{
			connect(null);

			dispatcher.DeleteRecordings(ied, new ArrayList());

			Assert.Equal("0", relay.Read("000M016"));
			Assert.Equal(1, deleteEvents);
		}

		[Fact]
		public void CapabilitiesAndDispose()
		{
			connect(null, "000V246=0");
			Assert.True(dispatcher.IsNumberOfRecordingsAvailable(ied));
			Assert.True(dispatcher.IsExecuteManualTrigPossible(ied));
			Assert.True(dispatcher.IsUploadIEDRecordingSubsetPossible(ied));
			Assert.True(dispatcher.IsDeleteRecordingSubsetPossible(ied));
			Assert.False(dispatcher.IsClearLEDsPossible(ied));
			Assert.False(dispatcher.IsMapFileAvailable(ied));
			Assert.Null(dispatcher.GetMapFile(ied));
			bool possiblyMore = true;
			// The relay is queried once before disposing, so the checks after Dispose compare
			// against a dispatcher that had been in use.
			dispatcher.GetNumberOfRecordings(ied, ref possiblyMore);

			((IDisposable)dispatcher).Dispose();

			Assert.False(dispatcher.IsNumberOfRecordingsAvailable(ied));
			Assert.False(dispatcher.IsExecuteManualTrigPossible(ied));
			Assert.False(dispatcher.IsUploadIEDRecordingSubsetPossible(ied));
			Assert.False(dispatcher.IsDeleteRecordingSubsetPossible(ied));
			// After Dispose the count call returns -1 and the list returns null instead of
			// throwing.
			Assert.Equal(-1, dispatcher.GetNumberOfRecordings(ied, ref possiblyMore));
			Assert.Null(dispatcher.GetAvailableRecordingsData(ied));
			dispatcher.ExecuteManualTrig(ied);
			dispatcher.DeleteRecordings(ied, new ArrayList());
			// Trigger and delete after Dispose leave the relay untouched: 000V246 stays 0 and the
			// recording count stays 1.
			Assert.Equal("0", relay.Read("000V246"));
			Assert.Equal("1", relay.Read("000M016"));
		}

		//------------------------------------------------------------------
		// The rules and error paths the jobs rest on
		//------------------------------------------------------------------
		[Theory]
		[InlineData("0020", "5")]	// digital only: bit 5
		[InlineData("0024", "2")]	// analog and digital: the analog channel wins
		public void TriggerChannelIsTheLowestSetBit(string word, string channel)
		{
			// The word is read as hex: 0x0020 has only bit 5 set, 0x0024 has bits 2 and 5, and the
			// lowest set bit, 2, is reported.
			connect(null, "000V248=25-01-01 00.00.02.500;0;" + word);

			Assert.Equal(channel, dispatcher.GetAvailableRecordingsData(ied).Rows[0]["TrigChannel"]);
		}

		[Fact]
		public void ParameterTheRelayLacksEndsInPCMToolException()
		{
			bool possiblyMore = true;
			connect("000M016");
			// Without the recording count parameter the count job fails, with the relay error
			// surfacing as this fixed message.
			Assert.Equal("Communication error!", Assert.Throws<PCMToolException>(() => dispatcher.GetNumberOfRecordings(ied, ref possiblyMore)).Message);

			connect("000M020");
			// The list reads 000M020 even though no asserted column shows its value, so dropping
			// it makes the list fail too.
			Assert.Equal("Communication error!", Assert.Throws<PCMToolException>(() => dispatcher.GetAvailableRecordingsData(ied)).Message);
		}
	}

	//------------------------------------------------------------------
	// ASerieHeader.Parse on a header of label and value words
	//------------------------------------------------------------------
	public class ASerieHeaderTests
	{
		[Fact]
		public void ParseDecodesTheHeaderFields()
		{
			byte[] bytes =
			{
				0, 1, 0x00, 0x05,	// analog trigger mask: channels 1 and 3
				0, 2, 0x00, 0x0C,	// digital trigger mask: channels 3 and 4
				0, 3, 0xFF, 0x41,	// misc byte: external trigger bit set
				0, 4, 0x03, 0xE8,	// task samples 1000
				0, 5, 0x00, 0xC8,	// trigger point 200
				0, 6, 0x07, 0xD0,	// recording length 2000
				0, 7, 0xFF, 0x01,	// extension recording
				0xEA, 0xFB,			// hour 10, minute 59 under their masks
				0x75, 0x30,			// 30000 ms
				0xFF, 0x98,			// year 24 under its mask
				0xF5, 0xE1,			// month 5, day 1 under their masks
				0, 0,
				0x00, 0x04			// used analog channels
			};
			ASerieHeader header = new ASerieHeader();

			// Parse takes the header from the Bytes of a PCMFileDescription, so no file is needed.
			header.Parse(new PCMFileDescription { Bytes = bytes });

			// The masks 0x0005 and 0x000C give channels 1 and 3: the lowest set bit, counted from
			// one.
			Assert.Equal(1, header.TriggeringChannelA);
			Assert.Equal(3, header.TriggeringChannelD);
			Assert.Equal(1, header.TriggeringExternal);
			Assert.Equal(1000, header.TaskSamples);
			Assert.Equal(200, header.TriggeringPoint);
			Assert.Equal(2000, header.RecordingLength);
			Assert.True(header.ExtensionRecording);
			Assert.Equal(4, header.UsedAnalogChannels);
			TimeStamp time = header.TriggeringTime;
			// Seconds is compared as a decimal, 30000 ms giving 30.
			Assert.Equal(new object[] { 2024, 5, 1, 10, 59, 30m }, new object[] { time.Year, time.Month, time.Day, time.Hour, time.Minutes, time.Seconds });
		}
	}
}
