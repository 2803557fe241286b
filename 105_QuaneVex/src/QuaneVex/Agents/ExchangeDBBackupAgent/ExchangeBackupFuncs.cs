/*
 * Checks how long ago each Exchange mailbox and public folder database was last backed up, and
 * lists the databases a user can pick from. getExchangeBackupHealthV2 stores the connection
 * settings in fields and detects the Exchange version once through Active Directory. It validates
 * any supplied credentials, then queues an embedded PowerShell script through the container link
 * and turns its JSON into per-database OK or Critical values, day counts and a text message.
 * Failed or empty runs raise the shared problemCount field, and restartHelper kills the shell and
 * reruns the check while that counter is 1 or 2. getDatabasesV2 takes the same settings and
 * returns database names with their mount status, read by a second embedded script or, for 2003,
 * through CDOEXM. Calls on one instance share and overwrite all of this field state.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.ExchangeDBBackupAgent
{
    /// <summary>
    /// State kept between runs of one sensor lives in the fields below: the cached version, the
    /// failure counter and the message buffer all survive from one call to the next on the same
    /// instance.
    /// </summary>
    class ExchangeBackupFuncs
    {
        /// <summary>
        /// The logger is requested for the ExchangeDBBackupAgent type, not this class, so entries
        /// from here appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeDBBackupAgent));
        /// <summary>
        /// Text that ends up in result.Message. It is replaced at the start of every health check
        /// and every retry. getErrorMsg and checkRequirements hand back a builder, and that builder
        /// is stored here again, so always read the field rather than a local copy.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// -1 means "not detected yet". Both entry points detect only while the value is -1, so a
        /// successful detection is kept for the life of the instance, while a failed one (-1) is
        /// tried again on the next call.
        /// </summary>
        private int exchangeVersion = -1;

        /// <summary>
        /// True when credentials were supplied. It selects ShellType.Remote, sets UseRemote to 1 in
        /// the shell arguments and adds the server name to the script parameters.
        /// </summary>
        private bool useRemotePowerShell = false;
        /// <summary>
        /// The connection settings below are copied from the latest public call. restartHelper and
        /// the script helpers read these fields instead of taking parameters, so each public method
        /// must set them before calling a helper.
        /// </summary>
        private string username;
        private string password;
        private string domain;
        private string server;
        private string authMethod;

        /// <summary>
        /// Counts consecutive failed, timed-out or empty script runs, and it survives across calls.
        /// It goes back to 0 only after a Rejected queue entry or when a non-empty answer reaches
        /// parsing. restartHelper keeps retrying while it is 1 or 2, so a value of 3 or more stops
        /// further restarts until a later run resets it.
        /// </summary>
        private int problemCount = 0;

        /// <summary>
        /// Runs one backup health check and returns the Result filled with state, values and
        /// message. backupMethod decides which date counts: empty or containing "both" takes the
        /// newer of the full and incremental backup, containing "inc" takes the incremental one,
        /// and anything else takes the full one. An exception outside the helpers ends as Critical
        /// with an "unknownErr" value.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeBackupHealthV2(string chosenDBs, int maxDaysWithoutABackup, int interval, string guid, string username, string password, string domain, string servername, string auth, string backupMethod, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // A fresh buffer per call keeps text from an earlier run on this instance out of this
            // result.
            this.oldMessage = new StringBuilder();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            // Reset so a remote flag left by an earlier call does not carry over. It is set to
            // true again below only when credentials are present.
            this.useRemotePowerShell = false;

            // The helpers call MeasurementValues.setValue once per database, so the collection
            // must exist first. An existing collection is kept, and its entries stay unless a
            // database of the same name overwrites them.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
            }

            try
            {
                // Detection runs an Active Directory query, so it happens only while the cached
                // value still says "unknown".
                if (this.exchangeVersion == -1)
                {
                    this.exchangeVersion = this.getExchangeServerVersion();
                }

                bool tryAuth = false;
                // Only empty strings count as missing. A null is not equal to String.Empty, so
                // null credentials take the else branch and go through validation. Below 2013,
                // missing credentials just mean a local PowerShell run.
                if (username == String.Empty || password == String.Empty || domain == String.Empty)
                {
                    // Without credentials, 2013 and later stop here as Critical with "authReq".
                    // The message is set directly because this return skips the assignment at the
                    // end of the method.
                    if (this.exchangeVersion >= 2013)
                    {
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.Critical));
                        result.Message = this.oldMessage.ToString();
                        return result;
                    }
                }
                else
                {
                    tryAuth = true;
                }


                // 2003 is grouped with the PowerShell versions in this switch, while
                // getDatabasesV2 reads 2003 through CDOEXM. The value 2014 is what
                // getExchangeServerVersion returns for 16.x serial numbers.
                switch (this.exchangeVersion)
                {
                    case 2003:
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        // A local shell is used unless credentials were given. The chosen type is
                        // passed both to the first run and to restartHelper.
                        ShellType currentType = ShellType.Powershell;
                        bool proceed = true;

                        //check if remote powershell is necessary
                        if (tryAuth)
                        {
                            this.useRemotePowerShell = true;
                            currentType = ShellType.Remote;

                            try
                            {
                                // A false answer blocks the script run and marks "credErr" as
                                // Critical. An exception thrown during validation is only logged,
                                // and proceed stays true, so the check still runs with the given
                                // credentials.
                                if (!SecurityTools.validateCredentials(domain, username, password))
                                {
                                    this.oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                    this.oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                    result.State = ResultState.Critical;
                                    result.addValue("credErr", new ResultValue(ResultState.Critical));
                                    proceed = false;
                                }
                            }
                            catch (Exception e)
                            {
                                log4.Error("Exchange userAuth", e);
                            }
                        }

                        if (proceed)
                        {
                            // First run. A timeout or empty output leaves problemCount at 1 or 2,
                            // and the next line picks that up.
                            result = this.getExchangeInformationFromPowerShell(chosenDBs, maxDaysWithoutABackup, backupMethod, interval, guid, link, currentType, result);

                            // Retries happen only when the run above left problemCount at 1 or 2.
                            // The message written at the end comes from the oldMessage field,
                            // which each retry replaces, so it holds the text of the last run.
                            this.restartHelper(currentType, link, chosenDBs, maxDaysWithoutABackup, backupMethod, interval, guid, result);
                        }
                        break;
                    // -1 from a failed detection, and any year not listed above, ends as Critical
                    // with "exNotSuppVers".
                    case -1:
                    default:
                        result.State = ResultState.Critical;
                        this.oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2007 and above");
                        result.addValue("exNotSuppVers", new ResultValue(ResultState.Critical));
                        break;

                }

            }
            catch (Exception e)
            {
                // Unexpected errors are logged with their detail, but the user gets only the
                // generic line below.
                log4.Error("Exchange Database backup funcs v2, main error", e);
                this.oldMessage.AppendLine("Unknown error occured while executing our Exchange Database backup check!");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }


            // The buffer becomes the message on every path except the early "authReq" return,
            // which sets it itself.
            result.Message = this.oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// The overload without backupMethod passes "", which the check treats like "both": the
        /// newer of the full and incremental dates counts.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeBackupHealthV2(string chosenDBs, int maxDaysWithoutABackup, int interval, string guid, string username, string password, string domain, string servername, string auth, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            return getExchangeBackupHealthV2(chosenDBs, maxDaysWithoutABackup, interval, guid, username, password, domain, servername, auth, "", link, result);
        }

        /// <summary>
        /// Restarts the shell and reruns the check while problemCount is 1 or 2. Trace for repeated
        /// timeouts: the first run sets 1 and a retry follows, the retry sets 2 and another retry
        /// follows, and the third timeout marks Critical and sets 3, which ends the loop. Any run
        /// that gets a real answer resets the counter to 0 and also ends the loop.
        /// </summary>
        private Result restartHelper(ShellType shellType, Agent.ContainerLink.IContainerLink link, string chosenDBs, int maxDaysWithoutABackup, string backupMethod, int interval, string guid, Result result)
        {
            // The loop only ends through changes that getExchangeInformationFromPowerShell makes
            // to problemCount. A value of 0 (success or rejection) or 3 and more stops it.
            while (this.problemCount == 1 || problemCount == 2)
            {
                ExchPSInitArgs args = new ExchPSInitArgs();
                args.AuthenticationMethod = this.authMethod;
                args.Domain = this.domain;
                args.Password = PowerShellAPI.Encrypt(password);
                // The machine's DNS domain completes a short server name. Example: server "exch1",
                // configured domain "example", machine domain "example.local" gives
                // "exch1.example.local". A name that already ends with either domain is used
                // unchanged, and an empty machine domain also leaves it unchanged, because every
                // string ends with "".
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!this.server.EndsWith("." + domain) && !this.server.EndsWith(domainName))
                {
                    log4.Debug(server + "." + domainName);
                    args.Servername = server + "." + domainName;
                }
                else
                {
                    args.Servername = this.server;
                }

                args.Username = this.username;

                // This blocks the calling thread for 60 s before the kill and 30 s after it. Each
                // retry therefore adds at least 90 s of sleep on top of a script wait of up to 20
                // minutes.
                System.Threading.Thread.Sleep(60000);

                // The kill must target the same shell type that the check used, so the flag set by
                // the entry point chooses the type here.
                if (this.useRemotePowerShell)
                {
                    args.UseRemote = 1;

                    link.KillPowerShell(args, ShellType.Remote);
                    log4.Debug("Exchange Database Backup is killing the deamon");
                    log4.Debug("problemCount is " + this.problemCount);
                }
                else
                {
                    args.UseRemote = 0;
                    link.KillPowerShell(args, ShellType.Powershell);
                }

                System.Threading.Thread.Sleep(30000);

                // The result and the buffer are cleared so the rerun reports only its own findings
                // and does not repeat entries from the failed attempt.
                result.Clear();
                this.oldMessage = new StringBuilder();

                // The shellType passed in is reused, so the rerun uses the same local or remote
                // choice as the first attempt.
                result = this.getExchangeInformationFromPowerShell(chosenDBs, maxDaysWithoutABackup, backupMethod, interval, guid, link, shellType, result);
            }
            return result;
        }

        /// <summary>
        /// Kept for old callers. It forwards "" as backupMethod, which counts the newer of the two
        /// backup dates.
        /// </summary>
        [Obsolete("Please use function with selected backups. Can be an empty string.")]
        private Result restartHelper(ShellType shellType, Agent.ContainerLink.IContainerLink link, string chosenDBs, int maxDaysWithoutABackup, int interval, string guid, Result result)
        {
            return this.restartHelper(shellType, link, chosenDBs, maxDaysWithoutABackup, "", interval, guid, result);
        }

        /// <summary>
        /// Returns a map from database name to mount status for the configured server. For 2003 the
        /// data comes from CDOEXM on the local host, for 2007 to 2014 from a PowerShell script, and
        /// any other version gives an empty map. Every failure, including missing credentials on
        /// 2013 and later, is rethrown as one generic exception, and the detail goes only to the
        /// log.
        /// </summary>
        public Dictionary<string, string> getDatabasesV2(string guid, string username, string password, string domain, string servername, string auth, Agent.ContainerLink.IContainerLink link)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            try
            {
                if (this.exchangeVersion == -1)
                {
                    this.exchangeVersion = this.getExchangeServerVersion();
                }

                bool tryAuth = false;
                // As in the health check, only empty strings count as missing, so null credentials
                // set tryAuth.
                if (username == String.Empty || password == String.Empty || domain == String.Empty)
                {
                    if (this.exchangeVersion >= 2013)
                    {
                        throw new Exception("For the new Exchange systems (from 2013 and above) authentication is required!!");
                    }
                }
                else
                {
                    tryAuth = true;
                }

                switch (this.exchangeVersion)
                {
                    case 2003:
                        // CDOEXM errors are only logged inside the helper, so this path can return
                        // a partial or empty map without throwing.
                        result = this.getExchange2003Mailboxes();
                        break;
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        if (tryAuth)
                        {
                            // The flag is only ever set to true in this method, never cleared, so
                            // a true value left by an earlier call on the same instance carries
                            // over even without credentials.
                            this.useRemotePowerShell = true;
                        }

                        result = this.getExchangeDatabasesFromPowerShell(link, guid);
                        break;
                    // An undetected or unknown version returns the empty map without an error.
                    default:
                        break;

                }

            }
            catch (Exception e)
            {
                log4.Error("Exchange Database Backup funcs v2, getList", e);
                // Wrapping replaces the inner message, including the authentication one, so
                // callers always see this generic text.
                throw new Exception("Unknown error occured while receiving our Exchange databases!");
            }


            return result;
        }


        /// <summary>
        /// Runs the embedded list script synchronously through DirectPowerShell with the connection
        /// parameters. It requires the Processed state and no error text, then reads
        /// DatabaseInfo[0].Mailboxes and .PubFolders into a map from name to "Mounted" value. Any
        /// failure is logged and rethrown as one generic exception. A null parse result returns an
        /// empty map.
        /// </summary>
        private Dictionary<string, string> getExchangeDatabasesFromPowerShell(Agent.ContainerLink.IContainerLink link, string guid)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {

                string domain = "";
                string servername = "";
                try
                {
                    // This needs the machine's DNS domain and host name. If no server is
                    // configured, the host name is written into the server field, and later calls
                    // on this instance reuse it. A lookup failure is swallowed and leaves the
                    // empty defaults.
                    domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    servername = Dns.GetHostName();
                    if (this.server != String.Empty)
                    {
                        servername = this.server;
                    }
                    else
                    {
                        this.server = servername;
                    }
                }
                catch (Exception)
                {
                }
                


                Dictionary<string, object> para = new Dictionary<string, object>();

                // Credentials and names are passed only for a remote run. A local run gets just
                // useRemote = 0 and the version.
                if (this.useRemotePowerShell)
                {
                    para.Add("user", username);
                    // The password is encrypted with PowerShellAPI before it is added to the
                    // script parameters.
                    para.Add("pass", PowerShellAPI.Encrypt(password));
                    para.Add("domain", this.domain);
                    // authMethod is left out entirely when it is empty, not passed as an empty
                    // string.
                    if (!string.IsNullOrEmpty(this.authMethod))
                    {
                        para.Add("authMethod", this.authMethod);
                    }

                    para.Add("useRemote", 1);


                    para.Add("servername", server);

                    // Here `domain` is the machine's DNS domain and this.domain is the configured
                    // one. Example: server "exch1", machine domain "example.local" gives
                    // srvConName "exch1.example.local", while "servername" keeps the short form.
                    if (!this.server.EndsWith("." + this.domain) && !this.server.EndsWith(domain))
                    {
                        para.Add("srvConName", this.server + "." + domain);
                    }
                    else
                    {
                        para.Add("srvConName", this.server);
                    }

                }
                else
                {
                    para.Add("useRemote", 0);
                }
                para.Add("versionInfo", exchangeVersion);
                // The script is read from an embedded resource, so this name must match the
                // resource exactly. Any failure, a missing resource included, ends in the generic
                // exception from the catch below.
                Byte[] streamArray = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeDBBackupAgent.ExchangeDatabase_getList.ps1"));

                PSResult psResult = new PSResult();

                psResult = link.DirectPowerShell(guid, streamArray, para, psResult);

                // Any queue state other than Processed counts as a failed read.
                if (psResult.CurrentState != QueueStatus.Processed)
                {
                    log4.Error("ExchangeDatabasesBackup getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }


                // A throwaway Result: only the message text that getErrorMsg collects matters
                // here.
                Result infoEr = new Result("", -1, "");

                var errResult = PScriptFuncs.getErrorMsg(psResult.Result, infoEr, new StringBuilder());

                infoEr = (Result)errResult[0];
                // This replaces the shared buffer with the one getErrorMsg returned.
                this.oldMessage = (StringBuilder)errResult[1];

                // Any error text from the script aborts the listing. The text reaches the log
                // through the catch, not the caller.
                if (this.oldMessage.ToString() != String.Empty)
                {
                    throw new Exception(this.oldMessage.ToString());
                }

                // A null parse result skips the block, and an empty map is returned.
                SimplePSObject simpleObj = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                if (simpleObj != null)
                {
                    JObject all = JObject.Parse(((SimplePSObject)simpleObj).extraData.ToJsonString());
                    JArray outerArray = (JArray)all["DatabaseInfo"];

                    // Only the first element of DatabaseInfo is read, and it must carry both
                    // arrays. A missing array makes the foreach throw, which ends in the generic
                    // exception.
                    JArray mbs = (JArray)outerArray[0]["Mailboxes"];
                    JArray pbs = (JArray)outerArray[0]["PubFolders"];

                    foreach (var item in mbs)
                    {
                        JObject dbEntry = (JObject)item;
                        var dbName = ((JValue)dbEntry["Name"]).Value.ToString();
                        var dbAllStatus = ((JValue)dbEntry["Mounted"]).Value.ToString();
                        // Empty names are skipped. A repeated name makes Dictionary.Add throw, and
                        // the whole listing fails with the generic exception.
                        if (!string.IsNullOrEmpty(dbName))
                        {
                            result.Add(dbName, dbAllStatus);
                        }
                    }

                    foreach (var item in pbs)
                    {
                        JObject dbEntry = (JObject)item;
                        var dbName = ((JValue)dbEntry["Name"]).Value.ToString();
                        var dbAllStatus = ((JValue)dbEntry["Mounted"]).Value.ToString();
                        if (!string.IsNullOrEmpty(dbName))
                        {
                            result.Add(dbName, dbAllStatus);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ExchangeDatabasesBackup v2, getList", e);
                throw new Exception("No information via powershell available!!");
            }
            return result;
        }

        /// <summary>
        /// Queues the backup script, waits for it and turns the JSON into server information plus
        /// per-database results. The failure outcomes decide whether restartHelper retries: a
        /// timeout, empty output, unparsable output or an unexpected queue state raises
        /// problemCount, and a real answer resets it. Parsed databases are filtered by chosenDBs
        /// and rated against maxDaysWithoutABackup, and both mailbox and public folder groups add
        /// an aggregate entry.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(string chosenDBs, int maxDaysWithoutABackup, string backupMethod, int interval, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link, ShellType type, Result result)
        {
            JObject pshellInformation = null;
            try
            {
                pshellInformation = new JObject();
            }
            catch (Exception)
            {
            }
            
            // FQDN examples: host "exch1", domain "example.local" gives "exch1.example.local". A
            // configured "exch1.example.local" already contains the domain and stays unchanged. An
            // empty domain also leaves the name unchanged, because Contains("") is true. If the
            // lookup throws, fqdn stays "".
            string fqdn = "";
            string domain = "";
            try
            {
                domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string myname = Dns.GetHostName();
                if(this.server != String.Empty)
                {
                    myname = this.server;
                }
                else
                {
                    // With no configured server, the local host name is stored in the field, so
                    // later calls and restarts target the same host.
                    this.server = myname;
                }
                if (!myname.Contains(domain))
                {
                    fqdn = myname + "." + domain;
                }
                else
                {
                    fqdn = myname;
                }
                pshellInformation.Add("FQDN", fqdn);
            }
            catch (Exception)
            {
            }
            try
            {
                // This reads the backup script from the embedded resource. If the read fails, the
                // outer catch marks the run "exPSError".
                Byte[] streamArray = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeDBBackupAgent.ExchangeDatabaseBackup.ps1"));

                // The parameters carry only the server name, and only in remote mode. The other
                // connection settings travel in args.
                Dictionary<string, object> para = new Dictionary<string, object>();

                ExchPSInitArgs args = new ExchPSInitArgs();
                args.AuthenticationMethod = this.authMethod;
                args.Domain = this.domain;
                args.Password = PowerShellAPI.Encrypt(password);
                // As elsewhere, the local `domain` is the machine's DNS domain and this.domain is
                // the configured one. A name that ends with either one is kept.
                if (!this.server.EndsWith("." + this.domain) && !this.server.EndsWith(domain))
                {
                    log4.Debug(server + "." + domain);
                    args.Servername = server + "." + domain;
                }
                else
                {
                    args.Servername = this.server;
                }

                args.Username = this.username;
                if (this.useRemotePowerShell)
                {
                    args.UseRemote = 1;
                    para.Add("servername", server);
                }
                else
                {
                    args.UseRemote = 0;
                }


                args.ExchangeVersion = this.exchangeVersion;


                PSResult psResult = new PSResult();
                // The event and the 4-minute timeout go to the queue with the request. The event
                // is waited on below.
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 4;

                // The queue returns the PSResult whose CurrentState selects one of the branches
                // below: Rejected, Entered, or anything else.
                psResult = link.EnqueuePowerShell(guid, streamArray, para, args, type, psResult);

                // A rejected queue entry returns Timeout at once and resets problemCount, so no
                // restart is triggered.
                if (psResult.CurrentState == QueueStatus.Rejected)
                {
                    result.State = ResultState.Timeout;
                    problemCount = 0;
                    return result;
                }
                // Entered means the request is queued. The code waits up to 1,200,000 ms (20
                // minutes) for the event and treats an unsignalled wait as Timeout.
                if (psResult.CurrentState == QueueStatus.Entered)
                {
                    try
                    {
                        log4.Debug("Estimated waiting time in minutes is: " + psResult.EstimatedWaitingTime.ToString());
                    }
                    catch (Exception)
                    {
                    }


                    if (!psResult.WaitEvent.WaitOne(1200000, true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        psResult.CurrentState = QueueStatus.Timeout;
                    }

                    // Timeout and LoadTimeout are both retryable.
                    if (psResult.CurrentState == QueueStatus.Timeout || psResult.CurrentState == QueueStatus.LoadTimeout)//retry
                    {
                        // failed or at least maybe it can be solved and tested on the next run, so inform the user
                        if (this.problemCount >= 2)
                        {
                            result.State = ResultState.Critical;
                            log4.Error("ExchangeDatabaseBackupAgent, PowerShell result is: " + psResult.CurrentState);
                            this.oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.Critical));
                        }
                        problemCount++;
                        return result;
                    }
                    else
                    {
                        String results = psResult.Result;

                        log4.Debug("Exchange FULL RESULT:" + results);

                        //until on timeout problems are known and solved introduce retry
                        if (String.IsNullOrEmpty(results) || (results.Contains("OperationStopped") && results.Contains("PSRemotingTransportException")))
                        {
                            if(this.problemCount <= 2)
                            {
                                this.problemCount++;
                                result.State = ResultState.Timeout;
                                return result;
                            }
                        }

                        // Reaching this point counts as a real answer, so the failure streak ends,
                        // and restartHelper stops after this run.
                        this.problemCount = 0;

                        // getErrorMsg returns a pair, [Result, StringBuilder]. Error text in the
                        // output can move the state away from OK, which skips all parsing below.
                        var errResult = PScriptFuncs.getErrorMsg(results, result, this.oldMessage);

                        result = (Result)errResult[0];
                        this.oldMessage = (StringBuilder)errResult[1];


                        if (result.State == ResultState.OK)
                        {
                            try
                            {
                                SimplePSObject simpleObj = PowerShellAPI.convertJSONToSimpleObject(results);

                                if (result.State == ResultState.OK)
                                {
                                    // Output that can't be parsed becomes Timeout and raises
                                    // problemCount, so restartHelper runs the script again.
                                    if (simpleObj == null)
                                    {
                                        if (problemCount <= 2)
                                        {
                                            this.problemCount++;
                                            result.State = ResultState.Timeout;
                                            return result;
                                        }
                                        else
                                        {
                                            result.State = ResultState.Critical;
                                            result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                            this.oldMessage.AppendLine("--No information via powershell available!!");
                                            var resultTestRequirements = this.checkRequirements(link, guid, this.server, username, password, domain, this.authMethod, result, oldMessage);
                                            result = (Result)resultTestRequirements[0];
                                            this.oldMessage = (StringBuilder)resultTestRequirements[1];
                                        }
                                    }
                                    else
                                    {
                                        // extraData is serialized back to JSON and parsed as a
                                        // JObject. Only the first serverInfo entry is read.
                                        JObject all = JObject.Parse(((SimplePSObject)simpleObj).extraData.ToJsonString());

                                        JObject serverInfo = (JObject)((JArray)all["serverInfo"])[0];
                                        this.oldMessage.AppendLine("Server Information");
                                        this.oldMessage.AppendLine("---------------------------------");


                                        //--[START][REPORTING PSCRIPT PARAMETER]
                                        ResultValue servVal = new ResultValue(ResultState.Info);

                                        // The server details go into an Info entry, so they never
                                        // change the overall state.
                                        servVal.addValue("Roles", ((JValue)serverInfo["roles"]).Value.ToString());

                                        servVal.addValue("FQDN", fqdn);

                                        servVal.addValue("Version", ((JValue)serverInfo["version"]).Value.ToString());

                                        result.addValue("serverInfo", servVal);
                                        //--[END]


                                        this.oldMessage.AppendLine("FQDN:" + fqdn);

                                        this.oldMessage.AppendLine("Roles:" + ((JValue)serverInfo["roles"]).Value.ToString());

                                        this.oldMessage.AppendLine("Version:" + ((JValue)serverInfo["version"]).Value.ToString());



                                        //--[START][REPORTING PSCRIPT PARAMETER]
                                        try
                                        {
                                            pshellInformation.Add("Roles", ((JValue)serverInfo["Roles"]).Value.ToString());
                                            pshellInformation.Add("Version", ((JValue)serverInfo["Version"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }
                                        //--[END]



                                        this.oldMessage.AppendLine("");
                                        // Each database section below adds lines to the message,
                                        // one ResultValue to a list and one measurement in days.
                                        this.oldMessage.AppendLine("Mailbox Database Backup Information");

                                        // DatabaseInfo[0] must hold both arrays. If one is
                                        // missing, its foreach throws, and the catch at the end
                                        // turns that into "psProcessErr".
                                        JArray outerArray = (JArray)all["DatabaseInfo"];

                                        JArray mbs = (JArray)outerArray[0]["Mailboxes"];
                                        JArray pbs = (JArray)outerArray[0]["PublicFolders"];


                                        try
                                        {
                                            JArray checkArr = new JArray();
                                        }
                                        catch (Exception)
                                        {
                                        }

                                        // goodCount counts selected databases within the limit. It
                                        // is compared with the list size after the loop.
                                        List<ResultValue> resultVals = new List<ResultValue>();
                                        int goodCount = 0;

                                        foreach (var temp in mbs)
                                        {
                                            var dbEntry = (JObject)temp;
                                            var databaseName = ((JValue)dbEntry["Name"]).Value.ToString();
                                            if(!String.IsNullOrEmpty(databaseName))
                                            {
                                                // Selection is a substring test on chosenDBs. Any
                                                // occurrence of "AllDbs" selects everything, and a
                                                // chosen "DB10" also selects a database named "DB1".
                                                if (!(chosenDBs.Contains("AllDbs") || chosenDBs.Contains(databaseName)))
                                                {
                                                    log4.Debug("did not contain the chosen db " + databaseName);
                                                    log4.Debug("chosen db : " + chosenDBs);
                                                    continue;
                                                }

                                                // DateTime.MinValue stands for "no date". It later
                                                // shows as "Not available" and gives a very large
                                                // age.
                                                DateTime lastFullB = DateTime.MinValue;
                                                try
                                                {
                                                    string lastFullBString = ((JValue)dbEntry["LastFullBackup"]).Value.ToString();
                                                    
                                                    try
                                                    {
                                                        //a bug till agent 3.5.4 every datetime is delivered as english local time, 
                                                        //so the following is required to parse the plain string to datetime
                                                        lastFullB = DateTime.Parse(lastFullBString, CultureInfo.InvariantCulture);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        // If the invariant-culture parse fails, the fixed
                                                        // month-first format is tried. A value that fails
                                                        // both keeps MinValue.
                                                        lastFullB = DateTime.ParseExact(lastFullBString, "MM/dd/yyyy hh:mm:ss", CultureInfo.InvariantCulture);
                                                    }
                                                    
                                                }
                                                catch (Exception e)
                                                {
                                                    try
                                                    {
                                                        log4.Debug("Datetime Parse error: " + ((JValue)dbEntry["LastFullBackup"]).Value.ToString(), e);
                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        log4.Debug("Datetime Read/Parse error: ", e2);
                                                        log4.Debug("Raw Response including bad datetime: " + simpleObj.extraData.ToString());
                                                    }
                                                    // An unreadable or missing date (for example a null
                                                    // Value, which throws) becomes MinValue. The
                                                    // database then counts as never backed up.
                                                    lastFullB = DateTime.MinValue;
                                                }

                                                DateTime lastIncB = DateTime.MinValue;
                                                try
                                                {
                                                    string lastIncBString = ((JValue)dbEntry["LastIncrementalBackupTime"]).Value.ToString();

                                                    try
                                                    {
                                                        lastIncB = DateTime.Parse(lastIncBString, CultureInfo.InvariantCulture);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        lastIncB = DateTime.ParseExact(lastIncBString, "MM/dd/yyyy hh:mm:ss", CultureInfo.InvariantCulture);
                                                    }

                                                }
                                                catch (Exception e)
                                                {
                                                    try
                                                    {
                                                        log4.Debug("Datetime Parse error: " + ((JValue)dbEntry["LastIncrementalBackupTime"]).Value.ToString(), e);
                                                    }
                                                    catch (Exception e2)
                                                    {
                                                        log4.Debug("Datetime Read/Parse error: ", e2);
                                                    }
                                                    lastIncB = DateTime.MinValue;
                                                }

                                                this.oldMessage.AppendLine("Check on DB " + databaseName);

                                                ResultValue resultValItem = null;

                                                string mbLastFull = "Not available";

                                                string mbLastInc = "Not available";

                                                
                                                // This default is overwritten in every branch below.
                                                // Mailbox ages are not capped, so a missing date
                                                // gives an age of hundreds of thousands of days.
                                                double ovVal = 365;
                                                
                                                    // Empty or "both" uses the newer date. Example: full
                                                    // backup 3 days ago, incremental 1 day ago gives
                                                    // lastFullB < lastIncB, so the age is 1.0. The test
                                                    // is case-insensitive because of ToLower.
                                                    if (String.IsNullOrEmpty(backupMethod) || backupMethod.ToLower().Contains("both"))
                                                    {
                                                        if (lastFullB < lastIncB)
                                                        {
                                                            ovVal = Math.Round((DateTime.Now - lastIncB).TotalDays, 1);
                                                        }
                                                        else
                                                        {
                                                            ovVal = Math.Round((DateTime.Now - lastFullB).TotalDays, 1);
                                                        }
                                                    }
                                                    else if (backupMethod.ToLower().Contains("inc"))
                                                    {
                                                        ovVal = Math.Round((DateTime.Now - lastIncB).TotalDays, 1);
                                                    }
                                                    else
                                                    {
                                                        ovVal = Math.Round((DateTime.Now - lastFullB).TotalDays, 1);
                                                    }

                                                    // The comparison is strict and made after rounding
                                                    // to one decimal. With a limit of 3, an age of 3.04
                                                    // rounds to 3.0 and passes, while 3.06 rounds to 3.1
                                                    // and is Critical.
                                                    if (ovVal > maxDaysWithoutABackup)
                                                    {
                                                        result.State = ResultState.Critical;
                                                        resultValItem = new ResultValue(ResultState.Critical);
                                                        this.oldMessage.AppendLine("Last backup is older than " + maxDaysWithoutABackup + " days!");
                                                    }
                                                    else
                                                    {
                                                        resultValItem = new ResultValue(ResultState.OK);
                                                        goodCount++;
                                                    }

                                                
                                                // Measurements are keyed by database name. A public
                                                // folder database of the same name written later
                                                // overwrites this value.
                                                result.MeasurementValues.setValue(databaseName, ovVal);


                                                // Display strings keep "Not available" for the
                                                // MinValue sentinel.
                                                if (lastFullB != DateTime.MinValue)
                                                {
                                                    mbLastFull = lastFullB.ToString();
                                                }
                                                if (lastIncB != DateTime.MinValue)
                                                {
                                                    mbLastInc = lastIncB.ToString();
                                                }

                                                this.oldMessage.AppendLine("Last FullBackup: " + mbLastFull);
                                                this.oldMessage.AppendLine("Last Last incremental Backup: " + mbLastInc);
                                                
                                                this.oldMessage.AppendLine("");
                                                

                                                //--[START][REPORTING PSCRIPT PARAMETER]
                                                resultValItem.addValue("name", databaseName);
                                                // The entry carries the display strings and, below,
                                                // a formatted date built by GetRFC822Date. A failure
                                                // there only leaves out that field.
                                                resultValItem.addValue("LastFullBackup", mbLastFull);
                                                resultValItem.addValue("LastIncBackup", mbLastInc);

                                                try
                                                {
                                                    // For a missing date this formats MinValue, so the
                                                    // field is still present.
                                                    resultValItem.addValue("LastFullBackupUTC", GetRFC822Date(lastFullB));
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                try
                                                {
                                                    resultValItem.addValue("LastIncBackupUTC", GetRFC822Date(lastIncB));
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                //--[END]

                                                this.oldMessage.AppendLine();

                                                resultVals.Add(resultValItem);
                                            }
                                        }

                                        ResultValue mbOVVal = null;
                                        // The group is Critical if any selected database failed.
                                        // With none selected, 0 equals 0 and the group is OK with
                                        // succCnt 0.
                                        if (goodCount != resultVals.Count)
                                        {
                                            result.State = ResultState.Critical;
                                            mbOVVal = new ResultValue(ResultState.Critical);
                                        }
                                        else
                                        {
                                            mbOVVal = new ResultValue(ResultState.OK);
                                        }

                                        // Every item entry is added under the same "items" key,
                                        // one per database.
                                        mbOVVal.addValue("succCnt", goodCount);
                                        resultVals.ForEach(item => mbOVVal.addValue("items", item));

                                        result.addValue("mailboxDbInfo", mbOVVal);



                                        //--[PUBLICFOLDERS]
                                        List<ResultValue> resultVals2 = new List<ResultValue>();
                                        // Public folders follow the mailbox rules with two
                                        // differences: only the invariant parse is tried, and the
                                        // age is capped at 365.
                                        int goodCount2 = 0;

                                        foreach (var temp in pbs)
                                        {
                                            var dbEntry = (JObject)temp;
                                            var databaseName = ((JValue)dbEntry["Name"]).Value.ToString();
                                            if (!String.IsNullOrEmpty(databaseName))
                                            {
                                                // This uses the same substring selection as for
                                                // mailboxes.
                                                if (!(chosenDBs.Contains("AllDbs") || chosenDBs.Contains(databaseName)))
                                                {
                                                    continue;
                                                }

                                                DateTime lastFullB = DateTime.MinValue;
                                                try
                                                {
                                                    lastFullB = DateTime.Parse(((JValue)dbEntry["LastFullBackup"]).Value.ToString(), CultureInfo.InvariantCulture);
                                                }
                                                catch (Exception e)
                                                {
                                                    try
                                                    {
                                                        log4.Debug("Datetime Parse error: " + ((JValue)dbEntry["LastFullBackup"]).Value.ToString(), e);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        log4.Debug("Datetime Read/Parse error: ", e);
                                                    }
                                                    lastFullB = DateTime.MinValue;
                                                }

                                                DateTime lastIncB = DateTime.MinValue;
                                                try
                                                {
                                                    lastIncB = DateTime.Parse(((JValue)dbEntry["LastIncrementalBackupTime"]).Value.ToString(), CultureInfo.InvariantCulture);
                                                }
                                                catch (Exception e)
                                                {
                                                    try
                                                    {
                                                        log4.Debug("Datetime Parse error: " + ((JValue)dbEntry["LastIncrementalBackupTime"]).Value.ToString(), e);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        log4.Debug("Datetime Read/Parse error: ", e);
                                                    }
                                                    lastIncB = DateTime.MinValue;
                                                }

                                                ResultValue resultValItem = null;

                                                this.oldMessage.AppendLine("Check on DB " + databaseName);

                                                string mbLastFull = "Not available";

                                                string mbLastInc = "Not available";

                                                double ovVal = 365;

                                                if (String.IsNullOrEmpty(backupMethod) || backupMethod.ToLower().Contains("both"))
                                                {
                                                    if (lastFullB < lastIncB)
                                                    {
                                                        ovVal = Math.Round((DateTime.Now - lastIncB).TotalDays, 1);
                                                    }
                                                    else
                                                    {
                                                        ovVal = Math.Round((DateTime.Now - lastFullB).TotalDays, 1);
                                                    }
                                                }
                                                else if (backupMethod.ToLower().Contains("inc"))
                                                {
                                                    ovVal = Math.Round((DateTime.Now - lastIncB).TotalDays, 1);
                                                }
                                                else
                                                {
                                                    ovVal = Math.Round((DateTime.Now - lastFullB).TotalDays, 1);
                                                }

                                                // Example: a folder with no full backup has an age
                                                // of about 739,000 days from MinValue, capped to
                                                // 365. With a limit of 365 that passes (365 > 365 is
                                                // false), and below 365 it is Critical.
                                                if (ovVal > 365)
                                                {
                                                    ovVal = 365;
                                                }

                                                if (ovVal > maxDaysWithoutABackup)
                                                {
                                                    result.State = ResultState.Critical;
                                                    resultValItem = new ResultValue(ResultState.Critical);
                                                    this.oldMessage.AppendLine("Last backup is older than " + maxDaysWithoutABackup + " days!");
                                                }
                                                else
                                                {
                                                    resultValItem = new ResultValue(ResultState.OK);
                                                    goodCount2++;
                                                }


                                                resultValItem.addValue("name", databaseName);

                                               
                                                    // The value written is the capped age, unlike the
                                                    // mailbox loop.
                                                    result.MeasurementValues.setValue(databaseName, ovVal);
                                                

                                                if (lastFullB != DateTime.MinValue)
                                                {
                                                    mbLastFull = lastFullB.ToString();
                                                }
                                                if (lastIncB != DateTime.MinValue)
                                                {
                                                    mbLastInc = lastIncB.ToString();
                                                }

                                                resultValItem.addValue("LastFullBackup", mbLastFull);
                                                resultValItem.addValue("LastIncBackup", mbLastInc);

                                                try
                                                {
                                                    resultValItem.addValue("LastFullBackupUTC", GetRFC822Date(lastFullB));
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                try
                                                {
                                                    resultValItem.addValue("LastIncBackupUTC", GetRFC822Date(lastIncB));
                                                }
                                                catch (Exception)
                                                {
                                                }

                                                this.oldMessage.AppendLine("Last FullBackup: " + mbLastFull);
                                                this.oldMessage.AppendLine("Last Last incremental Backup: " + mbLastInc);

                                                resultVals2.Add(resultValItem);

                                                this.oldMessage.AppendLine();
                                            }
                                        }

                                        // The public folder group is added only when at least one
                                        // public folder database was selected, so "PubFoldInfo"
                                        // may be missing from the result.
                                        if (resultVals2.Count > 0)
                                        {
                                            ResultValue pbOVVal = null;
                                            if (goodCount2 != resultVals2.Count)
                                            {
                                                result.State = ResultState.Critical;
                                                pbOVVal = new ResultValue(ResultState.Critical);
                                            }
                                            else
                                            {
                                                pbOVVal = new ResultValue(ResultState.OK);
                                            }

                                            pbOVVal.addValue("succCnt", goodCount2);
                                            resultVals2.ForEach(item => pbOVVal.addValue("items", item));

                                            result.addValue("PubFoldInfo", pbOVVal);


                                        }
                                    }

                                }



                            }
                            catch (Exception e)
                            {
                                // Any parsing failure ends as Critical with "psProcessErr" and no
                                // retry. problemCount was already reset above, so no restart
                                // follows.
                                log4.Error("ExchangeDatabaseBackupAgent  powershell handle api results", e);
                                this.oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Critical;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Critical));
                                return result;
                            }
                        }

                    }







                }
                else
                {
                    // Any other queue state is retried while problemCount is at most 2. After that
                    // it is Critical and the requirement test runs. This path never resets the
                    // counter.
                    if(problemCount <= 2)
                    {
                        log4.Debug("Queue State is: " + psResult.CurrentState);
                        log4.Debug("counted problemcount because of an queue state problem (other)");
                        this.problemCount++;
                        result.State = ResultState.Timeout;
                        return result;
                    }
                    else
                    {
                        log4.Debug("Queue State is: " + psResult.CurrentState);
                        //issue in queue found
                        result.State = ResultState.Critical;
                        result.addValue("exPSError", new ResultValue(ResultState.Critical));
                        this.oldMessage.AppendLine("--No information via powershell available!!");
                        // checkRequirements appends its findings to the same buffer and returns
                        // it, so the field is set to what comes back.
                        var resultTestRequirements = this.checkRequirements(link, guid, this.server, username, password, domain, this.authMethod, result, oldMessage);
                        result = (Result)resultTestRequirements[0];
                        this.oldMessage = (StringBuilder)resultTestRequirements[1];
                    }
                  


                }



            }
            catch (Exception e)
            {
                // Outer failures, such as a missing script resource or a throwing queue call, end
                // as "exPSError" without touching problemCount.
                log4.Error("ExchangeDatabase Backup in powerShell funcs", e);
                result.State = ResultState.Critical;
                result.addValue("exPSError", new ResultValue(ResultState.Critical));
                this.oldMessage.AppendLine("--No information via powershell available!!");
            }
            return result;
        }

        /// <summary>
        /// Runs the Exchange requirement test and explains its findings in the result and message.
        /// It returns a pair, [Result, StringBuilder], holding the same objects that were passed
        /// in, with text appended in place. It marks Critical only when the test is not fulfilled,
        /// and it always attaches a "reqTestInfo" entry.
        /// </summary>
        private object[] checkRequirements(Agent.ContainerLink.IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, Result result, StringBuilder oldMessage)
        {
            object[] resultList = new object[2];


            var requirementResult = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);


            ResultValue testResult = new ResultValue();

            // When the test is not fulfilled, each set flag adds its own entry and line. Several
            // flags can apply at once.
            if (!requirementResult.Fullfilled)
            {
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                // A blocked script execution policy is reported as Info, even when it appears with
                // other errors.
                if (requirementResult.ScriptExecutionErr)
                {
                    testResult.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (requirementResult.CredentialErr)
                {
                    testResult.addValue("credErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }

                if (requirementResult.RemoteHostNotAvailable)
                {
                    testResult.addValue("hostNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }

                if (requirementResult.AddInsNotLoadedOrFound)
                {
                    testResult.addValue("modNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (requirementResult.UnknownError)
                {
                    testResult.addValue("unknown", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", testResult);
            }
            else
            {
                // A fulfilled test leaves the state as it is: Critical if the caller already set
                // that. It only explains that the requirements look fine.
                if (requirementResult.ScriptExecutionErr)
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    testResult.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", testResult);
                }
                else
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    testResult.addValue("successfull", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", testResult);
                }

            }

            // The caller casts by position: index 0 is the Result and index 1 the builder.
            resultList[0] = result;
            resultList[1] = oldMessage;
            return resultList;
        }

        /// <summary>
        /// Kept for old callers. It forwards "" as backupMethod, so the newer backup date counts.
        /// </summary>
        [Obsolete("Please use function with selected backups. Can be an empty string.")]
        private Result getExchangeInformationFromPowerShell(string chosenDBs, int maxDaysWithoutABackup, int interval, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link, ShellType type, Result result)
        {
            return getExchangeInformationFromPowerShell(chosenDBs, maxDaysWithoutABackup, "", interval, guid, link, type, result);
        }

        /// <summary>
        /// Lists local Exchange 2003 databases through CDOEXM. It opens the local server read-only,
        /// walks its storage groups and opens each mailbox and public store in turn. The map goes
        /// from store name to Status text. Errors are only logged, so the map can be partial.
        /// </summary>
        private Dictionary<string, string> getExchange2003Mailboxes()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                // One object of each kind is reused. Every DataSource.Open points it at the next
                // item before its name and status are read.
                CDOEXM.ExchangeServerClass exchangeserver = new CDOEXM.ExchangeServerClass();
                CDOEXM.StorageGroup storagegroup = new CDOEXM.StorageGroupClass();
                CDOEXM.MailboxStoreDBClass mailboxstoredb = new CDOEXM.MailboxStoreDBClass();
                CDOEXM.PublicStoreDBClass publicstoredb = new CDOEXM.PublicStoreDBClass();
                string servername = Dns.GetHostName();
                exchangeserver.DataSource.Open(servername, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);


                foreach (string name in (IEnumerable)exchangeserver.StorageGroups)
                {
                    storagegroup.DataSource.Open(name, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                    foreach (string mbName in (IEnumerable)storagegroup.MailboxStoreDBs)
                    {
                        mailboxstoredb.DataSource.Open(mbName, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                        // A store name seen twice makes Add throw, which ends the walk and leaves
                        // what was collected so far.
                        result.Add(mailboxstoredb.Name, mailboxstoredb.Status.ToString());
                    }

                    foreach (string publicname in (IEnumerable)storagegroup.PublicStoreDBs)
                    {
                        publicstoredb.DataSource.Open(publicname, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                        result.Add(publicstoredb.Name, publicstoredb.Status.ToString());
                    }

                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange 2003, get mailboxes via CDOEXM", e);
            }

            return result;
        }

        /// <summary>
        /// Rates Exchange 2003 stores through CDOEXM with the same day-count idea as the PowerShell
        /// path. A store is Critical only when both its full and its incremental backup are at or
        /// before now minus the limit. Ages are capped at 365 and measured from the newer date.
        /// Storage groups and public stores are added as separate result entries.
        /// </summary>
        private Result getExchange2003MailboxInformation(string chosenDBs, int maxDaysWithoutABackup, Result result)
        {
            try
            {
                CDOEXM.ExchangeServerClass exchangeserver = new CDOEXM.ExchangeServerClass();
                CDOEXM.StorageGroup storagegroup = new CDOEXM.StorageGroupClass();
                CDOEXM.MailboxStoreDBClass mailboxstoredb = new CDOEXM.MailboxStoreDBClass();
                CDOEXM.PublicStoreDBClass publicstoredb = new CDOEXM.PublicStoreDBClass();
                string servername = Dns.GetHostName();
                exchangeserver.DataSource.Open(servername, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);


                foreach (string name in (IEnumerable)exchangeserver.StorageGroups)
                {
                    storagegroup.DataSource.Open(name, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                    this.oldMessage.AppendLine("Check on storage group " + storagegroup.Name);
                    ResultValue info1 = new ResultValue(ResultState.Info);
                    info1.addValue("name", storagegroup.Name);
                    foreach (string mbName in (IEnumerable)storagegroup.MailboxStoreDBs)
                    {
                        mailboxstoredb.DataSource.Open(mbName, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                        // The full backup time is cast before the selection check, so a cast
                        // failure here goes to the outer catch and ends the walk.
                        var dateFull = (DateTime)mailboxstoredb.LastFullBackupTime;


                        ResultValue storageinfo1 = new ResultValue();
                        // The same substring selection as in the PowerShell path, matched against
                        // the CDOEXM store name.
                        if (chosenDBs.Contains("AllDbs") || chosenDBs.Contains(mailboxstoredb.Name))
                        {
                            this.oldMessage.AppendLine("Check on Mailbox Store  " + mailboxstoredb.Name);
                            storageinfo1.addValue("mbName", mailboxstoredb.Name);
                            DateTime lastFullB = DateTime.MinValue;
                            DateTime lastIncB = DateTime.MinValue;
                            // A date that can't be read stays MinValue, which always counts as
                            // older than the limit.
                            try
                            {
                                lastFullB = (DateTime)mailboxstoredb.LastFullBackupTime;
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                lastIncB = (DateTime)mailboxstoredb.LastIncrementalBackupTime;
                            }
                            catch (Exception)
                            {
                            }

                            double ovVal = 365;

                            // Both dates must be old. Example: limit 3, full backup 5 days ago,
                            // incremental 1 day ago: the incremental date is after the cutoff, so
                            // the store is OK.
                            if (lastFullB <= DateTime.Now.AddDays(-maxDaysWithoutABackup) && lastIncB <= DateTime.Now.AddDays(-maxDaysWithoutABackup))
                            {
                                result.State = ResultState.Critical;
                                this.oldMessage.AppendLine("Last Backup is older than " + maxDaysWithoutABackup + " days!");
                                storageinfo1.addValue("mbBackState", ResultState.Critical);
                            }
                            else
                            {
                                storageinfo1.addValue("mbBackState", ResultState.OK);
                            }
                            // The age comes from the newer date and is capped at 365, like the
                            // public folder loop of the PowerShell path.
                            if (lastFullB < lastIncB)
                            {
                                TimeSpan ts = DateTime.Now - lastIncB;
                                ovVal = Math.Round(ts.TotalDays, 1);
                            }
                            else
                            {
                                TimeSpan ts = DateTime.Now - lastFullB;
                                ovVal = Math.Round(ts.TotalDays, 1);
                            }
                            if (ovVal > 365)
                            {
                                ovVal = 365;
                            }
                            result.MeasurementValues.setValue(mailboxstoredb.Name, ovVal);


                            string mbLastFull = "Not available";
                            string mbLastInc = "Not available";
                            if (lastFullB != DateTime.MinValue)
                            {
                                mbLastFull = lastFullB.ToString();
                            }
                            if (lastIncB != DateTime.MinValue)
                            {
                                mbLastInc = lastIncB.ToString();
                            }




                            this.oldMessage.AppendLine("Last FullBackup: " + mbLastFull);
                            storageinfo1.addValue("mbLastFull", mbLastFull);
                            this.oldMessage.AppendLine("Last incrementel Backup: " + mbLastInc);
                            storageinfo1.addValue("mbLastInc", mbLastInc);

                            info1.addValue("MailboxStoreDbs", storageinfo1);
                        }


                    }
                    // The storage group entry is added after its mailbox stores, including groups
                    // where no store was selected.
                    result.addValue("StorageGroups", info1);

                    this.oldMessage.AppendLine(Environment.NewLine);
                    foreach (string publicname in (IEnumerable)storagegroup.PublicStoreDBs)
                    {
                        publicstoredb.DataSource.Open(publicname, null, ADODB.ConnectModeEnum.adModeRead, ADODB.RecordCreateOptionsEnum.adOpenIfExists, ADODB.RecordOpenOptionsEnum.adOpenSource, null, null);
                        var dateFull= ((DateTime)publicstoredb.LastFullBackupTime);
                        ResultValue info = null;
                        // Public stores get their own "PublicFolders" entry per selected store,
                        // not one grouped entry.
                        if (chosenDBs.Contains("AllDbs") || chosenDBs.Contains(publicstoredb.Name))
                        {
                            this.oldMessage.AppendLine("Check on Public Store  " + publicstoredb.Name);
                            DateTime lastFullB = DateTime.MinValue;
                            DateTime lastIncB = DateTime.MinValue;
                            try
                            {
                                lastFullB = (DateTime)publicstoredb.LastFullBackupTime;
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                lastIncB = (DateTime)publicstoredb.LastIncrementalBackupTime;
                            }
                            catch (Exception)
                            {
                            }
                            double ovVal = 365;
                            if (lastFullB <= DateTime.Now.AddDays(-maxDaysWithoutABackup) && lastIncB <= DateTime.Now.AddDays(-maxDaysWithoutABackup))
                            {
                                result.State = ResultState.Critical;
                                this.oldMessage.AppendLine("Last Backup is older than " + maxDaysWithoutABackup + " days!");
                                info = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                info =  new ResultValue(ResultState.OK);
                            }

                            info.addValue("name", publicstoredb.Name);
                            if (lastFullB < lastIncB)
                            {
                                TimeSpan ts = DateTime.Now - lastIncB;
                                ovVal = Math.Round(ts.TotalDays, 1);
                            }
                            else
                            {
                                TimeSpan ts = DateTime.Now - lastFullB;
                                ovVal = Math.Round(ts.TotalDays, 1);
                            }
                            if (ovVal > 365)
                            {
                                ovVal = 365;
                            }
                            result.MeasurementValues.setValue(publicstoredb.Name, ovVal);

                            string pbLastFull = "Not available";
                            string pbLastInc = "Not available";
                            if (lastFullB != DateTime.MinValue)
                            {
                                pbLastFull = lastFullB.ToString();
                            }
                            if (lastIncB != DateTime.MinValue)
                            {
                                pbLastInc = lastIncB.ToString();
                            }

                            this.oldMessage.AppendLine("Last FullBackup: " + pbLastFull);
                            info.addValue("pbLastFull", pbLastFull);
                            this.oldMessage.AppendLine("Last incrementel Backup: " + pbLastInc);
                            info.addValue("pbLastInc", pbLastInc);

                            result.addValue("PublicFolders", info);
                        }
                            
                    }

                }
            }
            catch (Exception e)
            {
                // The entries added before the failure stay in the result, and an extra Critical
                // value marks that the walk stopped.
                log4.Error("Exchange Database funcs, 2003 API for Mailbox CDOEXM", e);
                result.addValue("unknown2003Err", new ResultValue(ResultState.Critical));
                oldMessage.AppendLine("No additional information about mailboxes was available");
            }
            return result;
        }



        /// <summary>
        /// Maps the Exchange server's directory serial number to a year code. It searches the
        /// configuration naming context of the current domain for msExchExchangeServer objects and
        /// reads serialNumber from the entry whose name matches. It returns 2003, 2007, 2010, 2013,
        /// 2014 or -1.
        /// </summary>
        public int getExchangeServerVersion()
        {
            int version = -1;

            string versionString = "";
            try
            {
                // The current Active Directory domain is needed. On a machine outside a domain
                // this throws, and the catch below takes over.
                string domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString();
                using(DirectoryEntry rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", domain)))
                {
                    // rootDSE supplies the configuration naming context, which is where the
                    // Exchange server objects are searched.
                    using (DirectoryEntry organizations = new DirectoryEntry(string.Format("LDAP://{0}/{1}", domain, rootDSE.Properties["configurationNamingContext"].Value.ToString())))
                    {

                        using (DirectorySearcher query = new DirectorySearcher(organizations, "(&(objectClass=msExchExchangeServer))"))
                        {
                            SearchResultCollection msgs = query.FindAll();
                            log4.Debug("ad detection results: " + msgs.Count);

                            foreach (var msg in msgs)
                            {
                                DirectoryEntry deArray = ((SearchResult)msg).GetDirectoryEntry();
                                // When a server name is configured, only the directory entry named
                                // like its host part (compared case-insensitively) is used. Otherwise
                                // the entry matching the local host name is used. If nothing matches,
                                // versionString stays empty.
                                if (this.server != String.Empty)
                                {
                                    if (!deArray.Properties["name"].Value.ToString().ToLower().Equals(this.server.Split('.')[0].ToLower()))
                                    {
                                        continue;
                                    }

                                    versionString = deArray.Properties["serialNumber"].Value.ToString();
                                    log4.Debug("versionString bitch: " + versionString);
                                    break;
                                }
                                else if (deArray.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                                {
                                    versionString = deArray.Properties["serialNumber"].Value.ToString();
                                    log4.Debug("versionString bitch: " + versionString);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange Health, server Version detection error :'(", e);
                // Any detection error falls back to this fixed string. It contains "8.3", so the
                // mapping below returns 2007.
                versionString = "8.3.083.6";
            }
            try
            {
                try
                {
                    // Cutting at "(" keeps only the part before it, so digits after the
                    // parenthesis can't match the patterns below.
                    if (versionString.Contains("("))
                    {
                        versionString = versionString.Remove(versionString.IndexOf("("));
                    }
                }
                catch (Exception)
                {
                }
                // The first match wins, so the order of these tests matters. Example: "Version
                // 14.3 (Build 123.4)" becomes "Version 14.3 ", which matches "14.3" and gives
                // 2010.
                if (versionString.Contains("6.5"))
                {
                    version = 2003;
                }
                else if (versionString.Contains("8.0") || versionString.Contains("8.1") || versionString.Contains("8.2") || versionString.Contains("8.3"))
                {
                    version = 2007;
                }
                else if (versionString.Contains("14.0") || versionString.Contains("14.1") || versionString.Contains("14.2") || versionString.Contains("14.3"))
                {
                    version = 2010;
                }
                else if (versionString.Contains("15.0") || versionString.Contains("15.1") || versionString.Contains("15.2") || versionString.Contains("15.3"))
                {
                    version = 2013;
                }
                else if (versionString.Contains("16.0") || versionString.Contains("16.1") || versionString.Contains("16.2") || versionString.Contains("16.3"))
                {
                    version = 2014;
                }
                else
                {
                    // An empty string, which means no directory entry matched, also ends here with
                    // -1.
                    version = -1;
                }
            }
            catch (Exception)
            {
            }


            return version;
        }

        /// <summary>
        /// Formats a date with the day name, month name and a zone offset in whole hours. Example:
        /// offset +2 gives "+02", padded to "+0200". Offset -7 first gives "+-7", then the negative
        /// branch rebuilds it as "-07", padded to "-0700". A zone with +05:30 yields "+0500".
        /// </summary>
        private static string GetRFC822Date(DateTime date)
        {//Thu, 23 Apr 2015 15:57:19 -0700
            // The offset is taken for the current moment, not for the date being formatted, and
            // its minutes are dropped.
            int offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
            string timeZoneString = "+" + offset.ToString().PadLeft(2, '0');
            if (offset < 0)
            {
                offset = offset * -1;
                timeZoneString = "-" + offset.ToString().PadLeft(2, '0');
            }
            // The offset text is put into the custom format string. Its sign and digits are not
            // format specifiers, so they are copied literally. The date itself is formatted as
            // given, with no conversion.
            return date.ToString("ddd, dd MMM yyyy HH:mm:ss " + timeZoneString.PadRight(5, '0'));
        }
    }
}
