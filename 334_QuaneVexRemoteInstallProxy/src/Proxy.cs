/*
 * Runs one remote-install job. It opens a per-job named pipe, launches the installer executable
 * under the given credentials, and records every line the installer sends back. The constructor
 * stores the job's host and creation time in RemoteInstallLogDB and sets the state to WAITING.
 * start() then sets it to RUNNING, starts a background thread that serves the pipe, and waits
 * until the pipe is listening before launching the installer. The pipe thread stores each received
 * JSON line. When the stream ends or the end marker arrives it calls done(), and on a pipe failure
 * it calls error(). Both persist the final state and invoke the finished callback, which the
 * factory uses to free a running slot.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.IO;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Security;
using QuaneVex.RemoteInstall.Installer;
using System.Threading;
using QuaneVex.Utilities;
using QuaneVex.Database;
using System.Timers;
using QuaneVex.Vendor;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;


namespace QuaneVex.RemoteInstall.Proxy
{
    /// <summary>
    /// Holds the state of one job. Every change to State is also written to the log database, so
    /// the job can still be reported after this object is gone.
    /// </summary>
    public class Proxy
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Proxy));
        /// <summary>
        /// Invoked once the job reaches DONE or ERROR, on whichever thread ends the job.
        /// </summary>
        public delegate void FinishedCallbackDelegate(Proxy p);

        private string jobId;
        /// <summary>
        /// The pipe-serving thread. Once it is set, later calls to start() do nothing.
        /// </summary>
        private Thread t;
        /// <summary>
        /// Set by the pipe thread and polled by startRemoteInstall. It is volatile so the polling
        /// loop sees the change.
        /// </summary>
        private volatile bool pipeReady;
        private string host;
        private string customer;
        private string secret;
        private string parent;
        private string username;
        private SecureString password;
        private string domain;
        private DateTime createdAt = DateTime.Now;
        private ProxyState _currentState;
        private RemoteInstallLogDB logDB;
        private FinishedCallbackDelegate finishedCallback;

        /// <summary>
        /// Writes the host and the creation time to the log database right away, so the job appears
        /// in stored logs before it ever runs.
        /// </summary>
        public Proxy(string jobId, FinishedCallbackDelegate finishedCallback, string host, string customer, string secret, string parent, string username, SecureString password, string domain)
        {
            log4.Debug($"Proxy created. JobId: {jobId}, Host: {host}, Customer: {customer}, User: {username}, Domain: {domain}");
            this.jobId = jobId;
            this.finishedCallback = finishedCallback;
            this.host = host;
            this.customer = customer;
            this.secret = secret;
            this.parent = parent;
            this.username = username;
            this.password = password;
            this.domain = domain;

            this.logDB = new RemoteInstallLogDB();
            logDB.saveProperty(jobId, "host", host);
            logDB.saveProperty(jobId, "createdAt", DateTools.getMilliseconds(createdAt, false).ToString());
            State = ProxyState.WAITING;
            log4.Debug($"Proxy state set to WAITING. JobId: {jobId}");
        }

        public string JobId
        {
            get
            {
                return jobId;
            }
        }
        /// <summary>
        /// True only while the state is RUNNING. A job that is waiting in the queue reports false.
        /// </summary>
        public bool isRunning
        {
            get
            {
                return State == ProxyState.RUNNING;
            }
        }

        /// <summary>
        /// Builds a live, non-archived result from the in-memory state together with the log lines
        /// stored so far.
        /// </summary>
        public JObject getResultObject()
        {
            return createResultObject(jobId, host, State.ToString(), logDB.readLog(jobId), DateTools.getMilliseconds(createdAt, false).ToString(), false);
        }

        /// <summary>
        /// Used both for live proxies and, by the factory, for archived jobs rebuilt from stored
        /// properties, so both have the same JSON shape.
        /// </summary>
        public static JObject createResultObject(string jobId, string host, string state, JArray log, string createdAt, bool archived)
        {
            JObject ret = new JObject();
            ret.Add("jobId", jobId);
            ret.Add("host", host);
            ret.Add("state", state);
            ret.Add("log", log);
            ret.Add("createdAt", createdAt);
            ret.Add("archived", archived);
            return ret;
        }

        /// <summary>
        /// Starts the pipe thread, waits for it to listen, then launches the installer. The wait
        /// and the launch both run while holding the jobId lock, so the calling thread is blocked
        /// for up to about 20 seconds.
        /// </summary>
        private void startRemoteInstall()
        {

            // Locks on the jobId string, so two calls for the same proxy cannot both create a
            // thread.
            lock (jobId)
            {
                if (t == null)
                {
                    State = ProxyState.RUNNING;
                    log4.Info($"Starting remote install proxy with id: {jobId}");
                    log4.Debug($"Proxy state set to RUNNING. JobId: {jobId}");

                    // Cleared before the thread starts, so the loop below waits for this thread's
                    // pipe and not for an earlier value.
                    pipeReady = false;
                    t = new Thread(startPipe);
                    t.IsBackground = true;
                    t.Start();

                    log4.Debug($"Pipe thread started for JobId: {jobId}");

                    int retryCount = 0;
                    // Polls every 10 ms for up to 2000 tries, which is about 20 seconds, and logs
                    // progress every 100 tries, about once a second.
                    while (!pipeReady)
                    {
                        retryCount++;
                        if (retryCount > 2000)
                        {
                            log4.Error($"Pipe for JobId: {jobId} did not become ready in time. Throwing TimeoutException.");
                            // error() sets ERROR and invokes the finished callback before the
                            // exception reaches the caller, so the factory frees the slot even
                            // though start() throws.
                            error();
                            throw new TimeoutException("Could not start communication pipe in time.");
                        }
                        if (retryCount % 100 == 0)
                        {
                            log4.Debug($"Waiting for pipe to become ready... Retry: {retryCount}, JobId: {jobId}");
                        }
                        Thread.Sleep(10);
                    }

                    // The host, customer, secret and parent values go through quoteArgument. jobId
                    // is a GUID string and is inserted as it stands.
                    String args = String.Format("-i --host {0} --localpath \"{1}\" --customer {2} --secret {3} --parent {4} --jobId {5}", quoteArgument(host), PathTools.getRemoteInstallSetupPath(), quoteArgument(customer), quoteArgument(secret), quoteArgument(parent), jobId);
                    // Masks the secret for logging by replacing its quoted form, the same text
                    // that was put into args.
                    String logArgs = args.Replace("--secret " + quoteArgument(secret), "--secret ***");
                    log4.Debug($"Installer arguments for JobId {jobId}: {logArgs}");

                    try
                    {
                        var command = Path.Combine(PathTools.getServicePath(), "QuaneVex.RemoteInstall.Installer.exe") + " " + args;
                        log4.Debug($"Starting installer process: {command.Replace(args, logArgs)}");

                        // The password is turned into a plain managed string only for this call.
                        QuaneVex.Utilities.ProgramStarter.start(username, domain, convertToUNSecureString(password), command, QuaneVex.Utilities.PathTools.getServicePath());
                        
                    }
                    catch (AccessViolationException ex)
                    {
                        // Each start failure logs ACCESS_DENIED or FAIL_START_INSTALLER, sets
                        // ERROR, and then releases the pipe. That lets the pipe thread finish and
                        // call the finished callback.
                        log4.Error($"AccessViolationException while starting installer for JobId: {jobId}: {ex.Message}");
                        logDB.addLog(jobId, Messages.ACCESS_DENIED.addExtra(ex.Message).asJson().ToString(Formatting.None));
                        State = ProxyState.ERROR;
                        releasePipe();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        log4.Error($"Win32Exception while starting installer for JobId: {jobId}: {ex.Message} (ErrorCode: {ex.NativeErrorCode})", ex);
                        logDB.addLog(jobId, Messages.ACCESS_DENIED.addExtra(ex.Message).asJson().ToString(Formatting.None));
                        State = ProxyState.ERROR;
                        releasePipe();
                        return;
                    }
                    catch (Exception e)
                    {
                        log4.Error($"Exception while starting installer for JobId: {jobId}: {e.Message}", e);
                        logDB.addLog(jobId, Messages.FAIL_START_INSTALLER.addExtra(e.Message).asJson().ToString(Formatting.None));
                        State = ProxyState.ERROR;
                        releasePipe();
                        return;
                    }
                }
                else
                {
                    log4.Debug($"startRemoteInstall called but thread already exists for JobId: {jobId}");
                }
            }
        }

        /// <summary>
        /// Connects briefly as a client, so that the pipe thread blocked in WaitForConnection wakes
        /// up, reads end-of-stream, and calls done(). done() then keeps the ERROR state that was
        /// already set. Connect(0) does not wait, so if no server is listening it throws, and that
        /// is only logged.
        /// </summary>
        private void releasePipe()
        {
            try
            {
                using (NamedPipeClientStream client = new NamedPipeClientStream(".", "se_remoteInstall_" + jobId, PipeDirection.Out))
                {
                    client.Connect(0);
                }
            }
            catch (Exception ex)
            {
                log4.Debug($"Could not release waiting pipe for JobId: {jobId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Quotes a value using the Windows command-line rules. Backslashes in front of a quote are
        /// doubled and then one more is added to escape the quote, and trailing backslashes are
        /// doubled before the closing quote. For example, a\"b becomes "a\\\"b", C:\dir\ becomes
        /// "C:\dir\\", and null becomes "".
        /// </summary>
        private static string quoteArgument(string value)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes not followed by a quote are copied as they are. For example, a\b
                // stays a\b inside the quotes.
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged buffer, builds a managed string from it, and
        /// zeroes and frees the buffer in the finally block, even when the copy fails.
        /// </summary>
        private String convertToUNSecureString(SecureString secstrPassword)
        {
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secstrPassword);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }

        /// <summary>
        /// Runs on the background thread. It serves the job's pipe, reads newline-separated JSON
        /// messages from a single installer connection, and ends the job when the stream closes or
        /// the end marker arrives.
        /// </summary>
        private void startPipe()
        {
            log4.Debug($"Pipe server setup started for JobId: {jobId}");
            // Create the security descriptor

            try
            {
                // Anyone may read and write the pipe, while the creator-owner and LocalSystem get
                // full control. This lets an installer running under other credentials connect.
                var sidKritter = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var sidCreatorOwner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                var sidSystem = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                PipeAccessRule psRule = new PipeAccessRule(sidKritter, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
                PipeAccessRule psRule2 = new PipeAccessRule(sidCreatorOwner, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                PipeAccessRule psRule3 = new PipeAccessRule(sidSystem, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
                PipeSecurity ps = new PipeSecurity();
                ps.AddAccessRule(psRule);
                ps.AddAccessRule(psRule2);
                ps.AddAccessRule(psRule3);

                // An inbound-only pipe named after the jobId, in byte mode with 1 KB buffers. The
                // name is what releasePipe uses to connect.
                using (NamedPipeServerStream nss = new NamedPipeServerStream("se_remoteInstall_" + jobId, PipeDirection.In, 20, System.IO.Pipes.PipeTransmissionMode.Byte, PipeOptions.None, 1024, 1024, ps))
                {
                    log4.Debug($"Waiting for connection on pipe for JobId: {jobId}");
                    // Set before WaitForConnection, so startRemoteInstall launches the installer
                    // only once the server is about to accept connections.
                    pipeReady = true;
                    nss.WaitForConnection();
                    log4.Debug($"Pipe connection established for JobId: {jobId}");

                    using (StreamReader sr = new StreamReader(nss))
                    {
                        while (true)
                        {
                            string rl = sr.ReadLine();
                            // End-of-stream and the end marker are handled the same way, so an
                            // installer that closes without the marker still finishes as DONE,
                            // unless the state is already ERROR.
                            if (rl == null || rl == "END!END!END!")
                            {
                                log4.Debug($"Received end signal on pipe for JobId: {jobId}");
                                done();
                                break;
                            }
                            log4.Debug($"Received data on pipe for JobId: {jobId}: {rl}");
                            // A line that is not valid JSON throws outside the inner try. The
                            // outer catch then logs FAIL_PIPE and ends the job as ERROR.
                            JObject message = JObject.Parse(rl);
                            try
                            {
                                // An ERROR message sets the job state but does not stop reading.
                                // Later lines are still stored, and done() then keeps the ERROR
                                // state.
                                if (MessageState.ERROR.ToString().Equals(message.Value<string>("state")))
                                {
                                    log4.Debug($"Received error state from installer for JobId: {jobId}");
                                    State = ProxyState.ERROR;
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error($"Could not parse state from pipe data for JobId: {jobId}", ex);
                            }
                            // The raw line is stored as it was received, so readLog returns
                            // exactly what the installer sent.
                            logDB.addLog(jobId, rl);
                            log4.Info($"Received for {jobId} : {rl}");

                        }
                    }
                    log4.Debug($"Pipe connection closed for JobId: {jobId}");
                }
            }
            catch (Exception e)
            {
                log4.Error($"Pipe for job {jobId} failed.", e);
                // Stores the failure in the job log, so it appears in getLogs results, before
                // error() ends the job.
                logDB.addLog(jobId, Messages.FAIL_PIPE.addExtra(e.Message).asJson(9999).ToString(Formatting.None));
                error();
            }

        }

        public ProxyState State
        {
            get
            {
                return _currentState;
            }
            // Only the proxy itself changes the state. Each change is written to the database
            // right away.
            private set
            {
                log4.Debug($"Proxy state changed for JobId: {jobId} from {_currentState} to {value}");
                _currentState = value;
                logDB.saveProperty(jobId, "state", _currentState.ToString());
            }
        }

        /// <summary>
        /// Keeps ERROR when it was set earlier, either by an installer message or by a failed
        /// start, and sets DONE otherwise.
        /// </summary>
        private void done()
        {
            log4.Debug($"Proxy done() called for JobId: {jobId}");
            if (State != ProxyState.ERROR)
            {
                State = ProxyState.DONE;
            }
            setFinished();
        }

        private void error()
        {
            log4.Debug($"Proxy error() called for JobId: {jobId}");
            State = ProxyState.ERROR;
            setFinished();
        }

        /// <summary>
        /// The callback runs on the calling thread, which is the pipe thread or the thread that
        /// called start().
        /// </summary>
        private void setFinished()
        {
            log4.Debug($"Proxy setFinished() called for JobId: {jobId}");
            if (finishedCallback != null)
            {
                finishedCallback(this);
            }
        }

        /// <summary>
        /// Called by ProxyFactory once it has moved this proxy from its queue into its running set.
        /// </summary>
        internal void start()
        {
            log4.Debug($"Proxy start() called for JobId: {jobId}");
            startRemoteInstall();
        }
    }
}
