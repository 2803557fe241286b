/*
 * Answers two Windows event log commands: a tree of every log, and one page of events from a
 * single log. The constructor starts preloadData and does not wait for it. preloadData, gated by a
 * shared RunOnceFuse, walks all log names and files each one into one of two static trees (classic
 * Windows logs, and application and service logs), with EventLogTool choosing its place. execute
 * turns the request into an EventRequestPayload and then either hands out those shared trees or
 * calls getEvents. getEvents reads records newest first through getEventsLimited and maps each one
 * to an EventPayload.
 */
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Fluent;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security.Principal;
using static QuaneVex.RemoteManagement.RunOnceFuse;

namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    class EventLogDataProvider : IDataProvider
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        private static readonly List<CommandType> SUPPORTED_COMMANDS = new List<CommandType>
        {
            CommandType.LIST_EVENTLOG_TREE, CommandType.LIST_EVENTS
        };

        /// <summary>
        /// Both roots are static, so every provider instance fills and returns the same two objects
        /// and their Children dictionaries.
        /// </summary>
        private static EventProtocolPayload winProtocol = new EventProtocolPayload();
        private static EventProtocolPayload appAndServiceProtocol = new EventProtocolPayload();
        private List<string> logNames = new List<string>();

        /// <summary>
        /// Shared by all instances; preloadData asks it before building the trees and always calls
        /// finish on it when done.
        /// </summary>
        private static RunOnceFuse fuse = new RunOnceFuse();
        /// <summary>
        /// Every construction calls preloadData, which is async void, so the constructor returns
        /// while the tree may still be loading.
        /// </summary>
        public EventLogDataProvider()
        {
            preloadData();
        }

        /// <summary>
        /// Registers one factory lambda for both supported commands, and the factory builds a fresh
        /// provider each time it is called.
        /// </summary>
        public static void registerOnCommandManager()
        {
            foreach (CommandType command in SUPPORTED_COMMANDS)
                CommandManager.registerDataProvider(command, () => { return new EventLogDataProvider(); });
        }

        public void Dispose() { }

        /// <summary>
        /// A request that already holds a typed payload is used as is; a raw JToken is converted;
        /// if there is neither, the defaults apply (From 0, Count 200, filterLevel -1).
        /// </summary>
        public IResponsePayload execute(IDataCommand command)
        {
            if (command.RequestPayload == null && command.RawRequestPayload != null)
                command.RequestPayload = ((JToken)command.RawRequestPayload).ToObject<EventRequestPayload>();
            else if (command.RequestPayload == null)
                command.RequestPayload = new EventRequestPayload();

            EventResponsePayload responsePayload = new EventResponsePayload();

            Stopwatch sw = new Stopwatch();
            sw.Start();
            EventRequestPayload requestPayload = (EventRequestPayload)command.RequestPayload;

            switch (command.Command)
            {
                // Returns references to the shared static trees rather than copies; Events is set
                // to null so a tree response carries no event list.
                case CommandType.LIST_EVENTLOG_TREE:
                    responsePayload.winProtocol = winProtocol;
                    responsePayload.appAndServiceProtocol = appAndServiceProtocol;
                    responsePayload.Events = null;
                    break;
                case CommandType.LIST_EVENTS:
                    // ProtocolName names the log to read, From is a 1-based start position, Count
                    // is the page size and filterLevel is an event level, with -1 meaning no level
                    // filter.
                    responsePayload = getEvents(requestPayload.ProtocolName, requestPayload.From, requestPayload.Count, requestPayload.filterLevel, responsePayload);
                    break;
                default:
                    break;
            }
            sw.Stop();
            // Logs the elapsed time rounded to tenths of a second, for example "took 0.3 seconds".
            log.Debug("Command " + command.Command + " took " + Math.Round(sw.Elapsed.TotalSeconds, 1) + " seconds");
            return responsePayload;
        }

        public bool isSupported(IDataCommand command)
        {
            return SUPPORTED_COMMANDS.Contains(command.Command);
        }

        /// <summary>
        /// Every exception is caught inside, because an async void method has no caller to pass
        /// errors to. The return taken when the fuse reports Broken still runs the finally, so
        /// finish is called on every path.
        /// </summary>
        public static async void preloadData()
        {
            try
            {
                await fuse.startUsing();
                if(fuse.Broken)
                {
                    return;
                }
                

                try
                {
                    // The two roots get their types on every run, before any children are added.
                    winProtocol.Type = EventType.RootWindows;
                    appAndServiceProtocol.Type = EventType.RootAppAndServices;
                    using (EventLogSession eventLogsess = new EventLogSession())
                    {
                        // Each name is wrapped in its own try, so one failing log is logged and
                        // skipped and the walk carries on.
                        foreach (var logname in eventLogsess.GetLogNames())
                        {
                            try
                            {
                                string displayName = logname;
                                long count = -1;
                                long size = -1;
                                EventLogInformation info;

                                try
                                {
                                    info = eventLogsess.GetLogInformation(logname, PathType.LogName);
                                    // A log whose information has no Attributes, or whose
                                    // information cannot be read, is skipped without being added
                                    // to either tree.
                                    if (!info.Attributes.HasValue) continue;
                                    count = info.RecordCount.Value;
                                    size = info.FileSize.Value;
                                }
                                catch (Exception ex) { log.Debug("Skipped entry--> " + logname); continue; }



                                // The node starts with an empty display name, which each branch
                                // below then fills.
                                EventProtocolPayload ePP = EventLogTool.constructEventProtocol(logname, string.Empty, size, count);
                                //if true we have a standard winvent protocol
                                if (EventLogTool.isWindowsProtocol(logname))
                                {
                                    // The five classic names go straight under winProtocol, and
                                    // EventLog supplies the friendly name; if reading it throws,
                                    // the raw log name is used instead.
                                    var el = new EventLog(logname);
                                    try
                                    {
                                        ePP.DisplayName = el.LogDisplayName;
                                    }
                                    catch (Exception ex)
                                    {
                                        ePP.DisplayName = displayName;
                                    }

                                    // Dictionary.Add throws on a duplicate key, so a name that is
                                    // already present is skipped rather than added again.
                                    if (winProtocol.Children.ContainsKey(logname)) continue;
                                    winProtocol.Children.Add(logname, ePP);
                                    continue;
                                }
                                //if true we have a specified winvent protocol or a structure in
                                //format[Micros-Windows-Hyper-V-Hypervisor-Admin]
                                int countedDashes = EventLogTool.countOccurences(logname, "-");
                                string metaProtocolName = EventLogTool.getMetaProtocolName(logname, eventLogsess);

                                string name = logname;
                                // The provider-based name is used for layout only when its first
                                // slash segment has the same dash count as the log name. For
                                // example, "A-B/Debug" becoming "X-Y/A-B/Debug" keeps one dash and
                                // is used, while "P/A-B/Debug" has zero dashes and is not.
                                if (metaProtocolName != logname && EventLogTool.countOccurences(metaProtocolName.Split("/")[0], "-") == countedDashes)
                                {
                                    name = metaProtocolName;
                                    ePP.MetaProtocolName = metaProtocolName;
                                }

                                // Flat logs (at most one dash and no slash, such as "OAlerts") are
                                // added directly under appAndServiceProtocol, keyed by the raw log
                                // name.
                                if (EventLogTool.isProtocol(logname, countedDashes))
                                {
                                    // Only the two names listed in hasKnownDisplayName get a
                                    // looked-up display name; an empty result falls back to the
                                    // log name.
                                    if (EventLogTool.hasKnownDisplayName(logname))
                                    {
                                        displayName = EventLogTool.GetDisplayName(eventLogsess, logname);
                                        if (string.IsNullOrEmpty(displayName))
                                            displayName = logname;
                                    }
                                    ePP.DisplayName = displayName;
                                    if (appAndServiceProtocol.Children.ContainsKey(logname)) continue;
                                    appAndServiceProtocol.Children.Add(logname, ePP);
                                }
                                // A log with at most one dash and a slash, such as
                                // "Abc/Operational", becomes folder "Abc" holding the entry
                                // "Operational". isProtocol and this test never both match, since
                                // one needs a slash and the other forbids it.
                                if (EventLogTool.isSimpleFolder(logname, countedDashes))
                                {
                                    string[] split = name.Split(new char[] { '/' });
                                    if (!appAndServiceProtocol.Children.ContainsKey(split[0]))
                                    {
                                        EventProtocolPayload ePF = EventLogTool.constructEventFolder(logname, split[0]);
                                        // The folder is keyed by its DisplayName, which
                                        // constructEventFolder sets to split[0], so the
                                        // ContainsKey check above finds it next time.
                                        appAndServiceProtocol.Children.Add(ePF.DisplayName, ePF);

                                    }
                                    ePP.DisplayName = split[1];
                                    if (appAndServiceProtocol.Children[split[0]].Children.ContainsKey(split[1])) continue;
                                    appAndServiceProtocol.Children[split[0]].Children.Add(split[1], ePP);

                                }
                                // Names with two or more dashes and a slash become three folder
                                // levels. "A-B-C/Debug" becomes A, then B, then C, then the entry
                                // "Debug". A name with two or more dashes and no slash matches
                                // none of the three tests and is not added.
                                if (EventLogTool.isChannelStructure(logname, countedDashes))
                                {
                                    // The limit of 3 keeps any further dashes inside the last
                                    // part, so "A-B-C-D/Debug" gives "A", "B" and "C-D/Debug".
                                    string[] split = name.Split(new char[] { '-' }, 3);

                                    if (!appAndServiceProtocol.Children.ContainsKey(split[0]))
                                    {
                                        EventProtocolPayload ePF = EventLogTool.constructEventFolder(logname, split[0]);
                                        appAndServiceProtocol.Children.Add(ePF.DisplayName, ePF);
                                    }
                                    if (!appAndServiceProtocol.Children[split[0]].Children.ContainsKey(split[1]))
                                    {
                                        EventProtocolPayload ePF = new EventProtocolPayload();
                                        ePF.Type = EventType.Folder;
                                        ePF.Name = logname;
                                        ePF.DisplayName = split[1];
                                        appAndServiceProtocol.Children[split[0]].Children.Add(ePF.DisplayName, ePF);
                                    }
                                    // Splitting the last part at its first slash gives the third
                                    // folder level and the channel name; for "C-D/Debug" these are
                                    // "C-D" and "Debug".
                                    string folderChannelName = split[2].Split('/', 2)[0];
                                    string channelName = split[2].Split('/', 2)[1];
                                    if (!appAndServiceProtocol.Children[split[0]].Children[split[1]].Children.ContainsKey(folderChannelName))
                                    {
                                        EventProtocolPayload ePF = EventLogTool.constructEventFolder(logname, folderChannelName);
                                        appAndServiceProtocol.Children[split[0]].Children[split[1]].Children.Add(ePF.DisplayName, ePF);
                                    }
                                    ePP.DisplayName = channelName;
                                    if (!appAndServiceProtocol.Children[split[0]].Children[split[1]].Children[folderChannelName].Children.ContainsKey(ePP.DisplayName))
                                        appAndServiceProtocol.Children[split[0]].Children[split[1]].Children[folderChannelName].Children.Add(ePP.DisplayName, ePP);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Any failure inside one log's placement lands here, which leaves
                                // the trees with whatever that log had already added.
                                log.Debug("Skipped due to exc logname : " + logname + "," + ex.Message + ",StrackTrace: " + ex.StackTrace);
                            }

                        }

                    }

                }
                catch (Exception ex)
                {
                    log.Debug("EventLog preload data : " + ex.Message + ",StrackTrace: " + ex.StackTrace);
                }
            }
            catch (Exception ex)
            {
                log.Debug("EventLog preload data, try/catch 1: " + ex.Message + ",StrackTrace: " + ex.StackTrace);
            }
            finally
            {
                fuse.finish();
            }
        }

        /// <summary>
        /// Fills rsp with the log's size and counts plus up to count events starting at the 1-based
        /// position from, newest first. On any error the events collected so far are still
        /// returned.
        /// </summary>
        public EventResponsePayload getEvents(string logName, int from, int count, int filterLevel, EventResponsePayload rsp)
        {
            //get current protocol properties
            List<EventPayload> eventPayloads = new List<EventPayload>();
            try
            {
                using (var eventLogsess = new EventLogSession())
                {

                    try
                    {
                        // Log information fills currentProtocol; if reading it fails, the error is
                        // swallowed and currentProtocol stays unset.
                        var info = eventLogsess.GetLogInformation(logName, PathType.LogName);
                        if (info.Attributes.HasValue)
                        {
                            rsp.currentProtocol = new EventProtocolPayload();
                            rsp.currentProtocol.Type = EventType.Protocol;
                            rsp.currentProtocol.SizeBytes = info.FileSize.Value;
                            rsp.currentProtocol.EventCount = info.RecordCount.Value;
                            rsp.currentProtocol.Name = logName;
                        }

                    }
                    catch (Exception ex)
                    {
                    }

                    //get events
                    string query = string.Empty;
                    // The log name goes into an XML attribute of the query, so characters such as
                    // quote, ampersand and angle brackets are escaped first.
                    string escapedLogName = System.Security.SecurityElement.Escape(logName);
                    // With a level filter, the XPath keeps only records whose System/Level equals
                    // filterLevel; -1 selects every record.
                    if (filterLevel == -1)
                        query = string.Format(@"<QueryList><Query Id=""0"" Path=""{0}""><Select Path=""{0}"">*</Select> </Query></QueryList>", escapedLogName);
                    else
                        query = string.Format(@"<QueryList><Query Id=""0"" Path=""{0}""><Select Path=""{0}"">*[System[(Level={1})]]</Select> </Query></QueryList>", escapedLogName, filterLevel);

                    // Converts the 1-based start to the number of records to skip: from 1 skips 0
                    // and from 201 skips 200, while 0 stays 0.
                    if (from >= 1)
                        from--;

                    List<EventRecord> lastNEvents = null;

                    // With a level filter, every matching record is read once so
                    // EventFilteredCount reflects the full match count; only then is the page cut.
                    if (filterLevel != -1)
                    {
                        lastNEvents = getEventsLimited(logName, query).ToList();
                        rsp.currentProtocol.EventFilteredCount = lastNEvents.Count;
                        lastNEvents = lastNEvents.Skip(from).Take(count).ToList();
                    }
                    else
                    {
                        // Without a filter, the filtered count is the log's RecordCount. Skip and
                        // Take run over the lazy reader, so only from plus count records are read.
                        rsp.currentProtocol.EventFilteredCount = rsp.currentProtocol.EventCount;
                        lastNEvents = getEventsLimited(logName, query).Skip(from).Take(count).ToList();
                    }

                    foreach (EventRecord eventPayload in lastNEvents)
                    {
                        EventPayload tmp = new EventPayload();
                        tmp.ID = eventPayload.Id;
                        tmp.Source = eventPayload.ProviderName;
                        tmp.TimeCreated = (DateTime)eventPayload.TimeCreated;
                        tmp.Level = (int)eventPayload.Level;

                        if (eventPayload.UserId != null)
                        {
                            // The event's SID is turned into a readable account name; events with
                            // no user get a null User.
                            NTAccount acc = (NTAccount)eventPayload.UserId.Translate(typeof(NTAccount));
                            tmp.User = acc.Value.ToString();
                        }
                        else
                        {
                            tmp.User = null;
                        }

                        string msg = string.Empty;
                        // When the message cannot be formatted, the first Data value under
                        // EventData in the event XML is used instead.
                        try
                        {
                            msg = eventPayload.FormatDescription();
                        }
                        catch (Exception ex)
                        {
                            msg = EventLogTool.getMsgFromEventXML(eventPayload.ToXml());
                        }
                        tmp.Message = msg;
                        eventPayloads.Add(tmp);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("-->Error reading events for " + logName + ", Error: " + e.Message);
            }

            // Assigned after the try, so a failure part-way still returns the events already
            // mapped.
            rsp.Events = eventPayloads;
            return rsp;
        }

        /// <summary>
        /// Yields records one at a time; ReverseDirection makes the newest come first, and the
        /// reader is disposed when enumeration ends or is stopped early by Take.
        /// </summary>
        private IEnumerable<EventRecord> getEventsLimited(string logName, string query)
        {
            EventLogQuery eventLogQuery = new EventLogQuery("Application", PathType.LogName, query);
            eventLogQuery.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(eventLogQuery))
            {
                EventRecord eventPayload;
                while ((eventPayload = reader.ReadEvent()) != null)
                {
                    yield return eventPayload;
                }
            }
        }
    }
}
