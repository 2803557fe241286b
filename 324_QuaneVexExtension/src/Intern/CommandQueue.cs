/*
 * Runs queued commands one at a time from a one-shot timer that is re-armed after each tick.
 * Enqueue adds a command under the lock. For SolrovioCommand items, Enqueue also rejects recently
 * executed job ids and re-sorts the list. Each tick calls DoWork, which works only on the head
 * command and removes it once it finishes. Start must be called before anything runs, and Stop
 * disposes the timer and stops re-arming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using QuaneVex.Extension.Handler.Solrovio;
using QuaneVex.Extension.Notifications;

namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// Generic queue that runs commands one at a time, oldest-first or in SolrovioCommand sort
    /// order, from a timer that fires one second after the previous run ends.
    /// </summary>
    internal class CommandQueue<T> where T : ICommand
    {
        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Size of the duplicate-suppression history: a job id drops out of it after five newer
        /// SolrovioCommand jobs have executed, and can then be enqueued again.
        /// </summary>
        private static readonly int NUMBER_OF_EXECUTED_JOBS_TO_STORE = 5;

        private List<T> commandQueue;
        /// <summary>
        /// Executed job ids with the most recent first, capped at NUMBER_OF_EXECUTED_JOBS_TO_STORE
        /// entries.
        /// </summary>
        private List<string> alreadyExecutedPatchCommands;
				private Thread workerThread;
				/// <summary>
				/// Read by the timer callback on another thread; once true, the callback no longer
				/// re-arms the timer.
				/// </summary>
				private volatile bool stopThread;
				private Timer timer;

        /// <summary>
        /// Counts consecutive ticks on which the head job is not yet due, so the wait message is
        /// logged only every 60th tick.
        /// </summary>
        private long logMeCounter;

        public event EventHandler<Notification> Notification;

				private object _lock;

        public string Name { get; private set; }
        public int Count { get { return commandQueue.Count; } }
        public ErrorType NotificationType { get; private set; }

        public CommandQueue(string name)
        {
            Name = name;
						_lock = new Object();
						commandQueue = new List<T>();
            alreadyExecutedPatchCommands = new List<string>();
            logMeCounter = 0;
        }

        public void Start()
        {
            // Repeated Start calls do nothing until Stop clears workerThread.
            if (workerThread == null)
            {
																stopThread = false;

                workerThread = new Thread(() => { Worker(); });
                workerThread.Name = string.Format("CommandQueueWorker-{0}", Name);
                workerThread.IsBackground = true;
                workerThread.Start();
            }
        }

        public EnqueueState Enqueue(T command)
        {
						lock (_lock)
						{
								if (command is SolrovioCommand)
								{
												var bCommand = (command as SolrovioCommand);
												//test if already in executed queue
												if (alreadyExecutedPatchCommands.Contains(bCommand.Job.JobId))
												{
														logger.Warn($"jId:{bCommand.Job.JobId} already executed, suppress new execution.");

														return EnqueueState.ALREADY_EXECUTED;
												}
										}

								commandQueue.Add(command);
								command.State = Command.CommandState.QUEUED;

										
								//sort after enqueue 
								if (command is SolrovioCommand)
								{
												logger.Debug("sorting queue");
												// List<T>.Sort uses T's default comparer, so the
												// command that sorts first becomes the head. Sorting
												// happens only when a SolrovioCommand is added.
												commandQueue.Sort();
								}

								return EnqueueState.OK;
						}
        }

        public List<T> getQueuedCommands()
        {
						List<T> result;
						lock (_lock)
						{
								// The copy is taken under the lock, so callers can iterate it
								// while the timer callback adds or removes entries.
								result = new List<T>(commandQueue);
						}
						return result;
        }

				public void Worker()
				{
						try
						{
								logger.Info($"Starting command queue for {Name} in thread {Thread.CurrentThread.Name}");

								// Because the period is Infinite, each callback re-arms the timer
								// only at its end, so ticks never overlap. For example, a 5-second
								// command delays the next check until one second after it ends.
								// Worker returns right after creating the timer, and the callbacks
								// run on thread-pool threads.
								timer = new Timer(s =>
								{
										if (commandQueue.Count > 0)
										{
												DoWork();
										}

										if (!stopThread)
										{
												timer.Change(1000, Timeout.Infinite);
										}
								}, null, 1000, Timeout.Infinite);

						}
						catch (Exception ex)
						{
								logger.Error($"Unhandled exception occured in worker thread {Thread.CurrentThread.Name}.", ex);
						}

						logger.Info($"{Thread.CurrentThread.Name} ended");
				}


				private void DoWork()
        {
            try
            {
                T work;
								lock (_lock)
								{
										// The head is peeked, not removed, so a job that is not
										// yet due stays first and holds back every command behind
										// it.
										work = commandQueue.First();
								}
								
                if (work is SolrovioCommand)
                {
                    var command = work as SolrovioCommand;

                    //Check execution Time
                    var executiontime = command.Job.ExecutionTime;
                    // ExecutionTime is compared with the current time in UTC.
                    if (DateTime.Now.ToUniversalTime() < executiontime)
                    {
                        // At one tick per second, counts 0, 60, 120 and so on log about once a
                        // minute while the job waits.
                        if (logMeCounter % 60 == 0)
                        {
                            logger.Debug($"jId:{command.Job.JobId} needs to wait: now ({DateTime.Now.ToUniversalTime()}) < job ({executiontime})");
                        }
                        logMeCounter++;
                        return;
                    }
                    logMeCounter = 0;
                }
                

                work.State = Command.CommandState.RUNNING;
								logger.Info(string.Format("execute command {1} {0}", (work is SolrovioCommand) ? "jId: " + (work as SolrovioCommand).Job.JobId : "jId: Avira Command", work.GetType().ToString()));
                work.Execute();
								logger.Info(string.Format("command finished {1} {0}", (work is SolrovioCommand) ? "jId: " + (work as SolrovioCommand).Job.JobId : "jId: Avira Command", work.GetType().ToString()));
								StoreExecutedCommand(work);

								// Removal happens only after Execute returns. If Execute throws,
								// the catch below runs and the command stays at the head in
								// RUNNING state, so the next tick runs it again.
								lock (_lock)
								{
										commandQueue.Remove(work);
										work.State = Command.CommandState.FINISHED;
								}
            }
            catch (Exception e)
            {
                logger.Error("Unhandled exception during execution of command.", e);

                // notify error
                if (Notification != null)
                {
                    Notification(this, new ErrorNotification(ErrorType.GeneralError, "Unhandled exception during execution of command."));
                }
            }
        }

        private void StoreExecutedCommand(ICommand command)
        {
            if (command is SolrovioCommand)
            {
                var bCommand = (command as SolrovioCommand);

                // With five ids stored, inserting a sixth at index 0 pushes the oldest to index 5,
                // which is then removed.
                alreadyExecutedPatchCommands.Insert(0, bCommand.Job.JobId);
                logger.Debug($"store jId {bCommand.Job.JobId} as executed");
                if (alreadyExecutedPatchCommands.Count > NUMBER_OF_EXECUTED_JOBS_TO_STORE)
                {
                    logger.Debug($"remove jId {alreadyExecutedPatchCommands[NUMBER_OF_EXECUTED_JOBS_TO_STORE]} from executionList");
                    alreadyExecutedPatchCommands.RemoveAt(NUMBER_OF_EXECUTED_JOBS_TO_STORE);
                }
            }
        }

        public void Stop()
        {
            logger.Info("stop() called");
            // timer is still null if Worker has not run yet.
            if (timer != null)
            {
																timer.Dispose(); //stop scheduler
						}
						
						stopThread = true;
            // Clearing workerThread lets a later Start build a new thread and timer.
            workerThread = null;
        }
    }
}
