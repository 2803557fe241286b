using log4net;
using QuaneVex.Interfaces.RemoteExecution;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuaneVex.Client.Container.RemoteExecution
{
    /// <summary>
    /// Starts the process for one execution on a pool thread and routes its end, or its start
    /// failure, through p_Exited so the info always gets a result.
    /// </summary>
    public class ProcessExecuter : IProcessExecutor, IDisposable
    {
        private readonly static ILog log4 = LogManager.GetLogger(typeof(ProcessExecuter));
        private IExecutionInformation info;
        private bool successfull;
        private Process process;
        private Exception processException;
        private Func<bool> onStarted;
        private Func<Exception, bool> onExit;
        private bool isStarted;

        public ProcessExecuter(IExecutionInformation info)
        {
            this.info = info;
        }

        public bool start()
        {
            return exec();
        }

        public bool start(Func<bool> onStarted, Func<Exception, bool> onExit)
        {
            // Callbacks are wrapped in Task.Run so that slow caller code never blocks the pool
            // thread that raises them.
            this.onStarted = () =>
            {
                Task.Run(() =>
                    {
                        onStarted();
                    }
                );
                return true;
            };

            this.onExit = (e) =>
            {
                Task.Run(() =>
                    {
                        onExit(e);
                    }
                );
                return true;
            };

            return start();
        }

        /// <summary>
        /// Only kills the process this object started; children launched by a wrapper keep running.
        /// </summary>
        public bool stop()
        {
            // closes process
            // if process contains the real start but a wrapper has been called
            // the process itself will not be killed only the starting process

            Dispose();
            return true;
        }

        public bool IsRunning { get; private set; }
        public bool IsStarted {
            get
            {
                return this.isStarted;
            }
            // Setting true fires onStarted each time, and DidStartOnce stays true afterwards.
            private set
            {
                this.isStarted = value;
                if(this.isStarted)
                {
                    this.DidStartOnce = true;

                    if (this.onStarted != null)
                    {
                        onStarted();
                    }
                }
            }
        }

        public bool DidStartOnce
        {
            get; private set;
        }

        private bool exec()
        {
            // Clears any previous run first, so calling start again never leaks a process handle.
            disposeProcess();

            this.info.reset();
            // When no run is needed, p_Exited is called at once so that initResult still builds
            // the result, for example from cache or from a service lookup.
            if (!this.info.ExecRequired)
            {
                log4.Info("process execution not required. result already present.");
                
                // necessary result has in some cases already been set
                // no need to exec process for result

                this.p_Exited(null, null);
                return true;
            }

            try
            {
                log4.Info("start process");

                this.process = new Process();
                this.process.StartInfo = new ProcessStartInfo(Path.Combine(this.info.Path, this.info.Name), this.info.Args);
                this.process.StartInfo.UseShellExecute = false;
                // Output is redirected only when the run waits for completion; otherwise nothing
                // reads the pipe, and a full buffer could stall the child.
                this.process.StartInfo.RedirectStandardOutput = this.info.WaitForFinish;
                this.process.StartInfo.CreateNoWindow = true;
                this.process.StartInfo.ErrorDialog = false;
                this.process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                this.process.EnableRaisingEvents = true;
                this.process.Exited += p_Exited;

                // Start and the blocking ReadToEnd/WaitForExit run on a pool thread, so exec
                // returns at once.
                ThreadPool.QueueUserWorkItem(a =>
                {
                    try
                    {
                        log4.Info(this.process.StartInfo.FileName + " " + this.process.StartInfo.Arguments);

                        this.process.Start();
                    }
                    catch (Exception ex)
                    {
                        log4.Error("can not start process", ex);
                        this.processException = ex;
                        this.successfull = false;
                        p_Exited(null, null);
                        return;
                    }

                    // if you do not need to wait just start it
                    if (this.info.WaitForFinish)
                    {
                        // Reported before the wait, as the Exited handler clears onStarted when
                        // the process ends.
                        this.IsStarted = true;
                        try
                        {
                            // Reading all of stdout before WaitForExit prevents the deadlock where
                            // the child blocks on a full pipe.
                            using (System.IO.StreamReader reader = this.process.StandardOutput)
                            {
                                string result = reader.ReadToEnd();
                                this.process.WaitForExit();
                                log4.Debug("process has finished");
                                log4.Debug(result);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("can not read the output", ex);
                            this.processException = ex;
                            this.successfull = false;
                        }
                        finally
                        {
                            // disposeProcess clears onExit first, so on this path the Exited
                            // handler's onExit callback usually does not fire.
                            disposeProcess();
                        }
                    }
                    else
                    {
                        log4.Debug("will not wait for process to finish");
                        setResult();
                    }
                    
                    // A waiting run has already reported its start before the wait; a run that
                    // does not wait reports it once its result is built.
                    this.IsStarted = true;
                }
                );
                // Set on the calling thread before the pool thread has actually started the
                // process.
                this.IsRunning = true;
                log4.Info("process started");

                return true;
            }
            catch (Exception ex)
            {
                log4.Error("can not init the start of the process",  ex);
                this.processException = ex;
                this.successfull = false;
                p_Exited(this.process, null);
                return false;
            }
        }

        /// <summary>
        /// Shared end-of-run path; it runs for real exits and also for start failures, where sender
        /// and e are null.
        /// </summary>
        private void p_Exited(object sender, EventArgs e)
        {
            log4.Info("process finished");
            
            // The result is built before IsRunning goes false, so a poller that sees the process
            // stopped also sees its result.
            this.setResult();
            this.IsRunning = false;
            if(this.onExit != null)
            {
                this.onExit(this.processException);
            }
            this.disposeProcess();
        }

        private void setResult()
        {
            try
            {
                this.successfull = info.initResult();
            }
            catch (Exception ex)
            {
                log4.Error("can not create process result", ex);
                this.info.Result = new Result(false, "unreadable");
            }
        }

        public QuaneVex.Interfaces.Result.IExecutionResult Result
        {
            get
            {
                return this.info.Result;
            }
            set
            {
                this.info.Result = value;
            }
        }

        public void Dispose()
        {
            this.disposeProcess();
        }

        /// <summary>
        /// kills process if still running
        /// remove reference to process
        /// </summary>
        private void disposeProcess()
        {
            // Callbacks are cleared first, so that neither fires again for a process being torn
            // down.
            if(this.process != null)
            {
                this.onStarted = null;
                this.onExit = null;
                try
                {
                    this.process.Kill();
                }
                catch { /* just kill the process, ignore all errors */ }

                try
                {
                    this.process.Dispose();
                }
                catch { /* just dispose the process, ignore all errors */ }

                this.process = null;
            }
        }
    }
}
