/*
 * Queries Windows event logs through EventLogReader, filters and removes duplicate records, and
 * turns the newest ones into Result values and a text report. getEventLogXMLInfo is the main path.
 * It reads the matching records into the shared events dictionary, keeps at most the last ten for
 * output, and builds each message either from selected EventData tags or from the formatted
 * description. The two private XML helpers supply those messages. getRemoteTagsFromXML and
 * getEventLogNames collect the tag names and log names that a user can choose from. The outcome
 * state depends on the reverse flag: in normal mode, found events mean Warning; in reverse mode,
 * their absence does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Diagnostics.Eventing.Reader;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.EventLogXMLCheckAgent
{
    class EventLogXMLFuncs
    {
        /// <summary>
        /// Maps a composite key to its EventRecord, which removes duplicate records.
        /// getEventLogXMLInfo clears it before reading and replaces it after a Success run.
        /// getRemoteTagsFromXML adds to it without clearing.
        /// </summary>
        private Dictionary<string, object> events = new Dictionary<string, object>();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EventLogXMLCheckAgent));

        /// <summary>
        /// When this marker appears in the log list, every pipe character is stripped, so "A|,|B"
        /// becomes "A,B".
        /// </summary>
        private const string SEPERATOR = "|,|";

        private readonly string HELP_URL = @"https://www.ultimatewindowssecurity.com/securitylog/encyclopedia/event.aspx?eventid={0}";

        /// <summary>
        /// Tries to read event log entries via the modern method.
        /// </summary>
        public Result getEventLogXMLInfo(string logNames, string query, bool reverseCheck, int interval, string tagListRaw, Result result)
        {

            #region Prepare tags
            // The configured tag names. An empty list means messages come from the event
            // description instead of from named EventData fields.
            List<string> list_of_tags = OCCRemoteListParser.parseRemoteList(tagListRaw);
            StringBuilder msgSB = new StringBuilder();
            msgSB.AppendLine("EventLog Overview");
            msgSB.AppendLine("------------------------------------------------");

            #endregion

            try
            {

                // Only pipes are removed, so a list separated by plain commas passes through
                // unchanged.
                if (logNames.Contains(SEPERATOR))
                {
                    logNames = logNames.Replace("|","");
                }

                OSInformation osInfo = new OSInformation();
                // Clearing here limits the reported totals to records read in this run.
                events.Clear();

                // On an OS that the helper reports as old, nothing is queried and the result ends
                // as Warning.
                if (osInfo.isOldOS())
                {
                    result.State = ResultState.Warning;
                    result.addValue("osNotSupported", new ResultValue(ResultState.Warning));
                    msgSB.AppendLine("Only operation systems from Vista/2008 and above are supported!!");
                }
                else
                {

                    string queryString = query;
                    // The query string is passed as is, so its syntax is whatever EventLogQuery
                    // accepts for the named logs.
                    EventLogReader logReader = new EventLogReader(new EventLogQuery(logNames, PathType.LogName, queryString));


                    int cnt = 0;

                    for (EventRecord eventInstance = logReader.ReadEvent();
                         null != eventInstance; eventInstance = logReader.ReadEvent())
                    {

                        // Without a TimeCreated condition in the query, only records newer than
                        // three intervals are kept. For example, an interval of 5 drops records
                        // older than 15 minutes. The comparison is in minutes.
                        if (!query.Contains("TimeCreated"))
                        {
                            TimeSpan ts = DateTime.Now - eventInstance.TimeCreated.Value;

                            //we lose hits when the query is running longer than our old one
                            if (ts.TotalMinutes > (interval * 3))
                            {
                                continue;
                            }
                        }

                        // Records are treated as duplicates when the ID, provider, log name and
                        // creation time all match.
                        string x = eventInstance.Id.ToString() + "||" + eventInstance.ProviderName +
                                   "||" + eventInstance.LogName + "||" + eventInstance.TimeCreated.ToString();

                        // Counts every record that passed the time filter, including duplicates,
                        // while events.Count counts only unique keys.
                        cnt++;

                        if (!events.ContainsKey(x))
                        {
                            events.Add(x, eventInstance);
                        }
                    }


                    // The skip value keeps only the last ten entries in enumeration order. With 25
                    // unique events, skip is 15 and entries 16 to 25 are reported. With 4 events,
                    // skip is clamped to 0 and all are reported.
                    int skip = 0;
                    skip = events.Count - 10;
                    if (skip < 0)
                    {
                        skip = 0;
                    }
                    StringBuilder errorSB = new StringBuilder();
                    if (cnt > 0)
                    {
                        int i = 0;
                        foreach (KeyValuePair<string, object> ev in events)
                        {
                            i++;
                            //filter because of limited notification length....
                            if (i > skip)
                            {
                                EventRecord er = (EventRecord)ev.Value;

                                Dictionary<string, string> msgTagList = new Dictionary<string, string>();
                                // Tags need the raw XML of the record, so each kept record is
                                // parsed again only when tags are configured.
                                if (list_of_tags.Count > 0)
                                {
                                    //problem: old message is cached and the extraction is not
                                    //executed. therefore query an extra xml and get the message
                                    //manually
                                    string xml = er.ToXml();
                                    XmlDocument evDoc = new XmlDocument();
                                    evDoc.LoadXml(xml);

                                    msgTagList = getMsgFromXMLWithTags(evDoc, list_of_tags);
                                }

                                string eventID = er.Id.ToString();
                                string dateCreated = er.TimeCreated.Value.ToString();
                                string msg = string.Empty;
                                string user = string.Empty;

                                // The record's SID is turned into an account name. Records without
                                // a user ID get "N/A".
                                if (er.UserId != null)
                                {
                                    user = ((NTAccount)er.UserId.Translate(typeof(NTAccount))).Value.ToString();
                                }
                                else
                                {
                                    user = "N/A";
                                }


                                #region build message
                                try
                                {
                                    // Tag pairs take priority over the description, formatted as "
                                    // <Name>  value" per matched tag.
                                    if (msgTagList.Count > 0)
                                    {
                                        foreach (KeyValuePair<string, string> data in msgTagList)
                                        {
                                            msg += " <" + data.Key + ">  " + data.Value;
                                        }

                                    }
                                    else
                                    {
                                        msg = er.FormatDescription();
                                    }

                                }
                                catch (Exception)
                                {
                                    // If building the message throws, the first Data value in the
                                    // record XML is used instead. If that also throws, msg keeps
                                    // whatever it had before the exception.
                                    try
                                    {
                                        msg = getMsgFromXML(er.ToXml());
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }

                                // FormatDescription can yield null, so the message is normalised
                                // to an empty string before the length check.
                                if (String.IsNullOrEmpty(msg))
                                {
                                    msg = "";
                                }

                                // Messages are cut to 300 characters to keep notifications short.
                                if (msg.Length > 300)
                                {
                                    msg = msg.Substring(0, 300);
                                }

                                string evLog = er.LogName;
                                string source = er.ProviderName;
                                string help_url = String.Format(HELP_URL,eventID, source);
                                #endregion

                                #region create result values
                                ResultValue rv_temp = null;

                                // Each reported event is a Warning value in normal mode and a
                                // Success value in reverse mode. Only normal mode also raises the
                                // overall state.
                                if (!reverseCheck)
                                {
                                    result.State = ResultState.Warning;
                                    rv_temp = new ResultValue(ResultState.Warning);
                                }
                                else
                                {
                                    rv_temp = new ResultValue(ResultState.Success);
                                }

                                rv_temp.addValue("id", eventID);
                                rv_temp.addValue("date", dateCreated);
                                rv_temp.addValue("desc", msg);
                                rv_temp.addValue("source", source);
                                rv_temp.addValue("evLog", evLog);
                                rv_temp.addValue("msg", msg);
                                rv_temp.addValue("help", help_url);
                                rv_temp.addValue("user", user);

                                // All event values share the "events" key, one per reported
                                // record.
                                result.addValue("events", rv_temp);

                                errorSB.AppendLine("--Found event at " + dateCreated);
                                errorSB.AppendLine("---------Info: ID " + eventID + ", Source " + source + " in log " + evLog);
                                errorSB.AppendLine("----------MSG: " + msg);
                                errorSB.AppendLine("----------Help-URL:" + help_url);
                                errorSB.AppendLine();

                                #endregion
                            }
                        }
                    }

                    // This is reached both when nothing matched and when every record fell outside
                    // the time window.
                    if (cnt <= 0)
                    {


                        // In normal mode, no events means OK. In reverse mode, events were
                        // expected, so their absence is a warning.
                        if (!reverseCheck)
                        {
                            msgSB.AppendLine("OK: No events found for your criteria!!");
                            result.addValue("noEvents", new ResultValue(ResultState.Success));
                        }
                        else
                        {
                            msgSB.AppendLine("ERROR: No events found for your criteria!!");
                            result.addValue("noEvents", new ResultValue(ResultState.Warning));
                            result.State = ResultState.Warning;
                        }
                    }

                    else
                    {
                        ResultValue rv_temp = null;

                        if (!reverseCheck)
                        {
                            // cnt is the number of matching records read in this run, including
                            // duplicates, and events.Count is the number of unique ones.
                            msgSB.AppendLine("ERROR: Currently " + cnt.ToString() + "  events found for your criteria!! ( " + events.Count.ToString() + " ) events since first error");

                            rv_temp = new ResultValue(ResultState.Warning);
                            result.State = ResultState.Warning;
                        }
                        else
                        {
                            msgSB.AppendLine("OK: Currently " + cnt.ToString() + "  events found for your criteria!! ( " + events.Count.ToString() + " ) events since first report!");

                            rv_temp = new ResultValue(ResultState.Success);
                        }


                        msgSB.AppendLine();
                        msgSB.AppendLine(errorSB.ToString());

                        // The count value reports both numbers, so a caller can spot duplicates,
                        // for example cnt 12 with cntTotal 10.
                        rv_temp.addValue("cntTotal", events.Count);
                        rv_temp.addValue("cnt", cnt);


                        result.addValue("evtCntInfo", rv_temp);
                    }
                }
            }
            catch (EventLogException ele)
            {
                log4.Error("EventLog XML funcs main code with juice", ele);
                result.State = ResultState.Warning;
                msgSB.AppendLine("--An unknown error occured during the execution of our EventLog check");
                ResultValue rv = new ResultValue(ResultState.Warning);
                rv.addValue("msg", ele.Message);
                result.addValue("unknownErrMsg", rv);
            }
            catch (Exception ex)
            {
                log4.Error("EventLog XML funcs main code", ex);
                result.State = ResultState.Warning;
                msgSB.AppendLine("--An unknown error occured during the execution of our EventLog check");
                result.addValue("unknownErr", new ResultValue(ResultState.Warning));
            }

            // The report text is always set, even after an exception, so the header and any error
            // line reach the caller.
            result.Message = msgSB.ToString();

            // After a Success run, the dictionary is replaced with a new empty one.
            if (result.State == ResultState.Success)
            {
                events = new Dictionary<string, object>();
            }

            return result;
        }

        /// <summary>
        /// Reads all user generated tags from the event log xml messages.
        /// </summary>
        public List<string> getRemoteTagsFromXML(string logNames, string query)
        {
            // Collects the distinct Name attributes of EventData children across all records the
            // query returns.
            List<string> list_of_tags = new List<string>();

            try
            {
                EventLogReader logReader = new EventLogReader(new EventLogQuery(logNames, PathType.LogName, query));

                int cnt = 0;

                EventRecord eventInstance = logReader.ReadEvent();
                while (null != eventInstance)
                {
                    string x = eventInstance.Id.ToString() + "||" + eventInstance.ProviderName +
                               "||" + eventInstance.LogName + "||" + eventInstance.TimeCreated.ToString();

                    cnt++;

                    // Records go into the shared events dictionary, so records already present
                    // from earlier calls are also scanned below.
                    if (!events.ContainsKey(x))
                    {
                        events.Add(x, eventInstance);
                    }

                    eventInstance = logReader.ReadEvent();
                }

                foreach (KeyValuePair<string, object> log in events)
                {
                    EventRecord er = (EventRecord)log.Value;
                    string xml = er.ToXml();


                    XmlDocument evDoc = new XmlDocument();
                    evDoc.LoadXml(xml);

                    // Any failure, such as a record without EventData, ends the whole scan through
                    // the catch below and returns the names found so far.
                    XmlNode userDataNode = evDoc.GetElementsByTagName("EventData")[0];

                    foreach (XmlNode node in userDataNode.ChildNodes)
                    {
                        string txtC = node.InnerText;
                        // Children without a Name attribute are ignored, so unnamed data fields
                        // give no tags.
                        XmlNode attr = node.Attributes.GetNamedItem("Name");

                        if (attr != null)
                        {
                            if (!list_of_tags.Contains(attr.InnerText))
                            {
                                list_of_tags.Add(attr.InnerText);
                            }
                        }
                    }

                }
            }
            catch (Exception)
            {

            }

            return list_of_tags;
        }

        /// <summary>
        /// Reads all user generated messages from the tags.
        /// </summary>
        private Dictionary<string, string> getMsgFromXMLWithTags(XmlDocument doc, List<string> tagList)
        {
            // Returns the values of the EventData children whose Name is in tagList, keyed by that
            // name.
            Dictionary<string, string> msgTagList = new Dictionary<string, string>();
            try
            {

                XmlNode userDataNode = doc.GetElementsByTagName("EventData")[0];
                XmlNode attr = null;
                string name = string.Empty;

                foreach (XmlNode node in userDataNode.ChildNodes)
                {
                    string txtC = node.InnerText;
                    attr = node.Attributes.GetNamedItem("Name");

                    if (tagList.Count > 0)
                    {
                        if (attr != null)
                        {
                            string tag = attr.InnerText;

                            if (tagList.Contains(tag))
                            {
                                // A second Data element with the same Name makes Add throw, and
                                // the catch then returns the pairs gathered before it.
                                msgTagList.Add(tag, txtC);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return msgTagList;
        }

        /// <summary>
        /// Returns the text of the first EventData/Data element in the event schema namespace, or
        /// an empty string if parsing fails.
        /// </summary>
        private static string getMsgFromXML(string xml)
        {
            string msg = string.Empty;
            try
            {
                XmlDocument readXml = new XmlDocument();

                string ns = "http://schemas.microsoft.com/win/2004/08/events/event";
                readXml.LoadXml(xml);
                XPathNavigator nav = readXml.CreateNavigator();
                // Each MoveTo step that finds no match leaves the navigator where it was, so the
                // value then comes from the last node it reached.
                nav.MoveToFirstChild();
                nav.MoveToChild("EventData", ns);
                nav.MoveToChild("Data", ns);
                msg = nav.Value;
            }
            catch (Exception)
            {
            }

            return msg;
        }

        /// <summary>
        /// Simply tries to get all possible event log entries, so users
        /// are able to select a specific one
        /// </summary>
        public List<string> getEventLogNames()
        {
            List<string> logs = new List<string>();

            OSInformation osInfo = new OSInformation();

            // This throws instead of returning an empty list, so getRemoteData can report the
            // reason as its error.
            if (osInfo.isOldOS())
            {
                throw new Exception("Only operation systems from Vista/2008 and above are supported!!");

            }

            try
            {
                EventLogSession ses = new EventLogSession();

                foreach (string log in ses.GetLogNames())
                {
                    EventLog lognew = new EventLog(log);
                    // A log is listed only if the session returns information for it. The Contains
                    // check keeps duplicate names out.
                    if (ses.GetLogInformation(log, PathType.LogName) != null)
                    {
                        //just to be safe
                        if (!logs.Contains(log))
                        {
                            logs.Add(log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the names gathered so far are still returned.
                log4.Error("EventLog XML query, getRemoteData entries", ex);
            }

            return logs;
        }
    }
}
