/*
 * Uploads Windows Task Scheduler history to a backend. The EventManagement singleton switches on
 * the Task Scheduler operational log when it is first created. uploadTaskHistory reads the events
 * created since the last successful upload and keeps those whose task name lies under the module's
 * task folder. It adds them to the caller's own events, turns them into JSON and posts them
 * through the container link. EventAttributeReader pulls single EventData values out of an event's
 * XML. A lock lets only one upload run at a time, and the time window moves forward only after a
 * complete read and a successful post.
 */
using log4net;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics.Eventing.Reader;
using System.Xml;

#pragma warning disable CS0618
namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    internal class EventAttributeReader
    {
        public EventAttributeReader Insance = new EventAttributeReader();

        private EventAttributeReader()
        {

        }

        /// <summary>
        /// uploadTaskHistory checks the result against a backslash plus the task folder name as a
        /// prefix.
        /// </summary>
        public static string getTaskNameOfEvent(string xml)
        {
            return getAttributeValueOfEvent(xml, "//ns:Event/ns:EventData/ns:Data[@Name='TaskName']");
        }

        public static string getExecutionCodeOfEvent(string xml)
        {
            return getAttributeValueOfEvent(xml, "//ns:Event/ns:EventData/ns:Data[@Name='ResultCode']");
        }

        /// <summary>
        /// The event XML uses a default namespace, so the root's namespace URI is bound to the
        /// prefix "ns" for the XPath. A parse error, a query error or a missing node all give an
        /// empty string, never null.
        /// </summary>
        public static string getAttributeValueOfEvent(string xml, string xpath)
        {
            string result = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("ns", doc.DocumentElement.NamespaceURI);

                XmlNode node = doc.SelectSingleNode(xpath, nsmgr);
                if (node != null)
                {
                    result = node.InnerText;
                }
            }
            catch (Exception ex)
            {
            }
            return result;
        }
    }

    public class EventManagement
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(EventManagement));
        private const string EventlogPath = "Microsoft-Windows-TaskScheduler/Operational";

        /// <summary>
        /// Start of the time window, in UTC once set; DateTime.MinValue means not set yet.
        /// </summary>
        public DateTime LastSuccessfullHistoryUpload { get; set; } = DateTime.MinValue;

        private object lockObj = new object();

        /// <summary>
        /// Private, so the log check runs once, when the static Instance is created. If the log
        /// cannot be changed, the failure is only logged and uploads still go ahead.
        /// </summary>
        private EventManagement()
        {
            try
            {
                EventLogConfiguration taskLogConfig = new EventLogConfiguration(EventlogPath);

                if (false == taskLogConfig.IsEnabled)
                {
                    log.Info("event logging for tasks is disabled, so I will activate it");
                    taskLogConfig.IsEnabled = true;
                    taskLogConfig.SaveChanges();
                }
            }
            catch (Exception e)
            {
                log.Error("I don't know if event logging for tasks is enabled or not", e);
            }
        }

        public void uploadTaskHistory(IContainerLink ContainerLink, string PostHistoryUrl, List<TaskEvent> nonEventlogEvents)
        {
            lock (lockObj)
            {
                // Copies the caller's list, so the events read from the log are added without
                // changing the original.
                List<TaskEvent> eventlogTaskEvents = new List<TaskEvent>(nonEventlogEvents);

                using (TaskService ts = new TaskService())
                {
                    // With no tasks in the folder, the method returns without posting anything and
                    // without moving the window.
                    if (!TaskManagement.Instance.hasTasksInFolder(ts, TaskManagement.Instance.TASK_FOLDER_NAME))
                    {
                        log.Warn("there are no tasks in local folder. will skip history upload.");
                        return;
                    }
                }

                // On the first run the window starts one hour before now, in UTC.
                if (LastSuccessfullHistoryUpload == DateTime.MinValue)
                {
                    log.Warn("the date of last history upload is not set. will use last hour.");
                    var nowMinusOneHour = DateTime.UtcNow;
                    nowMinusOneHour = nowMinusOneHour.AddHours(-1);
                    LastSuccessfullHistoryUpload = nowMinusOneHour;
                }
                // Taken before reading, so events logged during the read stay in the next window;
                // because the query uses >=, an event at exactly the boundary can appear in two
                // uploads.
                DateTime newUploadDate = DateTime.UtcNow;
                bool eventlogReadComplete = false;
                try
                {
                    // Filters on TimeCreated, with the window start written in the round-trip
                    // ("o") UTC form.
                    EventLogQuery query = new EventLogQuery(EventlogPath, PathType.LogName, String.Format("*[System[TimeCreated[@SystemTime >= '{0}']]]", LastSuccessfullHistoryUpload.ToUniversalTime().ToString("o")));
                    log.Debug("Query: " + String.Format("*[System[TimeCreated[@SystemTime >= '{0}']]]", LastSuccessfullHistoryUpload.ToUniversalTime().ToString("o")));

                    EventLogReader reader = new EventLogReader(query);

                    EventRecord queryResult;
                    while ((queryResult = reader.ReadEvent()) != null)
                    {
                        string taskName = EventAttributeReader.getTaskNameOfEvent(queryResult.ToXml());
                        string taskDisplayName = queryResult.TaskDisplayName;

                        // Events without a TaskName give an empty string, which fails this prefix
                        // test and is dropped.
                        if (taskName.StartsWith("\\" + TaskManagement.Instance.TASK_FOLDER_NAME))
                        {
                            TaskEvent te = new TaskEvent(taskName, queryResult);
                            eventlogTaskEvents.Add(te);
                        }
                    }
                    // Reached only if reading finished without an exception; after a failed read,
                    // whatever was collected is still posted, but the window stays where it was.
                    eventlogReadComplete = true;
                }
                catch (Exception e)
                {
                    log.Error("can not search eventlog", e);
                }

                log.DebugFormat("found {0} task events", eventlogTaskEvents.Count);

                JArray taskEventsJsonArray = new JArray();

                // One JSON object for each event, covering the caller's events and those read from
                // the log.
                foreach (TaskEvent taskEvent in eventlogTaskEvents)
                {
                    JObject taskEventCnt = new JObject();

                    DateTime eventDate = taskEvent.CreateTime;
                    taskEventCnt.Add("date", DateTools.getMilliseconds(eventDate, false));
                    taskEventCnt.Add("id", taskEvent.Id);
                    taskEventCnt.Add("message", taskEvent.Message);
                    taskEventCnt.Add("resultCode", taskEvent.EventLevel.ToString());
                    taskEventCnt.Add("resultCodeName", taskEvent.LevelDisplayName);
                    taskEventCnt.Add("executionCode", taskEvent.ExecutionCode);

                    taskEventsJsonArray.Add(taskEventCnt);
                }

                JObject payload = new JObject();
                payload.Add("uploadDate", DateTools.getMilliseconds(newUploadDate, true));
                payload.Add("events", taskEventsJsonArray);

                log.Debug("UploadDate Miliseconds: " + DateTools.getMilliseconds(newUploadDate, true));
                IRestResult result = ContainerLink.restPost(PostHistoryUrl, payload);

                // The window only advances after a successful post of a complete read. A failed
                // upload or read is retried from the old date next time.
                if (result.IsOK)
                {
                    if (eventlogReadComplete)
                    {
                        LastSuccessfullHistoryUpload = newUploadDate;
                    }
                    log.DebugFormat("uploaded {0} task history entries", eventlogTaskEvents.Count);
                }
                else
                {
                    log.ErrorFormat("have not been able to upload task history; {0} {1}",
                        result.HttpStatus,
                        result.Body);
                }
            }
        }

        /// <summary>
        /// Created by the static initializer, so this is the only instance.
        /// </summary>
        public static readonly EventManagement Instance = new EventManagement();
    }
}
#pragma warning restore CS0618
