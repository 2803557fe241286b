/*
 * Runs a health check of a Windows server application and reports it as a single Result with a
 * readable text report. The agent reads its parameters in execute and passes them to
 * getSage100Health. That method finds the log folder from a shared logging config file, then
 * checks matching Windows services, error events in the newest trace log files and the number of
 * isolation processes. Trace files are turned into XML by tracerpt in ConvertETLToXML and parsed
 * by ExtractEventsFromXML. Any failing step sets the Result to Critical and adds a named value,
 * while the later checks still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
namespace QuaneVex.Agents.Sage100HealthAgent
{
    /// <summary>
    /// One Critical or Error event read from the tracerpt XML output by ExtractEventsFromXML, later
    /// turned into report lines and result values by getSage100Health.
    /// </summary>
    public class EventLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public int Id { get; set; }
        public int LevelRaw { get; set; }

        public override string ToString()
        {
            // Example output: "Timestamp: 04.03.2025, 14:07, Level: Error(2), ID: 17, Message:
            // ...".
            return $"Timestamp: {Timestamp.ToString("dd.MM.yyyy, HH:mm")}, Level: {Level}({LevelRaw}), ID: {Id}, Message: {Message}";
        }
    }

    /// <summary>
    /// Holds the checks the agent runs; the only instance state is the config file path, which
    /// getProviders and getLogPath both read.
    /// </summary>
    public class Sage100HealthFuncs
    {
        private const string ISOLATION_PROCESS = "Sagede.ApplicationServer.IsolationProcess";
        /// <summary>
        /// Messages of MESSAGE_LIMITER characters or more are cut to their first MESSAGE_LIMITER
        /// characters in ExtractEventsFromXML.
        /// </summary>
        private const int MESSAGE_LIMITER = 300; // We limit the error message to 300 characters
        /// <summary>
        /// Caps how many error events getSage100Health reports; ConvertETLToXML also compares the
        /// ETL file count against it.
        /// </summary>
        private const int MAX_ERROR_MESSAGES = 10;
        /// <summary>
        /// Shared logging service config under the 32-bit common program files folder; its "add"
        /// elements give the logging folder and the provider list.
        /// </summary>
        private string PATH_TO_CONFIG = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86), @"Sage Software Shared\Sagede.Shared.Logging.Service.exe.config");

        /// <summary>
        /// Uses the agent class as logger name, so messages from both classes land under the same
        /// logger.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Sage100HealthAgent));
        /// <summary>
        /// Builds the report for all checks; the checks only run if the incoming result is OK and
        /// the log folder was found. The returned result is the same object that was passed in,
        /// with values added, State raised to Critical on any failure and Message replaced by the
        /// report text.
        /// </summary>
        public Result getSage100Health(bool deleteFile, int minIsoProcs, int maxIsoProcs, bool checkConnectivityService, string guid, bool ignoreETL, Result result)
        {
            // Each agent instance gets its own temporary folder named after its guid, so the
            // temporary XML files of two instances never share paths.
            string tempFolder = PathTools.getDataFolder() + @"\Sage100TempFolder\" + guid;

            StringBuilder sb = new StringBuilder();
            // Services are matched by a case-insensitive prefix on the service name, not the
            // display name.
            string serviceStr = "sage";

            string logPath = string.Empty;

            sb.AppendLine("Sage 100 Health");
            sb.AppendLine("------------------------------------");

            try
            {
                // Resolves to the configured LoggingFolder plus "\Default"; any failure there
                // marks the result Critical and skips every later check.
                logPath = getLogPath("Default");
                log4.Debug($"Using logpath: {logPath}");
            }
            catch
            {
                sb.AppendLine("-ERROR: Could not access sage100 folder and configuration.");
                log4.Debug("Could not access log folder");
                result.addValue("logNotFoundErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // False when the log path failed, or when the caller passed in a result that was not
            // already OK.
            if (result.State == ResultState.OK)
            {
                try
                {
                    try
                    {
                        // Windows Services check
                        sb.AppendLine();
                        sb.AppendLine("Service Overview");
                        sb.AppendLine("------------------------------------");

                        int successCnt = 0;
                        int failedCnt = 0;
                        var resultValues = new List<ResultValue>();

                        log4.Debug($"Check for service sagedeconnectivityclientservice: {checkConnectivityService}");

                        // Walks every installed service; non-matching ones are only closed.
                        foreach (ServiceController sc in ServiceController.GetServices())
                        {
                            if (sc.ServiceName.ToLower().StartsWith(serviceStr))
                            {
                                ResultValue itemRes = null;

                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    // Stopped services whose names contain "developer" or "plugin"
                                    // count as successes, as does the connectivity client service
                                    // when checkConnectivityService is false; all other stopped
                                    // matching services are failures.
                                    if (sc.ServiceName.ToLower().Contains("developer") || sc.ServiceName.ToLower().Contains("plugin") || (sc.ServiceName.ToLower().Contains("sagedeconnectivityclientservice") && !checkConnectivityService))
                                    {
                                        successCnt++;

                                        log4.Debug($"{sc.ServiceName} service detected, probably not active (only ok for developer, plugin or sagedeconnectivityclientservice if checkConnectivityService is disabled)");
                                        sb.AppendLine("--Information: Service " + sc.DisplayName + "(" + sc.ServiceName + ") has state: " + sc.Status.ToString());
                                        itemRes = new ResultValue(ResultState.Information);
                                    }
                                    else
                                    {
                                        sb.AppendLine("--Error: Service " + sc.DisplayName + "(" + sc.ServiceName + ") has a bad state: " + sc.Status.ToString());
                                        result.State = ResultState.Critical;
                                        itemRes = new ResultValue(ResultState.Critical);
                                        failedCnt++;
                                    }

                                }
                                else
                                {
                                    sb.AppendLine("--OK: Service " + sc.DisplayName + "(" + sc.ServiceName + ") has a good state: " + sc.Status.ToString());
                                    itemRes = new ResultValue(ResultState.OK);
                                    successCnt++;
                                }

                                // Each service item records name, display name and status,
                                // whatever its outcome.
                                itemRes.addValue("svcName", sc.ServiceName);
                                itemRes.addValue("dispName", sc.DisplayName);
                                itemRes.addValue("svcState", sc.Status.ToString());
                                resultValues.Add(itemRes);
                            }

                            // Each controller is closed, including those that did not match the
                            // prefix.
                            sc.Close();
                        }

                        // If no service matches the prefix, no svcInfo value is added and the
                        // state stays as it was.
                        if (resultValues.Count > 0)
                        {
                            ResultValue svcOVVal = null;

                            // Example: five matching services with one failing gives succCnt 4,
                            // failCnt 1, so svcInfo and the whole result become Critical.
                            if (successCnt != resultValues.Count)
                            {
                                result.State = ResultState.Critical;
                                svcOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                svcOVVal = new ResultValue(ResultState.OK);
                            }


                            svcOVVal.addValue("succCnt", successCnt);
                            svcOVVal.addValue("failCnt", failedCnt);
                            // Every per-service item is added under the same "items" key of the
                            // overview value.
                            resultValues.ForEach(item =>
                            {
                                svcOVVal.addValue("items", item);
                            });

                            result.addValue("svcInfo", svcOVVal);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error($"sage100 service functions", ex);
                        result.State = ResultState.Critical;
                        result.addValue("svcErr", new ResultValue(ResultState.Critical));
                        sb.AppendLine("--Error: Service information was not available!");
                    }

                    // Event log information

                    if (!ignoreETL)
                    {

                        sb.AppendLine();
                        sb.AppendLine("Event Overview");
                        sb.AppendLine("------------------------------------");

                        var newContent = new List<string>();

                        bool xmlExists = false;


                        // More than three running tracerpt processes only adds an informational
                        // note; the state is not changed by it.
                        Process[] tracerptProcs = Process.GetProcessesByName("tracerpt");

                        if (tracerptProcs.Length > 3)
                        {
                            result.addValue("manyTracrptProcs", new ResultValue(ResultState.Information));
                            sb.AppendLine($"--Information: There are currently {tracerptProcs.Length} tracerpt-processes running. ");
                            sb.AppendLine("-------------- Please end some of the processes since the sensor can't convert the ETL-file properly or might hang.");
                        }

                        try
                        {
                            // ConvertETLToXML returns the two fixed temporary paths on normal
                            // return; paths whose file was not created are skipped later by
                            // ExtractEventsFromXML.
                            newContent = ConvertETLToXML(logPath, tempFolder, deleteFile);

                            if (newContent.Count == 0)
                            {
                                log4.Error($"sage100 functions, Converting ETL to XML");
                                result.State = ResultState.Critical;
                                result.addValue("convertErr", new ResultValue(ResultState.Critical));
                                sb.AppendLine("--Error: Could not convert ETL file to XML!");
                            }
                            else
                            {
                                xmlExists = true;
                                log4.Debug($"Converting successful");
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error($"sage100 functions, Converting ETL to XML", ex);
                            result.State = ResultState.Critical;
                            result.addValue("convertErr", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--Error: Could not convert ETL file to XML!");
                        }


                        // Events are read only after a successful conversion; otherwise the else
                        // branch reports evtReadErr as well.
                        if (xmlExists && newContent.Count <= 2)
                        {
                            log4.Debug($"Found files: {newContent.Count}");

                            try
                            {
                                var errorEvents = new List<ResultValue>();

                                // The list is sorted newest first and holds only level 1
                                // (Critical) and level 2 (Error) entries.
                                List<EventLogEntry> events = ExtractEventsFromXML(newContent);
                                int limitOutput = MAX_ERROR_MESSAGES;

                                foreach (var evt in events)
                                {
                                    // Extracted entries all have level 1 or 2, so each one passes
                                    // this test.
                                    if (evt.LevelRaw < 4)
                                    {
                                        // With MAX_ERROR_MESSAGES 10, events one to ten are
                                        // reported; the eleventh qualifying event adds the note
                                        // that output is limited and ends the loop.
                                        if (limitOutput > 0)
                                        {
                                            var vl = new ResultValue(ResultState.Critical);
                                            // Only the date is kept in the report and in the
                                            // result value, in yyyy.MM.dd form.
                                            vl.addValue("evtTime", evt.Timestamp.ToString("yyyy.MM.dd"));
                                            vl.addValue("evtSeverity", evt.Level);
                                            vl.addValue("evtMessage", evt.Message);

                                            errorEvents.Add(vl);

                                            result.State = ResultState.Critical;
                                            sb.AppendLine("--Error: Event severity: " + evt.Level + ", occured: " + evt.Timestamp.ToString("yyyy.MM.dd"));
                                            sb.AppendLine("---------" + evt.Message);

                                            sb.AppendLine();
                                        }
                                        else
                                        {
                                            sb.AppendLine("");
                                            sb.AppendLine("Information: There might be more events in the eventlist. This output limited. ");
                                            break;
                                        }

                                        limitOutput--;
                                    }
                                }

                                // Any reported event makes errorEvents Critical and holds each
                                // event under the repeated "items" key.
                                if (errorEvents.Count > 0)
                                {
                                    var evtOVVal = new ResultValue(ResultState.Critical);

                                    evtOVVal.addValue("ErrorCnt", errorEvents.Count);
                                    errorEvents.ForEach(item =>
                                    {
                                        evtOVVal.addValue("items", item);
                                    });

                                    result.addValue("errorEvents", evtOVVal);
                                }
                                else
                                {
                                    // Reached when no level 1 or 2 event was found, including when
                                    // no trace file existed to convert.
                                    result.addValue("eventsOk", new ResultValue(ResultState.OK));
                                    sb.AppendLine("--OK: No bad events occured!");
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error($"sage100 functions, Reading events from XML", ex);
                                result.State = ResultState.Critical;
                                result.addValue("evtReadErr", new ResultValue(ResultState.Critical));
                                sb.AppendLine("--Error: Could not read events from temporary created XML file based on ETL file!");
                            }
                        }
                        else
                        {
                            log4.Error($"sage100 functions, Converting or reading ETL / XML Files NOT successful!");
                            result.State = ResultState.Critical;
                            result.addValue("evtReadErr", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--Error: Could not read events from temporary created XML file based on ETL file!");
                        }
                    }


                    // Isolation process check

                    if (minIsoProcs >= 0 && maxIsoProcs >= 0)
                    {
                        // A negative minIsoProcs or maxIsoProcs turns this check off, which the
                        // log calls client mode.
                        sb.AppendLine();
                        sb.AppendLine("Isolation process check");
                        sb.AppendLine("------------------------------------");
                        try
                        {
                            // GetProcessesByName takes the process name without the ".exe"
                            // extension.
                            Process[] isoProcs = Process.GetProcessesByName(ISOLATION_PROCESS);
                            log4.Debug($"Isolation processes detected: {isoProcs.Length} ");

                            // Both bounds are exclusive: with the defaults 15 and 75, counts 16 to
                            // 74 are OK, while 15 or 75 are Critical.
                            if (isoProcs.Length > minIsoProcs && isoProcs.Length < maxIsoProcs)
                            {
                                var isoVal = new ResultValue(ResultState.OK);
                                isoVal.addValue("procCnt", isoProcs.Length);
                                result.addValue("isoProc", isoVal);

                                sb.AppendLine($"--OK: Currently active isolation processes: {isoProcs.Length}  ");
                            }
                            else
                            {
                                result.State = ResultState.Critical;
                                sb.AppendLine($"--Error: Isolation processes active outside the defined threshold values: {isoProcs.Length} ");

                                var isoVal = new ResultValue(ResultState.Critical);
                                isoVal.addValue("procCnt", isoProcs.Length);
                                result.addValue("isoProc", isoVal);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error($"sage100 functions, isolation process check", ex);
                            result.State = ResultState.Critical;
                            result.addValue("IsoProcErr", new ResultValue(ResultState.Critical));
                            sb.AppendLine("--Error: Could not detect isolation processes");
                        }
                    }
                    else
                    {
                        log4.Debug("isolation processes counter check disabled, sensor in client mode");
                    }
                }
                catch (Exception ex)
                {
                    // Catches whatever the inner handlers do not, so the report still ends with a
                    // message and the result is returned.
                    log4.Error("sage100 functions", ex);
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    sb.AppendLine("--Error: An unknown error has occured during the execution of our sage100 health check!");
                }
            }

            // The text report replaces any earlier Message on the result.
            result.Message = sb.ToString();
            return result;
        }

        /// <summary>
        /// Converts the newest one or two .etl files in the log folder to XML with the Windows
        /// tracerpt tool and returns the two fixed output paths. The newest file goes to
        /// temporary-1.xml and the second newest to temporary-2.xml.
        /// </summary>
        public List<string> ConvertETLToXML(string etlFilePath, string xmlFileFolder, bool deleteFile)
        {
            // Index i of the newest ETL list is written to index i of this list, so with a single
            // ETL file only temporary-1.xml is created.
            var xmlFilePath = new List<string> { Path.Combine(xmlFileFolder, "temporary-1.xml"), Path.Combine(xmlFileFolder, "temporary-2.xml") }; // There will be the 1 or two newest files then

            try
            {
                // Create directory when not there
                if (!Directory.Exists(xmlFileFolder))
                {
                    log4.Debug($"Folder {xmlFileFolder} not found, creating... ");
                    Directory.CreateDirectory(xmlFileFolder);
                }
                else
                {
                    // if directory exists, check for older files still there
                    foreach (var xmlFile in xmlFilePath)
                    {
                        if (File.Exists(xmlFile))
                        {
                            // Old output from an earlier run is removed first, so the File.Exists
                            // check after conversion only sees files written in this run.
                            File.Delete(xmlFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Folder or cleanup errors are only logged; conversion still goes ahead.
                log4.Debug("Error while handling temporary XML-files (creating folder or checking for old files) ", ex);
            }

            // Sorted by last write time, newest first; a missing log folder makes GetFiles throw,
            // which the caller reports as convertErr.
            var newestETLFiles = new DirectoryInfo(etlFilePath).GetFiles("*.etl")
                .OrderByDescending(f => f.LastWriteTime).Take(2).ToList();

            // With no ETL files the loop does not run and the two paths are still returned;
            // neither exists, so no events are found.
            for (int i = 0; i < newestETLFiles.Count; i++)
            {
                var etlFile = newestETLFiles[i].FullName;
                var xmlFile = xmlFilePath[i];

                var tracerpt = new Process();

                log4.Debug($"Call tracerpt on {etlFile} for {xmlFile}");

                // Builds a command line such as: tracerpt "<log folder>\a.etl" -o "<temp
                // folder>\temporary-1.xml" -of XML, with quotes so paths containing spaces
                // survive.
                var startInfo = new ProcessStartInfo("tracerpt", "\"" + etlFile + "\" -o \"" + xmlFile + "\" -of XML");
                Stopwatch s = new Stopwatch();
                s.Start();
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;   // No more cmd windows come up - Hiding the window
                startInfo.RedirectStandardOutput = true;
                tracerpt.StartInfo = startInfo;
                tracerpt.Start();

                // Waits without a timeout, so a tracerpt that never ends also blocks this check.
                tracerpt.WaitForExit();
                tracerpt.Close();
                s.Stop();
                log4.Debug($"Converting took {s.ElapsedMilliseconds.ToString()} ms");

                // A missing output file throws, which skips any remaining ETL file; the caller
                // reports it as convertErr.
                if (File.Exists(xmlFile))
                {
                    log4.Debug($"File created: {xmlFile}");
                }
                else
                {
                    log4.Debug($"File NOT created: {xmlFile}");
                    throw new Exception($"File not created in {xmlFile}!");
                }
            }

            if (deleteFile)
            {
                log4.Debug($"Deleting ETL File now except for the newest two files (if we delete all of them the sensor won't find any files if there was no server restart)");

                var newFiles = new DirectoryInfo(etlFilePath).GetFiles("*.etl")
                     .OrderByDescending(f => f.LastWriteTime).ToList();

                log4.Debug($"Found {newFiles.Count} ETL files, will delete the ");

                if (newFiles.Count > MAX_ERROR_MESSAGES)
                {
                    foreach (var file in newFiles)
                    {
                        try
                        {
                            if (!newestETLFiles.Contains(file))
                            {
                                log4.Debug($"Deleting disabled hardcoded for further investigations: {file}");
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug($"Could not delete ETL File {file}", ex);
                        }
                    }
                }
            }

            return xmlFilePath;
        }

        /// <summary>
        /// Reads every given XML file that exists, keeps Critical and Error events, and returns
        /// them newest first. A file that does not exist is skipped, so an empty list means either
        /// no such events or no files.
        /// </summary>
        public List<EventLogEntry> ExtractEventsFromXML(List<string> xmlFiles)
        {
            var eventList = new List<EventLogEntry>();

            foreach (var xmlFile in xmlFiles)
            {
                log4.Debug($"Checking {xmlFile}");

                if (File.Exists(xmlFile))
                {
                    XDocument doc;

                    // Open with sharing rights
                    using (var fs = new FileStream(xmlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        doc = XDocument.Load(xmlFile);
                    }

                    // tracerpt writes events in the Windows event schema namespace, so every
                    // element name must be qualified with it or nothing matches.
                    var ns = (XNamespace)"http://schemas.microsoft.com/win/2004/08/events/event";

                    // Per Event it takes the first Level, EventID, TimeCreated SystemTime
                    // attribute and Data text. The int? casts give null when an element is missing
                    // and throw FormatException on non-numeric text, which the caller reports as
                    // evtReadErr. Events without a Level are dropped.
                    var entries = doc.Descendants(ns + "Event")
                       .Select(e => new
                       {
                           Level = (int?)e.Descendants(ns + "Level").FirstOrDefault(),
                           Id = (int?)e.Descendants(ns + "EventId").FirstOrDefault(),
                           TimeCreated = e.Descendants(ns + "TimeCreated").FirstOrDefault()?.Attribute("SystemTime")?.Value,
                           Message = e.Descendants(ns + "Data").FirstOrDefault()?.Value
                       })
                       .Where(e => e.Level != null)
                       .ToList();


                    // Only Critical and Error events
                    foreach (var entry in entries)
                    {

                        string severity;

                        // Only level 1 (Critical) and level 2 (Error) are kept; levels 3 and up,
                        // such as Warning and Information, are skipped.
                        if (entry.Level.Value < 3 && entry.Level.Value > 0)
                        {


                            switch (entry.Level.Value)
                            {
                                case 1:
                                    severity = "Critical";
                                    break;
                                case 2:
                                    severity = "Error";
                                    break;
                                default:
                                    severity = "Informational";
                                    break;
                            }

                            // An unparseable or missing time leaves DateTime.MinValue, which sorts
                            // such entries last.
                            DateTime.TryParse(entry.TimeCreated, out var tm);

                            var evtLE = new EventLogEntry()
                            {
                                Level = severity,
                                LevelRaw = entry.Level.Value,
                                Timestamp = tm
                            };

                            if (entry.Id != null)
                            {
                                evtLE.Id = entry.Id.Value;
                            }

                            if (entry.Message != null)
                            {
                                // Example: a 450-character message keeps its first 300 characters;
                                // a 299-character message is kept whole.
                                if (entry.Message.Length < MESSAGE_LIMITER)
                                {
                                    evtLE.Message = entry.Message;
                                }
                                else
                                {
                                    evtLE.Message = entry.Message.Substring(0, MESSAGE_LIMITER);
                                }
                            }
                            else
                            {
                                // Fixed text when the event has no Data element.
                                evtLE.Message = "no message provided";
                            }

                            eventList.Add(evtLE);
                        }
                    }
                }
                else
                {
                    log4.Debug($"File {xmlFile} does not exist, stepping over. ");
                }

            }


            try
            {
                // Newest first, so the events reported first by getSage100Health are the most
                // recent ones.
                eventList = eventList.OrderByDescending(e => e.Timestamp).ToList();
            }
            catch { }

            return eventList;
        }

        /// <summary>
        /// Maps each provider Name to its SessionId from the "add" elements under "providers" in
        /// the config file. A missing file throws FileNotFoundException. Read errors, a duplicate
        /// name or a null name make Dictionary.Add or the load throw; that is only logged, and the
        /// entries added so far are returned.
        /// </summary>
        public Dictionary<string, string> getProviders()
        {
            var providerList = new Dictionary<string, string>();

            if (!File.Exists(PATH_TO_CONFIG))
            {
                log4.Debug("Could not find config file");
                throw new FileNotFoundException("Could not find config file");
            }

            try
            {
                var providerConfig = XDocument.Load(PATH_TO_CONFIG)
                                .Descendants("providers")
                                .Descendants("add")
                                .Select(p => new ProviderInfo
                                {
                                    Name = p.Attribute("Name")?.Value,
                                    SessionId = p.Attribute("SessionId")?.Value
                                }).ToList();

                foreach (var provider in providerConfig)
                {
                    providerList.Add(provider.Name, provider.SessionId);
                }
            }
            catch (Exception e)
            {
                log4.Debug("Could not read config file", e);
            }

            return providerList;
        }

        /// <summary>
        /// Takes the value of the first "add" element anywhere in the config whose key is
        /// LoggingFolder and appends the provider name. Example: "D:\Logs" with "Default" gives
        /// "D:\Logs\Default". With no such key the folder is null and Path.Combine throws, which
        /// getSage100Health treats like an unreadable config.
        /// </summary>
        public string getLogPath(string selectedProvider = "Default")
        {
            string logFolderPath = String.Empty;
            try
            {
                logFolderPath = XDocument.Load(PATH_TO_CONFIG)
                                .Descendants("add")
                                .FirstOrDefault(x => (string)x.Attribute("key") == "LoggingFolder")?
                                .Attribute("value")?.Value;
            }
            catch (Exception e)
            {
                log4.Debug("Could not read config file for generating log path", e);
                throw e;
            }

            return Path.Combine(logFolderPath, selectedProvider);
        }

        /// <summary>
        /// Holds one provider entry while getProviders builds its dictionary.
        /// </summary>
        private class ProviderInfo
        {
            public string Name { get; set; }
            public string SessionId { get; set; }
        }
    }

    [Agent("Sage100HealthAgent", "363AE0BD-B859-45F7-9AE5-4E8354120175", true, Author = "Sample Author", Version = "1.0", CreateDate = "04.02.2025", Category = "Operating System")]
    public class Sage100HealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(Sage100HealthAgent));

        /// <summary>
        /// One function object per agent instance, shared by execute and getRemoteData.
        /// </summary>
        private Sage100HealthFuncs funcs = new Sage100HealthFuncs();

        /// <summary>
        /// Reads the optional parameters, falls back to defaults for missing ones, runs the health
        /// check and adds a summary value holding the final state.
        /// </summary>
        public override Result execute()
        {
            Result res = new Result("main", 100, Guid);
            var deleteFile = false;
            var scSensor = true;
            // Default isolation process bounds: more than 15 and fewer than 75 processes count as
            // OK.
            var minIsoProcs = 15;
            var maxIsoProcs = 75;

            try
            {
                if (!isParameterEmpty("deleteFile"))
                {
                    // Boolean.Parse accepts only "true" or "false" in any case; other text throws
                    // into the outer catch, so no check runs and unknownInitErr is set.
                    deleteFile = Boolean.Parse(Parameter["deleteFile"]);
                }

                if (!isParameterEmpty("checkConnectivityService"))
                {
                    scSensor = Boolean.Parse(Parameter["checkConnectivityService"]);
                }

                // If either bound fails to parse, both go back to the defaults. Example: min "20"
                // with max "abc" gives 15 and 75, not 20 and 75.
                try
                {
                    if (!isParameterEmpty("minIsoProcs"))
                    {
                        minIsoProcs = int.Parse(Parameter["minIsoProcs"]);
                    }

                    if (!isParameterEmpty("maxIsoProcs"))
                    {
                        maxIsoProcs = int.Parse(Parameter["maxIsoProcs"]);
                    }
                }
                catch
                {
                    minIsoProcs = 15;
                    maxIsoProcs = 75;
                }

                var ignoreETL = false;

                if (!isParameterEmpty("ignoreETL"))
                {
                    ignoreETL = Boolean.Parse(Parameter["ignoreETL"]);
                }

                // The agent's Guid names the temporary folder used for the XML files.
                var guid = Guid;

                // The same result object is passed in and returned, carrying every value the
                // checks added.
                res = funcs.getSage100Health(deleteFile, minIsoProcs, maxIsoProcs, scSensor, guid, ignoreETL, res);
            }
            catch (Exception ex)
            {
                log4.Error("ServiceHealth action", ex);
                res.State = ResultState.Critical;
                res.Message = "--ERROR: An unknown error has occured during the initialisation of our windows service health check!";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // The summary value repeats the final overall state, Critical if any check failed.
            ResultValue resVal = new ResultValue(res.State);
            res.addValue("summary", resVal);

            log4.Debug($"Sage 100 RAW: {res.ToString()}");

            return res;
        }

        /// <summary>
        /// Returns the provider name to session id pairs from the config file; the information
        /// argument is not used. A missing config file sets an error on the returned data instead
        /// of throwing.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            {
                RemoteData data = new RemoteData();

                try
                {
                    var provList = funcs.getProviders();
                    foreach (var prov in provList)
                    {
                        data.addValue(prov.Key, prov.Value);
                    }
                }
                catch (Exception ex)
                {
                    data.setError("ERROR - Could not read providers");
                    log4.Error("Remote call, can't get any providers", ex);
                }

                return data;
            }
        }

        /// <summary>
        /// Offers one configuration for this agent type; any exception while building it gives an
        /// empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();

            try
            {

                AgentConfiguration agentConf = new AgentConfiguration(base.AgentType, "Sage100 Health Agent", 360);
                ret.Add(agentConf);

            }
            catch (Exception)
            {
            }

            return ret;

        }
    }
}
