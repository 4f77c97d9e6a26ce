// The example host: does the host's part for the plug-in. It builds a navigator tree with the
// relay of a text file behind the IED, registers "UMS", loads the dispatcher, subscribes its
// events and runs the commands in order on the one relay.
using System;
using System.Collections;
using System.Data;
using System.IO;

using DRAVEVIO.PCM.Communication;
using DRAVEVIO.PCM.Data.EnumTypes;
using DRAVEVIO.PCM.DRCON;
using DRAVEVIO.PCM.PCMInterfaces;
using DRAVEVIO.PCM.PCMInterfaces.Tools.DRInterfaces;
using DRAVEVIO.PCM.Utility.Exceptions;

namespace DRAVEVIO.PCM.Example
{
	internal class Program
	{
		//------------------------------------------------------------------
		// Main()
		//------------------------------------------------------------------
		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: Example <relay file> [count|list|trigger|clearleds|upload <path> [id...]|delete [id...]|mapfile]...");
				return 1;
			}

			PCMKernel kernel = new PCMKernel();
			kernel.Register("UMS", new UserManagement("operator"));
			NavigatorObject substation = new NavigatorObject("Substation", DataStructureObjectType.SUBSTATION, null, kernel, null);
			NavigatorObject stationUnit = new NavigatorObject("Station unit 1", DataStructureObjectType.StationUnit, substation, kernel, null);
			NavigatorObject ied = new NavigatorObject("Feeder relay", DataStructureObjectType.IED, stationUnit, kernel, new Relay(File.ReadAllLines(args[0])));

			DRCommDispatcherASerie plugin = new DRCommDispatcherASerie();
			IPCMDRDispatcher dispatcher = plugin;
			dispatcher.OnExecuteManualTrig += delegate(IPCMNavigatorStructureObject nso) { Console.WriteLine("event: manual trigger executed on " + nso.Caption); };
			dispatcher.onClearLEDs += delegate(IPCMNavigatorStructureObject nso) { Console.WriteLine("event: LEDs cleared on " + nso.Caption); };
			dispatcher.onDeleteRecording += delegate(IPCMNavigatorStructureObject nso) { Console.WriteLine("event: recording deleted on " + nso.Caption); };
			dispatcher.onUploadIEDRecording += delegate(IPCMNavigatorStructureObject nso, string id) { Console.WriteLine("event: recording " + id + " uploaded from " + nso.Caption); };

			int i = 1;
			while (i < args.Length)
			{
				string command = args[i++];
				string path = null;
				if ((command == "upload") && (i < args.Length))
				{
					path = args[i++];
				}
				ArrayList ids = new ArrayList();
				int id;
				while ((i < args.Length) && int.TryParse(args[i], out id))
				{
					ids.Add(args[i++]);
				}

				try
				{
					run(dispatcher, ied, command, path, ids);
				}
				catch (PCMToolException exc)
				{
					Console.WriteLine(command + " failed: " + exc.Message);
				}
			}

			plugin.Dispose();
			return 0;
		}

		//------------------------------------------------------------------
		// run() - one command
		//------------------------------------------------------------------
		private static void run(IPCMDRDispatcher dispatcher, IPCMNavigatorStructureObject ied, string command, string path, ArrayList ids)
		{
			switch (command)
			{
				case "count":
					if (!dispatcher.IsNumberOfRecordingsAvailable(ied))
					{
						Console.WriteLine("count: not available on this relay");
						break;
					}
					bool possiblyMore = true;
					int count = dispatcher.GetNumberOfRecordings(ied, ref possiblyMore);
					Console.WriteLine("recordings: " + count + " (possibly more: " + possiblyMore + ")");
					break;

				case "list":
					DataTable table = dispatcher.GetAvailableRecordingsData(ied);
					foreach (DataRow row in table.Rows)
					{
						foreach (DataColumn column in table.Columns)
						{
							Console.WriteLine(column.ColumnName + "=" + row[column]);
						}
					}
					Console.WriteLine("recordings listed: " + table.Rows.Count);
					break;

				case "trigger":
					if (!dispatcher.IsExecuteManualTrigPossible(ied))
					{
						Console.WriteLine("trigger: not possible on this relay");
						break;
					}
					dispatcher.ExecuteManualTrig(ied);
					break;

				case "clearleds":
					if (!dispatcher.IsClearLEDsPossible(ied))
					{
						Console.WriteLine("clearleds: not possible on this relay");
						break;
					}
					dispatcher.ClearLEDs(ied);
					break;

				case "upload":
					if (!dispatcher.IsUploadIEDRecordingSubsetPossible(ied))
					{
						Console.WriteLine("upload: not possible on this relay");
						break;
					}
					if (ids.Count > 0)
					{
						dispatcher.UploadIEDRecordings(ied, ids, path);
					}
					else
					{
						dispatcher.UploadIEDRecordings(ied, path);
					}
					break;

				case "delete":
					if (!dispatcher.IsDeleteRecordingSubsetPossible(ied))
					{
						Console.WriteLine("delete: not possible on this relay");
						break;
					}
					// The relay keeps one recording; the list overload deletes it and tells the
					// subscribers.
					dispatcher.DeleteRecordings(ied, ids);
					break;

				case "mapfile":
					if (!dispatcher.IsMapFileAvailable(ied))
					{
						Console.WriteLine("mapfile: no map file for this relay");
						break;
					}
					Console.WriteLine("map file: " + dispatcher.GetMapFile(ied));
					break;

				default:
					Console.WriteLine("unknown command: " + command);
					break;
			}
		}
	}
}
