/*
 * Reads Windows event log records either through WMI's Win32_NTLogEvent class or through the
 * EventLogReader API, and turns each record into an EventData. OSInformation().isOldOS() chooses
 * the backend on every call. getSingleEvent returns one record for a log, source and event ID, and
 * the getEventEntries overloads return every record within a recent time window, optionally
 * narrowed by levels and IDs. The public methods only pick the backend, log and rethrow, while the
 * private readers build the WQL or XPath query string, run it and map each record's level.
 * escapeWql prepares values placed in WQL, and getMsgFromXML supplies a message when a record's
 * formatted description is empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Xml;
using log4net;
using QuaneVex.Agent.Common.OSInformation;

namespace QuaneVex.Agents.Helpers.EventLog
{
    /// <summary>
    /// Holds no state besides the logger; every call builds its own query, searcher or reader.
    /// </summary>
    public static class EventLog
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EventLog));

        /// <summary>
        /// Returns the record in eventLogName from source with the given ID. With first true it is
        /// the first record the query yields, otherwise the last one, and it is null when nothing
        /// matches. Any exception is logged and rethrown to the caller.
        /// </summary>
        public static EventData getSingleEvent(string eventLogName, string source, int id, bool first)
        {
            EventData eventData = null;

            try
            {
                //is win eventlog older than win7 and win serv 2008
                if (new OSInformation().isOldOS())
                {
                    eventData = getEventFromWMI(eventLogName, source, id, first);
                }
                //use the new event log
                else
                {
                    using (EventLogSession eventsession = new EventLogSession())
                    {
                        eventData = getEventFromNewEventLog(eventLogName, source, id, first);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Helpers.EventLog, getLastEntry", ex);
                throw ex;
            }
            return eventData;
        }

        /// <summary>
        /// Same as the full overload with no level and no ID restriction, so every record of the
        /// log and source within timePeriod is returned.
        /// </summary>
        public static List<EventData> getEventEntries(string eventLogName, string source, TimeSpan timePeriod)
        {
            return getEventEntries(eventLogName, source, timePeriod, new List<EventLevel>(), new List<int>());
        }

        /// <summary>
        /// Same as the full overload with no event ID restriction.
        /// </summary>
        public static List<EventData> getEventEntries(string eventLogName, string source, TimeSpan timePeriod, List<EventLevel> levels)
        {
            return getEventEntries(eventLogName, source, timePeriod, levels, new List<int>());
        }

        /// <summary>
        /// An empty levels or eventIds list puts no restriction on that field, and an empty or null
        /// source matches any source. Returns an empty list when nothing matches; exceptions are
        /// logged and rethrown.
        /// </summary>
        public static List<EventData> getEventEntries(string eventLogName, string source, TimeSpan timePeriod, List<EventLevel> levels, List<int> eventIds)
        {
            var entries = new List<EventData>();

            try
            {
                //is win eventlog older than win7 and win serv 2008
                if (new OSInformation().isOldOS())
                {
                    entries = getEventsFromWMI(eventLogName, source, timePeriod, levels, eventIds);
                }
                //use the new event log
                else
                {
                    using (EventLogSession eventsession = new EventLogSession())
                    {
                        // The session is attached to the EventLogQuery inside
                        // getEventsFromNewEventLog, and the using block disposes it after all
                        // records have been read.
                        entries = getEventsFromNewEventLog(eventLogName, source, timePeriod, levels, eventIds, eventsession);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Helpers.EventLog, getEntries", ex);
                throw ex;
            }
            return entries;
        }

        /// <summary>
        /// Queries Win32_NTLogEvent for the log, source and event code. It keeps either the first
        /// object of the result collection (cnt 0) or the last (cnt equal to Count minus one), and
        /// firstItem keeps entry from being replaced once set. EventLevelState here is a direct
        /// cast of the WMI EventType number, unlike the switch in getEventsFromWMI.
        /// </summary>
        private static EventData getEventFromWMI(string eventLogName, string source, int id, bool first)
        {
            EventData entry = null;
            ManagementScope scope = new ManagementScope("\\root\\cimv2");
            ObjectQuery query;
            bool firstItem = false;
            // The event code is compared as a quoted literal, and escapeWql processes the log name
            // and source before they go between single quotes.
            query = new ObjectQuery("SELECT EventType,TimeGenerated,Message,EventCode From Win32_NTLogEvent " +
                                    "where Logfile ='" + escapeWql(eventLogName) + "' " +
                                    "AND SourceName ='" + escapeWql(source) + "' " +
                                    "AND EventCode = '" + id + "'");

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                ManagementObjectCollection managementOBJcoll = searcher.Get();

                // cnt counts the objects visited so the first/last test can compare it with the
                // collection size.
                int cnt = 0;
                foreach (ManagementObject obj in managementOBJcoll)
                {
                    DateTime time = ManagementDateTimeConverter.ToDateTime(obj["TimeGenerated"].ToString());
                    string Msg = Convert.ToString(obj["Message"]);

                    if (string.IsNullOrEmpty(source))
                    {
                        source = obj["SourceName"].ToString();
                    }
                    int iType = int.Parse(obj["EventType"].ToString());
                    int EventCode = int.Parse(obj["EventCode"].ToString());

                    EventLevel eType = (EventLevel) iType;

                    if (first && cnt == 0)
                    {
                        if (!firstItem)
                        {
                            entry = new EventData();
                            entry.EventWritten = time;
                            entry.FullMsg = Msg;
                            entry.EventLevel = iType;
                            entry.EventCode = EventCode;
                            entry.EventLevelState = eType;
                            firstItem = true;
                        }
                    }
                    else if (!first && cnt == managementOBJcoll.Count - 1)
                    {
                        if (!firstItem)
                        {
                            entry = new EventData();
                            entry.EventWritten = time;
                            entry.FullMsg = Msg;
                            entry.EventLevel = iType;
                            entry.EventCode = EventCode;
                            entry.EventLevelState = eType;
                            firstItem = true;
                        }
                    }
                    // Each WMI object is released once its values are copied; a failure to dispose
                    // is ignored so the loop continues.
                    try
                    {
                        obj.Dispose();
                    }
                    catch (Exception)

                    {
                    }
                    cnt++;
                }
            }

            return entry;
        }

        /// <summary>
        /// Reads matching records through EventLogReader with an XPath filter on provider name and
        /// event ID. With first true it stops after the first record. Otherwise each record
        /// replaces entry, so the last record the reader yields is returned. Returns null when no
        /// record matches.
        /// </summary>
        private static EventData getEventFromNewEventLog(string eventLogname, string source, int id, bool first)
        {
            // Example: source Src and id 1000 give *[System[Provider[@Name='Src'] and
            // (EventID=1000)]].
            string updatedEntry = string.Format("*[System[Provider[@Name='{0}'] and (EventID={1})]]", source, id);

            EventData entry = null;

            EventLogReader eventLogReader = new EventLogReader(new EventLogQuery(eventLogname, PathType.LogName, updatedEntry));
            int index = 0;
            for (EventRecord eventInstance = eventLogReader.ReadEvent(); eventInstance != null; eventInstance = eventLogReader.ReadEvent())
            {
                DateTime timeWritten = eventInstance.TimeCreated.Value;
                string description = string.Empty;

                //i see weird errors at this point sometimes
                try
                {
                    // FormatDescription can throw for some records; the exception is swallowed and
                    // the XML fallback below supplies the text.
                    description = eventInstance.FormatDescription();
                }
                catch (Exception)
                {
                }

                //use xml as fallback option
                if (string.IsNullOrEmpty(description))
                {
                    // Uses the first EventData/Data value of the record's XML instead.
                    description = getMsgFromXML(eventInstance.ToXml());
                }

                EventLevel entryType = EventLevel.Info;

                // The standard levels Critical, Error and Warning map to their EventLevel
                // counterparts; every other level byte, including Informational and 0, becomes
                // Info.
                switch (eventInstance.Level.Value)
                {
                    case (byte) StandardEventLevel.Critical:
                        entryType = EventLevel.Critical;
                        break;
                    case (byte) StandardEventLevel.Error:
                        entryType = EventLevel.Error;
                        break;
                    case (byte) StandardEventLevel.Warning:
                        entryType = EventLevel.Warning;
                        break;
                    default:
                        entryType = EventLevel.Info;
                        break;
                }

                // index stays 0, so with first set this branch runs on the very first record and
                // the break ends the read.
                if (first && index == 0)
                {
                    entry = new EventData();
                    entry.EventCode = eventInstance.Id;
                    entry.EventLevel = eventInstance.Level.Value;
                    entry.EventLevelState = entryType;
                    entry.EventWritten = timeWritten;
                    entry.FullMsg = description;
                    // EventSource falls back to the record's provider name when no source was
                    // given.
                    if (string.IsNullOrEmpty(source))
                    {
                        entry.EventSource = eventInstance.ProviderName;
                    }
                    else
                    {
                        entry.EventSource = source;
                    }
                    break;
                }
                else
                {
                    entry = new EventData();
                    entry.EventCode = eventInstance.Id;
                    entry.EventLevel = eventInstance.Level.Value;
                    entry.EventLevelState = entryType;
                    entry.EventWritten = timeWritten;
                    entry.FullMsg = description;
                    if (string.IsNullOrEmpty(source))
                    {
                        entry.EventSource = eventInstance.ProviderName;
                    }
                    else
                    {
                        entry.EventSource = source;
                    }
                }
            }
            return entry;
        }

        /// <summary>
        /// Builds a WQL query for records newer than now minus timePeriod, optionally restricted by
        /// source and an OR list of event codes. After mapping each record's EventType, it filters
        /// by level in memory.
        /// </summary>
        private static List<EventData> getEventsFromWMI(string eventLogName, string source, TimeSpan timePeriod, List<EventLevel> levels,
            List<int> ids)
        {
            var entries = new List<EventData>();
            ManagementScope scope = new ManagementScope("\\root\\cimv2");
            scope.Connect();

            // The cutoff becomes a DMTF datetime string for comparison with TimeGenerated; a
            // one-hour timePeriod selects records generated in the last hour.
            string adjustedTime = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.Subtract(timePeriod));
            ObjectQuery query = null;
            string queryString = "SELECT EventType,TimeGenerated,Message,EventCode,InsertionStrings " +
                                 "From Win32_NTLogEvent where Logfile ='" + escapeWql(eventLogName) + "' " +
                                 "AND TimeGenerated > '" + adjustedTime + "'";
            if (!string.IsNullOrEmpty(source))
            {
                queryString += " AND SourceName ='" + escapeWql(source) + "'";
            }

            // For ids [10, 20] the loop yields " AND ( EventCode = 10 OR  EventCode = 20 OR ". The
            // trailing OR is cut at its last index and the clause is closed, giving "AND (
            // EventCode = 10 OR  EventCode = 20 )".
            if (ids.Count > 0)
            {
                queryString += " AND (";
                foreach (int id in ids)
                {
                    queryString += " EventCode = " + id + " OR ";
                }
                if (queryString.Trim().EndsWith("OR"))
                {
                    queryString = queryString.Remove(queryString.LastIndexOf("OR")).Trim();
                }
                queryString += " )";
            }
            log4.Debug("Query: " + queryString);
            query = new ObjectQuery(queryString);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                ManagementObjectCollection managementOBJcoll = searcher.Get();
                foreach (ManagementObject obj in managementOBJcoll)
                {
                    DateTime time = ManagementDateTimeConverter.ToDateTime(obj["TimeGenerated"].ToString());
                    string msg = Convert.ToString(obj["Message"]);
                    int iType = int.Parse(obj["EventType"].ToString());
                    int EventCode = int.Parse(obj["EventCode"].ToString());
                    EventLevel eType;
                    // EventType 1 maps to Error, 2 to Warning, 4 to SecurityAuditSuccess and 5 to
                    // SecurityAuditFailure; anything else, such as 3, is Info. Where the default
                    // label sits among the cases does not affect which case matches.
                    switch (iType)
                    {
                        case 1:
                            eType = EventLevel.Error;
                            break;
                        case 2:
                            eType = EventLevel.Warning;
                            break;
                        default:
                            eType = EventLevel.Info;
                            break;
                        case 4:
                            eType = EventLevel.SecurityAuditSuccess;
                            break;
                        case 5:
                            eType = EventLevel.SecurityAuditFailure;
                            break;
                    }
                    // Level filtering happens here rather than in the query; an empty levels list
                    // keeps every record.
                    if (levels.Count == 0 || levels.Contains(eType))
                    {
                        EventData Entry = new EventData();
                        Entry.EventWritten = time;
                        Entry.FullMsg = msg;
                        Entry.EventLevel = iType;
                        Entry.EventLevelState = eType;
                        Entry.EventCode = EventCode;
                        // If InsertionStrings cannot be read as a string array, the failure is
                        // swallowed and the entry is still added with an empty list.
                        try
                        {
                            string[] InsertionStrings = (string[]) obj["InsertionStrings"];
                            if (InsertionStrings != null)
                            {
                                foreach (string text in InsertionStrings)
                                {
                                    Entry.InsertionStrings.Add(text);
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        entries.Add(Entry);
                        try
                        {
                            obj.Dispose();
                        }
                        catch (Exception)

                        {
                        }
                    }
                }
            }

            return entries;
        }

        /// <summary>
        /// Builds an XPath filter over the System element from up to four parts: source provider,
        /// level list, event ID list and a time window. A part is prefixed with "and" only when a
        /// part precedes it. Every matching record is then read through the given session.
        /// </summary>
        private static List<EventData> getEventsFromNewEventLog(string eventLogname, string source, TimeSpan timePeriod,
            List<EventLevel> levels, List<int> ids, EventLogSession session)
        {
            List<EventData> datas = new List<EventData>();

            string updatedEntry = string.Empty;

            // With a source, {0} stays in the string until the string.Format at the end, and the
            // time window becomes {1}; without a source, the time window is {0}.
            if (string.IsNullOrEmpty(source))
            {
                updatedEntry = "*[System[";
            }
            else
            {
                updatedEntry = "*[System[ Provider[@Name='{0}']";
            }

            if (levels.Count > 0)
            {
                if (!string.IsNullOrEmpty(source))
                {
                    updatedEntry += " and (";
                }
                else
                {
                    updatedEntry += "(";
                }
                // Each requested level adds "Level=n or ". Info and any other value, including the
                // audit levels, add both the Informational level and Level 0.
                foreach (var level in levels)
                {
                    switch (level)
                    {
                        case EventLevel.Critical:
                            updatedEntry += "Level=" + (int) StandardEventLevel.Critical + " or ";
                            break;
                        case EventLevel.Error:
                            updatedEntry += "Level=" + (int) StandardEventLevel.Error + " or ";
                            break;
                        case EventLevel.Warning:
                            updatedEntry += "Level=" + (int) StandardEventLevel.Warning + " or ";
                            break;
                        case EventLevel.Info:
                        default:
                            updatedEntry += "Level=" + (int) StandardEventLevel.Informational + " or Level = 0 or ";
                            break;
                    }
                }

                // Cuts the text from the last "or" onward so the list ends on a comparison. For
                // example "(Level=2 or Level=3 or " becomes "(Level=2 or Level=3" before the
                // closing parenthesis.
                updatedEntry = updatedEntry.Remove(updatedEntry.LastIndexOf("or")).Trim();
                updatedEntry += ")";
            }

            if (ids.Count > 0)
            {
                // The ID clause needs a leading "and" when a provider or level clause precedes it.
                if (!string.IsNullOrEmpty(source) || levels.Count>0)
                {
                    updatedEntry += " and (";
                }
                else
                {
                    updatedEntry += "(";
                }
                foreach (var id in ids)
                {
                    updatedEntry += "EventID=" + id + " or ";
                }
                updatedEntry = updatedEntry.Remove(updatedEntry.LastIndexOf("or")).Trim();
                updatedEntry += ")";
            }

            // Example: source Src, levels [Error], ids [7] and one hour yield *[System[
            // Provider[@Name='Src'] and (Level=2) and (EventID=7) and
            // TimeCreated[timediff(@SystemTime) <= 3600000]]].
            if (!string.IsNullOrEmpty(source))
            {
                updatedEntry += " and TimeCreated[timediff(@SystemTime) <= {1}]]]";
                updatedEntry = string.Format(updatedEntry, source, timePeriod.TotalMilliseconds);
            }
            else
            {
                if (levels.Count > 0 || ids.Count > 0)
                {
                    updatedEntry += " and TimeCreated[timediff(@SystemTime) <= {0}]]]";
                }
                else
                {
                    // With no other filter the time test is the only condition, so no "and"
                    // precedes it.
                    updatedEntry += " TimeCreated[timediff(@SystemTime) <= {0}]]]";
                }
                updatedEntry = string.Format(updatedEntry, timePeriod.TotalMilliseconds);
            }
            log4.Debug("query executed: " + updatedEntry);
            // The query runs on the caller's session, which the caller disposes after this method
            // returns.
            EventLogReader eventLogReader = new EventLogReader(new EventLogQuery(eventLogname, PathType.LogName, updatedEntry) {Session = session});
            for (EventRecord eventInstance = eventLogReader.ReadEvent(); eventInstance != null; eventInstance = eventLogReader.ReadEvent())
            {
                DateTime timeWritten = eventInstance.TimeCreated.Value;
                string description = string.Empty;

                try
                {
                    description = eventInstance.FormatDescription();
                }
                catch (Exception)

                {
                }

                if (string.IsNullOrEmpty(description))
                {
                    description = getMsgFromXML(eventInstance.ToXml());
                }

                EventLevel entryType = EventLevel.Info;

                // Level bytes 1 to 3 are Critical, Error and Warning; 0, 4 and any other value are
                // Info.
                switch (eventInstance.Level.Value)
                {
                    case 1:
                        entryType = EventLevel.Critical;
                        break;
                    case 2:
                        entryType = EventLevel.Error;
                        break;
                    case 3:
                        entryType = EventLevel.Warning;
                        break;
                    case 0:
                    case 4:
                    default:
                        entryType = EventLevel.Info;
                        break;
                }
                // Two specific Keywords values override the level-based state with audit failure
                // and audit success; any other Keywords value leaves it unchanged.
                if (eventInstance.Keywords == -9218868437227405312L)
                {
                    entryType = EventLevel.SecurityAuditFailure;
                }
                if (eventInstance.Keywords == -9214364837600034816L)
                {
                    entryType = EventLevel.SecurityAuditSuccess;
                }
                EventData entry = new EventData();
                entry.EventCode = eventInstance.Id;
                entry.EventLevel = eventInstance.Level.Value;
                entry.EventLevelState = entryType;
                entry.EventWritten = timeWritten;
                entry.FullMsg = description;
                // A failure to render XML is logged at debug level and leaves XmlData at its empty
                // default.
                try
                {
                    entry.XmlData = eventInstance.ToXml();
                }
                catch (Exception e)
                {
                    log4.Debug("XML Data not available", e);
                }
                datas.Add(entry);
            }
            log4.Debug("query finished: " + updatedEntry);
            return datas;
        }

        /// <summary>
        /// Loads the record XML and moves from the document to its first child. From there it moves
        /// to the EventData child and then its Data child in the event schema namespace, and
        /// returns that node's text. A MoveToChild that finds no match leaves the navigator in
        /// place, so the text of the last node reached is returned. A parse failure returns an
        /// empty string.
        /// </summary>
        private static string getMsgFromXML(string xml)
        {
            string msg = string.Empty;
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                string Namespace = "http://schemas.microsoft.com/win/2004/08/events/event";
                xmlDocument.LoadXml(xml);
                var navigator = xmlDocument.CreateNavigator();
                navigator.MoveToFirstChild();
                navigator.MoveToChild("EventData", Namespace);
                navigator.MoveToChild("Data", Namespace);
                msg = navigator.Value;
            }
            catch (Exception)
            {
            }
            return msg;
        }

        /// <summary>
        /// Doubles backslashes and puts a backslash before single quotes so the value can sit
        /// inside a single-quoted WQL string; for example a'b becomes a\'b. null is returned
        /// unchanged, and concatenating null into the query adds nothing.
        /// </summary>
        private static string escapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }

    /// <summary>
    /// Holds one event record. EventLevel keeps the raw number from the source, either the WMI
    /// EventType or the record's level byte, while EventLevelState holds the mapped EventLevel
    /// value.
    /// </summary>
    public class EventData
    {
        /// <summary>
        /// Defaults mark fields a reader did not fill: empty strings, DateTime.MinValue, and -1 for
        /// code and level.
        /// </summary>
        private string fullMsg = string.Empty;
        private DateTime eventWritten = DateTime.MinValue;
        private int eventCode = -1;
        private int eventLevel = -1;
        private EventLevel eventLevelState;
        private string eventSource = string.Empty;
        private string xmlData = string.Empty;
        private List<string>  insertionStrings = new List<string>();

        public string FullMsg
        {
            get
            {
                return fullMsg;
            }
            set
            {
                fullMsg = value;
            }
        }

        public DateTime EventWritten
        {
            get
            {
                return eventWritten;
            }
            set
            {
                eventWritten = value;
            }
        }

        public int EventCode
        {
            get
            {
                return eventCode;
            }

            set
            {
                eventCode = value;
            }
        }

        public int EventLevel
        {
            get
            {
                return eventLevel;
            }

            set
            {
                eventLevel = value;
            }
        }

        public EventLevel EventLevelState
        {
            get
            {
                return eventLevelState;
            }

            set
            {
                eventLevelState = value;
            }
        }

        /// <summary>
        /// getEventFromNewEventLog sets this to the given source, or to the record's provider name
        /// when none was given; the list readers leave it empty.
        /// </summary>
        public string EventSource
        {
            get
            {
                return eventSource;
            }

            set
            {
                eventSource = value;
            }
        }

        /// <summary>
        /// getEventsFromNewEventLog fills this with the record's XML; the WMI readers do not set
        /// it.
        /// </summary>
        public string XmlData
        {
            get
            {
                return xmlData;
            }

            set
            {
                xmlData = value;
            }
        }

        /// <summary>
        /// getEventsFromWMI appends the record's insertion strings here; the other readers leave
        /// the list empty.
        /// </summary>
        public List<string> InsertionStrings
        {
            get
            {
                return insertionStrings;
            }

            set
            {
                insertionStrings = value;
            }
        }
    }
}
