/*
 * Long-poll message relay for containers, kept per container id in three dictionaries that are all
 * guarded by sync. register adds a heartbeat timestamp and an empty queue, and heartbeat refreshes
 * the timestamp. enqueue appends a message and signals the container's waiting event. pull starts
 * a pool task that blocks on that event, then returns at most one queued message or null. A
 * container counts as live only while its last heartbeat is within MAX_IDLE_MINUTES. The single
 * Instance registers with StateManager so that getState can list containers with their last
 * heartbeats.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using QuaneVex.ApplicationState;
using QuaneVex.Interfaces.ApplicationState;
using QuaneVex.Interfaces.ClientPush;

namespace QuaneVex.Client.Container.MasterContainerNS.ClientPush
{
    using Task = System.Threading.Tasks.Task;

    public class ClientPushManager : IApplicationStateProvider
    {
        /// <summary>
        /// isRegistered and enqueue both compare the age of the last heartbeat against this limit,
        /// in minutes.
        /// </summary>
        private const int MAX_IDLE_MINUTES = 5;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClientPushManager));

        //container:last heartbeat
        private Dictionary<String, DateTime> registry = new Dictionary<string, DateTime>();

        //container:thread
        private Dictionary<String, AutoResetEvent> waiters = new Dictionary<string, AutoResetEvent>();

        //container:queue
        private Dictionary<String, Queue<IClientPushMessage>> messageQueues = new Dictionary<string, Queue<IClientPushMessage>>();

        private readonly object sync = new object();

        public static readonly ClientPushManager Instance = new ClientPushManager();

        private readonly System.Random rnd = new System.Random();

        private ClientPushManager()
        {
            StateManager.Instance.register(this);
        }

        public bool register(string containerId)
        {
            lock (sync)
            {
                // Clearing first keeps Add from throwing on a duplicate id, and it wakes any pull
                // still waiting on the old registration. Monitor locks are reentrant, so the
                // nested lock in unregister cannot deadlock.
                unregister(containerId);
                // All dictionaries are guarded by sync, since pull reads and writes them from
                // pool threads.
                registry.Add(containerId, DateTime.UtcNow);
                messageQueues.Add(containerId, new Queue<IClientPushMessage>());
                return true;
            }
        }

        public bool unregister(string containerId)
        {
            lock (sync)
            {
                if (registry.ContainsKey(containerId))
                    registry.Remove(containerId);

                if (messageQueues.ContainsKey(containerId))
                    messageQueues.Remove(containerId);

                // The signal ends the pending pull's wait loop. That pull then finds the container
                // unregistered, and its task yields null.
                if (waiters.ContainsKey(containerId))
                    waiters[containerId].Set();

                return true;
            }
        }

        public bool isRegistered(String containerId)
        {
            lock (sync)
            {
                if (!registry.ContainsKey(containerId))
                    return false;

                DateTime lastHeartBeat = registry[containerId];
                // Example: a heartbeat 5.5 minutes old gives 5.5 > 5, so this returns false,
                // although the entry stays in registry until unregister removes it.
                return DateTime.UtcNow.Subtract(lastHeartBeat).TotalMinutes <= MAX_IDLE_MINUTES;
            }
        }

        /// <summary>
        /// Throws at once for an unknown id. Otherwise it returns a task that completes with the
        /// next queued message, or null when the wait ended without one or the container went
        /// stale.
        /// </summary>
        public Task<IClientPushMessage> pull(string containerId)
        {
            lock (sync)
            {
                if (!registry.ContainsKey(containerId))
                {
                    log4.WarnFormat("container {0} is unknown to this connector, can not pull", containerId);
                    throw new Exception("container unknown, register first");
                }
            }
            log4.InfoFormat("{0}: request push", containerId);
            return Task.Run(() =>
            {
                log4.InfoFormat("{0}: started task", containerId);

                AutoResetEvent waitControl;
                lock (sync)
                {
                    //remove pending wait states for the container before
                    if (waiters.ContainsKey(containerId))
                        waiters[containerId].Set();

                    // Replaces any previous waiter. The older poll, woken just above, removes the
                    // entry only while it is still its own.
                    waitControl = waiters[containerId] = new AutoResetEvent(false);
                }

                // Each WaitOne blocks for up to 10 seconds, and a timeout only rechecks liveness.
                // The loop ends when enqueue, unregister or a newer pull signals the event, or
                // when the heartbeat grows older than MAX_IDLE_MINUTES.
                do
                {
                } while (!waitControl.WaitOne(10000) && isRegistered(containerId));

                lock (sync)
                {
                    if (waiters.ContainsKey(containerId) && waiters[containerId] == waitControl)
                        waiters.Remove(containerId);

                    //if must be removed
                    if (!isRegistered(containerId))
                        return null;

                    //retrieve message, if have
                    Queue<IClientPushMessage> queue = messageQueues[containerId];
                    log4.InfoFormat("{0}: finished", containerId);
                    // Only one message is handed out per pull, so a caller must poll again to
                    // drain the rest of the queue.
                    if (queue.Count > 0)
                    {
                        return queue.Dequeue();
                    }

                    return null;
                }
            });
        }

        public bool enqueue(string containerId, ClientPushMessage message)
        {
            lock (sync)
            {
                if (!registry.ContainsKey(containerId))
                {
                    log4.WarnFormat("container {0} is unknown to this connector, can not enqueue", containerId);
                    return false;
                }

                DateTime lastHeartBeat = registry[containerId];
                TimeSpan timeSpan = DateTime.UtcNow.Subtract(lastHeartBeat);
                // A stale entry is unregistered here, and the message is dropped. This also wakes
                // that container's waiting pull, which then returns null.
                if (timeSpan.TotalMinutes > MAX_IDLE_MINUTES)
                {
                    log4.WarnFormat("container {0} is outdated. last contact {1} minutes ago.", containerId, timeSpan.TotalMinutes);
                    unregister(containerId);
                    return false;
                }

                messageQueues[containerId].Enqueue(message);

                //waiting thread?
                if (waiters.ContainsKey(containerId))
                    waiters[containerId].Set();

                return true;
            }
        }

        public void heartbeat(string containerId)
        {
            lock (sync)
            {
                // Unknown ids are ignored, so heartbeat cannot recreate a container that register
                // has not added or unregister has removed.
                if (registry.ContainsKey(containerId))
                    registry[containerId] = DateTime.UtcNow;
            }
        }

        public List<string> getRegisteredIds()
        {
            List<string> result = new List<string>();
            lock (sync)
            {
                foreach (var key in registry.Keys)
                {
                    // Stale entries stay in registry but are filtered out of this list.
                    if (isRegistered(key))
                        result.Add(key);
                }
            }
            return result;
        }

        public IApplicationStateSection[] getState()
        {
            StateSection section;
            lock (sync)
            {
                // Unlike getRegisteredIds, the count and the entries here include stale
                // registrations, each shown with its last heartbeat time.
                section = new StateSection(string.Format("Sensorhubs ({0})", registry.Count));
                foreach (var item in registry.Keys)
                    section.addEntry(item, registry[item]);
            }

            return new List<IApplicationStateSection> { section }.ToArray();
        }
    }
}
