using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using log4net;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.DataTypes;
using System.Management;

namespace QuaneVex.Agents.ArcServeHealthAgent
{
    /// <summary>
    /// Reads backup job results written to the Windows application log by the "Alert Notification
    /// Server" source, keeps the newest result per job from the last 24 hours and turns them into
    /// one agent result.
    /// </summary>
    class ArcServeFuncs
    {
        #region Private Variables

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ArcServeHealthAgent));
        /// <summary>
        /// Event source name shared by the wevtutil query and the WMI query, so both paths select
        /// the same events.
        /// </summary>
        private const string ARCSRV_SOURCE = "Alert Notification Server";
        #endregion

        #region private functions
        /// <summary>
        /// Collects all backup-jobs from the last 24 hours.
        /// </summary>
        private Dictionary<string, JobInfo> twentFourJobs = new Dictionary<string, JobInfo>();

        /// <summary>
        /// Collects the total count of jobs after the given threshhold. That's just for the case we don't have jobs within the first 24 hours at all.
        /// </summary>
        private int totalJobCountSinceThreshhold;

        /// <summary>
        /// Stored per call from the caller's argument, so every run takes its level from the
        /// current configuration.
        /// </summary>
        private string notificationLevel = "Warning";

        #endregion

        #region Public Functions
        /// <summary>
        /// Collects all backup-jobs from the last 24 hours.
        /// </summary>
        /// <param name="notificationLevel">Level of notification ( Warning / Error )</param>
        /// <param name="daysWithoutABackup">How many days backuoup-free could be</param>
        /// <returns>Agent-Result</returns>
        public AgentResult getArcServeBackupHealth(string notificationLevel, double daysWithoutABackup)
        {
            AgentResult result = new AgentResult();
            try
            {

                // A level of "Warning" counts warning jobs as failed; any other value only lists
                // them as ignored.
                this.notificationLevel = notificationLevel;
                result.MValues = new MeasurementValues(MeasurementUnit.NONE);

                // Get job-data from Windows-Eventlog
                if (new OSInformation().isOldOS())
                {
                    try
                    {
                        // Older systems read the log through WMI instead of wevtutil; both paths
                        // fill the same job dictionary and counter.
                        this.getJobStatusWMI(daysWithoutABackup);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("ArcServe, getJobStatus WMI", ex);
                        result.IsError = true;
                        result.Message.AppendLine("Error occured while parsing event log information. Please contact support at support@monitoring.example and provide us with a zipped version of the QuaneVex log directory.");
                    }

                }
                else
                {
                    try
                    {
                        this.getJobStatus(daysWithoutABackup);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("ArcServe, getJobStatus WBADMIN", ex);
                        result.IsError = true;
                        result.Message.AppendLine("Error occured while parsing event log information. Please contact support at support@monitoring.example and provide us with a zipped version of the QuaneVex log directory.");
                    }
                }
                if (!result.IsError)
                {
                    // An empty dictionary is only an error when no event newer than the configured
                    // day limit was seen either.
                    if (twentFourJobs.Count == 0)
                    {
                        result.Message.AppendLine("No backup jobs done in the last 24 hours");
                        if (totalJobCountSinceThreshhold == 0)
                        {
                            result.IsError = true;
                            result.Message.AppendLine("Last job is older than " + daysWithoutABackup.ToString() + "!Please check if your ArcServeBackup software is working correctly!");
                        }
                    }
                    else
                    {
                        // Write message and create measurementvalues
                        result.Message.AppendLine(twentFourJobs.Count.ToString() + " jobs done in the last 24 hours");
                        int failedJobCount = 0;
                        StringBuilder failedJobs = new StringBuilder();
                        int successfullJobsCount = 0;
                        int ignoredJobsCount = 0;
                        StringBuilder ignoredJobs = new StringBuilder();

                        foreach (KeyValuePair<string, JobInfo> job in twentFourJobs)
                        {
                            // Every status other than "Successfull", including "Unknown" and
                            // "Failed", is a failure, except warnings that the notification level
                            // says to ignore.
                            if (job.Value.Status != "Successfull")
                            {
                                /*
                                 * Depending on the Notificationlevel (Warning/Error) the job-result 
                                 * will be considered as a failed backup 
                                 * or it will be ignored
                                 */
                                if (notificationLevel != "Warning" && job.Value.Status == "Warning")
                                {
                                    //job has a warning? then ignore!
                                    ignoredJobsCount++;
                                    string jobMsg = job.Value.Msg;
                                    // Jobs at level "3" whose message lacks the incomplete-backup
                                    // text never receive a Msg, so it stays null; only an empty
                                    // string gets the placeholder.
                                    if (jobMsg == string.Empty)
                                    {
                                        jobMsg = "No further information!";
                                    }

                                    ignoredJobs.AppendLine("Job: " + job.Value.Name + " has a bad state: " + job.Value.Status + Environment.NewLine + "Message: " + jobMsg);
                                }
                                else
                                {
                                    //job has an error, so we return an error
                                    result.IsError = true;
                                    failedJobCount++;
                                    string jobMsg = job.Value.Msg;
                                    if (jobMsg == string.Empty)
                                    {
                                        jobMsg = "No further information!";
                                    }

                                    failedJobs.AppendLine("Job: " + job.Value.Name + " has a bad state: " + job.Value.Status + Environment.NewLine + "Message: " + jobMsg);
                                }

                            }
                            else
                            {
                                successfullJobsCount++;
                            }
                        }

                        //Create final message
                        // print error-message
                        if (failedJobCount > 0)
                        {
                            result.Message.AppendLine("");
                            result.Message.AppendLine(failedJobCount.ToString() + " failed jobs executed");
                            result.Message.AppendLine("------------------------------------------------------------");
                            result.Message.AppendLine(failedJobs.ToString());

                            if (successfullJobsCount > 0)
                            {
                                result.Message.AppendLine("");
                                result.Message.AppendLine(successfullJobsCount.ToString() + " successfull jobs executed");
                            }
                        }
                        // print no-error-message
                        else if (successfullJobsCount > 0)
                        {
                            result.Message.AppendLine("All jobs were successfully executed");
                        }
                        //print ignored warnings
                        if (ignoredJobsCount > 0)
                        {
                            result.Message.AppendLine("");
                            result.Message.AppendLine(ignoredJobsCount.ToString() + " ignored warnings");
                            result.Message.AppendLine("------------------------------------------------------------");
                            result.Message.AppendLine(ignoredJobs.ToString());
                        }
                        result.MValues.setValue("Successfull jobs", successfullJobsCount);
                        // Ignored warnings are counted in neither value, so both values can be
                        // zero while jobs were found.
                        result.MValues.setValue("Failed\\Warning jobs", failedJobCount);
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("ArcServe, getJobStatus OTHER", ex);
                result.IsError = true;
                result.Message.AppendLine("Could not read job status from ArcServeBackup. Please contact support at support@monitoring.example and provide us with a zipped version of the QuaneVex log directory.");
            }
            finally
            {
                // Reset here so the next run starts empty, even after an exception.
                twentFourJobs = new Dictionary<string, JobInfo>();
                totalJobCountSinceThreshhold = 0;
            }

            return result;
        }


        /// <summary>
        /// Collects information of all jobs since given time with status-infos for every job
        /// </summary>
        private void getJobStatus(double lastBackupInDays)
        {
            //The last backup result will be searched within the application log of windows

            // general namespace of windows eventlogs
            string xmlNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
            //calculate milliseconds since last backup
            long dif = (long)(DateTime.Now - DateTime.Now.AddDays(-lastBackupInDays)).TotalMilliseconds;


            // run wevtutil as a seperate progess and read the output-stream
            // http://www.w3schools.com/xpath/xpath_syntax.asp   for more detailed xpath-help
            ProcessStartInfo procStartInfo = new ProcessStartInfo("Wevtutil", "qe Application /f:RenderedXml  /l:de-DE /e:Log /q:\"*[System[Provider[@Name='" + ARCSRV_SOURCE + "']  and TimeCreated[timediff(@SystemTime) <= " + dif + "]]]\"");
            procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.RedirectStandardOutput = true;
            Process proc = new System.Diagnostics.Process();
            proc.StartInfo = procStartInfo;
            proc.Start();
            // Waits at most two seconds; ReadToEnd still blocks until wevtutil closes its output,
            // so a larger log only delays the read.
            proc.WaitForExit(2000);

            string xml = proc.StandardOutput.ReadToEnd();
            log4.Debug("XML Output: " + xml);
            // read given xml-information
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            // The /e:Log switch wraps all events in a single Log root, which gives the XML one
            // document element to load.
            XPathNodeIterator iter = xmlDoc.CreateNavigator().Select("/Log");
            XPathNavigator nav;
            int i = 0;
            while (iter.MoveNext())
            {
                nav = iter.Current;
                do
                {
                    // Moves from the Log root to the first Event; an empty log gives no child and
                    // ends the loop.
                    if (!nav.MoveToFirstChild())
                    {
                        break;
                    }
                    nav.MoveToChild("System", xmlNamespace);
                    nav.MoveToChild("Level", xmlNamespace);
                    string eventLevel = nav.Value;
                    string eventMessage = String.Empty;
                    // go up the tree until its an event
                    while (nav.Name != "Event")
                    {
                        nav.MoveToParent();
                    }
                    // move down to the event-informations and find the Message with all informations we need
                    if (nav.MoveToChild("EventData", xmlNamespace))
                    {
                        // The last non-empty Data element wins, so its text is what gets parsed as
                        // the job message.
                        foreach (XPathNavigator node in nav.SelectChildren("Data", xmlNamespace))
                        {
                            if (node.InnerXml != string.Empty)
                            {
                                eventMessage = node.Value;
                            }

                        }
                        // move up to the main-node called system, find time and add 1 day to it, and then compare it
                        nav.MoveToParent();
                        nav.MoveToChild("System", xmlNamespace);
                        nav.MoveToChild("TimeCreated", xmlNamespace);
                        nav.MoveToFirstAttribute();
                        DateTime timeCreated = nav.ValueAsDateTime;
                        // go up the tree until its an event
                        while (nav.Name != "Event")
                        {
                            nav.MoveToParent();
                        }


                        /*
                         *  As we only need the backup state of the last 24 hours we need to check for the time an event was created.
                         *  Then job-status will be updated so that we only see the newest result.
                        */
                        if (timeCreated > DateTime.Now.AddDays(-1))
                        {
                            // test messages and empty event data are ignored
                            if (!eventMessage.Contains("Testnachricht vom Alert-Manager") && eventMessage != String.Empty)
                            {


                                JobInfo job = getStatusInfoFromMessage(eventLevel, eventMessage);
                                // Later events for the same job name replace earlier ones, so the
                                // dictionary holds one entry per job name, the one read last.
                                if (twentFourJobs.ContainsKey(job.Name))
                                {
                                    twentFourJobs[job.Name] = job;
                                }
                                else
                                {
                                    twentFourJobs.Add(job.Name, job);
                                }
                                // The counter i is incremented here and not read anywhere else.
                                i++;
                            }
                        }

                        else
                        {
                            totalJobCountSinceThreshhold++;
                        }
                    }

                } while (nav.MoveToNext());

            }


        }


        /// <summary>
        /// Converts the UTF-8 message-string to ASCII encoding as the message-string includes chars that must be converted
        /// </summary>
        /// <param name="text">message</param>
        /// <returns>parsed message</returns>
        public static string UTF8toASCII(string text)
        {
            // Characters outside ASCII, such as umlauts, become "?" after conversion; the text
            // checks in getStatusInfoFromMessage compare against that form.
            Byte[] utf8 = Encoding.UTF8.GetBytes(text);
            Byte[] ascii = Encoding.Convert(
              Encoding.UTF8,
              Encoding.ASCII,
              utf8);
            return Encoding.ASCII.GetString(ascii);
        }

        /// <summary>
        /// Same as getJobStatus() but uses WMI-Query to gather eventlog-information.
        /// </summary>
        private void getJobStatusWMI(double maxLastBackupInDays)
        {
            string Scope = @"\root\cimv2";
        
            ManagementScope oMs = new ManagementScope(Scope);
            oMs.Connect();

            // DMTF time string for the lower bound; with 7 days, only events from the last week
            // are returned.
            string datetimeOutput = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-maxLastBackupInDays));

            string eventsource = ARCSRV_SOURCE;
            // The query selects EventType, TimeGenerated and Message; the loop below derives the
            // level from EventType.
            ObjectQuery oQuery = new ObjectQuery("SELECT EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND SourceName ='" + eventsource + "' AND TimeGenerated > '" + datetimeOutput + "'");

            using (ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery))
            {
                foreach (ManagementObject item in oSearcher.Get())
                {

                    DateTime timeCreated = ManagementDateTimeConverter.ToDateTime(item["TimeGenerated"].ToString());

                    string eventMessage = Convert.ToString(item["Message"]);
                    // This value is compared with "2", "3" and "4" when the status is worked out.
                    // EventType 1 (error), 2 (warning) and 3 (information) map to levels 2, 3 and 4.
                    string eventLevel = (Convert.ToInt32(item["EventType"]) + 1).ToString();

                    if (eventMessage != string.Empty)
                    {
                        // Parsed before the 24-hour check, so an unparseable message fails the
                        // whole run even if the event is too old to count.
                        JobInfo job = getStatusInfoFromMessage(eventLevel, eventMessage);

                        //add only job in the last 24 hours to Dictionary
                        if (timeCreated > DateTime.Now.AddDays(-1))
                        {
                            if (twentFourJobs.ContainsKey(job.Name))
                            {
                                twentFourJobs[job.Name] = job;
                            }
                            else
                            {
                                twentFourJobs.Add(job.Name, job);
                            }
                        }
                        // Unlike getJobStatus, this counts every non-empty event, including those
                        // from the last 24 hours.
                        totalJobCountSinceThreshhold++;
                    }
                    try
                    {
                        item.Dispose();
                    }
                    catch (Exception)
                    { }

                }
            }
            try
            {
                oMs = null;
            }
            catch (Exception)
            { }

        }



        /// <summary>
        /// Retrieves meaningful message informations from the message-string
        /// </summary>
        /// <param name="msg">Message-String</param>
        /// <returns>A job-object with status and more information</returns>
        private JobInfo getStatusInfoFromMessage(string level, string msg)
        {
            JobInfo info = new JobInfo();

            // Convert from UTF to ASCII
            msg = UTF8toASCII(msg);

            //retrieve the job-id and/or name
            if (msg.Contains("Job-ID:"))
            {
                string parsedext1 = msg.Substring(msg.IndexOf("Job-ID:"));
                // Takes the text between the first colon after "Job-ID:" and the next "]"; with
                // "Job-ID: 12]" the name is "12". Without a following "]" the Substring length is
                // negative and it throws.
                info.Name = parsedext1.Substring(parsedext1.IndexOf(":") + 1, parsedext1.IndexOf("]") - parsedext1.IndexOf(":") - 1).Trim();
            }
            else
            {
                // if no information we will mark it as Unknown
                info.Name = "Unknown Job-Name";
            }

            // Retrieve job-status message interpretation

            if (level == "4")
            {
                // WARNING oder OK
                if (msg.Contains("Anzahl an Fehlern/Warnungen:"))
                {
                    //Warning 
                    info.Status = "Warning";

                    string parsedmsg = msg.Substring(msg.IndexOf("Anzahl an Fehlern/Warnungen:"));
                    // The same colon to bracket slice as the job name, applied to the
                    // error/warning count.
                    info.Msg = parsedmsg.Substring(parsedmsg.IndexOf(":") + 1, parsedmsg.IndexOf("]") - parsedmsg.IndexOf(":") - 1).Trim();
                    if (msg.Contains("W3831"))
                    {
                        info.Msg += " ( Für diese Sicherung konnte kein Datenträger gefunden werden ) ";
                    }
                }
                else
                {
                    //No Warning OK
                    info.Status = "Successfull";
                    info.Msg = "Sichern erfolgreich";
                }
            }
            else if (level == "2")
            {
                //ERROR
                info.Status = "Failed";
                info.Msg = "Sicherung fehlgeschlagen";
                if (msg.Contains("E3834"))
                {
                    info.Msg += " ( Für diese Sicherung konnte kein geeigneter Datenträger gefunden werden )";
                }
            }
            else if (level == "3")
            {
                //FATAL
                info.Status = "Failed";

                // Both sides test the same string, where "?" stands for the umlaut lost in the
                // ASCII conversion.
                if (msg.Contains("Sichern unvollst?ndig") || msg.Contains("Sichern unvollst?ndig"))
                {
                    info.Msg = "Sicherung unvollständig";
                }
            }
            else
            {
                info.Status = "Unknown";
                info.Msg = "Full Message: " + msg;
            }

            return info;
        }
        #endregion
    }

    /// <summary>
    /// Plain holder for one job's parsed name, status and message.
    /// </summary>
    public class JobInfo
    {
        private string name;
        private string status;
        private string msg;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        public string Msg
        {
            get { return msg; }
            set { msg = value; }
        }
    }
}
