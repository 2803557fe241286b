/*
 * Runs one shell process and feeds it a queue of PSQueueItem jobs, one at a time, watching the
 * file system for each job's outcome. addToQueue enqueues items and tracks their ids and summed
 * timeouts. Watch starts the process and a 15-second timer; each tick takes one item as current
 * and polls for its .finished and .res files beside the item path, or for its timeout. Every
 * outcome goes through finishUPItem, which records the result in the database and signals the
 * item's WaitEvent to release whoever waits on it. Stop kills the process and can fail all
 * remaining items with the text of the shell's .error file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.DataTypes;
using System.IO;
using LitJson;
using System.Threading;
using QuaneVex.Database;
using log4net;
using System.Diagnostics;
using System.Timers;

namespace QuaneVex.Client.Container.PowerShell
{
    public class DeamonInfo
    {
        static readonly ILog log4 = LogManager.GetLogger(typeof(DeamonInfo));

        private string deamonName = string.Empty;
        /// <summary>
        /// Holds items as object; ticks and reportAllItems cast each dequeued entry back to
        /// PSQueueItem, and a null or an exception from Dequeue both leave no current item.
        /// </summary>
        private ThreadedQueue<object> queue = new ThreadedQueue<object>();
        private string errorString = string.Empty;
        /// <summary>
        /// Sum of TimeoutInMinutes of queued and current items: raised in addToQueue and lowered,
        /// not below zero, in finishUPItem.
        /// </summary>
        private int estimatedWaitingTimeInMinutes = 0;
        
        
        /// <summary>
        /// Ids of items that are queued or running; each id is added on enqueue and removed in
        /// finishUPItem.
        /// </summary>
        private SynchronizedCollection<string> agentsActive = new SynchronizedCollection<string>();

        private System.Timers.Timer checkScripts = null;
        private DateTime lastEnqueue = DateTime.Now;
        /// <summary>
        /// Guards the timer handler against overlapping ticks; it is reset in the handler's finally
        /// block, so an early return still clears it.
        /// </summary>
        private bool inProgress;
        private bool untouched = true;
        private PowerShellDatabaseHandler powershellDb = new PowerShellDatabaseHandler();
        private DateTime lastSuccess = DateTime.Now;
        /// <summary>
        /// The item now being watched, or null between items; ticks and reportAllItems fill it from
        /// the queue only when it is null.
        /// </summary>
        private PSQueueItem currentItem;
        private ManualResetEvent shortWait = new ManualResetEvent(false);
        private PSInitArgs initArgs;
        private ShellType type;
        private Process proc;
        private bool isStopped;

        public string DeamonName
        {
            get
            {
                return this.deamonName;
            }
            set
            {
                this.deamonName = value;
            }
        }

        public PSInitArgs InitArgs
        {
            get
            {
                return this.initArgs;
            }
            set
            {
                this.initArgs = value;
            }
        }

        public ShellType Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
            }
        }

        public Process Proc
        {
            get
            {
                return this.proc;
            }
            set { this.proc = value; }
        }

        public bool IsStopped
        {
            get { return this.isStopped;}
            set { this.isStopped = value;}
        }

        public string ErrorString
        {
            get { return this.errorString; }
            set { this.errorString = value; }
        }

        public DateTime LastEnqueue
        {
            get { return this.lastEnqueue; }
            set { this.lastEnqueue = value; }
        }

        

        public DateTime LastSuccess
        {
            get { return this.lastSuccess; }
            set { this.lastSuccess = value; }
        }

        public SynchronizedCollection<string> AgentsActive     // property
        {
            get { return this.agentsActive; }
            set { this.agentsActive = value; }
        }

        /// <summary>
        /// A value of zero or less is replaced by 2 and stored, so reading changes the field: after
        /// all items finish the field is 0, a read makes it 2, and a following addToQueue with a
        /// 5-minute timeout brings it to 7.
        /// </summary>
        public int EstimatedWaitingTimeInMinutes
        {
            get
            {
                if (this.estimatedWaitingTimeInMinutes <= 0)
                    this.estimatedWaitingTimeInMinutes = 2;

                return this.estimatedWaitingTimeInMinutes;
            }
            set { this.estimatedWaitingTimeInMinutes = value; }
        }

        public string Location
        {
            get
            {
                // Folder for the shell's .error files under the common application data folder;
                // reportAllItems looks for <DeamonName>.error here.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"QuaneVex3\PowerShell\Deamon");
            }
        }

        public bool Untouched { get { return this.untouched; } }

        public ThreadedQueue<object> Queue { get { return this.queue; } }

        public PSQueueItem CurrentItem { get { return this.currentItem; } }

        /// <summary>
        /// The name comes from initArgs.createShellName(type) and is used in logs and in the .error
        /// file name.
        /// </summary>
        public DeamonInfo(ShellType type, PSInitArgs initArgs)
        {
            this.type = type;
            this.initArgs = initArgs;
            this.deamonName = initArgs.createShellName(type);
        }

        public void addToQueue(PSQueueItem item)
        {
            // After Stop or after the process exits, items are dropped: they are neither queued
            // nor counted, and their WaitEvent is not set here.
            if (!this.isStopped)
            {
                this.agentsActive.Add(item.Id);
                
                this.estimatedWaitingTimeInMinutes += item.Result.TimeoutInMinutes;
                this.lastEnqueue = DateTime.Now;
                bool res = this.queue.Enqueue(item);
                log4.Debug("DEAMON " + this.deamonName + ": enqueue item " + item.Id + " , QueueResult: " + res.ToString());
            }
        }

        /// <summary>
        /// Two instances match on shell type, server name and authentication method only; name,
        /// queue and process are not compared.
        /// </summary>
        public bool isEqualTo(DeamonInfo info)
        {
            bool res = false;
            if (this.type == info.type && this.initArgs.Servername == info.initArgs.Servername && this.initArgs.AuthenticationMethod == info.initArgs.AuthenticationMethod)
            {
                res = true;
            }
            return res;
        }

        public void Watch()
        {
            this.proc.Exited += new EventHandler(proc_Exited);
            this.proc.Start();

            // The timer is created only once per instance, so calling Watch again adds no second
            // timer.
            if (this.checkScripts == null)
            {
                this.checkScripts = new System.Timers.Timer(1000 * 15);
                this.checkScripts.Elapsed += new ElapsedEventHandler(checkScripts_Elapsed);
                this.checkScripts.Start();
            }
        }

        void proc_Exited(object sender, EventArgs e)
        {
            isStopped = true;
        }

        private void checkScripts_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                if (!inProgress)
                {
                    this.inProgress = true;

                    // isStopped is tested first, so a tick arriving after Stop returns before it
                    // reads proc, which Stop sets to null.
                    if (this.isStopped || this.proc.HasExited)
                    {
                        log4.Debug("check script function, exit because of  " + this.isStopped.ToString() + " and " + this.proc.HasExited.ToString());
                        return;
                    }

                    if (currentItem == null)
                    {
                        try
                        {
                            // A taken item gets its StartTime here, so its timeout counts from the
                            // moment it leaves the queue, not from enqueue.
                            currentItem = (PSQueueItem)queue.Dequeue();
                            log4.Debug("DEAMON " + this.deamonName + ": Dequeue called from timer");
                            this.currentItem.Result.StartTime = DateTime.Now;

                        }
                        catch (Exception ex)
                        {
                            currentItem = null;
                        }
                    }

                    if (currentItem != null)
                    {
                        // The lock is on the item itself, the same object reportAllItems locks
                        // when it fails items.
                        lock (currentItem)
                        {
                            this.checkItemStatus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("DeamonInfo in checkScriptsElapsed.., ex", ex);
            }
            finally
            {
                this.inProgress = false;
            }
        }

        /// <summary>
        /// An item ends when &lt;path&gt;.finished exists or its timeout has passed. In either case
        /// a &lt;path&gt;.res file decides the state: FINISHED with the file's text as result,
        /// otherwise TIMEOUT. With a 5-minute timeout, a tick 6 minutes after StartTime that finds
        /// no .finished file but a .res file still reports FINISHED.
        /// </summary>
        private void checkItemStatus()
        {
            string pathOfFinishFile = Path.ChangeExtension(this.currentItem.Path, "finished");
            double startToNowInMinutes = (DateTime.Now - this.currentItem.Result.StartTime).TotalMinutes;

            log4.Debug("Look for " + pathOfFinishFile + ",in queue since: " + startToNowInMinutes.ToString());

            if (File.Exists(pathOfFinishFile) || startToNowInMinutes > currentItem.Result.TimeoutInMinutes)
            {
                string pathOfResultFile = Path.ChangeExtension(this.currentItem.Path, "res");

                if (File.Exists(pathOfResultFile))
                {
                    string value = File.ReadAllText(pathOfResultFile);

                    this.currentItem.Result.Result = value;
                    this.currentItem.Result.CurrentState = QueueStatus.FINISHED;

                    try
                    {
                        // lastSuccess moves only on a FINISHED result, never on a timeout or an
                        // error.
                        this.lastSuccess = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                    }

                    // delete result files
                    try
                    {
                        File.Delete(pathOfFinishFile);
                        File.Delete(pathOfResultFile);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("DeamonInfo.File delete failed");

                        // Deletion is retried once after one second. If that also fails, the
                        // process is killed and the method returns before finishUPItem, so the
                        // item stays current with state FINISHED and its WaitEvent unset.
                        Thread.Sleep(1000);

                        try
                        {
                            File.Delete(pathOfFinishFile);
                            File.Delete(pathOfResultFile);
                        }
                        catch (Exception ex2)
                        {
                            try
                            {
                                this.proc.Kill();
                            }
                            catch (Exception ex3)
                            {
                                log4.Error("DeamonInfo, proc kill failed");
                            }
                            return;
                        }
                    }
                }
                else
                {
                    log4.Debug("Script: " + startToNowInMinutes.ToString() + " minutes, tresh: " + currentItem.Result.TimeoutInMinutes.ToString() + " , name: " + pathOfFinishFile);
                    this.currentItem.Result.CurrentState = QueueStatus.TIMEOUT;
                    this.currentItem.Result.Result = "Timeouted from deamon queue!";
                }

                this.finishUPItem();
            }
        }

        /// <summary>
        /// Closes out currentItem: frees its id, stamps EndTime, takes its timeout back out of the
        /// estimate, writes the job to the database and sets WaitEvent to release any waiter.
        /// currentItem is cleared only after the signal.
        /// </summary>
        private void finishUPItem()
        {
            agentsActive.Remove(this.currentItem.Id);

            this.currentItem.Result.EndTime = DateTime.Now;
            this.estimatedWaitingTimeInMinutes -= currentItem.Result.TimeoutInMinutes;
            if (this.estimatedWaitingTimeInMinutes < 0)
                this.estimatedWaitingTimeInMinutes = 0;

            try
            {
                // A failing database update is swallowed so that the waiter is still released.
                powershellDb.updateJob(this.currentItem.JobID, currentItem.Result.EndTime, 1, currentItem.Result.Result);
            }
            catch (Exception ex2)
            {

            }

            log4.Debug("DEAMON " + this.deamonName + ": CALL SET() RESULT OBJECT");
            log4.Debug("Current-Item status when SET(): " + currentItem.Result.CurrentState.ToString());

            this.currentItem.Result.WaitEvent.Set();
            this.currentItem = null;
            this.untouched = false;
        }
        /// <summary>
        /// Runs on a helper thread: sleeps half a second, then signals shortWait so that
        /// reportAllItems can go on.
        /// </summary>
        private void waitShort()
        {
            Thread.Sleep(500);
            shortWait.Set();
        }

        /// <summary>
        /// Fails every remaining item with the shell's error text. The text defaults to "Unknown
        /// Deamon Error" and is replaced by the contents of
        /// &lt;Location&gt;\&lt;DeamonName&gt;.error when that file exists; if it is absent at
        /// first, it is checked again after a short wait. The file is deleted after reading.
        /// </summary>
        private void reportAllItems()
        {
            try
            {
                errorString = "Unknown Deamon Error";
                string errorFile = string.Empty;

                try
                {
                    errorFile = Path.Combine(Location, this.deamonName + ".error");
                    log4.Debug("Assuming error file: " + errorFile);
                    if (!File.Exists(errorFile))
                    {
                        Thread t = new Thread(new ThreadStart(waitShort));
                        t.Start();
                        shortWait.WaitOne();
                    }

                    if (File.Exists(errorFile))
                    {
                        errorString = File.ReadAllText(errorFile);
                        File.Delete(errorFile);

                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("DeamonInfo, error file exception", ex);
                }

                // Loops until no item is left: a current item is failed first, then each dequeued
                // one, each through finishUPItem so that its waiter wakes with state ERROR.
                bool itemFound;
                do
                {
                    log4.Debug("DEAMON " + this.deamonName + ": Dequeue called from reportAllItems");
                    try
                    {
                        if (currentItem == null)
                        {
                            currentItem = (PSQueueItem)queue.Dequeue();
                        }
                    }
                    catch (Exception ex)
                    {
                        currentItem = null;
                    }

                    itemFound = currentItem != null;
                    if (currentItem != null)
                    {
                        lock (currentItem)
                        {
                            log4.Debug("DEAMON " + this.deamonName + ": Item found, " + this.currentItem.Id + ", removed");

                            this.currentItem.Result.CurrentState = QueueStatus.ERROR;
                            this.currentItem.Result.Result = errorString;

                            log4.Debug("Reported error string: " + errorString);

                            this.finishUPItem();
                        }
                    }
                } while (itemFound);

                log4.Debug("DEAMON " + this.deamonName + ": Finished reporting all items");
            }
            catch (Exception ex)
            {
                log4.Error("DeamonInfo, while", ex);
            }
        }

        /// <summary>
        /// Order matters: IsStopped is set first so that addToQueue and late ticks back off, then
        /// the timer is stopped and the process killed, items are optionally failed, and only then
        /// is proc disposed and set to null. Errors from the kill are ignored; any other error ends
        /// the method with a log entry and skips the later steps.
        /// </summary>
        public void Stop(bool report)
        {
            try
            {
                this.IsStopped = true;
                log4.Debug("DEAMON " + this.deamonName + ": set stop var");
                log4.Debug("doreport: " + report.ToString());
                if (this.checkScripts != null)
                {
                    this.checkScripts.Stop();
                    this.checkScripts = null;
                }

                try
                {
                    if (!proc.HasExited)
                        proc.Kill();
                }
                catch (Exception ex)
                {

                }

                // With report false, items still queued keep their WaitEvent unset.
                if (report)
                {
                    try
                    {
                        this.reportAllItems();
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("DEAMON  " + this.deamonName + ": reported item failed", ex);
                    }
                }

                this.proc.Dispose();
                this.proc = null;

                this.initArgs.deleteQueueFolder();

                System.GC.Collect();

                log4.Debug("DEAMON " + this.deamonName + ": Finished deamon stop");
            }
            catch (Exception ex)
            {
                log4.Error("DEAMON " + this.deamonName + ": error, stop()", ex);
            }
        }
    }
}
