/*
 * Holds one scheduled-task event-log entry. The constructor copies the creation time, task display
 * name, level and level text from an EventRecord and takes an execution code from the record's
 * XML. ShortTaskName and Id are derived from TaskName on every read.
 */
using System;
using System.Diagnostics.Eventing.Reader;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    public class TaskEvent
    {
        public TaskEvent()
        {
        }

        public TaskEvent(string taskName, EventRecord eventRecord)
        {
            TaskName = taskName;
            // A record without a creation time gets DateTime's default value instead of failing.
            CreateTime = eventRecord.TimeCreated.GetValueOrDefault();
            Message = eventRecord.TaskDisplayName;
            EventLevel = (StandardEventLevel) (int) eventRecord.Level;
            LevelDisplayName = eventRecord.LevelDisplayName;
            ExecutionCode = EventAttributeReader.getExecutionCodeOfEvent(eventRecord.ToXml());
        }

        public string TaskName { get; set; } = string.Empty;

        public string Id => ShortTaskName.Replace(@"\", "");

        public string ShortTaskName
        {
            get
            {
                if (TaskName.IndexOf(@"\") >= 0)
                {
                    // Substring starts at the last backslash, so it is kept: "\Folder\Backup"
                    // gives ShortTaskName "\Backup", and Id removes backslashes to give "Backup".
                    return TaskName.Substring(TaskName.LastIndexOf(@"\"));
                }
                return TaskName;
            }
        }

        public string Message { get; set; }

        public DateTime CreateTime { get; set; }

        public StandardEventLevel EventLevel { get; set; }

        public string LevelDisplayName { get; set; }

        public string ExecutionCode { get; set; }
    }
}
