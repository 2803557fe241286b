/*
 * Turns JSON objects returned by the NAS into plain objects: QNAPBackup for one job entry,
 * QNAPBackupHistory for one history entry and QNAPBackupProtocol for one log entry. Each
 * constructor reads values by key and casts them to JValue, so a missing required key throws out
 * of the constructor to the caller. Time values that contain a colon are parsed as date text, and
 * others are read as Unix timestamps through DateTools. QNAPBackupFuncs builds a QNAPBackup first,
 * then may overwrite its status and date from a history entry and attach a log entry as Protocols.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;

namespace QuaneVex.Agents.QNAPBackupHealthAgent
{
    /// <summary>
    /// Contains all relavant information about a QNAP Backup  job.
    /// </summary>
    public class QNAPBackup
    {
        public bool Enabled { get; set; }
        public string Type { get; set; } = String.Empty;
        public string JobType { get; set; } = String.Empty;
        public string LatestStatus { get; set; } = "Unknown";
        /// <summary>
        /// Stays null unless QNAPBackupFuncs attaches the latest log entry for a job whose status
        /// is neither Finished nor Running.
        /// </summary>
        public QNAPBackupProtocol Protocols { get; set; }
        public string Name { get; set; } = String.Empty;

        public string JobId { get; set; } = String.Empty;

        /// <summary>
        /// MinValue marks that no stop_time was read, either because the job never ran or because
        /// parsing failed.
        /// </summary>
        public DateTime LastBackup { get; set; } = DateTime.MinValue;
        public string Schedule { get; set; } = String.Empty;

        /// <summary>
        /// Only used when a sync job is checked.
        /// </summary>
        public string LatestSubStatus { get; set; } = "Unknown";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(QNAPBackupHealthAgent));

        /// <summary>
        /// The five required keys come first, outside any try, so a job object missing one of them
        /// fails the whole constructor.
        /// </summary>
        public QNAPBackup(JObject backupObj)
        {
            this.JobId = (((JValue)backupObj["_id"]).Value).ToString();
            this.Name = (((JValue)backupObj["name"]).Value).ToString();
            this.Enabled = (bool)(((JValue)backupObj["enable"]).Value);
            this.Type = (((JValue)backupObj["_type"]).Value).ToString();
            this.JobType = (((JValue)backupObj["job_type"]).Value).ToString();

            try
            {
                // Takes the type of the first child under schedule; a missing key or an empty
                // schedule throws here and the job is recorded as "manually".
                this.Schedule = (((JValue)backupObj["schedule"].First["type"]).Value).ToString();
            }
            catch (Exception ex)
            {
                //no schedule available cuz job will be manually executed
                this.Schedule = "manually";
            }

            try
            {
                // False for jobs that have never run after creation.

                if (backupObj.ContainsKey("statistics"))
                {
                    // A failure from here on is caught below, so LatestStatus may already be set
                    // while LastBackup keeps MinValue.
                    this.LatestStatus = (((JValue)backupObj["statistics"]["status"]).Value).ToString();

                    // Substatus is read only for sync jobs that are not inbound_job; if it is
                    // missing, LatestSubStatus stays "Unknown".
                    if(JobType == "sync" && Type != "inbound_job")
                    {
                        try
                        {
                            this.LatestSubStatus = (((JValue)backupObj["statistics"]["substatus"]).Value).ToString();
                        }
                        catch (Exception ex)
                        {

                        }

                    }

                    /* Value of stop_time is either a date or a timestamp,
                     * so we check first which one it is and parse it accordingly.
                     * */
                    if ((((JValue)backupObj["statistics"]["stop_time"]).Value) != null)
                    {
                        String backupDate = (((JValue)backupObj["statistics"]["stop_time"]).Value).ToString();

                        // The colon decides the format, e.g. "12345.7" has none and becomes the
                        // timestamp 12345 after the fraction is cut by the long cast.
                        if (backupDate.Contains(":"))
                        {
                            this.LastBackup = DateTime.Parse(backupDate);
                        }
                        else
                        {
                            this.LastBackup = DateTools.UnixTimeStampToDateTime((long)double.Parse(backupDate));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Parsing of date failed!", ex);
            }
        }
    }

    /// <summary>
    /// Holds one entry from a job's history endpoint; it has no try, so bad input throws to the
    /// caller in getHBS3Jobs.
    /// </summary>
    public class QNAPBackupHistory
    {
        public string LastStatus { get; set; } = "Unknown";

        public DateTime LastBackup { get; set; } = DateTime.MinValue;

        public QNAPBackupHistory(JObject histObj)
        {
            this.LastStatus = (((JValue)histObj["status"]).Value).ToString();
            // stop_time is required here; a null value makes ToString throw.
            String sTime = (((JValue)histObj["stop_time"]).Value).ToString();

            if (sTime.Contains(":"))
            {
                this.LastBackup = DateTime.Parse(sTime);
            }
            else
            {
                this.LastBackup = DateTools.UnixTimeStampToDateTime((long)double.Parse(sTime));
            }
        }
    }

    /// <summary>
    /// Holds the newest log entry for a job, used to show its error message.
    /// </summary>
    public class QNAPBackupProtocol
    {
        public DateTime Date { get; set; } = DateTime.MinValue;

        public string Level { get; set; } = "info";

        public string Message { get; set; } = String.Empty;

        public QNAPBackupProtocol(JObject protObj)
        {
            String sTime = (((JValue)protObj["date"]).Value).ToString();

            if (sTime.Contains(":"))
            {
                this.Date = DateTime.Parse(sTime);
            }
            else
            {
                // Unlike the other two classes, this uses long.Parse, so a colon-free value must
                // be a whole number; "12345.7" would throw.
                this.Date = DateTools.UnixTimeStampToDateTime(long.Parse(sTime));
            }

            this.Level = (((JValue)protObj["level"]).Value).ToString();
            this.Message = (((JValue)protObj["message"]).Value).ToString();
        }
    }
}
