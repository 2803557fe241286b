/*
 * Checks a locally installed product and reports its health as a Result. It first reads the
 * install folder from the registry. It then finds the log file, either from the passed path or
 * from the LogPath entry of the INI file in that folder. Next it checks the matching Windows
 * services, and finally it scans the log for recent errors and, optionally, for connections left
 * open. Each stage runs only while the result state is still Ok, so a failing install or log
 * lookup stops everything after it; failed service checks still let the log scan run. All readable
 * output goes into one StringBuilder, which becomes Result.Message at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Net.Sockets;
using System.IO;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.PopBeamerCheckAgent
{
    /// <summary>
    /// Klasse, die alle zentralen Funktionen enthält
    /// </summary>
    class PopBeamerFuncs
    {
        /// <summary>
        /// Muster der Dienstnamen für POPBeamer
        /// </summary>
        private List<string> PRODUCTPATTERN = new List<string>() { "POPBeamer" };

        /// <summary>
        /// logger für LG4.NET-Nutzung
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PopBeamerAgent));

        /// <summary>
        /// Standard-Konstruktor
        /// </summary>
        public PopBeamerFuncs()
        {
        }

        /// <summary>
        /// Methode, die die Abfragen startet
        /// </summary>
        /// <returns></returns>
        public QuaneVex.DataTypes.Agents.Result getPopBeamerState(int hoursToCheck, int minConnectionCheckTime, string logPath, bool checkConnectionState, DataTypes.Agents.Result result)
        {
            //stringbuilder für die Ausgabe
            StringBuilder ausgabe = new StringBuilder();

            //defaulttrue
            result.State = QuaneVex.DataTypes.Agents.ResultState.Ok;

            // installDir and iniFile stay empty unless their stage succeeds; loopCount counts
            // every line read, including lines that do not parse, and appears only in debug
            // messages.
            string installDir = string.Empty;
            string iniFile = string.Empty;
            int loopCount = 0;
            // One snapshot of the current time is used for the window comparisons, so every line
            // is measured against the same cutoff.
            DateTime timeNow = DateTime.Now;
            // Holds at most the ten most recent counted error lines in file order; older ones are
            // dequeued as new ones arrive.
            Queue<LogEntry> logs = new Queue<LogEntry>();

            // A value of 0 is raised to one hour. This also covers the 0 that a failed
            // int.TryParse in the agent produces.
            if (hoursToCheck == 0)
            {
                log4.Debug("Hours to check was 0, can cause problems. So set to 1. ");
                hoursToCheck = 1;
            }
            // Negative values are mirrored, so -3 checks the last 3 hours. Math.Abs throws
            // OverflowException for int.MinValue, which the agent's catch then handles.
            if (hoursToCheck < 0)
            {
                hoursToCheck = Math.Abs(hoursToCheck);
            }

            ausgabe.AppendLine("PopBeamer Overview");
            ausgabe.AppendLine("----------------------------------------");
            try
            {
                //schaut nach installationsordner
                installDir = this.getInstallationFolder();
                // An empty path means no registry value was found. The state turns Error, and
                // every later stage is skipped by the Ok checks below.
                if (string.IsNullOrEmpty(installDir))
                {
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("notInstalled", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    ausgabe.AppendLine("Product not installed");
                }
            }
            catch (Exception ex)
            {
                // Reached when getInstallationFolder throws, which happens when closing the
                // registry key fails; this is reported as an init error rather than notInstalled.
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                ausgabe.AppendLine("Unknown error while intialization");
                log4.Debug("Unexpected error in Install-Check: " + ex.Message, ex);
            }
            if (result.State.Equals(ResultState.Ok))
            {
                try
                {
                    log4.Debug("Inifile found in " + installDir);
                    // An explicit logPath parameter overrides the INI file, which is then never
                    // read.
                    if (string.IsNullOrEmpty(logPath))
                    {
                        // The INI file is expected directly inside the install folder.
                        iniFile = installDir + "\\POPBEAM.INI";

                        if (!File.Exists(iniFile))
                        {
                            // A missing INI file is reported under the same notInstalled key as a
                            // missing registry entry.
                            result.State = ResultState.Error;
                            result.addValue("notInstalled", new ResultValue(ResultState.Error));

                            ausgabe.AppendLine("Inifile not found");
                        }
                        else
                        {
                            //Lese den Logpfad aus der INI-Datei aus
                            logPath = this.getLogPathFromIni(iniFile);
                            // The log file name is appended to the folder read from the INI:
                            // LogPath=D:\Logs gives D:\Logs\MB.LOG. If the INI has no LogPath
                            // entry, the null result concatenates to just \MB.LOG.
                            logPath += "\\MB.LOG";
                            log4.Debug("LogFile found in " + logPath);
                        }
                    }
                    else
                    {

                        try
                        {

                            // A supplied path may name either the folder or the file itself. A
                            // folder gets MB.LOG appended, and a file path is used as is.
                            if ((File.GetAttributes(logPath) & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                logPath += "\\MB.LOG";
                            }

                            // Checked again because the appended MB.LOG may be missing even when
                            // the folder exists.
                            if (!File.Exists(logPath))
                            {
                                result.State = ResultState.Error;
                                result.addValue("notFound", new ResultValue(ResultState.Error));
                                ausgabe.AppendLine("Logfiles not found");

                            }
                        }
                        //wird geworfen, wenn der Pfad für .GetAttributes() nicht existiert
                        catch (FileNotFoundException)
                        {
                            // A nonexistent path is reported as notFound, the same key as a
                            // missing MB.LOG. Other IO exceptions fall through to the outer catch
                            // as unknownInitErr.
                            result.State = ResultState.Error;
                            result.addValue("notFound", new ResultValue(ResultState.Error));
                            ausgabe.AppendLine("Logfiles not found");
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any other failure in the log lookup, such as an unreadable INI file, is
                    // reported as an init error.
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    ausgabe.AppendLine("Unknown error while intialization");
                    log4.Debug("Unexpected error while searching the Logfile: " + ex.Message, ex);
                }

                // The service and log checks run only after a log path has been settled without
                // error.
                if (result.State.Equals(ResultState.Ok))
                {
                    try
                    {
                        //aktuelle Dienste holen, die den PopBeamer-Pattern enthalten
                        List<ServiceController> svcList = Helpers.ServiceInfo.Services.getAutomaticServices(this.PRODUCTPATTERN, true);

                        // Services come from a helper filtered by PRODUCTPATTERN. An empty list
                        // marks the result Error, but the log analysis below still runs, because
                        // it follows this if/else inside the same try.
                        if (svcList.Count == 0)
                        {
                            ausgabe.AppendLine("--Error: No service found");
                            result.State = ResultState.Error;
                            result.addValue("noServices", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            // Each service gets its own ResultValue holding svcState, dispName and
                            // svcName; running counts only those in the Running state.
                            List<ResultValue> resValues = new List<ResultValue>();
                            int running = 0;
                            foreach (System.ServiceProcess.ServiceController sc in svcList)
                            {
                                ResultValue rv = null;
                                // Any status other than Running, for example Stopped or
                                // StartPending, counts as not running and sets the overall state
                                // to Error.
                                if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                                {
                                    rv = new ResultValue(DataTypes.Agents.ResultState.Ok);
                                    ausgabe.AppendLine("--OK: Service " + sc.DisplayName + " is running");
                                    rv.addValue("svcState", sc.Status.ToString());
                                    running++;
                                }
                                else
                                {
                                    rv = new ResultValue(DataTypes.Agents.ResultState.Error);
                                    ausgabe.AppendLine("--Error: Service " + sc.DisplayName + " not running.");
                                    rv.addValue("svcState", sc.Status.ToString());
                                    result.State = ResultState.Error;
                                }

                                rv.addValue("dispName", sc.DisplayName);
                                rv.addValue("svcName", sc.ServiceName);
                                resValues.Add(rv);
                                // Each controller is closed once its values have been copied into
                                // the ResultValue.
                                sc.Close();
                            }
                            if (resValues.Count > 0)
                            {

                                ResultValue svcOVVal = null;

                                // The overview is Error when at least one service is not running.
                                // For example, 2 services with 1 running give startCnt 1 and an
                                // Error svcInfo.
                                if (running != resValues.Count)
                                {
                                    result.State = ResultState.Error;
                                    svcOVVal = new ResultValue(ResultState.Error);
                                }
                                else
                                {
                                    svcOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                                }

                                svcOVVal.addValue("startCnt", running);

                                // Every per-service value is added to the overview under the same
                                // key, items.
                                resValues.ForEach(item =>
                                {
                                    svcOVVal.addValue("items", item);
                                });

                                result.addValue("svcInfo", svcOVVal);
                            }

                        }


                        //Ab hier Log-Analyse
                        TimeSpan checkTimeSpan = new TimeSpan(hoursToCheck, 0, 0);

                        // Entries are keyed by the four-character id read from each line, so an
                        // open and a later close with the same id update one entry.
                        Dictionary<string, ConnectionEntry> connectionList = new Dictionary<string, ConnectionEntry>();
                        bool logError = false;
                        // Keeps the timestamp of the last line in the file that parsed, and after
                        // the loop drives the outdated check. If no line parses it stays
                        // DateTime.MinValue, which makes the log count as outdated.
                        DateTime date = new DateTime();
                        // FileShare.ReadWrite lets the file be opened even while another process
                        // holds it open for writing.
                        using (StreamReader reader = new StreamReader(File.Open(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        {
                            string line = string.Empty;

                            int count = 0;
                            // Set once an eleventh counted error pushes the oldest one out of the
                            // queue.
                            bool moreErrors = false;

                            //gehe die Datei Zeile für Zeile komplett durch
                            while ((line = reader.ReadLine()) != null)
                            {
                                loopCount++;
                                LogEntry newLog = new LogEntry();

                                // Expected layout: a 17-character yy-MM-dd HH:mm:ss timestamp, one
                                // separator character, then a 4-character id at positions 18 to
                                // 21.
                                string hex = null;
                                bool dateException = false;

                                try
                                {
                                    // A line shorter than 22 characters throws here, before the
                                    // date is parsed. date keeps its previous value, and
                                    // dateException skips the line.
                                    hex = line.Substring(18, 4);
                                    // A null format provider makes ParseExact use the current
                                    // culture; a prefix that is not a valid timestamp throws and
                                    // the line is skipped.
                                    date = DateTime.ParseExact(line.Substring(0, 17), "yy-MM-dd HH:mm:ss", null);
                                }
                                catch (Exception)
                                {
                                    dateException = true;

                                }

                                // Only lines inside the window count. With a 6-hour window at
                                // 14:00, a line stamped 07:59 is ignored and one stamped 08:00 is
                                // kept.
                                if ((!dateException) && (date >= timeNow.Subtract(checkTimeSpan)))
                                {
                                    //schaut nach aktuellen Verbindungen
                                    if (checkConnectionState)
                                    {
                                        // Both the German and the English wording of the open and
                                        // close messages are matched.
                                        if (line.Contains("Verbindung geöffnet") || line.Contains("Connection open"))
                                        {
                                            string hostName = string.Empty;
                                            DateTime connectionDate = date;

                                            try
                                            {
                                                // The host is cut from the first '@' to the end of
                                                // the line. Without an '@', IndexOf gives -1,
                                                // Substring throws and the host stays empty.
                                                hostName = line.Substring(line.IndexOf('@'));
                                            }
                                            catch
                                            {
                                                hostName = string.Empty;
                                            }

                                            try
                                            {
                                                // Drops the '@' and everything from the last ')'
                                                // onward, so '@host)' gives 'host'. With no ')' the
                                                // length becomes -2, the call throws and the '@...'
                                                // text is kept as is.
                                                hostName = hostName.Substring(1, (hostName.LastIndexOf(')') - 1));
                                            }
                                            catch { }


                                            // A reused id overwrites the earlier entry, so only
                                            // the latest open for each id is tracked.
                                            if (connectionList.ContainsKey(hex))
                                            {
                                                connectionList[hex].HostName = hostName;
                                                connectionList[hex].ConnectionOpen = true;
                                                connectionList[hex].ConnectionID = hex;
                                                connectionList[hex].EstablishingTime = connectionDate;
                                            }
                                            else
                                            {
                                                connectionList.Add(hex, new ConnectionEntry(hex, hostName, true, connectionDate));
                                            }
                                        }
                                        else if (line.Contains("Verbindung geschlossen") || line.Contains("Connection close"))
                                        {
                                            string hostName = string.Empty;

                                            try
                                            {
                                                hostName = line.Substring(line.IndexOf('@'));
                                            }
                                            catch
                                            {
                                                hostName = string.Empty;
                                            }

                                            try
                                            {
                                                hostName = hostName.Substring(1, (hostName.LastIndexOf(')') - 1));
                                            }
                                            catch { }


                                            if (connectionList.ContainsKey(hex))
                                            {
                                                connectionList[hex].ConnectionOpen = false;
                                            }
                                            else
                                            {
                                                // A close without a seen open adds a closed entry
                                                // with EstablishingTime MinValue; it is never
                                                // listed, since only open entries are reported.
                                                connectionList.Add(hex, new ConnectionEntry(false));
                                            }
                                        }
                                    }
                                    //schaut nach Errors im Log
                                    if (line.Contains("Fehler") || line.Contains("Error"))
                                    {
                                        // Lines carrying these header markers are not counted,
                                        // even when they contain Fehler or Error.
                                        if (!line.Contains("Kopf: Subject:") && !line.Contains("Betr: ") && !line.Contains("Head: Subject:") && !line.Contains("Subj: ") && !line.Contains("Kopf: Errors-To:"))
                                        {
                                            // Set for every counted error, including one later
                                            // pushed out of the queue.
                                            logError = true;
                                            string errorCode = string.Empty;
                                            //versuche die Errornummer aus der Zeile zu lesen
                                            try
                                            {
                                                // The code runs from the first '[' to the end of the
                                                // line, then its first and last characters are
                                                // dropped: '... [11]' gives '[11]' and then '11'.
                                                errorCode = line.Substring(line.IndexOf('['));
                                                errorCode = errorCode.Substring(1, errorCode.Length - 2);
                                            }
                                            catch (ArgumentOutOfRangeException)
                                            {
                                                // No '[' makes IndexOf return -1 and Substring
                                                // throw, so errorCode becomes "0", which matches no
                                                // case below.
                                                log4.Debug("Could not parse errorcode in line - using errorcode 0 (Line " + loopCount + ")");
                                                log4.Debug("Line " + loopCount + ": |" + line + "|");
                                                errorCode = "0";

                                            }
                                            List<string> kbEntries = new List<string>();

                                            // Known error numbers map to one or more fixed
                                            // kbEntries codes; any other number leaves the list
                                            // empty.
                                            switch (errorCode)
                                            {
                                                case "3":
                                                    kbEntries.Add("KBPB019");
                                                    break;

                                                case "9":
                                                    kbEntries.Add("KBPB016");
                                                    kbEntries.Add("KBPB032");
                                                    break;
                                                case "11":

                                                    kbEntries.Add("KBPB031");
                                                    kbEntries.Add("KBPB029");
                                                    kbEntries.Add("KBPB048");
                                                    break;
                                                case "13":
                                                    kbEntries.Add("KBPB020");
                                                    break;
                                                case "14":
                                                    kbEntries.Add("KBPB001");
                                                    break;
                                                default:
                                                    break;

                                            }

                                            // Only when the number gave no entry is the line text
                                            // searched for these markers, in order. The first
                                            // match wins, so a line holding both 550 5.7.1 and
                                            // timeout gets only the 550 codes.
                                            if (kbEntries.Count == 0)
                                            {
                                                if (line.Contains("505 5.7.1"))
                                                {
                                                    kbEntries.Add("KBPB001");
                                                }
                                                else if (line.Contains("454 5.7.3"))
                                                {
                                                    kbEntries.Add("KBPB033");
                                                }
                                                else if (line.Contains("550 5.7.1"))
                                                {
                                                    kbEntries.Add("KBPB041");
                                                    kbEntries.Add("KBPB002");
                                                    kbEntries.Add("KBPB045");
                                                }
                                                else if (line.Contains("451 4.7.0"))
                                                {
                                                    kbEntries.Add("KBPB051");
                                                }
                                                else if (line.Contains("localhost"))
                                                {
                                                    kbEntries.Add("KBPB011");
                                                }
                                                else if (line.Contains("timeout"))
                                                {
                                                    kbEntries.Add("KBPB042");
                                                }




                                            }

                                            newLog.EntryDate = date;
                                            newLog.ErrorNr = errorCode;
                                            // Message is the text after the first ': '; the
                                            // timestamp's colons are not followed by a space, so
                                            // that match lies after the timestamp. Without a ': ',
                                            // IndexOf gives -1 and the message starts at the
                                            // line's second character.
                                            newLog.Message = line.Substring(line.IndexOf(": ") + 2);
                                            newLog.KbEntries = kbEntries;
                                            newLog.IdString = hex;

                                            //ich will nur die letzten 10 Einträge speichern
                                            if (logs.Count < 10)
                                            {
                                                logs.Enqueue(newLog);
                                            }
                                            else
                                            {
                                                //erstmal den ältesten löschen
                                                logs.Dequeue();
                                                //dann den neuen anfügen
                                                logs.Enqueue(newLog);
                                                //und schreiben, dass es mehr Errors in der Logdatei gibt als angezeigt
                                                moreErrors = true;
                                            }


                                        }
                                    }
                                }
                            }

                            ausgabe.AppendLine("");
                            ausgabe.Append("Logfile-Analysis");
                            // Produces a heading such as 'Logfile-Analysis (last 6 hours)'.
                            if (hoursToCheck > 0)
                            {
                                ausgabe.AppendLine(" (last " + hoursToCheck + " hours)");
                            }
                            else
                            {
                                ausgabe.AppendLine("");
                            }
                            ausgabe.AppendLine("--------------------");

                            //ist das Logfile älter als Angabe ist, wird angegeben, das das Popbeamer läuft, der Mailversand aber wohl hängt
                            if (timeNow.Subtract(date) > checkTimeSpan)
                            {
                                ausgabe.AppendLine("Warning: Logfile is outdated (last entry: " + date + ")");
                                ResultValue rv3 = new ResultValue(ResultState.Error);
                                rv3.addValue("date", date.ToString());
                                result.addValue("oldLog", rv3);
                            }


                            else
                            {
                                // The heading says ten entries because the queue overflowed, so
                                // older errors were dropped.
                                if (moreErrors)
                                {
                                    ausgabe.AppendLine("10 latest errors in Logfile:");
                                }
                                //haben Fehler im Logfile gebracht
                                if (date >= timeNow.Subtract(checkTimeSpan))
                                {
                                    // Errors are reported oldest first, in queue order, and each
                                    // one sets the overall state to Error.
                                    foreach (LogEntry le in logs)
                                    {

                                        ResultValue rv2 = new ResultValue(ResultState.Error);
                                        rv2.addValue("date", le.EntryDate.ToString());
                                        rv2.addValue("errorMsg", le.Message);
                                        rv2.addValue("errorNr", le.ErrorNr);
                                        count++;
                                        // Codes are numbered from 1, so three codes give kbEntry1,
                                        // kbEntry2 and kbEntry3. An empty list is marked with
                                        // noKBEntry instead.
                                        int kbCount = 0;
                                        if (le.KbEntries.Count > 0)
                                        {
                                            foreach (string kb in le.KbEntries)
                                            {
                                                kbCount++;
                                                rv2.addValue("kbEntry" + kbCount, kb);
                                            }

                                        }
                                        else
                                        {
                                            rv2.addValue("noKBEntry", "noKBEntry");
                                        }

                                        result.State = ResultState.Error;
                                        ausgabe.AppendLine("--" + le.EntryDate + ": " + le.Message);
                                        result.addValue("loggedError", rv2);
                                    }

                                    if (moreErrors)
                                    {
                                        // Signals that errors older than the ten listed were
                                        // dropped from the report.
                                        result.addValue("moreLoggedErrors", new ResultValue(ResultState.Error));
                                        ausgabe.AppendLine("More errors in Logfile");
                                    }
                                    //wenn nix im Log steht
                                    if (!logError)
                                    {
                                        // Reached only when no counted error line fell inside the
                                        // window.
                                        result.addValue("loggedOkay", new ResultValue(ResultState.Ok));
                                        ausgabe.AppendLine("--no errors in logfile found");
                                    }

                                    if (checkConnectionState)
                                    {
                                        ausgabe.AppendLine("");
                                        ausgabe.Append("Connection state");
                                        if (hoursToCheck > 0)
                                        {
                                            ausgabe.AppendLine(" (last " + hoursToCheck + " hours)");
                                        }
                                        else
                                        {
                                            ausgabe.AppendLine("");
                                        }
                                        ausgabe.AppendLine("--------------------");

                                        // Becomes true as soon as one entry passes both the open
                                        // check and the age check.
                                        bool connectionOpen = false;

                                        foreach (KeyValuePair<string, ConnectionEntry> kvp in connectionList)
                                        {

                                            // Age is measured against the live clock, not timeNow.
                                            // With minCheckTimeMin 5, an entry opened 12 minutes
                                            // ago is reported and one opened 3 minutes ago is not.
                                            TimeSpan diff = DateTime.Now - kvp.Value.EstablishingTime;
                                            TimeSpan minCheckTimeSpanMin = new TimeSpan(0, minConnectionCheckTime, 0);

                                            if (kvp.Value.ConnectionOpen && diff > minCheckTimeSpanMin)
                                            {
                                                connectionOpen = true;

                                                ausgabe.Append("-- [ID" + kvp.Key + "] is still open (" + kvp.Value.HostName + ")");
                                                // A host cut at its last ')' can keep an opening '('
                                                // without its partner: '@a (b)' gives 'a (b'. One
                                                // ')' is appended so the output stays balanced.
                                                if (kvp.Value.HostName.Contains("("))
                                                {
                                                    ausgabe.AppendLine(")");
                                                }
                                                else
                                                {
                                                    ausgabe.AppendLine("");
                                                }

                                                ResultValue rv2 = new ResultValue(ResultState.Error);
                                                rv2.addValue("id", kvp.Key);
                                                rv2.addValue("host", kvp.Value.HostName);
                                                result.addValue("openConnection", rv2);
                                            }

                                        }

                                        if (!connectionOpen)
                                        {
                                            // Also reached when no connection lines were seen in
                                            // the window at all.
                                            ausgabe.AppendLine("--All connections are closed.");
                                            result.addValue("closedConnection", new ResultValue(ResultState.Ok));
                                        }


                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while listing services or reading the log, for example the
                        // file vanishing between the check and the open, ends here as unknownErr.
                        // Output gathered so far is kept.
                        result.State = DataTypes.Agents.ResultState.Error;
                        result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                        ausgabe.AppendLine("Unknown error while initialization");
                        log4.Debug("Unexpected error while reading the Logfile: " + ex.Message, ex);
                    }
                }

            }

            // Set on every path, so the caller always gets the collected text, even after an
            // error.
            result.Message = ausgabe.ToString();

            return result;
        }

        /// <summary>
        /// Liest den Installationspfad aus der Registry aus
        /// </summary>
        /// <returns>gibt den Installationspfad zurück</returns>
        private String getInstallationFolder()
        {
            // Returns the InstallDir value, or an empty string when the key or value is missing.
            // It throws only when closing the key fails.
            String returnValue = string.Empty;
            Microsoft.Win32.RegistryKey localmachineKey = null;
            try
            {
                //CASE: OS is 64Bit
                if (Utilities.OsInformation.Instance.Architecture == 64)
                {
                    try
                    {
                        // If this key is absent, OpenSubKey returns null and the GetValue call
                        // throws NullReferenceException, which leads to the fallback below.
                        localmachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\DataEnter\POPBeamer", false);
                        returnValue = localmachineKey.GetValue("InstallDir", string.Empty).ToString();
                    }
                    //We settle for a 32Bit key on that system
                    catch
                    {
                        log4.Debug("System is 64Bit but Popbeamer uses 32Bit-Key on this system.");
                        // If this key is missing too, the exception leaves the inner catch and
                        // reaches the outer one, and the result stays empty.
                        localmachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DataEnter\POPBeamer", false);
                        returnValue = localmachineKey.GetValue("InstallDir", string.Empty).ToString();
                    }
                }
                //Default: OS is 32Bit.
                else
                {
                    // Same lookup as the fallback above, but the WOW6432Node view is not tried.
                    localmachineKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DataEnter\POPBeamer", false);
                    returnValue = localmachineKey.GetValue("InstallDir", string.Empty).ToString();
                }
            }
            //There was no key to be found for the POPBeamer. Returning an empty path because the installation is probably missing
            catch (Exception ex)
            {
                // The failure is logged at debug level only, and returnValue keeps its empty
                // default.
                log4.Debug("POPBeamer registry access in getInstallation failed", ex);
            }
            finally
            {
                try
                {
                    if (localmachineKey != null)
                    {
                        localmachineKey.Close();
                    }

                }
                catch (Exception)
                {
                    // A failing Close becomes a generic exception, which getPopBeamerState catches
                    // and reports as unknownInitErr.
                    returnValue = null;
                    log4.Debug("No access to Registry!");
                    throw new Exception("No access to Registry!");
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Liest die Logpfadangabe aus der übergebenen Inidatei aus
        /// </summary>
        /// <param name="iniFile">Pfad der Inidatei</param>
        /// <returns>Logpfad</returns>
        private String getLogPathFromIni(String iniFile)
        {
            // Returns the text after LogPath= on the first line that contains it, or null. The
            // caller checks that the file exists before calling, because StreamReader throws on a
            // missing file.
            string erg = string.Empty;

            //datei muss exestieren
            using (StreamReader reader = new StreamReader(iniFile))
            {
                string end;

                //durchsuche sie so lange, bis der LogPath gefunden oder die Datei zu Ende ist
                while ((end = reader.ReadLine()) != null)
                {
                    // The value is taken from character 8 onward, the length of LogPath=, so
                    // 'LogPath=D:\Logs' gives 'D:\Logs'. Reading stops at the first matching line.
                    if (end.Contains("LogPath="))
                    {
                        erg = end.Substring("LogPath=".Length);
                        break;
                    }
                }
            }

            // An empty value is turned into null, the same result as a missing entry.
            if (string.IsNullOrEmpty(erg))
            {
                return null;
            }
            else
            {
                return erg;
            }
        }






    }
}
