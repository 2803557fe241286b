/*
 * Runs an Exchange database health check and a database listing by handing PowerShell scripts,
 * stored as manifest resources in this assembly, to an IContainerLink, then turns their JSON
 * output into a Result or a name-to-mount-state dictionary. getExchangeDatabaseHealthV2 copies the
 * connection settings into instance fields, detects the Exchange version from Active Directory and
 * chooses local or remote PowerShell. It then calls getExchangeInformationFromPowerShell, followed
 * by restartHelper, which repeats that call while problemCount is 1 or 2. The fields for
 * credentials, server, remote flag, cached version, message builder and problem count are shared
 * state between these methods, so an entry point must set them before the helpers run.
 * getDatabasesV2 follows the same version and credential rules to list databases with the list
 * script.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using log4net;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;



namespace QuaneVex.Agents.ExchangeDatabasolmeDor
{
    /// <summary>
    /// Holds per-instance state across calls: the cached Exchange version and problemCount persist
    /// from one check to the next, while credentials, server and message text are overwritten by
    /// each entry point call.
    /// </summary>
    class ExchangeDatabaseFuncs
    {
        /// <summary>
        /// Size in GB at or above which a database on a standard edition server is reported in
        /// dbsExcStd and turns the result to error, unless isRegistryModified finds a raised size
        /// limit for that database.
        /// </summary>
        private readonly int STANDARDSERVERLIMITATION = 1010;
        /// <summary>
        /// Cached result of getExchangeServerVersion. -1 means not detected yet or not found, and
        /// both entry points run detection again whenever they see -1, so a failed lookup is
        /// retried on the next call.
        /// </summary>
        private int exchangeVersion = -1;
        /// <summary>
        /// Message text for the current run, copied into Result.Message at the end of
        /// getExchangeDatabaseHealthV2. Several steps replace this instance with the builder
        /// returned by PScriptFuncs.getErrorMsg or checkRequirements, and restartHelper replaces it
        /// before each retry, so code must read the field again rather than keep an earlier
        /// reference.
        /// </summary>
        private System.Text.StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Selects the remote set of PowerShell arguments (user, encrypted password, domain, server
        /// names) over the local one. getExchangeDatabaseHealthV2 clears it on every call;
        /// getDatabasesV2 only ever sets it to true.
        /// </summary>
        private bool useRemotePowerShell = false;

        // Remote Settings
        private string username = "";
        /// <summary>
        /// Connection settings copied from the entry point parameters. Whenever the password is
        /// placed into PowerShell arguments it first goes through PowerShellAPI.Encrypt; the plain
        /// value stays in this field.
        /// </summary>
        private string password = "";
        private string domain = "";
        private string server = "";
        /// <summary>
        /// Optional authentication method name. The list script receives it only when it is not
        /// null or empty, while ExchPSInitArgs always carries it.
        /// </summary>
        private string authMeth = "";

        /// <summary>
        /// Number of consecutive failed, empty or unusable PowerShell runs. Values 1 and 2 make
        /// restartHelper retry, values above 2 turn transient failures into reported errors, and 0
        /// is restored after a usable output or a rejected queue entry. The field is not reset
        /// between calls, so a count left at 3 by one check changes how the next check treats an
        /// empty output.
        /// </summary>
        private int problemCount = 0;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeDatabasolmeDor));

        #region The real API for Database V2


        /// <summary>
        /// Entry point of the health check. Every path returns the passed Result with
        /// result.Message filled from oldMessage; error values such as authReq, credErr,
        /// exNotSuppVers or unknownErr name the reason when the check could not run. treshEDB and
        /// treshLOG are minimum free space thresholds, either 'noThresh' or a string containing
        /// '|', interpreted in getExchangeInformationFromPowerShell.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeDatabaseHealthV2(
            string chosenDBs,
            bool isVirtual,
            string treshEDB,
            string treshLOG,
            bool skipDatabaseSize,
            int interval,
            string guid,
            string username,
            string password,
            string domain,
            string server,
            string authMethod,
            IContainerLink link,
            Result result
            )
        {
            // A fresh builder per call keeps lines from a previous check out of this result's
            // message.
            oldMessage = new System.Text.StringBuilder();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = server;
            // These assignments must happen before any helper runs, because the helpers read the
            // fields rather than taking credentials as parameters.
            this.authMeth = authMethod;

            // Cleared before the credential test so that a remote flag left by an earlier call, or
            // by getDatabasesV2, does not carry over into a run without credentials.
            this.useRemotePowerShell = false;

            // we declare measurement Values so we are able to create sensors for each Range 
            if (result.MeasurementValues == null)
            {
                // Every size later stored here (EdbFree, EdbFile, LogFree, LogFile and public
                // folder sizes) is computed in gigabytes, matching this unit. An existing
                // MeasurementValues object is kept as it is.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.GB);
            }


            try
            {

                // Detection queries Active Directory, so it runs only while the cached value is
                // still -1.
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }

                bool remote = false;

                // we detect if some data we need to do remote is not submitted - even if  target machine is a localhost
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    // A missing user name, password or domain means a local PowerShell run. That
                    // is accepted only below 2013: for 2013 and the 2014 code the check stops here
                    // with authReq and the message set. With all three parts present the run is
                    // always remote, even when the target server is this host.
                    if (exchangeVersion >= 2013)
                    {
                        result.State = ResultState.error;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.error));
                        result.Message = oldMessage.ToString();
                        return result;
                    }
                }
                else
                {
                    remote = true;
                }

                // Supported codes are those getExchangeServerVersion maps from 8.x, 14.x, 15.x and
                // 16.x version strings. 2003 and -1 (not found) fall to the default branch and are
                // reported as unsupported.
                switch (exchangeVersion)
                {
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        // local runs PowerShell on this machine without credentials; remoteLocal
                        // is used whenever credentials are present.
                        ShellType type = ShellType.local;
                        bool go = true;

                        if (remote)
                        {
                            useRemotePowerShell = true;
                            type = ShellType.remoteLocal;

                            // check the provided credentials validity
                            try
                            {
                                // Credentials are checked against the domain before any PowerShell
                                // run, and a negative answer stops the check with credErr. If the
                                // validation call itself throws, the exception is only logged and
                                // go stays true, so the PowerShell run still takes place.
                                if (!SecurityTools.validateCredentials(domain, username, password))
                                {
                                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                    oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");

                                    result.State = ResultState.error;
                                    result.addValue("credErr", new ResultValue(ResultState.error));
                                    // Skipping the run leaves problemCount untouched, so no retry
                                    // loop follows a credential error.
                                    go = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exchange userAuth", ex);
                            }
                        }

                        if (go)
                        {
                            // First attempt. If it leaves problemCount at 1 or 2, restartHelper
                            // kills the PowerShell session and repeats this call, up to two more
                            // times.
                            result = getExchangeInformationFromPowerShell(chosenDBs, treshEDB, treshLOG, isVirtual, skipDatabaseSize, interval, guid, link, type, result);

                            // restartHelper works on the same Result instance and replaces
                            // oldMessage before each retry, so the message written at the end of
                            // this method reflects the last attempt only.
                            restartHelper(type, link, chosenDBs, treshEDB, treshLOG, skipDatabaseSize, isVirtual, interval, guid, result);
                        }

                        break;
                    default:
                        // Unsupported or undetected versions end here without any PowerShell run.
                        result.State = ResultState.error;
                        oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2007 and above");
                        result.addValue("exNotSuppVers", new ResultValue(ResultState.error));
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any unexpected exception, including one from version detection or from a retry,
                // becomes unknownErr; lines appended before the failure stay in the message.
                log4.Error("Exchange Database funcs v2, main error", ex);
                oldMessage.AppendLine("Unknown error occured while executing our Exchange Database check!");
                result.State = ResultState.error;
                result.addValue("unknownErr", new ResultValue(ResultState.error));
            }


            // Reads the field rather than a local copy because the helpers and restartHelper may
            // have swapped in a different builder.
            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// retry handler which runs the test again as long as one or two problems have been counted. before each retry it waits one minute, kills the powershell and waits another 30 seconds
        /// </summary>
        /// <param name="shellType"></param>
        /// <param name="link"></param>
        /// <param name="chosenDBs"></param>
        /// <param name="skipDatabaseSize"></param>
        /// <param name="isVirtual"></param>
        /// <param name="interval"></param>
        /// <param name="guid"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private Result restartHelper(ShellType shellType, IContainerLink link,
            string chosenDBs,
            string treshEDB, string treshLog, bool skipDatabaseSize,
            bool isVirtual, int interval, string guid,
            Result result)
        {
            // Loops only while 1 or 2 problems are counted. Each rerun either resets the count to
            // 0 or raises it, so the loop ends at the latest once the count passes 2. Example:
            // three empty outputs in a row take the count 0 to 1 on the first run, then 1 to 2 and
            // 2 to 3 on two retries; a usable output on the first retry sets it to 0 and ends the
            // loop.
            while (problemCount == 1 || problemCount == 2)
            {
                // The kill call needs the same connection arguments the queued run used, so they
                // are rebuilt here exactly as getExchangeInformationFromPowerShell builds them.
                ExchPSInitArgs args = new ExchPSInitArgs();
                args.AuthenticationMethod = authMeth;
                args.Domain = domain;
                args.Password = PowerShellAPI.Encrypt(password);
                string suffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // A server name ending with '.' plus the domain, or with the machine's DNS suffix,
                // is used as is; any other name gets '.' plus the suffix appended, so 'EX01' with
                // suffix 'S' becomes 'EX01.S'. An empty suffix makes EndsWith return true, which
                // leaves the name unchanged.
                if (server.EndsWith("." + domain) || server.EndsWith(suffix))
                {
                    args.Servername = server;
                }
                else
                {
                    log4.Debug(server + "." + suffix);
                    args.Servername = server + "." + suffix;
                }
                args.Username = username;

                Thread.Sleep(60000); // 1 minte wait after timeout for payload script to terminate

                // Which session is killed depends on useRemotePowerShell rather than on the
                // shellType parameter; getExchangeDatabaseHealthV2 sets both from the same
                // credential test, so they agree for calls made from there.
                if (useRemotePowerShell)
                {
                    args.UseRemote = 1;
                    link.KillPowerShell(args, ShellType.remoteLocal);
                    log4.Debug("Exchange Database is killing the deamon");
                    log4.Debug("problemCount is " + problemCount.ToString());
                }
                else
                {
                    args.UseRemote = 0;
                    link.KillPowerShell(args, ShellType.local);
                }
                // Including the 60 second pause before the kill, each retry adds about one and a
                // half minutes before the script is queued again.
                Thread.Sleep(30000); // 30 second waiting time between starting power shell again
                // Clearing the result and starting a new builder drops values and text from the
                // failed attempt, so only the retry's findings are reported.
                result.Clear();
                oldMessage = new StringBuilder();
                // The retry decides the loop condition: it resets problemCount on usable output or
                // raises it on another failure.
                result = getExchangeInformationFromPowerShell(chosenDBs, treshEDB, treshLog, isVirtual, skipDatabaseSize, interval, guid, link, shellType, result); ;
            }
            return result;
        }

        /// <summary>
        /// Runs the list script synchronously through DirectPowerShell and returns each database
        /// name mapped to its Mounted value as text, mailbox databases first, then the entries
        /// under PubFolders. Every failure, including error text from the script, is logged and
        /// rethrown as one generic exception, so callers learn only that no information was
        /// available.
        /// </summary>
        private Dictionary<string, string> getExchangeDatabasesFromPowerShell(IContainerLink link, string guid)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            try
            {
                string suffix = "";
                // When no server was given, the local host name is written back into the server
                // field, so the remote arguments below and later calls on this instance use it. A
                // failure here leaves the suffix empty and continues.
                try
                {
                    suffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    string sName = Dns.GetHostName();
                    if (server != string.Empty)
                    {
                        sName = server;
                    }
                    else
                    {
                        server = sName;
                    }
                }
                catch (Exception)
                {
                }

                Dictionary<string, object> payload_args = new Dictionary<string, object>();
                // Remote runs send user, encrypted password, domain and server to the script;
                // local runs send only the useRemote flag (plus versionInfo below).
                if (useRemotePowerShell)
                {
                    payload_args.Add("user", this.username);
                    payload_args.Add("pass", PowerShellAPI.Encrypt(this.password));
                    payload_args.Add("domain", this.domain);
                    if (!string.IsNullOrEmpty(authMeth))
                    {
                        payload_args.Add("authMethod", this.authMeth);
                    }
                    payload_args.Add("useRemote", 1);
                    payload_args.Add("servername", this.server);

                    // Same qualification rule as in restartHelper, written with inverted
                    // conditions: srvConName gets '.' plus the suffix only when the server ends
                    // with neither the domain nor the suffix, while servername always keeps the
                    // value as entered.
                    if (!server.EndsWith("." + domain) && !server.EndsWith(suffix))
                    {
                        payload_args.Add("srvConName", server + "." + suffix);
                    }
                    else
                    {
                        payload_args.Add("srvConName", server);
                    }

                }
                else
                {
                    payload_args.Add("useRemote", 0);
                }


                // The detected version code goes to the script in both modes.
                payload_args.Add("versionInfo", exchangeVersion);


                // run script
                byte[] scriptToLoad = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeDatabasolmeDor.ExchangeDatabase_getList.ps1"));

                // The script is read from the assembly's manifest resources and run through
                // DirectPowerShell; any state other than finished throws, and the catch below
                // turns that into the generic exception.
                PSResult psResult = new PSResult();
                psResult = link.DirectPowerShell(guid, scriptToLoad, payload_args, psResult);

                if (psResult.CurrentState != QueueStatus.finished)
                {
                    log4.Error("ExchangeDatabases getRemoteData failed PSResult, " + psResult.Result);
                    throw new Exception("Could not read information from powershell");
                }

                Result errors = new Result("", -1, "");
                StringBuilder errMsg = new StringBuilder();
                // getErrorMsg returns a two-element array holding the Result and the message
                // builder. A throwaway Result is passed here, and the instance oldMessage is
                // replaced by the returned builder; any error text it contains aborts the listing
                // by exception.
                object[] errorHandleResult = PScriptFuncs.getErrorMsg(psResult.Result, errors, errMsg);
                errors = (Result)errorHandleResult[0];
                oldMessage = (StringBuilder)errorHandleResult[1];

                if (oldMessage.ToString() != string.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }

                // A null conversion result leaves the dictionary empty instead of raising an
                // error.
                SimplePSObject dataResults = PowerShellAPI.convertJSONToSimpleObject(psResult.Result);

                if (dataResults != null)
                {
                    JObject extraDataJSONObj = JObject.Parse(dataResults.extraData.ToJsonString());

                    // Only the first element of DatabaseInfo is read; it must hold both the
                    // Mailboxes and the PubFolders arrays, otherwise the cast or indexer throws
                    // and the generic exception follows.
                    JArray dbInfo = ((JArray)extraDataJSONObj["DatabaseInfo"]);

                    JArray mailboxDBs = ((JArray)dbInfo[0]["Mailboxes"]);

                    JArray publicDBs = ((JArray)dbInfo[0]["PubFolders"]);

                    foreach (JObject entries in mailboxDBs)
                    {
                        string name = ((JValue)entries["Name"]).Value.ToString();
                        string mounted = ((JValue)entries["Mounted"]).Value.ToString();
                        // Entries with an empty name are skipped; the Mounted value is stored as
                        // whatever text the script produced.
                        if (!String.IsNullOrEmpty(name))
                        {
                            // Dictionary.Add throws on a name already present, which sends the
                            // whole listing to the catch below and the caller receives the generic
                            // exception.
                            result.Add(name, mounted);
                        }
                    }

                    foreach (JObject entries in publicDBs)
                    {
                        string name = ((JValue)entries["Name"]).Value.ToString();
                        string mounted = ((JValue)entries["Mounted"]).Value.ToString();
                        if (!String.IsNullOrEmpty(name))
                        {
                            result.Add(name, mounted);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("ExchangeDatabases v2, getList", ex);
                // The original exception is only logged; callers see this fixed message.
                throw new Exception("No information via powershell available!!");
            }

            return result;
        }

        /// <summary>
        /// Queues the health script, waits for it and fills result with server information, one
        /// entry per selected mailbox and public folder database, GB measurement values and message
        /// lines. Transient failures (no output, a remoting transport stop, unparseable output, an
        /// unexpected queue state) raise problemCount and return ResultState.protection, which
        /// restartHelper reads to decide on a retry. Cancels and timeouts raise the count without
        /// setting protection. Once the count has passed its limit, the same failures become errors
        /// and checkRequirements adds a diagnosis to the message.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(string chosenDBs,
            string treshEDB, string treshLog, bool isVirtual, bool skipDatabaseSize, int interval,
            string guid,
            IContainerLink link,
            ShellType type,
            Result result)
        {

            JObject jsonObjectEx = null;
            try
            {
                jsonObjectEx = new JObject();
            }
            catch (Exception) { }


            // FQDN is the server name, or the local host name when none was set, with the DNS
            // suffix appended unless the name already contains it. It appears in serverInfo and
            // the message; a failure here leaves it empty and the check continues.
            string FQDN = "";
            // we provide the FQDN of the current hostname to AIs
            string suffix = "";
            try
            {
                suffix = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string sName = Dns.GetHostName();

                if (server != string.Empty)
                {
                    sName = server;
                }
                else
                {
                    // As in the list method, an empty server field is filled with the local host
                    // name and keeps that value for the rest of this instance's life.
                    server = sName;
                }

                // This test uses Contains, while the session server name below uses EndsWith. An
                // empty suffix counts as contained, leaving the bare name.
                if (!sName.Contains(suffix))
                {
                    FQDN = sName + "." + suffix;
                }
                else
                {
                    FQDN = sName;
                }
                jsonObjectEx.Add("FQDN", FQDN);
            }
            catch (Exception)
            {
            }

            try
            {
                // run script
                byte[] scriptToLoad = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeDatabasolmeDor.ExchangeDatabase.ps1"));




                // payload_args reach the script itself; args (ExchPSInitArgs) describe the
                // PowerShell session the link opens, with the qualified server name, encrypted
                // password, authentication method and Exchange version.
                Dictionary<string, object> payload_args = new Dictionary<string, object>();

                ExchPSInitArgs args = new ExchPSInitArgs();
                args.AuthenticationMethod = authMeth;
                args.Domain = domain;
                args.Password = PowerShellAPI.Encrypt(password);

                // Same qualification as in restartHelper: 'EX01' with suffix 'S' becomes 'EX01.S',
                // a name already ending with the domain or suffix is kept.
                if (server.EndsWith("." + domain) || server.EndsWith(suffix))
                {
                    args.Servername = server;
                }
                else
                {
                    log4.Debug(server + "." + suffix);
                    args.Servername = server + "." + suffix;
                }
                args.Username = username;

                // in PayLoad args we just provide required Password Information
                if (useRemotePowerShell)
                {
                    // UseRemote is set on both argument sets, because the session and the script
                    // each need to know the mode.
                    args.UseRemote = 1;

                    payload_args.Add("useRemote", 1);

                    payload_args.Add("user", this.username);
                    payload_args.Add("pass", PowerShellAPI.Encrypt(this.password));
                    payload_args.Add("domain", this.domain);
                    payload_args.Add("servername", this.server);
                }
                else
                {
                    args.UseRemote = 0;
                    payload_args.Add("useRemote", 0);
                }



                // 1 tells the script to skip size calculation; the parsing below then also skips
                // every size, free space, threshold and size measurement step for mailbox
                // databases.
                if (skipDatabaseSize)
                {
                    payload_args.Add("skipSizeCalculation", 1);
                }
                else
                {
                    payload_args.Add("skipSizeCalculation", 0);
                }


                // The session arguments carry the cached version code, so detection must have run
                // before this method is called.
                args.ExchangeVersion = exchangeVersion;

                PSResult psResult = new PSResult();

                // EXTRA: We do not want this script to case collisions with other script especial the agentless probing!!
                psResult.WaitEvent = new ManualResetEvent(false);
                // The queue entry is given a 10 minute timeout, while the wait below allows up to
                // 1,200,000 ms (20 minutes).
                psResult.TimeoutInMinutes = 10;


                // The returned state decides the path: rejected returns protection, queued waits
                // for the run, and every other state is handled by the final else as a queue
                // problem. The wait below relies on the link signalling WaitEvent when a queued
                // entry ends.
                psResult = link.EnqueuePowerShell(guid, scriptToLoad, payload_args, args, type, psResult);


                // A rejected queue entry is reported as "protection" and resets the problem count,
                // so it does not trigger a retry.
                if (psResult.CurrentState == QueueStatus.rejected)
                {
                    // A rejected entry is reported as protection and resets the count, so
                    // restartHelper does not loop on it.
                    result.State = ResultState.protection;
                    problemCount = 0;
                    return result;
                }


                if (psResult.CurrentState == QueueStatus.queued)
                {
                    // this is only for logging
                    try
                    {
                        log4.Debug("Estimated waiting time in minutes is: " + psResult.EstimatedWaitingTime.ToString());
                    }
                    catch (Exception)
                    {
                    }

                    //add one minute for payload script timeout (to prevent race conditions with the agent less check etc which will be the case if the payload timeout occurs exact at the link timeout)
                    if (!psResult.WaitEvent.WaitOne(1200000, true))
                    {
                        // Not being signalled within the wait is handled exactly like a
                        // cancellation by the link.
                        log4.Debug("ExchangeQueue: Timeout waitOne");

                        psResult.CurrentState = QueueStatus.canceled;
                    }



                    // A cancel or timeout becomes an error only when two problems are already
                    // counted; earlier ones only raise the count and fall through to the end with
                    // the state unchanged, which lets restartHelper retry. Example: counts 0 and 1
                    // become 1 and 2 silently, count 2 reports timeOutScript and becomes 3.
                    if (psResult.CurrentState == QueueStatus.canceled || psResult.CurrentState == QueueStatus.timeout)
                    {
                        if (problemCount >= 2)
                        {
                            result.State = ResultState.error;
                            log4.Error("ExchangeDatabaseOverviewAgent, PowerShell result is: " + psResult.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.error));
                        }

                        problemCount++;

                    }
                    else
                    {
                        string fullResult = psResult.Result;

                        log4.Debug("Exchange FULL RESULT:" + fullResult);

                        // Empty output counts as a problem and returns protection while the count
                        // is 0, 1 or 2. With a count above 2 it falls through: the count is reset
                        // to 0 and the empty text goes on to getErrorMsg and parsing.
                        if (string.IsNullOrEmpty(fullResult))
                        {

                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.protection;
                                return result;
                            }
                        }
                        else if (fullResult.Contains("OperationStopped") && fullResult.Contains("PSRemotingTransportException"))
                        {

                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.protection;
                                return result;
                            }
                        }


                        // Reaching this line means the output is used; resetting the count here
                        // ends any restartHelper loop after this attempt.
                        problemCount = 0;


                        // getErrorMsg returns the Result and the message builder in a two-element
                        // array; both references are replaced. Parsing continues only while the
                        // state is still ok, so any script-reported error skips all database
                        // details.
                        object[] errorHandleResult = PScriptFuncs.getErrorMsg(fullResult, result, oldMessage);
                        result = (Result)errorHandleResult[0];
                        oldMessage = (StringBuilder)errorHandleResult[1];


                        if (result.State == ResultState.ok)
                        {
                            try
                            {
                                // parsing result
                                SimplePSObject dataResults = PowerShellAPI.convertJSONToSimpleObject(fullResult);

                                if (result.State == ResultState.ok)
                                {


                                    // Output that does not convert to an object is treated as
                                    // another transient problem and returns protection.
                                    if (dataResults == null)
                                    {
                                        if (problemCount <= 2)
                                        {
                                            problemCount++;
                                            result.State = ResultState.protection;
                                            return result;
                                        }
                                        else
                                        {
                                            result.State = ResultState.error;
                                            result.addValue("exPSError", new ResultValue(ResultState.error));
                                            oldMessage.AppendLine("--No information via powershell available!!");

                                            // checkRequirements runs a separate requirement test
                                            // and returns the updated Result and builder in an
                                            // array.
                                            object[] remoteResult = checkRequirements(link, guid, server, username, password, domain, authMeth, result, oldMessage);
                                            result = (Result)remoteResult[0];
                                            oldMessage = (StringBuilder)remoteResult[1];
                                        }
                                    }
                                    else
                                    {
                                        // Expected shape: extraData.serverInfo[0] with roles,
                                        // version and an optional edition, and
                                        // extraData.DatabaseInfo[0] with Mailboxes and
                                        // PublicFolders arrays. A missing required key throws and
                                        // ends in psProcessErr.
                                        JObject extraDataJSONObj = JObject.Parse(dataResults.extraData.ToJsonString());
                                        // Starts true and becomes false only when the edition text
                                        // contains 'standard' in any case. False enables the
                                        // registry lookup and the standard edition size limit
                                        // below.
                                        bool excUnsupp = true;

                                        // server info
                                        JObject serverInfo = (JObject)((JArray)extraDataJSONObj["serverInfo"])[0];

                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");
                                        // serverInfo is always added with warning state; the
                                        // values inside carry the information, not the state.
                                        ResultValue rv = new ResultValue(ResultState.warning);
                                        rv.addValue("Roles", ((JValue)serverInfo["roles"]).Value.ToString());
                                        rv.addValue("FQDN", FQDN);
                                        rv.addValue("Version", ((JValue)serverInfo["version"]).Value.ToString());

                                        try
                                        {
                                            string edition = ((JValue)serverInfo["edition"]).Value.ToString();
                                            rv.addValue("Edition", edition);

                                            // Any other edition, or an edition value that cannot
                                            // be read, keeps the size limit check off.
                                            if (edition.ToLower().Contains("standard"))
                                            {
                                                excUnsupp = false;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            log4.Debug("Edition not available");
                                        }

                                        try
                                        {
                                            // Building shortVers may fail on unexpected version
                                            // text; the value is then left out and processing
                                            // continues.
                                            string tmp = ((JValue)serverInfo["version"]).Value.ToString();
                                            string ver = tmp.Replace("Version", "").Substring(0, tmp.IndexOf("(")).Trim();
                                            rv.addValue("shortVers", ver);
                                        }
                                        catch (Exception) { }

                                        result.addValue("serverInfo", rv);

                                        oldMessage.AppendLine("FQDN:" + FQDN);
                                        oldMessage.AppendLine("Roles:" + ((JValue)serverInfo["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)serverInfo["version"]).Value.ToString());
                                        // These reads use capitalised key names; a missing key
                                        // throws and is ignored, so only FQDN may end up in
                                        // jsonObjectEx.
                                        try
                                        {
                                            jsonObjectEx.Add("Roles", ((JValue)serverInfo["Roles"]).Value.ToString());
                                            jsonObjectEx.Add("Version", ((JValue)serverInfo["Version"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {

                                        }

                                        oldMessage.AppendLine("");

                                        // db infos
                                        oldMessage.AppendLine("Mailbox Database Information");
                                        // Only the first element of DatabaseInfo is read, as in
                                        // the list method.
                                        JArray dbInfo = ((JArray)extraDataJSONObj["DatabaseInfo"]);

                                        JArray mailboxDBs = ((JArray)dbInfo[0]["Mailboxes"]);

                                        JArray publicDBs = ((JArray)dbInfo[0]["PublicFolders"]);

                                        JObject mbOvJSON = null;
                                        try
                                        {
                                            if (mbOvJSON == null)
                                                mbOvJSON = new JObject();
                                        }
                                        catch (Exception) { }

                                        JArray dbsJSON = null;
                                        try
                                        {
                                            dbsJSON = new JArray();

                                        }
                                        catch (Exception) { }


                                        // mbOVData gathers the per-database values for the
                                        // mailboxDbInfo summary, inTestDbsOk counts those in ok
                                        // state, and nonStandardDbsess maps each database over the
                                        // standard limit to its size, once per name.
                                        List<ResultValue> mbOVData = new List<ResultValue>();
                                        int inTestDbsOk = 0;
                                        Dictionary<string, double> nonStandardDbsess = new Dictionary<string, double>();
                                        foreach (JObject entries in mailboxDBs)
                                        {
                                            string name = ((JValue)entries["Name"]).Value.ToString();
                                            if (!string.IsNullOrEmpty(name))
                                            {
                                                // if the DB is not in selection - we just want to skip this entry
                                                if (!chosenDBs.Contains("AllDbs") && !dbInSelection(chosenDBs, name))
                                                {
                                                    // Selection rule: 'AllDbs' anywhere in chosenDBs
                                                    // selects every database; otherwise dbInSelection
                                                    // must match the name exactly, and unselected
                                                    // databases leave no trace in values, measurements
                                                    // or message.
                                                    continue;
                                                }

                                                // basic Information
                                                DateTime lastBackup = DateTime.MinValue;
                                                try
                                                {
                                                    // Parsed with the invariant culture; on failure
                                                    // lastBackup stays DateTime.MinValue, which is shown
                                                    // as 'Not available' below.
                                                    lastBackup = DateTime.Parse(((JValue)entries["LastFullBackup"]).Value.ToString(), CultureInfo.InvariantCulture);
                                                }
                                                catch (Exception ex)
                                                {
                                                    log4.Debug("Datetime Parse error: " + ((JValue)entries["LastFullBackup"]).Value.ToString(), ex);
                                                }
                                                bool mounted = false;
                                                try
                                                {
                                                    // bool.Parse accepts 'True' or 'False' in any case;
                                                    // anything else leaves mounted false, and the
                                                    // database is then reported as not mounted and in
                                                    // error.
                                                    mounted = bool.Parse(((JValue)entries["Mounted"]).Value.ToString());
                                                }
                                                catch (Exception) { }

                                                string mountedOnServer = ((JValue)entries["MountedOnServer"]).Value.ToString();

                                                int mailboxCount = 0;
                                                try
                                                {
                                                    // A missing or non-numeric count is reported as 0.
                                                    mailboxCount = int.Parse(((JValue)entries["MailBoxCount"]).Value.ToString());
                                                }
                                                catch (Exception) { }


                                                string strBackupTime = "Not available";
                                                if (lastBackup != DateTime.MinValue)
                                                {
                                                    strBackupTime = lastBackup.ToString();
                                                }


                                                bool logNull = false;
                                                bool edbStateCritical = false;

                                                // bError becomes false when the EDB size cannot be
                                                // parsed, which skips free space and threshold
                                                // evaluation for this database; its sizes and
                                                // percentage then stay 0.
                                                bool bError = true;

                                                double edbFileSizeInGB = 0;
                                                double logFileSizeInGB = 0;
                                                double edbFreeFilesize = 0;
                                                double edbTotalFilesize = 0;
                                                double edbFreePerc = 0;

                                                string logPath = "";

                                                if (skipDatabaseSize == false)
                                                {
                                                    logPath = ((JValue)entries["LogFolderPath"]).Value.ToString();
                                                    string edbPath = ((JValue)entries["EdbFilePath"]).Value.ToString();
                                                    string guidExSideLoad = ((JValue)entries["GUID"]).Value.ToString();

                                                    bool modified = false;
                                                    // The registry override is looked up only on
                                                    // standard edition servers, the only case where the
                                                    // size limit applies; a failed lookup counts as not
                                                    // modified.
                                                    if (!excUnsupp)
                                                    {
                                                        try
                                                        {
                                                            modified = isRegistryModified(guidExSideLoad);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            log4.Debug("Registry modification check failed", ex);
                                                        }
                                                    }

                                                    try
                                                    {
                                                        // EdbSize is in bytes; dividing by 1024 three times
                                                        // gives GB, rounded to one decimal. Example:
                                                        // 536870912000 bytes gives 500 GB.
                                                        edbFileSizeInGB = Math.Round(((long.Parse(((JValue)entries["EdbSize"]).Value.ToString()) / 1024d) / 1024d) / 1024d, 1);
                                                        // A standard edition database at 1010 GB or more,
                                                        // without a raised registry limit, turns the overall
                                                        // result to error and is recorded for dbsExcStd, but
                                                        // does not change its own per-database state.
                                                        if (!excUnsupp && edbFileSizeInGB >= STANDARDSERVERLIMITATION && !modified)
                                                        {
                                                            oldMessage.AppendLine("--ERROR: Exchange Standard Limitation:" + edbFileSizeInGB.ToString() + " / 1024 GB in use!");
                                                            result.State = ResultState.error;
                                                            if (!nonStandardDbsess.ContainsKey(name))
                                                            {
                                                                nonStandardDbsess.Add(name, edbFileSizeInGB);
                                                            }

                                                        }
                                                    }
                                                    catch (Exception)
                                                    {
                                                        bError = false;
                                                    }

                                                    if (bError == true)
                                                    {
                                                        // Integer division, so free EDB space is whole
                                                        // gigabytes. Example: 107374182400 bytes gives 100;
                                                        // with 500 GB used the total is 600 and free is 100
                                                        // - round(500 / 600 * 100, 1) = 100 - 83.3 = 16.7 %.
                                                        edbFreeFilesize = ((long.Parse(((JValue)entries["EdbDriveAvail"]).Value.ToString()) / 1024) / 1024) / 1024;
                                                        edbTotalFilesize = edbFileSizeInGB + edbFreeFilesize;
                                                        edbFreePerc = 100 - (Math.Round((edbFileSizeInGB / edbTotalFilesize) * 100, 1));

                                                        edbFreePerc = Math.Round(edbFreePerc, 1);
                                                        oldMessage.AppendLine("EDB Free: " + edbFreePerc.ToString() + " % (" + edbFreeFilesize.ToString() + " / " + edbTotalFilesize.ToString() + " GB)");

                                                        try
                                                        {
                                                            // Threshold format: 'noThresh' or a string without
                                                            // '|' turns the check off. With '%' the integer
                                                            // before '|' is the minimum free percentage, so
                                                            // '20|%' flags the 16.7 % example above. Otherwise
                                                            // the whole string goes to GenericUnit and free GB
                                                            // is compared with its GB value. A parse failure
                                                            // skips the threshold silently.
                                                            if (treshEDB != "noThresh" && treshEDB.Contains("|"))
                                                            {
                                                                if (treshEDB.Contains("%"))
                                                                {
                                                                    Int32 tresshEdb = Int32.Parse(treshEDB.Substring(0, treshEDB.IndexOf("|")));
                                                                    if (edbFreePerc < tresshEdb)
                                                                    {
                                                                        result.State = ResultState.error;
                                                                        // edbStateCritical makes this database's own entry
                                                                        // an error and sets its edbState to error.
                                                                        edbStateCritical = true;
                                                                        oldMessage.AppendLine("--ERROR: Treshold for min free EDB space reached ( " + tresshEdb + " %)");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    GenericUnit treshGU = new GenericUnit(treshEDB.ToString());
                                                                    if (edbFreeFilesize < treshGU.getAsGByte())
                                                                    {
                                                                        result.State = ResultState.error;
                                                                        edbStateCritical = true;
                                                                        oldMessage.AppendLine("--ERROR: Treshold for min free EDB space reached ( " + treshGU.getAsCustom(treshGU.Unit).ToString() + " " + treshGU.UnitAsString + ")");
                                                                    }
                                                                }
                                                            }

                                                        }
                                                        catch (Exception) { }
                                                    }
                                                }

                                                // Used space is 0 in this line when sizes are
                                                // skipped or could not be parsed.
                                                oldMessage.AppendLine("MailBox Db Name: " + name + " Used Space in GB: " + edbFileSizeInGB.ToString() + " Last Backup: " + strBackupTime);
                                                if (!mounted)
                                                {
                                                    oldMessage.AppendLine("ERROR: Not mounted");
                                                    result.State = ResultState.error;
                                                }
                                                oldMessage.AppendLine("Mailbox count is  " + mailboxCount.ToString());

                                                double logFreeFilesize = 0;
                                                double logTotalFilesize = 0;
                                                double logFreePerc = 0;
                                                if (skipDatabaseSize == false)
                                                {
                                                    bError = true;
                                                    logPath = ((JValue)entries["LogFolderPath"]).Value.ToString();
                                                    if (logPath != string.Empty)
                                                    {
                                                        try
                                                        {
                                                            // LogDriveAvail uses floating division, unlike
                                                            // EdbDriveAvail, so log free space keeps one
                                                            // decimal.
                                                            logFreeFilesize = Math.Round((((long.Parse(((JValue)entries["LogDriveAvail"]).Value.ToString()) / 1024d) / 1024d) / 1024d), 1);
                                                        }
                                                        catch (Exception)
                                                        {
                                                            bError = false;
                                                        }
                                                        if (bError == true)
                                                        {
                                                            // The log size is read here so the total and the
                                                            // log free percentage include it.
                                                            try
                                                            {
                                                                logFileSizeInGB = Math.Round((((long.Parse(((JValue)entries["LogSize"]).Value.ToString()) / 1024d) / 1024d) / 1024d), 1);
                                                            }
                                                            catch (Exception)
                                                            {
                                                            }
                                                            // Example: 2.5 GB of logs and 47.5 GB free give a
                                                            // total of 50 GB and 100 - round(2.5 / 50 * 100, 1)
                                                            // = 100 - 5 = 95 % free. An unreadable LogSize
                                                            // leaves the log size 0, making free 100 %.
                                                            logTotalFilesize = logFileSizeInGB + logFreeFilesize;
                                                            logFreePerc = 100 - (Math.Round((logFileSizeInGB / logTotalFilesize) * 100, 1));
                                                            logFreePerc = Math.Round(logFreePerc, 1);
                                                            oldMessage.AppendLine("LOG Free: " + logFreePerc.ToString() + " % (" + logFreeFilesize.ToString() + " / " + logTotalFilesize.ToString() + " GB)");

                                                            try
                                                            {
                                                                // Same threshold format as for the EDB: a percentage
                                                                // before '|' when '%' is present, otherwise a
                                                                // GenericUnit size compared in GB.
                                                                if (treshLog != "noThresh" && treshLog.Contains("|"))
                                                                {
                                                                    if (treshLog.Contains("%"))
                                                                    {
                                                                        Int32 tresshLog = Int32.Parse(treshLog.Substring(0, treshLog.IndexOf("|")));
                                                                        if (logFreePerc < tresshLog)
                                                                        {
                                                                            result.State = ResultState.error;
                                                                            // logNull marks the log threshold as breached; it
                                                                            // makes the database entry an error and sets
                                                                            // logState to error.
                                                                            logNull = true;
                                                                            oldMessage.AppendLine("--ERROR: Tresshold for min free LOG space reached ( " + tresshLog + " %)");
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        GenericUnit treshGU = new GenericUnit(treshLog.ToString());
                                                                        if (logFreeFilesize < treshGU.getAsGByte())
                                                                        {
                                                                            result.State = ResultState.error;
                                                                            logNull = true;
                                                                            oldMessage.AppendLine("--ERROR: Tresshold for min free LOG space reached ( " + treshGU.getAsCustom(treshGU.Unit).ToString() + " " + treshGU.UnitAsString + ")");
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                log4.Error("Exception occured at new database treshold check", ex);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Written when the free log space cannot be parsed,
                                                            // even though a log path exists.
                                                            oldMessage.AppendLine("No log folder");
                                                        }
                                                    }
                                                }
                                                ResultValue rvEx = null;

                                                // A database is ok only when mounted and neither the
                                                // EDB nor the log threshold was hit; the standard
                                                // edition limit does not affect this state.
                                                if (!mounted || edbStateCritical || logNull)
                                                {
                                                    rvEx = new ResultValue(ResultState.error);
                                                }
                                                else
                                                {
                                                    inTestDbsOk++;
                                                    rvEx = new ResultValue(ResultState.ok);
                                                }

                                                rvEx.addValue("name", name);
                                                if (mounted)
                                                {
                                                    rvEx.addValue("Mounted", "yes");
                                                    rvEx.addValue("mountState", ResultState.ok);
                                                }
                                                else
                                                {
                                                    rvEx.addValue("Mounted", "no");
                                                    rvEx.addValue("mountState", ResultState.error);
                                                }

                                                // With sizes skipped no free space values are added
                                                // and edbState is warning rather than ok.
                                                if (skipDatabaseSize == false)
                                                {
                                                    rvEx.addValue("PercEDB", edbFreePerc);
                                                    rvEx.addValue("AvailEDB", edbFreeFilesize.ToString());
                                                    rvEx.addValue("TotalEDB", edbTotalFilesize.ToString());
                                                    if (edbStateCritical)
                                                    {
                                                        rvEx.addValue("edbState", ResultState.error);
                                                    }
                                                    else
                                                    {
                                                        rvEx.addValue("edbState", ResultState.ok);
                                                    }
                                                }
                                                else
                                                {
                                                    rvEx.addValue("edbState", ResultState.warning);
                                                }

                                                rvEx.addValue("MountedRAW", mounted.ToString());
                                                rvEx.addValue("MountedOn:", mountedOnServer);
                                                rvEx.addValue("MailBoxCount", mailboxCount);

                                                // logPath is only assigned when sizes are
                                                // calculated, so a skipped size calculation always
                                                // leads to the warning branch here.
                                                if (logPath != string.Empty)
                                                {
                                                    rvEx.addValue("PercLog", logFreePerc);
                                                    rvEx.addValue("AvailLog", logFreeFilesize.ToString());
                                                    rvEx.addValue("TotalLog", logTotalFilesize.ToString());
                                                    if (logNull)
                                                    {
                                                        rvEx.addValue("logState", ResultState.error);
                                                    }
                                                    else
                                                    {
                                                        rvEx.addValue("logState", ResultState.ok);
                                                    }
                                                }
                                                else
                                                {
                                                    rvEx.addValue("logState", ResultState.warning);
                                                }

                                                rvEx.addValue("LastFullBackup", strBackupTime);
                                                try
                                                {

                                                    // Called even when no backup date is known, in which
                                                    // case DateTime.MinValue is formatted; any exception
                                                    // leaves the value out.
                                                    rvEx.addValue("LastFullBackupUTC", GetRFC822Date(lastBackup));
                                                }
                                                catch (Exception)
                                                {
                                                } // if no data is available

                                                // UsedSpaceInGB is 0 when sizes are skipped or the
                                                // size could not be read.
                                                rvEx.addValue("UsedSpaceInGB", edbFileSizeInGB);
                                                mbOVData.Add(rvEx);

                                                // fill the measurement values
                                                if (skipDatabaseSize == false)
                                                {
                                                    // Keys combine the database name with a suffix, so
                                                    // each database gets its own LogFree, EdbFree and
                                                    // EdbFile value, in GB.
                                                    result.MeasurementValues.setValue(name + "|LogFree", logFreeFilesize);
                                                    result.MeasurementValues.setValue(name + "|EdbFree", edbFreeFilesize);
                                                    result.MeasurementValues.setValue(name + "|EdbFile", edbFileSizeInGB);

                                                }

                                                // log File value
                                                if (logPath.Trim() != string.Empty)
                                                {
                                                    // Only reached with a log path, which is never set
                                                    // when sizes are skipped; LogSize is converted to GB
                                                    // with one decimal as above.
                                                    try
                                                    {
                                                        // The log size is read again here for the "|LogFile"
                                                        // measurement.
                                                        logFileSizeInGB = Math.Round((((long.Parse(((JValue)entries["LogSize"]).Value.ToString()) / 1024d) / 1024d) / 1024d), 1);
                                                        result.MeasurementValues.setValue(name + "|LogFile", logFileSizeInGB);
                                                    }
                                                    catch (Exception)
                                                    {
                                                    }
                                                }


                                                try
                                                {
                                                    // Per-database JSON summary; it appears in the
                                                    // message only when isVirtual is true.
                                                    JObject jName = new JObject();
                                                    jName.Add("Name", name);
                                                    jName.Add("MailBoxCount", mailboxCount);
                                                    jName.Add("LastBackup", strBackupTime);
                                                    jName.Add("Mounted:", mounted);
                                                    jName.Add("MountedOn:", mountedOnServer);
                                                    dbsJSON.Add(jName);
                                                }
                                                catch (Exception) { }


                                                oldMessage.AppendLine();
                                            }
                                        }

                                        // dbsExcStd values are only possible on standard edition
                                        // servers, since only there entries are added to
                                        // nonStandardDbsess.
                                        if (!excUnsupp)
                                        {
                                            // check for data where we have been able to measure the file size
                                            if (nonStandardDbsess.Count > 0)
                                            {

                                                foreach (KeyValuePair<string, double> entry in nonStandardDbsess)
                                                {
                                                    // One error value per database over the limit, each
                                                    // added under the same dbsExcStd key with its size
                                                    // as text.
                                                    ResultValue rv1 = new ResultValue(ResultState.error);
                                                    rv1.addValue("name", entry.Key);
                                                    rv1.addValue("size", entry.Value.ToString());
                                                    result.addValue("dbsExcStd", rv1);
                                                }
                                            }
                                        }

                                        if (mbOVData.Count > 0)
                                        {
                                            ResultValue mbOVVal = null;
                                            // Example: three selected databases with two ok give
                                            // an error summary, an error overall state and succCnt
                                            // 2. Each per-database value is added under the same
                                            // 'items' key.
                                            if (inTestDbsOk != mbOVData.Count)
                                            {
                                                result.State = ResultState.error;
                                                mbOVVal = new ResultValue(ResultState.error);
                                            }
                                            else
                                            {
                                                mbOVVal = new ResultValue(ResultState.ok);
                                            }
                                            mbOVVal.addValue("succCnt", inTestDbsOk);
                                            mbOVData.ForEach(delegate (ResultValue item)
                                            {
                                                mbOVVal.addValue("items", item);
                                            });

                                            result.addValue("mailboxDbInfo", mbOVVal);
                                        }


                                        JArray dbsJSONPubFold = null;
                                        try
                                        {
                                            dbsJSONPubFold = new JArray();

                                        }
                                        catch (Exception) { }

                                        List<ResultValue> pFoldOVData = new List<ResultValue>();
                                        int inTestPFoldOk = 0;
                                        // Public folder databases follow the same selection rule
                                        // as mailbox databases but have no thresholds, mailbox
                                        // count or log values.
                                        foreach (JObject entries in publicDBs)
                                        {
                                            string name = ((JValue)entries["Name"]).Value.ToString();
                                            if (!string.IsNullOrEmpty(name))
                                            {
                                                // if the DB is not in selection - we just want to skip this entry
                                                if (!chosenDBs.Contains("AllDbs") && !dbInSelection(chosenDBs, name))
                                                {
                                                    continue;
                                                }

                                                // basic Information
                                                DateTime lastBackup = DateTime.MinValue;
                                                try
                                                {
                                                    // A parse failure leaves DateTime.MinValue, shown as
                                                    // 'Not available'.
                                                    lastBackup = DateTime.Parse(((JValue)entries["LastFullBackup"]).Value.ToString(), CultureInfo.InvariantCulture);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                                bool mounted = false;
                                                try
                                                {
                                                    mounted = bool.Parse(((JValue)entries["Mounted"]).Value.ToString());
                                                }
                                                catch (Exception ex)
                                                {
                                                    log4.Debug("Mounted state parsing failed", ex);
                                                    mounted = false;
                                                }
                                                string mountedOnServer = ((JValue)entries["MountedOnServer"]).Value.ToString();
                                                string strBackupTime = "Not available";
                                                if (lastBackup != DateTime.MinValue)
                                                {
                                                    strBackupTime = lastBackup.ToString();
                                                }

                                                // -1 stays when sizes are skipped or neither the
                                                // file nor EdbSize yields a size.
                                                double pfSize = -1;
                                                if (skipDatabaseSize == false)
                                                {
                                                    // getting pf db size
                                                    string logPath = ((JValue)entries["LogFolderPath"]).Value.ToString();
                                                    string edbPath = ((JValue)entries["EdbFilePath"]).Value.ToString();
                                                    // File.Exists checks the file system of the machine
                                                    // running this code. Only when the path exists there
                                                    // is the size taken from the file and the 'Public
                                                    // Folder Db Name' line written; otherwise EdbSize
                                                    // from the script is used and no such line is added.
                                                    if (System.IO.File.Exists(edbPath))
                                                    {
                                                        FileInfo edbInfo = new FileInfo(edbPath);
                                                        pfSize = Math.Round((edbInfo.Length / 1024d) / 1024d / 1024d, 1);
                                                        oldMessage.AppendLine("Public Folder Db Name: " + name + " Used Space in GB: " + pfSize.ToString() + " Last Backup: " + strBackupTime);
                                                    }
                                                    else
                                                    {
                                                        try
                                                        {
                                                            pfSize = Math.Round((((long.Parse(((JValue)entries["EdbSize"]).Value.ToString()) / 1024d) / 1024d) / 1024d), 1);
                                                        }
                                                        catch (Exception)
                                                        {
                                                        }
                                                    }
                                                }

                                                ResultValue rv1 = null;
                                                // The mount state alone decides this entry's state
                                                // and whether it counts as ok.
                                                if (!mounted)
                                                {
                                                    rv1 = new ResultValue(ResultState.error);
                                                    oldMessage.AppendLine("ERROR: Not mounted");
                                                    result.State = ResultState.error;
                                                    rv1.addValue("Mounted", "no");
                                                }
                                                else
                                                {
                                                    inTestPFoldOk++;
                                                    rv1 = new ResultValue(ResultState.ok);
                                                    rv1.addValue("Mounted", "yes");
                                                }

                                                rv1.addValue("name", name);
                                                rv1.addValue("usedSpaceInGB", pfSize);
                                                rv1.addValue("LastFullBackup", strBackupTime);
                                                try
                                                {

                                                    rv1.addValue("LastFullBackupUTC", GetRFC822Date(lastBackup));
                                                }
                                                catch (Exception)
                                                {
                                                } // if no data is available
                                                rv1.addValue("MountedRAW", mounted.ToString());
                                                rv1.addValue("MountedOn:", mountedOnServer);
                                                // The size measurement below is set for every
                                                // selected public folder database, including -1 when
                                                // the size is unknown or skipped.
                                                pFoldOVData.Add(rv1);

                                                // measurement values
                                                result.MeasurementValues.setValue(name + " size in GB", pfSize);
                                                try
                                                {
                                                    JObject jName = new JObject();
                                                    jName.Add("Name", name);
                                                    jName.Add("LastBackup", strBackupTime);
                                                    jName.Add("Mounted:", mounted);
                                                    jName.Add("MountedOn:", mountedOnServer);
                                                    dbsJSONPubFold.Add(jName);
                                                }
                                                catch (Exception) { }

                                                oldMessage.AppendLine();
                                            }
                                        }

                                        if (pFoldOVData.Count > 0)
                                        {
                                            ResultValue pfOVVal = null;
                                            // Same rule as for mailbox databases: a single
                                            // unmounted public folder database makes the summary
                                            // and the overall result errors.
                                            if (inTestPFoldOk != pFoldOVData.Count)
                                            {
                                                result.State = ResultState.error;
                                                pfOVVal = new ResultValue(ResultState.error);
                                            }
                                            else
                                            {
                                                pfOVVal = new ResultValue(ResultState.ok);
                                            }
                                            pfOVVal.addValue("succCnt", inTestPFoldOk);
                                            pFoldOVData.ForEach(delegate (ResultValue item)
                                            {
                                                pfOVVal.addValue("items", item);
                                            });

                                            result.addValue("PubFoldInfo", pfOVVal);
                                        }

                                        try
                                        {
                                            // The combined JSON of mailbox and public folder
                                            // entries is built and appended only for virtual
                                            // targets, after several blank lines so it is
                                            // separated from the readable text.
                                            if (mbOvJSON != null && isVirtual)
                                            {
                                                mbOvJSON.Add("DBs", dbsJSON);
                                                mbOvJSON.Add("PFs", dbsJSONPubFold);
                                            }
                                        }
                                        catch (Exception) { }


                                        try
                                        {
                                            if (mbOvJSON != null && isVirtual)
                                            {
                                                oldMessage.AppendLine(Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
                                                oldMessage.AppendLine(mbOvJSON.ToString());
                                            }
                                        }
                                        catch (Exception) { }


                                    }
                                }


                            }
                            catch (Exception ex)
                            {
                                // Any failure while reading the parsed output, such as a missing
                                // key or a wrong JSON type, ends here with psProcessErr; values
                                // added before the failure stay in the result.
                                log4.Error("Exchange Database  powershell handle api results", ex);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.error;
                                result.addValue("psProcessErr", new ResultValue(ResultState.error));
                            }



                        }
                    }



                }
                else
                {
                    // Any state other than rejected or queued counts as a problem and returns
                    // protection while the count is 0, 1 or 2. Above that it becomes exPSError,
                    // and checkRequirements adds its diagnosis.
                    if (problemCount <= 2)
                    {
                        log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                        log4.Debug("counted problemcount because of an queue state problem (other)");
                        problemCount++;
                        result.State = ResultState.protection;
                        return result;
                    }
                    else
                    {
                        log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                        result.State = ResultState.error;
                        result.addValue("exPSError", new ResultValue(ResultState.error));
                        oldMessage.AppendLine("--No information via powershell available!!");

                        object[] remoteResult = checkRequirements(link, guid, server, username, password, domain, authMeth, result, oldMessage);
                        result = (Result)remoteResult[0];
                        oldMessage = (StringBuilder)remoteResult[1];
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions outside the parsing block, for example reading the script or
                // enqueueing, are reported as exPSError without touching problemCount.
                log4.Error("ExchangeDatabase in powerShell funcs", ex);
                result.State = ResultState.error;
                result.addValue("exPSError", new ResultValue(ResultState.error));
                oldMessage.AppendLine("--No information via powershell available!!");

            }

            return result;
        }

        /// <summary>
        /// Reads 'Database Size Limit' from the local machine's registry under the MSExchangeIS key
        /// for this server and the given database GUID. Returns true only when the value parses as
        /// an unsigned integer above 1024. A missing key, missing value or non-numeric value
        /// returns false, and so does exactly 1024.
        /// </summary>
        private bool isRegistryModified(string guid)
        {
            try
            {
                string keyPath = string.Format(@"SYSTEM\CurrentControlSet\Services\MSExchangeIS\{0}\Private-{1}", server, guid);
                RegistryKey key = null;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey(keyPath);
                    try
                    {
                        // A missing value yields string.Empty, so uint.Parse throws and the catch
                        // returns false; a missing key leaves key null, which also ends in that
                        // catch.
                        if ((uint.Parse(key.GetValue("Database Size Limit", string.Empty).ToString()) > 1024))
                        {

                            return true;
                        }
                        else
                        {

                            return false;
                        }
                    }
                    catch (Exception)
                    {

                        return false;
                    }
                }
                finally
                {
                    // The key is closed in finally so every return path releases it; errors while
                    // closing are ignored.
                    try
                    {
                        if (key != null)
                        {
                            key.Close();
                            key = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {

                return false;
            }
        }

        /// <summary>
        /// Runs PSRequirements.testForExchangeRequirements with the given connection settings and
        /// explains the outcome in the message and in a reqTestInfo value. Returns a two-element
        /// array: the Result and the builder, which callers must assign back. reqTestInfo is added
        /// in every branch.
        /// </summary>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, QuaneVex.DataTypes.Agents.Result result, System.Text.StringBuilder oldMessage)
        {
            object[] resultObj = new object[2];
            RequirementsResult rResult = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);

            ResultValue sub = new ResultValue();
            // When a requirement fails, each reported flag adds its own sub-value and message
            // line, so several causes can appear together; the overall state is set to error.
            if (!rResult.Fullfilled)
            {
                // an error occured (available or not) - this test does not provide any valuable data, if something went wrong
                result.State = ResultState.error;

                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                if (rResult.ScriptExecutionErr)
                {
                    sub.addValue("scriptExecErr", new ResultValue(ResultState.warning));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }

                if (rResult.CredentialErr)
                {
                    sub.addValue("credErr", new ResultValue(ResultState.error));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }

                if (rResult.RemoteHostNotAvailable)
                {
                    sub.addValue("hostNotAvail", new ResultValue(ResultState.error));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }

                if (rResult.AddInsNotLoadedOrFound)
                {
                    sub.addValue("modNotAvail", new ResultValue(ResultState.error));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }

                if (rResult.UnknownError)
                {
                    sub.addValue("unknown", new ResultValue(ResultState.error));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", sub);
            }
            else
            {
                // When all requirements pass, the state set by the caller is left unchanged and
                // only informational text is added.
                if (rResult.ScriptExecutionErr)
                {
                    //In all other cases where ScriptExecutionErr is true, "Requirement Test Failed" appears but here we need another string
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");

                    sub.addValue("scriptExecErr", new ResultValue(ResultState.warning));

                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", sub);
                }
                else
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    // successfull carries warning state because the run itself still failed even
                    // though every requirement test passed.
                    sub.addValue("successfull", new ResultValue(ResultState.warning));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: " );
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", sub);
                }

            }

            resultObj[0] = result;
            resultObj[1] = oldMessage;
            return resultObj;


        }

        /// <summary>
        /// returns wether the database is in the provided seelction of database (and if so is selected for output subsequentially
        /// </summary>
        /// <param name="chosenDB"></param>
        /// <param name="currDB"></param>
        /// <returns></returns>
        private bool dbInSelection(string chosenDB, string currDB)
        {
            bool result = false;

            try
            {

                // A multi-database selection is joined with '|,|' and may quote names. Example:
                // '"DB01"|,|"DB02"' splits into '"DB01"' and '"DB02"', and after removing quotes
                // 'DB02' matches. Comparison is exact and case-sensitive.
                if (chosenDB.Contains("|,|"))
                {
                    string[] splitted = chosenDB.Split(new string[] { "|,|" }, StringSplitOptions.None);

                    foreach (string entry in splitted)
                    {
                        if (entry.Replace("\"", "") == currDB)
                        {
                            result = true;
                        }
                    }
                }
                else
                {
                    // A single selection matches after removing quotes, or when it is exactly
                    // 'AllDbs'; callers already skip this method when 'AllDbs' appears anywhere.
                    if (chosenDB.Replace("\"", "") == currDB || chosenDB == "AllDbs")
                    {
                        result = true;
                    }
                }

            }
            catch (Exception)
            {
            }

            return result;
        }
        #endregion



        #region The Database-Function
        // the V2 version of the exchangeAgents
        public Dictionary<string, string> getDatabasesV2(string guid, string username, string password, string domain, string servername, string auth, IContainerLink link)
        {
            // Lists database names with their mount state for choosing databases. Missing
            // credentials on 2013 or later, and any other failure, surface as one generic
            // exception. An unsupported or undetected version has no matching case and returns an
            // empty dictionary.
            Dictionary<string, string> result = new Dictionary<string, string>();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMeth = auth;

            try
            {

                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }

                bool remote = false;

                // we detect if some data we need to do remote is not submitted - even if  target machine is a localhost
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    if (exchangeVersion >= 2013)
                    {
                        throw new Exception("For the new Exchange systems (from 2013 and above) authentication is required!!");
                    }
                }
                else
                {
                    remote = true;
                }

                switch (exchangeVersion)
                {
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:

                        // useRemotePowerShell is only set true here, never cleared, so a previous
                        // remote setting on this instance stays in effect.
                        if (remote)
                        {
                            useRemotePowerShell = true;
                        }

                        // The list method may fill the server field with the local host name and
                        // replaces oldMessage with the builder from getErrorMsg.
                        result = getExchangeDatabasesFromPowerShell(link, guid);
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exchange Database funcs v2, getList", ex);
                throw new Exception("Unknown error occured while receiving our Exchange databases!");
            }

            return result;
        }
        #endregion

        // having a look at the provided logs
        private Result getErrorsFromWMI(Result result)
        {
            // Queries the local Application event log through WMI for events 9688, 9689 and 9175
            // of EventType 1 or 2 from the last 24 hours. 9688 and 9689 set ex2003StorEvent, any
            // other returned code (only 9175 can match the query) sets ex2003InfoStorEvent, and
            // either makes the result an error. The text is built in a local builder that shadows
            // the field, then appended to this.oldMessage under an 'Event Log errors' heading.
            System.Text.StringBuilder oldMessage = new System.Text.StringBuilder();
            ManagementScope scope = new ManagementScope(@"root\cimv2");

            scope.Connect();
            // WMI compares TimeGenerated as a DMTF date-time string, so the cutoff of one day ago
            // is converted to that format.
            string dateInQuestion = ManagementDateTimeConverter.ToDmtfDateTime((DateTime.Now).AddDays(-1));


            ObjectQuery query = new ObjectQuery("SELECT EventCode,EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND (EventCode =9688 OR EventCode=9689 OR EventCode=9175) AND (EventType =1 OR EventType =2) AND TimeGenerated > '" + dateInQuestion + "'");

            bool excStoreThreshold = false;
            bool exInfoStoreThreshold = false;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject result2 in searcher.Get())
                {
                    string esentCode = result2["EventCode"].ToString();

                    if (esentCode == "9688" || esentCode == "9689")
                    {
                        excStoreThreshold = true;
                    }
                    else
                    {
                        exInfoStoreThreshold = true;
                    }

                }
            }

            if (excStoreThreshold)
            {
                result.State = ResultState.error;
                result.addValue("ex2003StorEvent", new ResultValue(ResultState.error));
                oldMessage.AppendLine("Storagegroup Database Thresshold reached (event in the last 24 hours occured). Please check your storages groups to prevent dismount.");
            }

            if (exInfoStoreThreshold)
            {
                result.State = ResultState.error;
                result.addValue("ex2003InfoStorEvent", new ResultValue(ResultState.error));
                oldMessage.AppendLine("An information or mailbox store problem has occured in the last 24 hours. Please make sure all databases are mounted!");
            }



            // The local builder is non-empty only when at least one flag was set, so the heading
            // is written only with findings.
            if (oldMessage.ToString() != string.Empty)
            {
                result.State = ResultState.error;
                this.oldMessage.AppendLine();
                this.oldMessage.AppendLine("Event Log errors");
                this.oldMessage.AppendLine("------------------------------------");

                this.oldMessage.AppendLine(oldMessage.ToString());
            }
            return result;

        }

        private long getDirectorySize(DirectoryInfo info)
        {
            // Sums the lengths of the files directly in the folder, not in subfolders, on top of a
            // starting value of 1. An enumeration failure returns the total reached so far.
            long totalSize = 1;
            try
            {
                foreach (FileInfo fi in info.GetFiles())
                {
                    totalSize = totalSize + fi.Length;
                }
            }
            catch (Exception)
            {


            }
            return totalSize;
        }

        /// <summary>
        /// Finds this Exchange server's object in the Active Directory configuration partition and
        /// maps its serialNumber text to a code: 2003, 2007, 2010, 2013, 2014, or -1 when nothing
        /// matches.
        /// </summary>
        public int getExchangeServerVersion()
        {
            int result = -1;
            string versionString = "";

            try
            {
                // Requires the machine to belong to a domain; if this or any LDAP step throws, the
                // fallback version string below is used instead.
                string domainName = Domain.GetCurrentDomain().ToString();

                using (DirectoryEntry rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", domainName)))
                using (DirectoryEntry configRoot = new DirectoryEntry(string.Format("LDAP://{0}/{1}", domainName, rootDSE.Properties["configurationNamingContext"].Value.ToString())))
                using (DirectorySearcher searcher = new DirectorySearcher(configRoot, "(&(objectClass=msExchExchangeServer))"))
                {
                    SearchResultCollection results = searcher.FindAll();

                    log4.Debug("ad detection results: " + results.Count.ToString());

                    foreach (var item in results)
                    {
                        var resultEntry = (item as SearchResult).GetDirectoryEntry();
                        // With a server set, only its first DNS label is compared,
                        // case-insensitively, so 'EX01.S' matches the object named 'EX01'. Without
                        // one, the local host name is compared. The first match wins; no match
                        // leaves versionString empty and the result -1.
                        if (server != string.Empty)
                        {
                            // server has been set manually (we want to compare with the servername for the info)
                            if (resultEntry.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                            {
                                versionString = resultEntry.Properties["serialNumber"].Value.ToString();
                                log4.Debug("versionString bitch: " + versionString);
                                break;
                            }
                        }
                        else if (resultEntry.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                        {
                            versionString = resultEntry.Properties["serialNumber"].Value.ToString();
                            log4.Debug("versionString bitch: " + versionString);
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Error("Exchange Health, server Version detection error :'(", ex);
                // The fallback contains '8.3', so a failed detection produces 2007.
                versionString = "8.3.083.6";
            }


            try
            {
                try
                {
                    // Anything from the first '(' on is dropped so only the leading version text
                    // is matched.
                    if (versionString.Contains("("))
                    {
                        versionString = versionString.Remove(versionString.IndexOf("("));
                    }
                }
                catch (Exception)
                {
                }

                // cannot use starts with because we do not have a release number etc in the becoming string
                if (versionString.Contains("6.5"))
                {
                    // Branches are tried in order with Contains, so the first matching fragment
                    // decides. Example: 'Version 15.1 ' contains '15.1' and gives 2013; strings
                    // with 16.0 to 16.3 give 2014.
                    result = 2003;

                }
                else if (versionString.Contains("8.0") || versionString.Contains("8.1") || versionString.Contains("8.2") || versionString.Contains("8.3"))
                {
                    result = 2007;
                }
                else if (versionString.Contains("14.0") || versionString.Contains("14.1") || versionString.Contains("14.2") || versionString.Contains("14.3"))
                {
                    result = 2010;
                }
                else if (versionString.Contains("15.0") || versionString.Contains("15.1") || versionString.Contains("15.2") || versionString.Contains("15.3"))
                {
                    result = 2013;
                }
                else if (versionString.Contains("16.0") || versionString.Contains("16.1") || versionString.Contains("16.2") || versionString.Contains("16.3"))
                {
                    result = 2014;
                }
                else
                {
                    result = -1;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// converts a timedate to an RFC822 string
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        private static string GetRFC822Date(DateTime date)
        {
            // Uses the local offset at the current moment, not at the given date, and only its
            // whole Hours part. Example: -5 hours becomes '-05' and then '-0500'; +2 becomes '+02'
            // and then '+0200'.
            int offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Hours;
            string timeZone = "+" + offset.ToString().PadLeft(2, '0');
            if (offset < 0)
            {
                int pos_offset = offset * -1;
                timeZone = "-" + pos_offset.ToString().PadLeft(2, '0');
            }

            // The zone text goes into the custom format string; '+', '-' and digits are not
            // DateTime format specifiers, so they appear literally after the time.
            string dateString = date.ToString("ddd, dd MMM yyyy HH:mm:ss " + timeZone.PadRight(5, '0'));
            return dateString;
        }

    }
}
