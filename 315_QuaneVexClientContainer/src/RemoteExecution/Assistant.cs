using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Container.RemoteExecution.ExecutionInformation;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.DataTypes.Domain;
using QuaneVex.Interfaces.RemoteExecution;
using QuaneVex.Interfaces.Result;
using System;
using System.ServiceProcess;
using System.Threading;
using QuaneVex.Utilities;
namespace QuaneVex.Client.Container.RemoteExecution
{
    /// <summary>
    /// Singleton entry point that turns remote command JSON into an execution and runs it on the
    /// thread pool so the caller gets an answer right away.
    /// </summary>
    public class Assistant
	{
		// my loggingClass
		private static readonly ILog log4 = LogManager.GetLogger(typeof(Assistant));
		private static Assistant _instance;
		private readonly ClientContainerProperties properties;
		/// <summary>
		/// Provides access to the Assistant instance. Must call Assistant.Initialize() to create the instance.
		/// </summary>
		public static Assistant Instance
		{
			get
			{
				if (_instance == null)
				{
					// Fails loudly instead of creating a default instance, because an Assistant
					// without properties could not build inventory or PowerShell executions.
					throw new InvalidOperationException("Assistant has not been initialized. Call Assistant.Initialize() before accessing Instance.");
				}
				return _instance;
			}
		}
        public Assistant(ClientContainerProperties properties)
        {
			this.properties = properties;
		}
		public static void Initialize(ClientContainerProperties properties)
		{
			// Replaces any earlier instance; callers holding the old one keep its properties.
			_instance = new Assistant(properties);
		}

		/// <summary>
		/// Parses the raw command and runs it. Malformed JSON throws here, outside the try, so it
		/// reaches the caller as an exception rather than a ResultInformation.
		/// </summary>
		public IExecutionInformation perform(string information)
		{
			// parse message to IExecutionInformation
			JObject jobj = JObject.Parse(information);
			try
			{
				
				// Credential and admin checks in Creator throw, and their messages
				// ("missing_credentials", "invalid_credentials", "insufficient_credentials")
				// become the result message in the catch below.
				IExecutionInformation executionInformation = Creator.create(jobj, this.properties);
				if (executionInformation == null)
				{
					log4.Error("someone tried to access an unknown remote execution");
					// A null result means the name matched no known execution, or its args could
					// not be parsed.
					return new ExecutionInformation.ResultInformation(false, "unknown_execution");
				}
			
				return this.perform(executionInformation);
				
			}
			catch (Exception ex)
			{
				log4.Error("can not create remote execution", ex);
				return new ExecutionInformation.ResultInformation(false, ex.Message);
			}
		}

		/// <summary>
		/// Returns the same info object right away; its Result is filled in later by a pool thread,
		/// so callers must poll HasResult rather than read Result at once.
		/// </summary>
		public IExecutionInformation perform(IExecutionInformation info)
		{
			log4.DebugFormat("try to execute with config isService: {0}, name: {1}", info.IsService, info.Name);

			try
			{
                if (info.IsService)
                {
                    // run service in threadpool
                    // use it otherwise if services are busy the client wont answer anymore
                    ThreadPool.QueueUserWorkItem(startService, info);
                }
                else
                {
                    // run in threadpool & start process async to
                    // prevent hanging process from blocking the caller thread

                    // start thread
                    // let thread run ... and wait untill thread has started
                    // then wait for thread results
                    ThreadPool.QueueUserWorkItem(startProgram, info);
                }
            }
			catch (Exception ex)
			{
				log4.Error("can not queue execution in thread pool", ex);
				return new ExecutionInformation.ResultInformation(false, "threadpool_exception");
			}
			// At this point the work is only queued, not finished.
			return info;
		}

        /// <summary>
        /// Restarts the named Windows service: stop if running, then start, waiting at most 10 s
        /// for each state change.
        /// </summary>
        private void startService(object state)
            {
                IExecutionInformation info = (IExecutionInformation)state;
                ServiceController sc = new ServiceController(info.Name);
                try
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        sc.Stop();
                        // WaitForStatus throws on timeout, so a service that does not stop within
                        // 10 s ends in the catch below with "error_on_service_startup".
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                    }
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 10));
                    // Checked again because the Status seen here is what decides success or
                    // failure.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        info.Result = new Result(true);
                    }
                    else
                    {
                        info.Result = new Result(false, "can_not_start_service");
                    }
                }
                catch
                {
                    info.Result = new Result(false, "error_on_service_startup");
                }
            }
		/// <summary>
		/// Runs a program execution on a pool thread, then polls about once a second until it has a
		/// result or stops running.
		/// </summary>
		private void startProgram(object state)
		{
			IExecutionInformation info = (IExecutionInformation)state;
			ProcessExecuter startedProcess = new ProcessExecuter(info);

            try
            {
                if (!info.fullfillRequirements())
                {
                    throw new NotSupportedException("requirements are not fullfilled");
                }
            }
			catch (Exception e)
			{
				log4.Error("can not fullfill execution requirements", e);
				// Execution still goes ahead after a failed requirement check; the failure result
				// set here wins, because Result setters keep the first value.
				startedProcess.Result = new Result(false, "requirements_not_fullfilled");
			}

            // if process is not initialised this startProcess methode
            // will block the current thread and the request will hang
            // use async task here ... and query isStarted from startedProcess
            ThreadPool.QueueUserWorkItem(startProcess, startedProcess);

            // Waits up to roughly 11 s for the start to be reported. After that it goes on whether
            // or not the process started, so the log line below may be premature.
            for (int i = 0; !startedProcess.IsStarted && i <= 10; i++)
            {
                Thread.Sleep(1000);
            }
            
            log4.DebugFormat("process {0} has started", info.Name);
			
			do
			{
                Thread.Sleep(1000);
                log4.DebugFormat("let's see if process {0} is running", info.Name);
				log4.DebugFormat("isRunning: {0}", startedProcess.IsRunning);
				log4.DebugFormat("hasResult: {0}", info.HasResult);
				if (info.HasResult)
				{ 
					try
				{
						// Data can be null, for example when a Result was built with null data;
						// the catch then logs without it.
						log4.Debug($"Result: {info.Result.Data.ToString()}, isSuccess: {info.Result.Success}, message: {info.Result.Message}");
				}
				catch
				{
						log4.Debug($"Result: isSuccess: {info.Result.Success}, message: {info.Result.Message}");
				}
				}
			} while (startedProcess.IsRunning && !info.HasResult);
			log4.DebugFormat("process {0} seems finished", info.Name);
		}

        /// <summary>
        /// Runs on its own pool thread so that a start() that blocks cannot hold up the polling
        /// loop in startProgram.
        /// </summary>
        private void startProcess(object state)
        {
            var startedProcess = (ProcessExecuter)state;
            if (!startedProcess.start())
            {
                startedProcess.Result = new Result(false, "did_not_start");
                return;
            }
        }
    }
}
