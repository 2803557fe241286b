/*
 * Periodically sends heartbeat statistics to one destination, picked once from
 * OnlineProperties.HeartbeatDestinations by hashing the MAC address. Each tick queues a pool work
 * item that requests "{dest}hello/{containerId}". The request carries the latency measured on the
 * previous send and any pending traceroute. The elapsed time of each send, failed or not, becomes
 * the next latency. A failed send triggers a traceroute that is kept for the next request. The
 * latency and tracerts dictionaries are shared between pool threads and accessed under sync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.Task;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.MasterContainerNS.Task
{
    public class HeartbeatStatTask : GenericTask
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(HeartbeatStatTask));
        private MasterContainer container;
        private MasterContainerProperties properties;
        const string URL_FORMAT = "{0}hello/{1}";

        private readonly object sync = new object();
        /// <summary>
        /// Milliseconds measured for the last send to each destination, including failed sends,
        /// which are timed until the exception.
        /// </summary>
        private Dictionary<string, uint> latency = new Dictionary<string, uint>();
        /// <summary>
        /// Traceroutes waiting to be sent. Each is removed once it has been attached to a request.
        /// </summary>
        private Dictionary<string, IEnumerable<TracertEntry>> tracerts = new Dictionary<string, IEnumerable<TracertEntry>>();
        private string pickedDestination = string.Empty;

        public HeartbeatStatTask(MasterContainer container, MasterContainerProperties properties)
        {
            this.container = container;
            this.properties = properties;
            // pickedDestination is set only here, so later refreshes of HeartbeatDestinations do
            // not change the chosen destination.
            pickDestination(properties.OnlineProperties.HeartbeatDestinations);
        }

        public override ITask start()
        {
            log.Debug("start heartbeatStatTask");
            return base.doStart(doHb, properties.ContainerId, Constants.GetSendHeartbeatStatPeriod(), Constants.GetSendHeartbeatStatPeriod());
        }

        private void pickDestination(List<string> destinations)
        {
            try
            {
                int destinationCount = destinations.Count;
                string mac = OsInformation.Instance.MacAddress;
                // Math.Abs throws OverflowException for int.MinValue. The catch below then logs
                // the error and leaves no destination.
                int hash = mac.GetHashCode();
                hash = Math.Abs(hash);

                if (destinationCount == 0 || mac == string.Empty)
                    return;

                // Example: with three destinations and a hash of 7, the index is 7 % 3 = 1, which
                // picks the second entry.
                int index = hash % destinationCount;
                pickedDestination = destinations[index];
                log.InfoFormat("will use {0} as heartbeat statistics destination", pickedDestination);
            }
            catch (Exception e)
            {
                log.Error("could not determin heartbeat destination", e);
            }
        }

        private void doHb(object state)
        {
            // An empty list or an empty MAC leaves this empty, so every tick is skipped.
            if (pickedDestination == string.Empty)
                return;

            // Sending runs on a pool thread, so work items from successive ticks may run at the
            // same time. This is why latency and tracerts are read and written only under sync.
            ThreadPool.QueueUserWorkItem(a => { doHbOnDestination(pickedDestination); });
        }

        private void doHbOnDestination(string dest)
        {
            log.DebugFormat("send to destination {0}", dest);
            var stopwatch = new Stopwatch();
            var req = new HttpRequest(string.Format(URL_FORMAT, dest, properties.ContainerId));
            req.timeout = 1000;

            try
            {
                lock (sync)
                {
                    if (latency.ContainsKey(dest))
                    {
                        req.addContent("latency", latency[dest]);
                        log.DebugFormat("destination has latency {0}", latency[dest]);
                    }
                }

                lock (sync)
                {
                    if (tracerts.ContainsKey(dest))
                    {
                        // dequeueTracert removes the trace while the lock is held, so each stored
                        // trace is attached to at most one request.
                        req.addContent("tracert", dequeueTracert(dest).ToString());
                        log.DebugFormat("destination has tracert");
                    }
                }

                // Timing starts just before send, so latency covers only the request, not the
                // building of its content.
                stopwatch.Start();
                req.send(NetworkTools.SelectedProxy);
            }
            catch (Exception e)
            {
                // The stopwatch is stopped before the traceroute, so the long trace does not
                // inflate the recorded latency.
                stopwatch.Stop();
                log.ErrorFormat("can not reach heartbeat destination: {0}", dest);
                log.Error(e);
                tracert(dest);
            }
            finally
            {
                stopwatch.Stop();
                lock (sync)
                {
                    // This also runs after failures. If the exception came before Start, the
                    // stopwatch never ran and 0 is recorded.
                    latency[dest] = (uint)stopwatch.Elapsed.TotalMilliseconds;
                }
            }
        }

        private void tracert(string destination)
        {
            try
            {
                var hostName = (new Uri(destination)).DnsSafeHost;
                log.InfoFormat("tracert for destination {0} to host {1}", destination, hostName);

                var entries = Tracert.tracert(hostName, 30, 1500);
                // A trace without interesting errors does not replace one that is still waiting to
                // be sent. Like the other uses, this access is done under the sync lock.
                lock (sync)
                {
                    if (!doesTracertHaveInterestingErrors(entries) && tracerts.ContainsKey(destination))
                        return;

                    tracerts[destination] = entries;
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("can not tracert {0}", destination);
                log.Error(e);
            }
        }

        /// <summary>
        /// Callers must hold sync. This turns the stored hops into JSON objects (id, host, ip, ms,
        /// status) and removes the entry. An unknown destination yields an empty array, and if
        /// enumeration throws, the hops added so far are still returned.
        /// </summary>
        private JArray dequeueTracert(string destination)
        {
            if (!tracerts.ContainsKey(destination))
                return new JArray();

            var arr = new JArray();
            try
            {
                var points = tracerts[destination];
                tracerts.Remove(destination);

                foreach (var entry in points)
                {
                    log.Debug(entry.ToString());
                    var json = new JObject();
                    json.Add("id", entry.HopID);
                    json.Add("host", entry.Hostname);
                    json.Add("ip", entry.Address);
                    json.Add("ms", entry.ReplyTime);
                    json.Add("status", entry.ReplyStatus.ToString());
                    arr.Add(json);
                }
            }
            catch (Exception e)
            {
                log.Error("can not return tracert", e);
                try { tracerts.Remove(destination); } catch (Exception) { }
            }
            return arr;
        }

        /// <summary>
        /// A trace is interesting when any hop after the first has a status other than TtlExpired
        /// or Success. For example, [TimedOut, TtlExpired, Success] is not interesting because the
        /// first hop is skipped, while [Success, TimedOut] is.
        /// </summary>
        private bool doesTracertHaveInterestingErrors(IEnumerable<TracertEntry> points)
        {
            int cntr = 0;
            foreach (var point in points)
            {
                if (cntr++ == 0)  // first point is a local address and should be respondable
                    continue;

                if (point.ReplyStatus != IPStatus.TtlExpired && point.ReplyStatus != IPStatus.Success)
                    return true;
            }
            return false;
        }
    }
}
