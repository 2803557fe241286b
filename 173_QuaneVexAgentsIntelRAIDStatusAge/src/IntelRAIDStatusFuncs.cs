/*
 * Checks Intel RAID health in one of two ways. It can run a VROC command-line tool with "-I" and
 * parse its text into controllers, arrays, volumes and disks. Otherwise it counts error and
 * warning entries from the Intel or LSI sources in the Application event log. The six-parameter
 * getIntelRaidFuncsV2 is the entry point: it clears the shared oldMessage builder, picks a path,
 * and finally copies the builder into result.Message. The helpers below append text to that same
 * builder and add named values to the Result, so they only make sense inside that call. Problems
 * found along the way set result.State to Unknown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

using log4net;
using System.IO;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.Software;
using QuaneVex.Agents.Helpers.ServiceInfo;

namespace QuaneVex.Agents.IntelRAIDStatusAgent
{
	/// <summary>
	/// oldMessage is a field that is reset at the start of each full check, so two checks running
	/// on one instance at the same time would mix their text.
	/// </summary>
	public class IntelRAIDStatusFuncs
	{
		/// <summary>
		/// Logs under the agent's type, so this class's output appears under the same logger name
		/// as IntelRAIDStatusAgent.
		/// </summary>
		private static readonly ILog log4 = LogManager.GetLogger(typeof(IntelRAIDStatusAgent));

		private const string INTEL_MATRIX_SOURCE = "IAANTmon";
        private const string INTEL_RAPID_SOURCE = "IAStorDataMgrSvc";
        private const string INTEL_RAPID_SOURCE_A = "IStorA";
        private const string INTEL_RAPID_SOURCE_B = "IaStor";
        private const string INTEL_RAPID_SOURCE_C = "iaStorA";
        private const string INTEL_RAPID_SOURCE_VROC = "VROC_UI";
        private const string INTEL_RAPID_SOURCE_VROC_B = "IStorB";

		private List<string> smartMonDevices;
        /// <summary>
        /// Event IDs fetched from INTEL_RAPID_SOURCE in the legacy path by ID, apart from the
        /// warning-level setting.
        /// </summary>
        List<int> knownErrorIDs = new List<int> { 7214, 7001};

		/// <summary>
		/// Collects the human-readable report that ends up in result.Message.
		/// </summary>
		private StringBuilder oldMessage= new StringBuilder();

		/// <summary>
		/// These overloads forward to the six-parameter method with true for its second argument,
		/// false for ignoreBBU, and "warn" unless a level string is passed; the ignoreSMART
		/// argument is not forwarded.
		/// </summary>
		[Obsolete("Please use method with 5 parameters instead!", false)]
		public Result getIntelRaidFuncsV2(int days, Result result)
		{
			return getIntelRaidFuncsV2(days, true, "warn", string.Empty, false, result);
		}

        [Obsolete("Please use method with 5 parameters instead!", false)]
		public Result getIntelRaidFuncsV2(int days, string reportLevelEventsRaw, Result result)
		{
            return getIntelRaidFuncsV2(days,true, reportLevelEventsRaw, string.Empty, false, result);
		}

        [Obsolete("Please use method with 5 parameters instead!", false)]
		public Result getIntelRaidFuncsV2(int days, bool ignoreSMART, Result result)
		{
			return getIntelRaidFuncsV2(days, true, "warn", string.Empty, false, result);
		}

        [Obsolete("Please use method with 5 parameters instead!", false)]
		public Result getIntelRaidFuncsV2(int days, bool ignoreSMART, string vrocCLIPath, Result result)
		{
			return getIntelRaidFuncsV2(days, true, "warn", vrocCLIPath, false, result);
		}

		/// <summary>
		/// The checks are ordered: the installed-software gate, then the VROC CLI if a path is
		/// given, then the event log as the default or the fallback.
		/// </summary>
		public Result getIntelRaidFuncsV2(int days,bool disableSmart, string reportLevelEventsRaw, string vroCLIPath, bool ignoreBBU, Result result)
		{
			// Must be reset before any helper runs, so that text from an earlier check on this
			// instance is not carried into this result.
			oldMessage = new StringBuilder();

            bool ignoreWarningEvents = false;
            // The match is case-insensitive and by substring: "Warning" or "WARN" keeps warnings,
            // while "error" limits the query to errors. A null value throws here, before the try
            // block.
            if (!reportLevelEventsRaw.ToLower().Contains("warn"))
            {
                ignoreWarningEvents = true;
            }

			oldMessage.AppendLine("Intel Raid Health Overview");
			oldMessage.AppendLine("------------------------------------");
			try
			{
				OSInformation os = new OSInformation();
				string osVersion = os.getOSVersionString(false);
				log4.Debug("Settings: ");
                log4.Debug("days: " + days.ToString());
                log4.Debug("reportLevelEventsRaw: " + reportLevelEventsRaw);
				log4.Debug("vroCLIPath: " + vroCLIPath);

				// Unknown only when all four detections fail: no VROC event source, no Intel RAID,
				// no Web Console, and no VROC software or service.
				if (!System.Diagnostics.EventLog.SourceExists(INTEL_RAPID_SOURCE_VROC) && !DetectFunctions.hasIntelRaidInstalled() && !DetectFunctions.hasIntelRaidWebConsoleInstalled() && !isVROCSoftwareInstalled())
				{
                    oldMessage.AppendLine("Intel Storage Matrix Manager,Intel Rapid Storage Technology or Intel Raid WebConsole could not be found. Either one of this software must be installed in order to read raid status information");
                    oldMessage.AppendLine();
                    result.State = ResultState.Unknown;
					result.addValue("notInstalled",new ResultValue(ResultState.Unknown));
				}
				else
				{
                    // This only adds a Warning-state value and a hint line; result.State itself is
                    // not changed.
                    if (DetectFunctions.hasIntelRaidWebConsoleInstalled())
                    {
                        oldMessage.AppendLine("--Info: Some raid controllers managed by the Intel Webconsole can also be monitored more detailed by our MegaCLI sensor. You just need to download the latest megacli.exe");
                        result.addValue("megaCLI", new ResultValue(ResultState.Warning));
                    }

					if (System.Diagnostics.EventLog.SourceExists(INTEL_RAPID_SOURCE_VROC))
					{
						log4.Debug("Source exists");
					}
					else
					{
						log4.Debug("Source does not exist!");
					}

					if(!string.IsNullOrEmpty(vroCLIPath))
					{
						bool doFallback=false;
						// The path must exist and end with ".exe" under a case-sensitive
						// comparison, so "cli.EXE" takes the fallback path.
						if(!File.Exists(vroCLIPath) || !vroCLIPath.EndsWith(".exe"))
						{
							doFallback=true;
							result.State=ResultState.Unknown;
							result.addValue("noVrocCLIFnd",new ResultValue(ResultState.Unknown));
							oldMessage.AppendLine("--ERROR: The given CLI could not be found!!");
						}
						else
						{
							result = checkVROCStatus(vroCLIPath, result, ref doFallback);
						}

						// On fallback the event log is still read for its event list, but the
						// state is then forced to Unknown whatever the log shows.
						if (doFallback)
						{
							result = getEventLogStatus(days, ignoreWarningEvents, ignoreBBU, result);
							result.State=ResultState.Unknown;
						}
					}
					else
					{
						// With no CLI path, the event log is the only source of status.
						result = getEventLogStatus(days, ignoreWarningEvents, ignoreBBU, result);
					}
				}
			}
			catch (Exception e)
			{
				// Any exception in detection, the CLI or the log read ends up here, and the report
				// gets a fixed read-failure line after whatever text was already written.
				log4.Error("IntelRaid funcs getting everything", e);
				result.State = (ResultState)ResultState.Unknown;
				oldMessage.AppendLine("Could not read messages from event log");
				result.addValue("unknownErr", new ResultValue((ResultState)ResultState.Unknown));
			}
			// Copied last so that every line appended by the helpers is included.
			result.Message = oldMessage.ToString();
			return result;
		}

		/// <summary>
		/// Picks one main event source, queries the Application log over the last days days, merges
		/// extra sources for the legacy and VROC cases, filters known noise, and reports the
		/// remaining entries.
		/// </summary>
		private Result getEventLogStatus(int days, bool ignoreWarningEvents, bool ignoreBBU, Result result)
		{

			List<QuaneVex.Agents.Helpers.EventLog.EventData> data = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
            string sourceT = string.Empty;
            bool legacySrc = false;
            bool vrocSrc = false;

            // Web Console installs take priority: MR_MONITOR is used when that source is
            // registered, and LSA_MONITOR otherwise.
            if (DetectFunctions.hasIntelRaidWebConsoleInstalled())
            {
                sourceT = "MR_MONITOR";
                if (!System.Diagnostics.EventLog.SourceExists(sourceT))
                {
                    sourceT = "LSA_MONITOR";
                }                
            }
            else if (!System.Diagnostics.EventLog.SourceExists(INTEL_MATRIX_SOURCE) && !System.Diagnostics.EventLog.SourceExists(INTEL_RAPID_SOURCE_VROC))
            {
                //legacy ICH support!
                sourceT = INTEL_RAPID_SOURCE;
                // Reached only when neither the matrix source nor the VROC source is registered.
                // INTEL_RAPID_SOURCE is then queried together with the A, B and C sources and the
                // known-ID query.
                legacySrc = true;
            }
			else if(System.Diagnostics.EventLog.SourceExists(INTEL_RAPID_SOURCE_VROC))
			{
				//VROC support
				sourceT = INTEL_RAPID_SOURCE_VROC;
				vrocSrc = true;
			}
            else
            {
                // Reached when the matrix source exists and the VROC source does not.
                sourceT = INTEL_MATRIX_SOURCE;
            }

			// Used only in messages and values. For example, days = 1 gives 24 and days = 7 gives
			// 168, while days = 0 gives 0 and a zero-length query window.
			var hours = (int)TimeSpan.FromDays(days).TotalHours;
            // The same level choice is repeated for each legacy source below, so every source
            // follows the reportLevelEvents setting.
            if (ignoreWarningEvents)
            {
				data = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", sourceT, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error }, new List<int>());
			}
            else
            {
                data = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", sourceT, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error, EventLevel.Warning }, new List<int>());
            }

            if (legacySrc)
            {
                List<QuaneVex.Agents.Helpers.EventLog.EventData> data2 = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
                if (ignoreWarningEvents)
                {
                    data2 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_A, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error }, new List<int>());
                }
                else
                {
                    data2 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_A, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error, EventLevel.Warning }, new List<int>());
                }

                data.AddRange(data2);

                List<QuaneVex.Agents.Helpers.EventLog.EventData> data3 = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
                if (ignoreWarningEvents)
                {
                    data3 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_B, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error }, new List<int>());
                }
                else
                {
                    data3 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_B, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error, EventLevel.Warning }, new List<int>());
                }

                data.AddRange(data3);

                List<QuaneVex.Agents.Helpers.EventLog.EventData> data4 = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
                if (ignoreWarningEvents)
                {
                    data4 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_C, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error }, new List<int>());
                }
                else
                {
                    data4 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_C, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error, EventLevel.Warning }, new List<int>());
                }

                data.AddRange(data4);

				//Add always events from known ids
				List<QuaneVex.Agents.Helpers.EventLog.EventData> data5 = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
				// Unlike the queries above, this one passes an empty level list plus
				// knownErrorIDs, and does not depend on ignoreWarningEvents.
				data5 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { }, knownErrorIDs);

                data.AddRange(data5);
            }
			if (vrocSrc)
			{
				List<QuaneVex.Agents.Helpers.EventLog.EventData> data2 = new List<QuaneVex.Agents.Helpers.EventLog.EventData>();
				// The second VROC source always asks for both errors and warnings, regardless of
				// ignoreWarningEvents.
				data2 = QuaneVex.Agents.Helpers.EventLog.EventLog.getEventEntries("Application", INTEL_RAPID_SOURCE_VROC_B, new TimeSpan(days, 0, 0, 0), new List<EventLevel>() { EventLevel.Error,EventLevel.Warning }, new List<int>());

				data.AddRange(data2);
			}

			// Taken before any filtering, so the "ERROR: N bad events" text counts removed entries
			// too. For example, 5 fetched with 2 filtered gives the text 5 and the "count" value
			// 3.
			int count = data.Count;

			bool updateNeeded=false;
			// Entries whose message text could not be resolved are dropped, but their presence
			// triggers the driver-update warning below.
			if (data.RemoveAll(item => (item.FullMsg.Contains("Missing localized format string")))>0)
			{
				updateNeeded=true;
			}

            //Remove battery errors
            if (ignoreBBU)
            {
                // Applied after the update check, so battery messages never affect updateNeeded.
                data.RemoveAll(item => (item.FullMsg.Contains("Battery not present") || item.FullMsg.Contains("BBU disabled")));
            }
		

			if(updateNeeded)
			{
				oldMessage.AppendLine("Please update your driver software");
				ResultValue msgValUpdate=new ResultValue(ResultState.Warning);
				msgValUpdate.addValue("hours",hours);
				result.addValue("update",msgValUpdate);
			}

			//Remove all events with id 129 from IStorA
			data.RemoveAll(item => (item.EventCode == 129 && item.EventSource == INTEL_RAPID_SOURCE_A));
			// Events with code 129 from IStorA were removed just above, so they count neither
			// toward this test nor the "count" value. With nothing left, a Healthy "eventCnt" is
			// added and result.State is left as the caller set it.
			if (data.Count == 0)
			{
				//Sounds good, be happy
				ResultValue eventCounter=new ResultValue(ResultState.Healthy);
				eventCounter.addValue("hours",hours);
				result.addValue("eventCnt",eventCounter);
				oldMessage.AppendLine("OK: No bad event occured in the last " + hours.ToString() + " hours");
			}
			else
			{
				// Any remaining entry, warning or error, makes the whole result Unknown.
				result.State = (ResultState)ResultState.Unknown;
				ResultValue eventCounter=new ResultValue(ResultState.Unknown);
				eventCounter.addValue("hours",hours);
				eventCounter.addValue("count",data.Count);
				result.addValue("eventCnt",eventCounter);
				oldMessage.AppendLine("ERROR: " + count.ToString() + " bad events occured in the last " + hours.ToString() + " hours");
				oldMessage.AppendLine();
				oldMessage.AppendLine("Event List:");
				oldMessage.AppendLine("------------------------------------");
				// One Warning-state value is added under the same "eventList" key per event,
				// carrying the local time and the full message.
				foreach (var ev in data)
				{
					ResultValue eventVal=new ResultValue(ResultState.Warning);
					eventVal.addValue("date",ev.EventWritten.ToLocalTime().ToString());
					eventVal.addValue("msg",ev.FullMsg);
					oldMessage.AppendLine("--Time written :" + ev.EventWritten.ToLocalTime().ToString());
					oldMessage.AppendLine("--Message      : " + ev.FullMsg);
					oldMessage.AppendLine();

					result.addValue("eventList",eventVal);
				}
			}

			return result;
		}

		/// <summary>
		/// Runs the CLI, parses its output, and grades each controller. doFallback is set to true
		/// when the tool reports a driver version mismatch or when running or parsing throws. In
		/// that case no controller values are added and the caller reads the event log instead.
		/// </summary>
		private Result checkVROCStatus(string vrocPATH, Result result, ref bool doFallback)
		{
			string res=string.Empty;
			List<Controller> devices=new List<Controller>();

			try
			{
				// The output is matched only as text; an empty string from a failed run yields no
				// controllers instead of an exception.
				res=executeVROCCLI(vrocPATH,"-I");
				if(res.Contains("CLI is incompatible with current Intel VROC driver due to version mismatch"))
				{
					doFallback=true;
					result.State=ResultState.Unknown;
					oldMessage.AppendLine("--ERROR: CLI is incompatible with the current Intel VROC driver!!");
					result.addValue("vrocDrvErr",new ResultValue(ResultState.Unknown));
				}
				else
				{
					devices=parseVROCData(res);
				}
			}
			catch(Exception e)
			{
				// State is not set here; the caller forces Unknown once it sees doFallback.
				doFallback=true;
				oldMessage.AppendLine("--ERROR: Failed to fetch and parse CLI output!!");
				result.addValue("vrocUnknownErr",new ResultValue(ResultState.Unknown));
				log4.Debug("Exception onVROC",e);
				log4.Debug("CLI output: "+res);
			}

			if(!doFallback)
			{
				bool foundController=false;
				List<ResultValue> ctrlVals=new List<ResultValue>();
				int goodItems=0;

				foreach(Controller ctrl in devices)
				{
					// Controllers with no parsed arrays are skipped entirely and count neither as
					// good nor as found.
					if(ctrl.Arrays.Count==0)
					{
						log4.Debug("Skipped ctrl: "+ctrl.Name);
						continue;
					}

					bool arrayBroken=false;
					oldMessage.AppendLine("--Check on controller "+ctrl.Name);
					ResultValue ctrlVal=new ResultValue(ResultState.Warning);
					ctrlVal.addValue("name",ctrl.Name);

					foreach(Array arr in ctrl.Arrays)
					{
						foreach(Disk dsk in arr.Disk)
						{
							ResultValue diskVal=new ResultValue(ResultState.Warning);

							// A disk passes only if its state text is exactly "Normal" or
							// "Standby"; any other value, including an empty one, marks the
							// controller broken.
							if (dsk.Status != "Normal" && dsk.Status != "Standby")
							{
								arrayBroken=true;
								result.State=ResultState.Unknown;
								diskVal.addValue("diskState",ResultState.Unknown);
								oldMessage.AppendLine("--ERROR: Disk "+dsk.ID+" has a bad state:  "+dsk.Status);
							}
							else
							{
								diskVal.addValue("diskState",ResultState.Healthy);
								oldMessage.AppendLine("--OK: Disk "+dsk.ID+" state: "+dsk.Status);
							}

							diskVal.addValue("diskStateStr",dsk.Status);
							diskVal.addValue("diskID",dsk.ID);
							diskVal.addValue("diskAdp",arr.Name);

							ctrlVal.addValue("disks",diskVal);
						}

						foreach(Volume vol in arr.Volumes)
						{
							ResultValue volVal=new ResultValue(ResultState.Warning);

							// Volumes are stricter than disks: only the exact text "Normal"
							// passes.
							if(vol.Status!="Normal")
							{
								arrayBroken=true;
								result.State=ResultState.Unknown;
								volVal.addValue("volState",ResultState.Unknown);
								oldMessage.AppendLine("--ERROR: Volume "+vol.Name+" has a bad state:  "+vol.Status);
							}
							else
							{
								volVal.addValue("volState",ResultState.Healthy);
								oldMessage.AppendLine("--ERROR: OK "+vol.Name+" state: "+vol.Status);
							}

							volVal.addValue("volStateStr",vol.Status);
							volVal.addValue("volName",vol.Name);
							volVal.addValue("volAdp",arr.Name);

							ctrlVal.addValue("vols",volVal);
						}
					}

					// A controller counts as good only when none of its disks or volumes failed.
					if(!arrayBroken)
					{
						goodItems++;
					}

					foundController=true;
					ctrlVals.Add(ctrlVal);
					
				}

				// Also reached when controllers were parsed but all of them had no arrays.
				if(!foundController)
				{
					result.State=ResultState.Unknown;
					result.addValue("noCtrlsFnd",new ResultValue(ResultState.Healthy));
					oldMessage.AppendLine("--ERROR: No controllers found!");
				}
				else
				{
					ResultValue ctrlOVVal=null;
					// For example, two controllers with arrays, one of them broken, give goodItems
					// = 1 and ctrlVals.Count = 2, so the overview value and the result become
					// Unknown.
					if(goodItems!=ctrlVals.Count)
					{
						result.State=ResultState.Unknown;
						ctrlOVVal=new ResultValue(ResultState.Unknown);
					}
					else
					{
						ctrlOVVal=new ResultValue(ResultState.Healthy);
					}

					ctrlOVVal.addValue("succCnt",goodItems);

					// Each controller's value, with its nested disk and volume values, is attached
					// under "items" on the overview value.
					ctrlVals.ForEach(delegate(ResultValue item)
					{
						ctrlOVVal.addValue("items",item);
					});

					result.addValue("vrocCtrlInfo",ctrlOVVal);
				}

			}

			return result;
		}

		/// <summary>
		/// Matches only these exact, case-sensitive names; any other text, including a longer
		/// edition name, returns false.
		/// </summary>
		public bool isOldOS(string os)
		{
			//XP/2003 and all older Windows OS
			if (os == "Windows XP" || os == "Windows XP" || os == "Windows NT 4.0" || os == "Windows Me" || os == "Windows 98" || os == "Windows 2000" || os == "Windows 2000" || os == "Windows 2000 Server" || os == "Windows Server 2003")
			{
				return true;
			}
			return false;
		}

		//**** VROC part

		public static bool isIntelVROC()
		{
			// Depends only on the VROC event source being registered, not on the CLI or the
			// installed software.
			return System.Diagnostics.EventLog.SourceExists(INTEL_RAPID_SOURCE_VROC);
		}

		/// <summary>
		/// Starts the tool hidden with standard output redirected and returns everything it
		/// printed. An empty string is returned when starting or reading fails, and the error is
		/// logged.
		/// </summary>
		private string executeVROCCLI(string path,string cmd)
		{
			string res=string.Empty;
			Process p=new Process();

			try
			{
				ProcessStartInfo startInfo=new ProcessStartInfo(path,cmd);
				startInfo.UseShellExecute=false;
				startInfo.WindowStyle=ProcessWindowStyle.Hidden;
				startInfo.CreateNoWindow=true;
				startInfo.RedirectStandardOutput=true;
				p.StartInfo=startInfo;
				p.Start();
				// Waits at most 30000 ms, that is 30 seconds, before reading the output.
				p.WaitForExit(30000);
				res=p.StandardOutput.ReadToEnd();

				try
				{
					// Cleanup for a process that is still running after the wait; any exception
					// raised here is ignored.
					if(!p.HasExited)
					{
						p.Close();
						p.Kill();
						p=null;
					}
				}
				catch(Exception)
				{}
			}
			catch(Exception e)
			{
				// Also tries to kill the process when starting or reading failed; errors from that
				// attempt are ignored too.
				log4.Error("Intel Raid vroc CLI",e);
				try
				{
					if(!p.HasExited)
					{
						p.Kill();
					}
				}
				catch(Exception)
				{}
			}

			return res;
		}

		/// <summary>
		/// Looks first for the installed program entry, then for the service. An exception in
		/// either lookup counts as not found.
		/// </summary>
		public bool isVROCSoftwareInstalled()
		{
			bool found=false;
			try
			{
				found=InstalledPrograms.isProgramInstalled("Intel(R) Virtual RAID on CPU",string.Empty);
			}
			catch(Exception e)
			{
				log4.Debug("Detection of VROC failed",e);
			}

			if(!found)
			{
				try
				{
					found=Services.IsServiceInstalled("IntelVrocOobAgent");
				}
				catch(Exception e)
				{
					//Do nothing
				}
			}

			return found;
		}

		/// <summary>
		/// Splits the CLI text on controller markers and reads each chunk line by line with flags
		/// for the array, volume and end-device sections. Each value is taken from the text between
		/// the first and second colon and trimmed, so "Name: Vol0" gives "Vol0", while "ID:
		/// 0-0-0:1" gives only "0-0-0".
		/// </summary>
		private List<Controller> parseVROCData(string data)
		{
			List<Controller> cts=new List<Controller>();

			// Text before the first marker becomes its own chunk too, since empty entries are the
			// only ones removed.
			string[] infoCuts=data.Split(new string[]{"--CONTROLLER INFORMATION--"},StringSplitOptions.RemoveEmptyEntries);

			List<string> processableInfoCuts=new List<string>();
			for(int i=0;i<infoCuts.Length;i++)
			{
				String curr=infoCuts[i];
				// Chunks that are a bare newline or report a missing end device are not parsed.
				if(curr!=Environment.NewLine && !curr.Contains("End device does not exist."))
				{
					processableInfoCuts.Add(curr);
				}
			}

			foreach(string singleType in processableInfoCuts)
			{
				string line=string.Empty;

				// Per chunk, the first "Name:" line names the controller; later "Name:" lines are
				// read by section.
				bool ctlNameFnd=true;
				bool isInArray=false;
				bool isInVolume=false;
				bool isInDevice=false;

				Controller currentController=null;
				Array currentArray=null;
				Volume currentVolume=null;
				Disk currentDisk=null;

				using(StringReader sr=new StringReader(singleType))
				{
					while((line=sr.ReadLine())!=null)
					{
						//Flags
						if(line.Contains("--ARRAY INFORMATION--"))
						{
							// The flags are only set by markers; array mode ends once an array is
							// attached, volume mode ends at the end-device marker, and device mode
							// lasts to the end of the chunk.
							isInArray=true;
						}

						if(line.Contains("--VOLUME INFORMATION--"))
						{
							isInVolume=true;
						}

						if(line.Contains("--END DEVICE INFORMATION--"))
						{
							isInDevice=true;
							isInVolume=false;
						}

						//Add info
						if(ctlNameFnd && line.Contains("Name:"))
						{
							// The controller is added to the list as soon as it is named, so later
							// sections attach to it as the last entry.
							currentController=new Controller();
							currentController.Name=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();
							cts.Add(currentController);
							ctlNameFnd=false;
						}

						if(isInArray && line.Contains("Name:"))
						{
							currentArray=new Array();
							currentArray.Name=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();

							// If no controller exists yet, the array is not stored and array mode
							// stays on, so the next "Name:" line starts a new array.
							if(cts.Count>0)
							{
								cts[cts.Count-1].Arrays.Add(currentArray);
								isInArray=false;
							}
						}

						// A volume is stored only when its "State:" line arrives, and it goes to
						// the last array of the last controller; a volume with no state line is
						// never stored.
						if(isInVolume)
						{
							if(line.Contains("Name:"))
							{
								currentVolume=new Volume();
								currentVolume.Name=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();
							}

							if(line.Contains("State:") && currentVolume!=null)
							{
								currentVolume.Status=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();

								// Without a controller that already has an array, a completed
								// volume is dropped.
								if(cts.Count>0 && cts[cts.Count-1].Arrays.Count>0)
								{
									int lastArr=cts[cts.Count-1].Arrays.Count;
									cts[cts.Count-1].Arrays[lastArr-1].Volumes.Add(currentVolume);
								}
							}
						}


						// A disk starts at each "ID:" line and is stored under the last array once
						// its "State:" line is read; "Type:" only fills in the disk already
						// started.
						if(isInDevice)
						{
							if(line.Contains("ID:"))
							{
								currentDisk=new Disk();
								currentDisk.ID=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();
							}

							if(line.Contains("Type:") && currentDisk!=null)
							{
								currentDisk.Type=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();
							}

							if(line.Contains("State:") && currentDisk!=null)
							{
								currentDisk.Status=line.Split(new string[]{":"},StringSplitOptions.None)[1].Trim();

								if(cts.Count>0 && cts[cts.Count-1].Arrays.Count>0)
								{
									int lastArr=cts[cts.Count-1].Arrays.Count;
									cts[cts.Count-1].Arrays[lastArr-1].Disk.Add(currentDisk);
								}
							}
						}
					}
				}
			}

			return cts;
		}
		//**** VROC part

	}

	/// <summary>
	/// Holds one VROC volume's name and state text as parsed from the CLI, both empty until set;
	/// checkVROCStatus compares the state with "Normal".
	/// </summary>
	public class Volume
	{
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name=value;
			}
		}

		public string Status
		{
			get
			{
				return status;
			}
			set
			{
				status=value;
			}
		}

		private string name=string.Empty;
		private string status=string.Empty;
	}
}
