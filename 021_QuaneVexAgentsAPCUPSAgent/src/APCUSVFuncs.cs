/*
 * Builds the UPS health report. It first confirms that the PowerChute event log source exists and
 * warns if the source wrote nothing in the last 30 days. If the result state is still Ok after
 * that, it reads the installed version from the registry and locates the install folder. It then
 * parses the last DataLog line for time, load and temperature, checks the battery replacement date
 * and sorts recent Application log events from that source into negative and positive. Each stage
 * adds named values to the caller's result and may raise its state to Critical. Readable text
 * builds up in one StringBuilder, which becomes result.Message at the end. The two shorter
 * overloads fill in defaults and delegate to the full one.
 */
using System;
using System.Text;
using System.Collections.Generic;
using log4net;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.EventLog;

namespace QuaneVex.Agents.APCUPSAgent
{
    class APCUSVFuncs
    {
        /// <summary>
        /// Codes listed here count as negative for events below the Error, Warning and Critical
        /// levels, unless ignoreWarnings is set. Events at those three levels are negative whatever
        /// their code.
        /// </summary>
        public List<int> badEventIDs =
            new List<int>() {
                1050
            };

        /// <summary>
        /// Uses the agent class as the logger name, so output from both classes appears under one
        /// category.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(APCUPSAgent));

        /// <summary>
        /// Name of the event source that is checked for existence and used to filter Application
        /// log entries.
        /// </summary>
        public const string SOURCE_APC = "APCPBEAgent";

        public QuaneVex.DataTypes.Agents.Result getAPCUPSInformation(double hoursToCheck, QuaneVex.DataTypes.Agents.Result result)
        {
            // A maxTemp of -1 turns off the temperature limit.
            return getAPCUPSInformation(hoursToCheck, -1, result);
        }

        public QuaneVex.DataTypes.Agents.Result getAPCUPSInformation(double hoursToCheck, int maxTemp, QuaneVex.DataTypes.Agents.Result result)
        {
            // Passes the text -1 as the battery date, which skips both battery checks, and keeps
            // warning events counted.
            return getAPCUPSInformation(hoursToCheck, maxTemp, false, "-1", result);
        }

        public QuaneVex.DataTypes.Agents.Result getAPCUPSInformation(double hoursToCheck, int maxTemp, bool ignoreWarnings, string battReplDate, QuaneVex.DataTypes.Agents.Result result)
        {
            // Everything appended here replaces result.Message at the end, overwriting any earlier
            // message on the result.
            StringBuilder infosb = new StringBuilder();
            infosb.AppendLine("APC UPS Information");
            infosb.AppendLine("-----------------------------------");

            try
            {
                // A missing source sets Critical, and the Ok gate below then skips every later
                // stage.
                if (!System.Diagnostics.EventLog.SourceExists(SOURCE_APC))
                {
                    result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                    result.addValue("noSource", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));

                    infosb.AppendLine("--Error: The APC software is not installed! Please make sure the APC PowerChute Pro software is installed on your system and is configured to write important events to the windows event log.");
                    infosb.AppendLine();
                }
                else if (EventLog.getEventEntries("Application", SOURCE_APC, new TimeSpan(30, 0, 0, 0)).Count == 0)
                {
                    // Only an Info value and a hint are added and the state is left unchanged, so
                    // the full check still runs.
                    infosb.AppendLine("--INFO: We could not find any ups events for the last 30 days! Please make sure that your APC software is correctly configured to write important events to the windows event log!");
                    result.addValue("configInfo", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Info));
                    infosb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                log4.Error("APC UPS basic, init", ex);
                result.State = QuaneVex.DataTypes.Agents.ResultState.Critical;
                result.addValue("unknownInitErr", new QuaneVex.DataTypes.Agents.ResultValue(QuaneVex.DataTypes.Agents.ResultState.Critical));
                infosb.AppendLine("--An unknown error occured during the initialisation of our APC UPS check");
            }

            // All later stages run only when the state is Ok. This includes the state the caller
            // passed in, not just the outcome of the source check.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // Set when a version is found under the Serial Shutdown key. It tells
                    // getAPCPowerChutePath which agent key to read the install folder from.
                    bool newPath = false;
                    try
                    {
                        //Version auslesen
                        string version = string.Empty;
                        // The 32-bit registry view is searched first. Within a view, Serial
                        // Shutdown is tried only when no version has been found so far.
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        {
                            using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\APC\\PowerChute Business Edition\\agent"))
                            {
                                if (subKey != null)
                                    version = subKey.GetValue("Version", "").ToString();
                            }
                            log4.Debug("version: " + version);
                            if (string.IsNullOrEmpty(version))
                            {
                                log4.Debug("using new");
                                using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\APC\\PowerChute Serial Shutdown\\agent"))
                                {
                                    if (subKey != null)
                                    {
                                        version = subKey.GetValue("Version", "").ToString();
                                        newPath = true;
                                    }
                                }
                            }
                        }

                        // The 64-bit view is searched even after a hit in the 32-bit view, so a
                        // Business Edition version found here overwrites the earlier one. Serial
                        // Shutdown is tried here only if version is still empty, and newPath keeps
                        // any true value set earlier.
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\APC\\PowerChute Business Edition\\agent"))
                            {
                                if (subKey != null)
                                    version = subKey.GetValue("Version", "").ToString();
                            }

                            log4.Debug("version: " + version);
                            if (string.IsNullOrEmpty(version))
                            {
                                log4.Debug("using new");
                                using (RegistryKey subKey = baseKey.OpenSubKey("SOFTWARE\\APC\\PowerChute Serial Shutdown\\agent"))
                                {
                                    if (subKey != null)
                                    {
                                        version = subKey.GetValue("Version", "").ToString();
                                        newPath = true;
                                    }
                                }
                            }
                        }

                        log4.Debug("version: " + version);
                        // The version is reported only if one of the lookups produced text.
                        // Registry errors are swallowed, so version detection never stops the
                        // check.
                        if (!string.IsNullOrEmpty(version))
                        {
                            ResultValue ver = new ResultValue(ResultState.Info);
                            ver.addValue("vers", version);
                            result.addValue("versionInfo", ver);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // An empty path means no key or no usable value. It skips the whole
                    // environment block: load and temperature reporting, the freshness check,
                    // measurements and the first battery check.
                    string path = getAPCPowerChutePath(newPath);
                    log4.Debug("Path found: " + path);

                    if (!string.IsNullOrEmpty(path))
                    {
                        //Infos der DataLog in Abhängigkeit von der Temperate
                        object[] info = getUPSEnvInfo(path);

                        // info holds [0] the last log time as a DateTime, [1] the load text and
                        // [2] the temperature text. If getUPSEnvInfo failed, all three are null
                        // and the ToString calls throw into the debug-only catch below.
                        ResultValue envValue = new ResultValue(ResultState.Info);
                        envValue.addValue("date", info[0].ToString());
                        envValue.addValue("load", info[1].ToString());

                        infosb.AppendLine("--INFO: Last realtime data is from " + info[0].ToString());
                        infosb.AppendLine("--INFO: UPS Load is " + info[1].ToString() + "%");

                        bool isOk = true;

                        // With maxTemp at 0 or below, the raw temperature text is reported as Info
                        // without being compared.
                        if (maxTemp > 0)
                        {
                            // If the text fails to parse, temp keeps -50, which is below any
                            // positive limit. For example, with maxTemp 40 it is reported as OK at
                            // -50C.
                            double temp = -50;
                            try
                            {
                                temp = QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(info[2].ToString());

                            }
                            catch (FormatException e)
                            {
                                log4.Debug("Parsing error temperature: " + info[2].ToString(), e);
                            }

                            // The comparison is strict: with maxTemp 40, a reading of 40 is OK and
                            // 40.5 is Critical.
                            if (temp > maxTemp)
                            {
                                infosb.AppendLine("--ERROR: Temperature is " + temp.ToString() + "C");
                                infosb.AppendLine();

                                result.State = ResultState.Critical;
                                envValue.addValue("tempState", ResultState.Critical);
                                isOk = false;
                            }
                            else
                            {
                                infosb.AppendLine("--OK: Temperature is " + temp.ToString() + "C");
                                infosb.AppendLine();

                                envValue.addValue("tempState", ResultState.Ok);
                            }
                        }
                        else
                        {
                            infosb.AppendLine("--INFO: Temperature is " + info[2].ToString() + "C");
                            infosb.AppendLine();

                            envValue.addValue("tempState", ResultState.Info);
                        }

                        //DateCheck
                        DateTime lastLogTime = DateTime.Parse(info[0].ToString());
                        // The last data line must be under 24 hours old. For example, a line
                        // written 30 hours ago sets lastLogTimeState and the whole result to
                        // Critical.
                        if (DateTime.Now.AddDays(-1) < lastLogTime)
                        {
                            envValue.addValue("lastLogTimeState", ResultState.Ok);
                        }
                        else
                        {
                            envValue.addValue("lastLogTimeState", ResultState.Critical);
                            isOk = false;
                            result.State = ResultState.Critical;
                        }

                        envValue.addValue("temp", info[2].ToString());
                        // summaryState combines only the temperature and freshness checks; load is
                        // reported but never judged.
                        if (isOk)
                        {
                            envValue.addValue("summaryState", ResultState.Ok);
                        }
                        else
                        {
                            envValue.addValue("summaryState", ResultState.Critical);
                        }

                        result.addValue("envInfo", envValue);

                        //Batterie-Revision
                        if (!battReplDate.Equals("-1"))
                        {
                            // This is the first of two battery checks. It adds battReplace with
                            // battReplDateState and does not change result.State. Any date earlier
                            // than now counts as expired. DateTime.Parse uses the current culture,
                            // and text it cannot read throws into the debug-only catch below.
                            ResultValue batt = null;
                            DateTime now = DateTime.Now;
                            if (DateTime.Parse(battReplDate) < now)
                            {
                                batt = new ResultValue(ResultState.Critical);

                                infosb.AppendLine("--ERROR: Expiry Date is over ");
                                batt.addValue("battReplDateState", ResultState.Critical);
                            }
                            else
                            {
                                batt = new ResultValue(ResultState.Ok);

                                infosb.AppendLine("--OK: Expiry Date is not over ");
                                batt.addValue("battReplDateState", ResultState.Ok);
                            }

                            batt.addValue("battReplDateStr", battReplDate);

                            result.addValue("battReplace", batt);
                        }

                        // Load and temperature are also stored as numbers. If the temperature
                        // fails to parse, MeasurementValues is left holding only Load before
                        // control reaches the catch.
                        result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Number);
                        result.MeasurementValues.setValue("Load", (float)QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(info[1].ToString()));
                        result.MeasurementValues.setValue("Temp", (float)QuaneVex.Agents.Helpers.Windows.DoubleParser.parseDouble(info[2].ToString()));
                    }

                }
                catch (Exception ex)
                {
                    // Failures in the environment or first battery stage are logged at debug level
                    // only. They leave the state unchanged and the event analysis still runs.
                    log4.Debug("USV analyze exception", ex);
                }

                //Log Analyse
                try
                {
                    // Only entries from this source in the Application log within the last
                    // hoursToCheck hours are examined.
                    List<EventData> events = EventLog.getEventEntries(
                                    "Application",
                                    SOURCE_APC,
                                    TimeSpan.FromHours(hoursToCheck));

                    // Finding no entries in the window is OK and adds noEvents instead of evSum.
                    if (events.Count == 0)
                    {
                        ResultValue val = new ResultValue(ResultState.Ok);
                        val.addValue("hours", hoursToCheck);

                        result.addValue("noEvents", val);

                        infosb.AppendLine("--OK: No bad events occured in the last " + hoursToCheck.ToString() + " hours!");
                    }
                    else
                    {
                        // Sorting newest first means the nine-entry caps below keep the most
                        // recent events.
                        events.Sort((EventData a, EventData b) => { return b.EventWritten.CompareTo(a.EventWritten); });

                        StringBuilder goodEvent = new StringBuilder();
                        StringBuilder badEvent = new StringBuilder();
                        int badEvents = 0;
                        int goodEvents = 0;

                        bool conloss = false;
                        ResultValue rVal;
                        foreach (EventData evnt in events)
                        {
                            // ignoreWarnings does not affect these levels; it applies only to the
                            // listed codes in the next branch.
                            if (evnt.EventLevelState == EventLevel.Error || evnt.EventLevelState == EventLevel.Warning || evnt.EventLevelState == EventLevel.Critical)
                            {
                                badEvents++;
                                // A lost connection is detected by a case-insensitive text match.
                                // It adds only an Info value later, although the event itself
                                // already counts as negative.
                                if (evnt.FullMsg.ToLower().Contains("lost communication with ups"))
                                {
                                    conloss = true;
                                }


                                // Only the first nine negative events, counter values 1 to 9, are
                                // detailed. The first one always sets Critical, so any negative
                                // event makes the result Critical. For example, 12 negative events
                                // give nine negEvents values and a count of 12.
                                if (badEvents < 10)
                                {
                                    ResultValue neg = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    neg.addValue("date", evnt.EventWritten.ToString());
                                    neg.addValue("msg", evnt.FullMsg);
                                    neg.addValue("id", evnt.EventCode);
                                    result.addValue("negEvents", neg);

                                    badEvent.AppendLine("--Error: Event with ID " + evnt.EventCode.ToString() + " occured on " + evnt.EventWritten.ToString());
                                    badEvent.AppendLine("---------------Msg:" + evnt.FullMsg);
                                    badEvent.AppendLine();
                                }
                            }
                            else if (badEventIDs.Contains(evnt.EventCode) && !ignoreWarnings)
                            {
                                // Listed codes at non-error levels are handled like errors. With
                                // ignoreWarnings set they fall through to the positive branch
                                // instead.
                                badEvents++;
                                if (badEvents < 10)
                                {
                                    ResultValue neg = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    neg.addValue("date", evnt.EventWritten.ToString());
                                    neg.addValue("msg", evnt.FullMsg);
                                    neg.addValue("id", evnt.EventCode);
                                    result.addValue("negEvents", neg);

                                    badEvent.AppendLine("--Error: Event with ID " + evnt.EventCode.ToString() + " occured on " + evnt.EventWritten.ToString());
                                    badEvent.AppendLine("---------------Msg:" + evnt.FullMsg);
                                    badEvent.AppendLine();
                                }
                            }
                            else
                            {
                                // Every other event is positive. The same nine-entry cap applies,
                                // and positive events never change the state.
                                goodEvents++;
                                if (goodEvents < 10)
                                {
                                    ResultValue pos = new ResultValue(ResultState.Info);
                                    pos.addValue("date", evnt.EventWritten.ToString());
                                    pos.addValue("msg", evnt.FullMsg);
                                    pos.addValue("id", evnt.EventCode);
                                    result.addValue("posEvents", pos);

                                    goodEvent.AppendLine("--INFO: Event with ID " + evnt.EventCode.ToString() + " occured on " + evnt.EventWritten.ToString());
                                    goodEvent.AppendLine("---------------Msg:" + evnt.FullMsg);
                                    goodEvent.AppendLine();
                                }
                            }
                        }

                        // These totals include events beyond the nine detailed per category.
                        infosb.AppendLine(goodEvents.ToString() + " positive and " + badEvents.ToString() + " negative events found in the last " + hoursToCheck.ToString() + "hours");
                        infosb.AppendLine();

                        infosb.AppendLine("Positive Events");
                        infosb.AppendLine("--------------------------");
                        infosb.AppendLine(goodEvent.ToString());
                        infosb.AppendLine("Negative Events");
                        infosb.AppendLine("--------------------------");
                        infosb.AppendLine(badEvent.ToString());

                        // evSum is Critical when at least one negative event was counted, matching
                        // the state already set in the loop.
                        if (badEvents > 0)
                        {
                            rVal = new ResultValue(ResultState.Critical);
                        }
                        else
                        {
                            rVal = new ResultValue(ResultState.Ok);
                        }

                        rVal.addValue("neg", badEvents);
                        rVal.addValue("pos", goodEvents);
                        rVal.addValue("hours", hoursToCheck);
                        result.addValue("evSum", rVal);

                        if (conloss)
                        {
                            result.addValue("conloss", new ResultValue(ResultState.Info));
                        }
                    }

                    // The second battery check runs whether or not events were found. Unlike the
                    // first, it sets result.State to Critical for a past date. A date that
                    // DateTime.Parse cannot read throws into the catch below, which also marks the
                    // result Critical.
                    if (!battReplDate.Equals("-1"))
                    {
                        infosb.AppendLine();
                        infosb.AppendLine("Batterie Information");
                        infosb.AppendLine("--------------------------------------");
                        ResultValue batt = null;
                        DateTime now = DateTime.Now;
                        if (DateTime.Parse(battReplDate) < now)
                        {
                            infosb.AppendLine("--ERROR: Expiry Date is over ");
                            batt = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                        }
                        else
                        {
                            infosb.AppendLine("--OK: Expiry Date is not over ");
                            batt = new ResultValue(ResultState.Ok);
                        }

                        batt.addValue("dateStr", battReplDate);

                        result.addValue("battRepl", batt);
                    }
                }
                catch (Exception ex)
                {
                    // A failure during event or battery analysis adds unknownErr and forces
                    // Critical, unlike the environment stage above, which only logs.
                    log4.Error("Apc Health, unknown err", ex);
                    infosb.AppendLine("An unknown error occured during the execution of our APC UPS check");

                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }
            }

            // This runs on every path, including when the Ok gate skipped all checks, so the
            // message then holds only the header and any error text.
            result.Message = infosb.ToString();

            return result;
        }

        /// <summary>
        /// Returns a three-element array built from the last DataLog line. The slots are filled
        /// only after all parsing succeeds, so on any failure all three stay null and the exception
        /// is logged at debug level.
        /// </summary>
        private object[] getUPSEnvInfo(string path)
        {
            object[] info = new object[3];
            try
            {
                string dataLogPath = string.Empty;

                log4.Debug("Checking if file exists... ");

                //Kann denn eine Pfad sein, aber auch etwas in dieser Art enthalten:
                //"D:\APC\PowerChute Business Edition\agent"
                path = path.Replace("\"", "");

                // Quotes are stripped first because the registry value may be quoted. The file is
                // looked for in the folder itself and then in its agent subfolder.
                string tempLogFile = Path.Combine(path, "DataLog");
                if (File.Exists(tempLogFile))
                {
                    log4.Debug("File found in " + Path.Combine(path, "DataLog"));
                    dataLogPath = Path.Combine(path, "DataLog");
                }
                else
                {
                    log4.Debug("Not found in " + tempLogFile + ", trying " + Path.Combine(path, "agent\\DataLog"));
                    if (File.Exists(Path.Combine(path, "agent\\DataLog")))
                    {
                        dataLogPath = Path.Combine(path, "agent\\DataLog");
                    }
                    else
                    {
                        // The method does not return early here. dataLogPath stays empty, so the
                        // read below fails and the method returns all nulls; an empty file fails
                        // the same way at Last().
                        log4.Debug("File _NOT_ found in " + Path.Combine(path, "DataLog") + " or " + Path.Combine(path, "agent\\DataLog"));
                    }
                }

                //Infos des DataLogs auslesen
                string lastLine = QuaneVex.Utilities.FileTools.ReadAllLines(dataLogPath).Last();
                log4.Debug("Using lastLine: " + lastLine);

                // Fields are separated by tabs. Column 0 is the timestamp, 7 the load and 8 the
                // temperature, so a line with fewer than nine fields throws and leaves info empty.
                string[] splitted = lastLine.Split(new string[] { "\t" }, StringSplitOptions.None);

                log4.Debug("Checking splitting...");
                foreach (string ss in splitted)
                {
                    log4.Debug(">" + ss);
                }

                // The timestamp must be month first with a 24-hour clock under the invariant
                // culture; any other layout throws FormatException.
                DateTime lastLogTime = DateTime.ParseExact(splitted[0], "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                string load = splitted[7];
                string temp = splitted[8];

                info[0] = lastLogTime;
                info[1] = load;
                info[2] = temp;
            }
            catch (Exception ex)
            {
                log4.Debug("APC DataLog", ex);
            }

            return info;
        }

        /// <summary>
        /// Reads the install folder from the agent key under HKLM. useNewPath puts the Serial
        /// Shutdown folder name between APC and agent; otherwise that part of the key name is
        /// empty.
        /// </summary>
        private string getAPCPowerChutePath(bool useNewPath)
        {
            string path = string.Empty;
            RegistryKey rk = null;

            try
            {
                string keyExtension = "";
                if (useNewPath)
                {
                    keyExtension = "PowerChute Serial Shutdown";
                }

                log4.Debug(string.Format("Checking registry APC\\{0}\\agent\\ for datalog-info", keyExtension));

                // On a 64-bit OS the Wow6432Node key is tried first, with the plain key as
                // fallback. This relies on the process's default registry view, unlike the
                // explicit views used for the version lookup.
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    rk = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\Wow6432Node\\APC\\{0}\\agent\\", keyExtension));
                    if (rk == null)
                    {
                        log4.Debug("64Bit-Key is null, checking 32Bit-Key");
                        rk = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\APC\\{0}\\agent\\", keyExtension));
                    }
                }
                else
                {
                    rk = Registry.LocalMachine.OpenSubKey(string.Format("SOFTWARE\\APC\\{0}\\agent\\", keyExtension));
                }

                if (rk != null)
                {
                    // ImagePath is preferred and BasePath is the fallback. A missing key or
                    // missing values leave an empty string, which the caller treats as no install
                    // folder.
                    path = rk.GetValue("ImagePath", string.Empty).ToString();
                    if (string.IsNullOrEmpty(path))
                    {
                        path = rk.GetValue("BasePath", string.Empty).ToString();
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Closing in finally releases the key even when a read throws. Every error is
                // swallowed, so this method never throws to its caller.
                try
                {
                    if (rk != null)
                    {
                        rk.Close();
                        rk = null;
                    }
                }
                catch (Exception) { }
            }

            return path;
        }    
    }
}
