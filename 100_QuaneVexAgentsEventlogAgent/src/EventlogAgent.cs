using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent;
using log4net;
using System.Threading;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.EventlogAgent
{
    /// <summary>
    /// Agent think twice before you use this Agent...
    /// 
    /// Fires an alert if a specific event occurs.
    /// 
    /// <parameter name="logName">Basic: Set the event type that should be observed (Common values: Application, System, Security)</parameter> 
    /// <parameter name="negativListIDs">Basic: Event IDs and event sources that are known but not required.</parameter> 
    /// <parameter name="ignoreWarningsGlobal">Basic: If "true" the agent will ignore all entries with eventType = warning in ALL logs. This might be helpful if the agent create to many alerts/mails in your system. [Default=false]</parameter> 
    /// </summary>
    [Agent("EventlogAgent", "2E6D6C7A-B18D-43fb-BBDE-6CB1E8A045C9", false,
                        Author = "Jane Doe, John Roe",
                        Version = "1.0",
                        CreateDate = "18.08.2008",
                        Category = "Operating System"
                        )]
    public class EventlogAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EventlogAgent));

        private const string SEPARATOR = "|-|";
        private const string DELIMITER = "|,|";
        private const string ENTRY_FORMAT = "{0}" + SEPARATOR + "{1}" + SEPARATOR + "{2}";

        private List<string> negativList;
        private Object locker;
        private EventLog eventLog;

        private bool endGrouping;

        private bool ignoreWarningsGlobal;

        private readonly string HELP_URL = "http://www.eventid.net/display.asp?eventid={0}&source={1}";
        /// <summary>
        /// Consructor of the class eventlogAgent. Setting the specific unique number of the agent. Xxx (number of eventlogAgent) + 006
        /// </summary>
        public EventlogAgent(): base()
        {
              // This always yields 2006.
              string temp = (2).ToString() + "006";
              UniqueNumber = int.Parse(temp);
        }

        /// <summary>
        /// Exceutes the start of the interaction between User and Agent and checks if all arguments are complete.
        /// </summary>
        public override void action()
        {
            if (no_arguments())
                return;

            locker = new Object();

            // Lesen aus den Parametern
            String logName_temp = this.Parameter["logName"];

            // Stays empty when the parameter is missing, so the negative list below is created
            // with no entries.
            String logNegativList_temp = String.Empty;
            if (!isParameterEmpty("negativListIDs"))
                logNegativList_temp = Parameter["negativListIDs"];

            // Boolean.Parse throws on text other than "true" or "false" in any casing, and that
            // exception is not caught here.
            if (!isParameterEmpty("ignoreWarningsGlobal"))
                this.ignoreWarningsGlobal = Boolean.Parse(Parameter["ignoreWarningsGlobal"]);

            log4.Debug("negativParam : " + logNegativList_temp);
            FireExecuteSuccessEvent(this, new ExecuteEventArgs(base.ExecuteCode(1), base.Guid, "monitoring on eventlog started"));

            //Für den Fall, dass das agent mehrmals gestartet wird
            if (eventLog != null)
            {
                // Unhooks the handler from the previous EventLog so a repeated start does not
                // leave it firing too. A new instance is created below rather than reusing this
                // one.
                eventLog.EntryWritten -= new EntryWrittenEventHandler(eventlog_written);
            }
            
            //Einlesen der Negativliste
            try
            {
                // The lock keeps eventlog_written from reading negativList while it is being
                // replaced, since entries arrive on another thread.
                lock (locker)
                {
                    //Überprüfen ob etwas in der eigegebenen Negativliste steht.
                    if (logNegativList_temp != string.Empty)
                    {
                        //Überprüfen ob die Liste mehrere Werten enthält (Entspricht längere als eine EventID)
                        if (logNegativList_temp.Contains(DELIMITER))
                        {
                            //Splitten der Liste und eintragen in die negativliest.
                            negativList = new List<string>(logNegativList_temp.Split(new string[] { DELIMITER }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        else
                        {
                            //Einlesen des einzigen Wertes in der EventIDs.
                            negativList = new List<string>();
                            // A single value is kept whole, so it must match the identifier
                            // exactly, including both SEPARATOR markers, to suppress anything.
                            negativList.Add(logNegativList_temp);
                        }
                    }
                    else
                    {
                        //Erzeugen der Negativliste mit einer Länge von 0
                        negativList = new List<string>();
                    }
                }
            }
            catch (Exception) { }
            // If the log name is invalid, the failure event is raised here, after the success
            // event has already been raised above.
            try
            {
                // Entspricht dem Windowseventlog welches überwacht werden soll.
                eventLog = new EventLog(logName_temp);

                // Handler für neue Einträge registrieren
                eventLog.EntryWritten += new EntryWrittenEventHandler(eventlog_written);
                // Entries are only pushed to eventlog_written while this is true. Setting up the
                // handler first means no entry is raised before it is attached.
                eventLog.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                log4.Debug(@"Agent Error", e);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(base.ExecuteCode(2), base.Guid, e.Message));
                return;
            }
        }

        /// <summary>
        /// Is executed when a new event is written in the observed eventlog. Checks also if the event should be ignored (negativlist) and
        /// if the event is an error or an warning which should trigger an alert.
        /// </summary>
        /// <param name="sender">Object of the eventlog agent. (Not used)</param>
        /// <param name="e">Arguments of the eventlog enty which stores the "content" of the new event.</param>
        private void eventlog_written(object sender, EntryWrittenEventArgs e)
        {
            log4.Debug("found Event: " + e.Entry.Source + ", time: " + e.Entry.TimeWritten.ToString());

            // Exceptions are logged, not rethrown, so one bad entry cannot escape the EntryWritten
            // callback.
            try
            {
                // Only events w/ type "Error" or "Warning"
                if (e.Entry.EntryType == EventLogEntryType.Error ||
                    e.Entry.EntryType == EventLogEntryType.Warning)
                {
                    log4.Debug("ignoreWarningGlobal: " + this.ignoreWarningsGlobal.ToString());
                    // ignore warning event, if user wants it
                    if (this.ignoreWarningsGlobal && e.Entry.EntryType == EventLogEntryType.Warning)
                        return;

                    //Negativliste - Prüft nur die Event - Source und EventID. Das image wird nicht verglichen.
                    String first = String.Format(ENTRY_FORMAT, e.Entry.Source, Eventlog.GetEventID(e.Entry.InstanceId).ToString(),
                                                            e.Entry.EntryType.ToString());

                    // Lock on the negativList
                    lock (locker)
                    {
                        // Fire error event if the source and the eventid are not in the negativlist.
                        if (!negativList.Contains(first))
                        {
                            log4.Debug(@"First String: " + first);
                            //Für DEBUG Zwecke wird die negativliste aufgelistet
                            foreach (String temp in negativList)
                            {
                                log4.Debug("Entries " + temp);
                            }

                            //Im Prinzip wird der eigentliche String hier zusammengefügt.
                            string eventMessage = "Source: " + e.Entry.Source + 
                                    "; EventID: " + Eventlog.GetEventID(e.Entry.InstanceId).ToString() + "; Type: " + 
                                    e.Entry.EntryType.ToString();

                            // A failure to build the help link only drops that line; the alert is
                            // still raised with the rest of the message.
                            try
                            {
                                eventMessage += Environment.NewLine + "Help-URL: " + String.Format(HELP_URL, Eventlog.GetEventID(e.Entry.InstanceId), e.Entry.Source);
                            }
                            catch (Exception)
                            {
                            }                            

                            eventMessage += Environment.NewLine + "--Full event msg: " + e.Entry.Message;

                            // Alert the server - Panic mode on - Firing RED Alert
                            this.FireExecuteForceFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, eventMessage));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error(ex);
            }
        }

        /// <summary>
        /// Unknown information keys give an empty JSON array. "eventlog" lists the logs and
        /// "lastEntries" groups the entries of the watched log.
        /// </summary>
        public override string getList(string information)
        {
            if (information.Equals("eventlog"))
                return getLogsAsJson();

            if (information.Equals("lastEntries"))
                return getLastEntries();

            return "[]";
        }
        
        /// <summary>
        /// Generates a list of all available EventLogs in a json conform string.
        /// </summary>
        /// <returns>a list of all available EventLogs in json.</returns>
        private String getLogsAsJson()
        {
            try
            {
                EventLog[] eventlogs = getLogs();

                String json = "[";

                foreach (EventLog log in eventlogs)
                {
                    // The names are inserted as they stand, so a quote in a log name would end up
                    // inside the JSON text.
                    json += keyLabelToJson(log.Log, log.LogDisplayName);
                    json += ",";
                }
                // Removes the trailing comma after the last element. With no logs the result is
                // "[]".
                if (json.EndsWith(","))
                    json = json.Substring(0, json.Length - 1);
                json += "]";

                return json;
            }
            catch (Exception e)
            {
                log4.Error("EventLog getLogs", e);
                // This fallback is not valid JSON, so callers that parse the result must handle
                // it.
                return "[No information was available]";
            }
        }

        /// <summary>
        /// Gets all available logs.
        /// </summary>
        /// <returns></returns>
        private EventLog[] getLogs()
        {
            return EventLog.GetEventLogs();
        }       

        /// <summary>
        /// Generates a list of all registered EventLogEntries. Grouped for identical sources and event types (only as identifier)
        /// </summary>
        ///<returns>a list of all available EventLogs in json.</returns>
        private String getLastEntries()
        {            
            try
            {                
                // Null until action() has successfully opened a log, so grouping is only possible
                // after monitoring has started.
                if (eventLog == null)
                    return "[]";

                EventLogEntryCollection logs = eventLog.Entries;
                //Contains the all groups.
                Dictionary<String, int> map = new Dictionary<string, int>();

                //Stop grouping after amount of time
                this.endGrouping = false;
                // The timer caps grouping at about two seconds: once it fires, the loop below
                // stops at the next error or warning and returns counts for only the entries read
                // so far.
                new Timer(new TimerCallback(endGroupingElapsed), null, 2000, Timeout.Infinite);

                foreach (EventLogEntry entry in logs)
                {
                    //Only warning and error messages
                    if (entry.EntryType != EventLogEntryType.Information && !(this.ignoreWarningsGlobal && entry.EntryType == EventLogEntryType.Warning))
                    {
                        //Only display if grouping is not finished
                        if (this.endGrouping)
                            break;

                        //Create identifier
                        String identifier = entry.Source + SEPARATOR + Eventlog.GetEventID(entry.InstanceId).ToString() + SEPARATOR + entry.EntryType.ToString();

                        //Add or update identifier
                        if (map.ContainsKey(identifier))
                            map[identifier]++;
                        else
                            map.Add(identifier, 1);
                    }
                }
    
                String json = "[";

                // Each key uses the same Source|-|EventID|-|Type layout as the negative list, so
                // it can be copied in directly. Count is emitted as a string.
                foreach (string key in map.Keys)
                {
                    json += "{";
                    json += "\"identifier\":\"" + key + "\",";
                    json += "\"count\":\"" + map[key].ToString() + "\"";
                    json += "},";
                }
                // An empty map gives "[]".
                if (json.EndsWith(","))
                    json = json.Substring(0, json.Length - 1);
                json += "]";

                return json;

            }
            catch (Exception e)
            {
                log4.Error("EventLog getLogEntries", e);
                return "[No information was available]";
            }
        }

        /// <summary>
        /// Callback function for getLastEntries(). Sets the grouping end.
        /// </summary>
        /// <param name="state"></param>
        private void endGroupingElapsed(object state)
        {
            this.endGrouping = true;
        }

        /// <summary>
        /// If the logName argument is empty, this method returns true. Otherwise false is returned.
        /// </summary>
        /// <returns>bool value true or false</returns>
        public bool no_arguments()
        {
            // Überprüfen aller gesetzen parameter
            if(isParameterEmpty("logName"))
                return true;

            return false;
        }

        /// <summary>
        /// Returns a configuration for the System EventLog
        /// </summary>
        /// <returns>A generic list of AgentConfigurations</returns> 
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> logs = new List<AgentConfiguration>();

            try
            {
                foreach (EventLog log in getLogs())
                {
                    // Only the log whose display name is exactly "System" is offered, so
                    // non-English display names can give an empty list.
                    if (log.LogDisplayName == "System")
                    {
                        // The log name serves both as the configuration name and as the logName
                        // setting.
                        AgentConfiguration newAgent = new AgentConfiguration(base.AgentType, log.Log, 0);
                        newAgent.Description = log.LogDisplayName;
                        newAgent.addSetting("logName", log.Log);

                        logs.Add(newAgent);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure returns whatever configurations were collected before it, which may
                // be none.
                log4.Error("EventLog, isInstallable", e);
            }

            return logs;
        }
    }
}
