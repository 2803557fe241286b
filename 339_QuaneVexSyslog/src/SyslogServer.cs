/*
 * Runs a UDP syslog receiver as a lazily created singleton that buffers incoming messages and
 * stores them in a database file. startProcess prepares the database, starts two timers and a
 * background thread; the thread binds a UdpClient and loops on the NetworkListener, flushing its
 * buffered list once it holds ten or more messages. The one-minute timer flushes whatever is left,
 * and the two-hour timer calls killThread once no filtering query has run for 24 hours. The query
 * methods throw SyslogException while errReason holds an error. Flushes hold threadLock and then
 * the listener's ListLock.
 */
using QuaneVex.ApplicationState;
using QuaneVex.DataTypes.SyslogServer;
using QuaneVex.Interfaces.ApplicationState;
using QuaneVex.Interfaces.SyslogServer;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace QuaneVex.Syslog
{
    public class SyslogServer : ISyslogServer, IApplicationStateProvider
    {
        private class Nested
        {
            /// <summary>
            /// An explicit static constructor keeps the runtime from initialising Instance early,
            /// so the server is built only on the first read of Nested.Instance.
            /// </summary>
            static Nested() { }

            internal static readonly SyslogServer Instance = new SyslogServer();
        }

        private string savePath;
        /// <summary>
        /// Default is the standard syslog UDP port.
        /// </summary>
        private int port = 514;
        /// <summary>
        /// Passed unchanged to every writeDatabase call.
        /// </summary>
        private long dbSize = 250000000;
        private bool isRunning = false;
        private Thread listenerThread = null;
        /// <summary>
        /// Flush timer, one minute (60000 ms).
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(60000);
        /// <summary>
        /// Idle check timer, two hours (7200000 ms).
        /// </summary>
        private System.Timers.Timer lastCheck = new System.Timers.Timer(7200000);
        /// <summary>
        /// A single boxed object used only as a lock; it guards IsRunning reads and database
        /// flushes.
        /// </summary>
        private object threadLock = false;
        private DatabaseHandler dbh = null;
        private NetworkListener nwl = null;
        /// <summary>
        /// Set by a failed start or a failed listener thread; every query method checks it first.
        /// </summary>
        private ErrorReason errReason = ErrorReason.NO_ERROR;
        /// <summary>
        /// Shared between the listener thread, which creates it, and killThread, which closes it.
        /// </summary>
        private UdpClient listener;
        /// <summary>
        /// Reused across getState calls; its entries are cleared and rebuilt each time.
        /// </summary>
        private readonly StateSection state = new StateSection("SyslogServer");

        public int Port
        {
            set
            {
                // Out-of-range values are ignored, e.g. 70000 leaves the previous port in place;
                // the new value only takes effect on the next startProcess.
                if (value > 0 && value <= 65535)
                {
                    this.port = value;
                }
            }
        }

        public long DbSize
        {
            set
            {
                // Zero or negative sizes are ignored.
                if (value > 0)
                {
                    this.dbSize = value;
                }
            }
        }

        public String DbPath
        {
            set
            {
                // A null or empty path is ignored, keeping the default path built in the
                // constructor.
                if (!string.IsNullOrEmpty(value))
                {
                    this.savePath = value;
                }
            }
        }

        // Private constructor fulfills 2 things: 
        // 1) Single instance
        // 2) instantiation on first access
        private SyslogServer()
        {
            savePath = Path.Combine(PathTools.getDataFolder(), "Syslog.db");
            StateManager.Instance.register(this);
        }

        public bool IsRunning
        {
            get { lock (this.threadLock) { return this.isRunning; } }
        }

        public static SyslogServer Instance { get { return Nested.Instance; } }

        public void startProcess()
        {
            this.startProcess(this.port, this.dbSize, this.savePath);
        }

        private void startProcess(int port, long dbSize, String dbSavePath)
        {
            // Does nothing while a server is already running, so repeated calls leave the existing
            // listener and timers alone.
            if (!this.isRunning)
            {
                this.errReason = ErrorReason.NO_ERROR;
                this.isRunning = true;
                this.savePath = dbSavePath;
                String dbFolder = Path.GetDirectoryName(this.savePath);
                this.dbSize = dbSize;
                // Both objects are created before the try block, so an exception from either
                // constructor is not wrapped in a SyslogException.
                this.nwl = new NetworkListener(port);
                this.dbh = new DatabaseHandler(this.savePath);

                try
                {
                    if (!Directory.Exists(dbFolder))
                    {
                        Directory.CreateDirectory(dbFolder);
                    }

                    // An existing database file is reused; a new one is created only when the file
                    // is missing.
                    if (!File.Exists(this.savePath))
                    {
                        this.dbh.createDatabase();
                    }

                    this.timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
                    this.timer.Enabled = true;
                    this.lastCheck.Elapsed += new ElapsedEventHandler(this.lastCheckTimer_Elapsed);
                    this.lastCheck.Enabled = true;
                    this.timer.Start();
                    this.lastCheck.Start();
                    // If the thread's work fails, errReason becomes COULD_NOT_CONNECT and later
                    // query calls throw, while isRunning stays true.
                    this.listenerThread = new Thread(() =>
                    {
                        try
                        {
                            this.listenToNetwork(port);
                        }
                        catch (Exception e)
                        {
                            log4.Debug("Error in Thread: Syslog", e);
                            this.errReason = ErrorReason.COULD_NOT_CONNECT;
                        }
                    });
                    // A background thread does not keep the process alive on exit.
                    this.listenerThread.IsBackground = true;
                    this.listenerThread.Start();
                }
                catch (Exception e)
                {
                    log4.Debug("Error in listenToNetwork", e);
                    this.errReason = ErrorReason.COULD_NOT_CONNECT;
                    // Clearing the flag lets a later startProcess call try again.
                    this.isRunning = false;
                    throw new SyslogException(this.errReason, "The initialisation of the syslog server has failed!", e);
                }
            }
        }

        public int getTotalSyslogMessages()
        {
            int messageCount = 0;
            if (!this.errReason.Equals(ErrorReason.NO_ERROR))
            {
                log4.Debug("Error-Reason: " + this.errReason.ToString());
                throw new SyslogException(this.errReason, "The initialisation of the syslog server has failed!");
            }

            try
            {
                // Failures from the database are rethrown as FILTERING_FAILED with the original
                // exception attached.
                messageCount = this.dbh.getMessageCount();
            }
            catch (Exception e)
            {
                log4.Debug("Syslog total messages", e);
                throw new SyslogException(ErrorReason.FILTERING_FAILED, "The access to the db or the filtering from the database has failed", e);
            }

            return messageCount;
        }

        public List<ISyslogMessage> getLast5SyslogMessages()
        {
            if (!this.errReason.Equals(ErrorReason.NO_ERROR))
            {
                log4.Debug("Error-Reason: " + this.errReason.ToString());
                throw new SyslogException(this.errReason, "The initialisation of the syslog server has failed!");
            }

            List<ISyslogMessage> resultList = new List<ISyslogMessage>();
            try
            {
                resultList = this.dbh.getLast5MessagesFromDB();
            }
            catch (Exception e)
            {
                log4.Debug("Syslog last 5 messages err", e);
                throw new SyslogException(ErrorReason.FILTERING_FAILED, "The access to the db or the filtering from the database has failed", e);
            }

            return resultList;
        }

        public List<ISyslogMessage> filteringFunction(string sourceName, string source, TimeSpan timePeriodInDays, List<string> messageKeywords, bool explicitMessageCompare, List<int> priorityList, List<int> facilityList, List<int> severityList)
        {
            if (!this.errReason.Equals(ErrorReason.NO_ERROR))
            {
                log4.Debug("Error-Reason: " + this.errReason.ToString());
                throw new SyslogException(this.errReason, "The initialisation of the syslog server has failed!");
            }

            List<ISyslogMessage> resultList = new List<ISyslogMessage>();
            try
            {
                List<SyslogMessageEnumeration.facility> facilityEnumList = new List<SyslogMessageEnumeration.facility>();
                List<SyslogMessageEnumeration.severity> severityEnumList = new List<SyslogMessageEnumeration.severity>();
                // A plain cast is used, so integers that match no enum member are passed on
                // unchanged; a null list throws here, and the outer catch turns that into
                // FILTERING_FAILED.
                foreach (int n in facilityList)
                {
                    facilityEnumList.Add((SyslogMessageEnumeration.facility)n);
                }

                foreach (int j in severityList)
                {
                    severityEnumList.Add((SyslogMessageEnumeration.severity)j);
                }

                try
                {
                    // If this query throws, the exception is only logged and the caller receives
                    // the empty list created above.
                    resultList = this.dbh.getMessagesFromDB(sourceName, source, timePeriodInDays, messageKeywords, explicitMessageCompare, priorityList, facilityEnumList, severityEnumList);
                }
                catch (Exception e)
                {
                    if (resultList == null || this.dbh == null)
                    {
                        if (resultList == null)
                        {
                            log4.Debug("Error using resultlist>", e);
                        }

                        if (this.dbh == null)
                        {
                            log4.Debug("error using dbh>", e);
                        }
                    }
                    else
                    {
                        log4.Debug("Unknown error getting messages from DB - Please send the whole logfile>", e);
                    }
                }
                try
                {
                    // Runs even when the query failed; this timestamp is what the two-hour timer
                    // compares against before killing the listener.
                    this.nwl.lastCheckedDateTime = DateTime.Now.ToLocalTime();
                    log4.Debug("Set last check time to: " + DateTime.Now.ToLocalTime().ToString());
                }
                catch (Exception e)
                {
                    log4.Debug("Error setting lastCheckedDateTime>", e);
                }
            }
            catch (Exception e)
            {
                log4.Debug("Syslog filterFuncs err", e);
                throw new SyslogException(ErrorReason.FILTERING_FAILED, "The access to the db or the filtering from the database has failed", e);
            }

            return resultList;
        }

        private void listenToNetwork(int port)
        {
            try
            {
                // Any client left from an earlier run is closed first so the port can be bound
                // again.
                if (this.listener != null)
                {
                    if (this.listener.Client != null)
                    {
                        this.listener.Client.Disconnect(true);
                        this.listener.Client.Dispose();
                        this.listener.Client = null;
                    }

                    this.listener.Close();
                    this.listener = null;
                    log4.Debug("<syslog> listener closed!");
                }

                this.listener = new UdpClient(port);
            }
            catch (Exception e)
            {
                if (this.listener != null)
                {
                    if (this.listener.Client != null)
                    {
                        this.listener.Client.Disconnect(true);
                        this.listener.Client.Dispose();
                        this.listener.Client = null;
                    }

                    this.listener.Close();
                    this.listener = null;
                    log4.Debug("<syslog> listener closed!");
                }

                // After a failed bind the thread waits 10 seconds and tries once more; a second
                // failure escapes to the thread's catch, which sets COULD_NOT_CONNECT.
                log4.Debug("syslog listenToNetwork, create UDP Client failed", e);
                Thread.Sleep(10000);
                this.listener = new UdpClient(port);
            }

            try
            {
                // The loop ends only through an exception, which is logged and rethrown to the
                // thread's catch after the finally block closes the socket.
                while (true)
                {
                    this.nwl.listenForData(this.listener);
                    // Batches writes: e.g. with nine buffered messages nothing is written until
                    // the tenth arrives or the one-minute timer fires.
                    if (nwl.TotalListOfSyslogs.Count >= 10)
                    {
                        this.extractToDatabase(nwl.TotalListOfSyslogs);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Error while execution", e);
                throw e;
            }
            finally
            {
                try
                {
                    if (this.listener != null)
                    {
                        if (this.listener.Client != null)
                        {
                            this.listener.Client.Disconnect(true);
                            this.listener.Client.Dispose();
                            this.listener.Client = null;
                        }

                        this.listener.Close();
                        this.listener = null;
                    }

                    log4.Debug("<syslog> listener closed!");
                }
                catch (Exception e)
                {
                    log4.Debug("Could not close listener", e);
                }
            }
        }

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SyslogServer));

        private void lastCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Example: last filter query at 08:00 one day, check at 08:30 the next gives 24.5
            // hours, so the listener is stopped.
            if ((DateTime.Now.ToLocalTime() - this.nwl.lastCheckedDateTime).TotalHours >= 24)
            {
                log4.Debug("Killed thread...: " + this.nwl.lastCheckedDateTime.ToString());
                this.killThread();
            }
        }

        private void extractToDatabase(List<SyslogMessage> messageList)
        {
            // Locks are always taken in this order, threadLock then ListLock; both callers pass
            // the listener's own list, so clearing it after the write keeps the same messages from
            // being stored twice, and a failing write skips the clear and keeps them buffered.
            lock (this.threadLock)
            lock (this.nwl.ListLock)
            {
                this.dbh.writeDatabase(messageList, this.dbSize);
                this.nwl.TotalListOfSyslogs.Clear();
            }
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Writes leftovers that never reached the batch size of ten, so quiet periods still
            // reach the database within about a minute.
            if (this.nwl.TotalListOfSyslogs.Count > 0)
            {
                this.extractToDatabase(this.nwl.TotalListOfSyslogs);
            }
        }

        public void killThread()
        {
            try
            {
                try
                {
                    // The socket is closed before the thread is aborted; errors here are ignored.
                    if (this.listener != null)
                    {
                        if (this.listener.Client != null)
                        {
                            this.listener.Client.Disconnect(true);
                            this.listener.Client.Dispose();
                            this.listener.Client = null;
                        }

                        this.listener.Close();
                        this.listener = null;
                    }
                }
                catch (Exception)
                {
                    // not intresting for us
                    // Exception was thrown because thread was already aborted
                }

                if (this.listenerThread.IsAlive)
                {
                    log4.Info("Abort listenerThread from SyslogServer.");
                    this.listenerThread.Abort();
                }

                // Waits five seconds before clearing isRunning, after which startProcess may start
                // a new listener.
                Thread.Sleep(5000);
                this.isRunning = false;
            }
            catch (Exception e)
            {
                log4.Debug("Exception occured during abort thread", e);
                throw e;
            }
        }

        public IApplicationStateSection[] getState()
        {
            long msgCount = 0;
            try
            {
                this.state.Entries.Clear();

                // While running the entry holds the current message count; otherwise it reads
                // "N/A".
                if (this.isRunning)
                {
                    msgCount = this.dbh.getCurrentMessageCount();
                    this.state.addEntry("Total messages", msgCount);
                }
                else
                {
                    this.state.addEntry("Total messages", "N/A");
                }
            }
            catch (Exception)
            {
                // intentionally empty
            }

            return new IApplicationStateSection[] { this.state };
        }
    }
}
