/*
 * Runs an Exchange health check. It sends an embedded PowerShell script to a container link, waits
 * for the script's JSON output, and turns each test section into ResultValue entries, a result
 * state and a text message on a Result. getExchangeHealthV2 is the entry point: it copies its
 * settings into instance fields, detects the Exchange version once through Active Directory, and
 * chooses a local or remote shell depending on whether credentials were given. It then calls
 * getExchangeInformationFromPowerShell and afterwards restartHelper, which retries failed runs.
 * The fields problemCount, oldMessage, server, useRemotePowerShell and exchangeVersion carry state
 * between these methods and across successive calls, so calls on one instance are not independent
 * of each other. When PowerShell yields nothing usable, checkRequirements runs a separate
 * requirement test to explain why. getCertificates reuses the same credential and server handling
 * to list certificate thumbprints.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;

namespace QuaneVex.Agents.ExchangeHealthAgent
{
    /// <summary>
    /// ExchangeHealthFunctions
    /// </summary>
    /// <remarks>
    /// Funcs class for the ExchangeHealthAgent service
    /// wrapped in a funcs class for eas(ier) unit testing.
    /// </remarks>
    class ExchangeHealthFuncs
    {
        #region "private properties"

        /// <summary>
        /// Lowercase Windows service names, matched against ServiceController.ServiceName.ToLower()
        /// in getExchangeServicesFor2003. They must stay lowercase or the switch there will not
        /// match them.
        /// </summary>
        private const string _EVENT = "msexchangees";
        private const string _IMAP4 = "imap4svc";
        private const string _INFORMATION_STORE = "msexchangeis";
        private const string _MTA_STACKS = "msexchangemta";
        private const string _ROUTING_ENGINE = "resvc";
        private const string _SYSTEM_ATTENDANT = "msexchangesa";
        private const string _SIMPLE_MAIL = "smtpsvc";
        private const string _POP3 = "pop3svc";
        /// <summary>
        /// Matched on its own in getExchangeServicesFor2003 and reported there only as INFO, so it
        /// never changes the result state.
        /// </summary>
        private const string _MANAGEMENT = "msexchangemgmt";

        /// <summary>
        /// The logger is keyed to the ExchangeHealthAgent type rather than to this class, so these
        /// entries appear under that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeHealthAgent));
        /// <summary>
        /// Detected Exchange version year: 2003, 2007, 2010, 2013 or 2014, or -1 for not detected
        /// or not recognized. A value other than -1 is cached for the life of the instance and
        /// shared by getExchangeHealthV2 and getCertificates. A -1 result is detected again on the
        /// next call.
        /// </summary>
        private int exchangeVersion = -1;
        /// <summary>
        /// These check flags are overwritten from the parameters on every getExchangeHealthV2 call.
        /// Their initializers only matter before the first such call on an instance.
        /// </summary>
        private bool ignorePublicFolder = false;
        private bool ignoreValidationCert = false;
        private bool ignoreSBSMigrationFault = true;
        private bool ignoreReplication = false;
        private bool ignoreContentIndex = false;
        private bool ignoreServiceComponentState = false;
        private bool doBackpressureCheck = false;
        private bool doExchangeDBCheck = true;
        /// <summary>
        /// When true, the WebServices connectivity section is skipped entirely, whatever the ignore
        /// list holds.
        /// </summary>
        private bool externalIPNotReachable = false;
        private bool alertMissingTestUser = true;
        private bool isLocalExchange = true;
        private bool useRemotePowerShell = false;
        /// <summary>
        /// Thumbprints to watch for expiry, parsed from the settings string on each health call. An
        /// empty list skips the certificate section.
        /// </summary>
        private List<string> monitoredCertificates = new List<string>();
        /// <summary>
        /// Test names, as they appear as the first property of each Tests item, whose sections are
        /// skipped. Matching uses List.Contains, which is exact and case-sensitive.
        /// </summary>
        private List<string> ignoredExtendedChecks = new List<string> { };
        /// <summary>
        /// Minimum remaining days before a monitored certificate is flagged. The certificate
        /// section turns it into a TimeSpan.
        /// </summary>
        private int certMinDays = 7;

        /// <summary>
        /// Connection settings stored by getExchangeHealthV2 and getCertificates and read back by
        /// restartHelper and checkRequirements. When server is empty, it may be replaced with the
        /// local name during a run and then keeps that value for later calls.
        /// </summary>
        private string username;
        private string password;
        private string domain;
        private string server;
        private string authMethod;
        /// <summary>
        /// Consecutive PowerShell failures, kept across calls. A value of 1 or 2 makes
        /// restartHelper kill the shell and rerun the script; 3 or more stops retries. Success, a
        /// full queue, an exception, or a failure past the limit resets it to 0.
        /// </summary>
        private int problemCount;
        /// <summary>
        /// Incremented once per getExchangeHealthV2 call and used only in debug log lines, so that
        /// log entries from different cycles can be told apart.
        /// </summary>
        private int executionCycle;

        /// <summary>
        /// The text message being built for the current check. Helpers hand back a possibly
        /// different builder inside an object array, so callers reassign this field rather than
        /// keep their own reference.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        #region "Public Funcs"

        /// <summary>
        /// get exchange Health sensor
        /// </summary>
        /// <remarks>
        /// This method collects all the exchange health information needed
        /// </remarks>
        /// <param name="ignorePublic">Ignore public folders</param>
        /// <param name="ignoreValidationError">ignore.</param>
        /// <param name="ignoreReplication">ignore Replication errors.</param>
        /// <param name="ignoreSBSMigrationFault">ignore SBS Migration Faults</param>
        /// <param name="checkBackPressure">Check for backpressure</param>
        /// <returns>Result Object with all the information</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeHealthV2(bool ignorePublic, bool ignoreValidationError, bool ignoreSBSMigrationFault, bool doExchangeDBCheck, bool checkBackPressure, bool ignoreReplication, bool ignoreContentIndex, bool ignoreServiceComponentState, bool externalIPNotReachable, string ignoredExtendedChecks, string monitoredCertificatesRAW, int certMinDays, bool alertMissingTestUser, bool isLocalExchange, bool isVirtual,
            int interval, string guid, string username, string password, string domain, string servername, string auth, IContainerLink link, Result result)
        {
            // Counted before anything can fail, so every call, including the early returns, gets
            // its own cycle number in the logs.
            executionCycle++;

            // A fresh builder per call keeps text from the previous cycle out of this result's
            // Message.
            oldMessage = new StringBuilder();

            // Stored in fields because restartHelper and checkRequirements read the connection
            // values from there instead of taking them as arguments.
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            // Reset to local on every call. It is switched to remote further down only when
            // username, password and domain are all non-empty.
            this.useRemotePowerShell = false;

            // Creates a MeasurementValues object with an undefined unit only when the incoming
            // Result has none; an existing one is kept as it is.
            if (result.MeasurementValues == null)
                result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.UNDEFINED);

            // Any exception not caught by the inner blocks ends here. It turns the whole result
            // UNKNOWN and adds an unknownErr value, while the message lines written so far are
            // kept.
            try
            {
                // Copying the settings into fields lets restartHelper rerun the script with the
                // same options without receiving them again.
                this.ignorePublicFolder = ignorePublic;
                this.ignoreValidationCert = ignoreValidationError;
                this.ignoreSBSMigrationFault = ignoreSBSMigrationFault;
                this.doExchangeDBCheck = doExchangeDBCheck;
                this.ignoreReplication = ignoreReplication;
                this.ignoreContentIndex = ignoreContentIndex;
                this.ignoreServiceComponentState = ignoreServiceComponentState;
                this.doBackpressureCheck = checkBackPressure;
                this.externalIPNotReachable = externalIPNotReachable;
                // Both lists arrive as raw strings and are parsed into List<string> by
                // OCCRemoteListParser. Later sections compare the entries by exact string match.
                this.ignoredExtendedChecks = OCCRemoteListParser.parseRemoteList(ignoredExtendedChecks);
                this.monitoredCertificates = OCCRemoteListParser.parseRemoteList(monitoredCertificatesRAW);
                this.certMinDays = certMinDays;
                this.isLocalExchange = isLocalExchange;
                this.alertMissingTestUser = alertMissingTestUser;

                if (exchangeVersion == -1) //-1 -> autodetect I know -_-  bad style.
                {
                    exchangeVersion = getExchangeServerVersion();
                }

                //2014 is a preview version. Since its normally not in use we won't support it and will ignore contentIndex
                if (exchangeVersion == 2014)
                {
                    // This assigns the parameter, which shadows the field of the same name. The
                    // call into getExchangeInformationFromPowerShell below therefore receives
                    // true, while the field keeps the value copied earlier.
                    ignoreContentIndex = true;
                }

                // Set only when all three credential values are non-empty. It decides between a
                // local and a remote shell.
                bool hasCredentials = false;

                // The comparison is against string.Empty, so a null value does not count as
                // missing and leads into the branch that sets hasCredentials.
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    // Without credentials, 2013 and later, including 2014, stop here with authReq.
                    // 2007 and 2010 continue with a local shell.
                    if (exchangeVersion >= 2013)
                    {
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.UNKNOWN));
                        result.Message = oldMessage.ToString();
                        // This early return sets Message itself, because the assignment at the end
                        // of the method is skipped.
                        return result;
                    }
                }
                else
                {
                    hasCredentials = true;
                }


                // Only the years listed here run the PowerShell check. 2003, and -1 from an
                // unrecognized AD version string, land in default and are reported as unsupported
                // without running any script.
                switch (exchangeVersion)
                {
                    //Exchange Server 2007
                    case 2007:
                    //Exchange Server 2010
                    case 2010:
                    //Exchange Server 2013
                    case 2013:
                    case 2014:
                        try
                        {
                            // Defaults to a local shell and is switched to remote only when
                            // credentials were supplied.
                            ShellType shellType = ShellType.LOCAL;

                            bool credCheckOK = true;

                            if (hasCredentials)
                            {
                                // The field is set as well as the local shellType, because
                                // getExchangeInformationFromPowerShell and restartHelper read the
                                // field to choose their argument sets and which shell to kill.
                                useRemotePowerShell = true;
                                shellType = ShellType.REMOTE;
                                try
                                {
                                    // Credentials are validated against the domain before any
                                    // script is queued, so wrong credentials are reported at once
                                    // instead of after a PowerShell run.
                                    if (!QuaneVex.Utilities.SecurityTools.validateCredentials(domain, username, password))
                                    {
                                        oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                        oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                        //working and returing, so ExchangMulti does not ignore the problem
                                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                        result.addValue("credErr", new ResultValue(ResultState.UNKNOWN));
                                        credCheckOK = false;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // An exception during validation is only logged. credCheckOK
                                    // stays true, so the PowerShell run still goes ahead.
                                    log4.Error("Exchange userAuth", e);
                                }
                            }

                            // When validation failed, neither the script nor the retry logic runs,
                            // and the result keeps the UNKNOWN state and credErr value set above.
                            if (credCheckOK)
                            {
                                // Runs the script once. On a transient failure it leaves
                                // problemCount at 1 or 2, and the restartHelper call that follows
                                // turns that into retries.
                                result = getExchangeInformationFromPowerShell(exchangeVersion, ignoreValidationError, ignoreSBSMigrationFault, doExchangeDBCheck, checkBackPressure, ignoreContentIndex, ignoreServiceComponentState, this.ignoredExtendedChecks, this.alertMissingTestUser, this.isLocalExchange, isVirtual, interval, guid, link, shellType, result);
                                //RESTART HELP
                                result = restartHelper(shellType, link, useRemotePowerShell, isVirtual, guid, interval, result);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from this branch are only logged. The result keeps
                            // whatever state it had, and the message built so far is still
                            // attached at the end.
                            log4.Error("Exchange 2007+, 2010+ wrapper", e);
                        }
                        break;
                    default:
                        // An unsupported version is reported UNKNOWN with an exNotSuppVers value,
                        // and no PowerShell work is done.
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2007 and above");
                        result.addValue("exNotSuppVers", new ResultValue(ResultState.UNKNOWN));

                        break;
                }

            }
            catch (Exception e)
            {
                // The exception goes to the log only. The message keeps its earlier lines and
                // gains one generic line.
                log4.Error("Exchange Health funcs v2, main error", e);
                this.oldMessage.AppendLine("Unknown error occured while executing our Exchange Health check!");
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("unknownErr", new ResultValue(ResultState.UNKNOWN));
            }

            // Message is read from the field, which restartHelper or checkRequirements may have
            // replaced with a new builder during the call.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Retries the PowerShell check while problemCount is 1 or 2. Each round rebuilds the shell
        /// init arguments, waits 60 s, kills the local or remote shell, waits 30 s, clears the
        /// result and runs getExchangeInformationFromPowerShell again. The loop ends once that call
        /// leaves problemCount at 0 or above 2. Trace for repeated timeouts: the first run goes
        /// 0→1, the first retry 1→2 and the second retry 2→3, which ends the loop. That gives at
        /// most two retries per cycle, each with at least 90 seconds of sleeping.
        /// </summary>
        private Result restartHelper(ShellType shellType, IContainerLink link, bool useRemote, bool isVirtual, string guid, int interval, Result result)
        {
            // problemCount is kept across calls, so a count left at 3 or more by an earlier cycle
            // means no retry here. It only drops back to 0 through the reset branches in
            // getExchangeInformationFromPowerShell.
            while (problemCount == 1 || problemCount == 2)
            {
                // Built from the same fields and the same rules as in
                // getExchangeInformationFromPowerShell, so KillPowerShell receives the values the
                // script run was started with.
                ExchPSInitArgs initArgs = new ExchPSInitArgs();

                initArgs.AuthenticationMethod = authMethod;
                initArgs.Domain = domain;
                // The password goes through PowerShellAPI.Encrypt before it is placed in the init
                // arguments, as in the main run.
                initArgs.Password = PowerShellAPI.Encrypt(password);

                // The machine's DNS domain, used as the suffix for a bare server name.
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;

                // A server name that ends neither in "." plus the domain nor in the DNS domain is
                // qualified. For example, server "ex01", domain "CORP" and DNS domain "corp.local"
                // give "ex01.corp.local". An empty DNS domain makes EndsWith("") true, so the name
                // is kept unchanged.
                if (!server.EndsWith("." + domain) && !server.EndsWith(domainName))
                {
                    log4.Debug(server + "." + domainName);
                    initArgs.Servername = server + "." + domainName;
                }
                else
                {
                    initArgs.Servername = server;
                }

                initArgs.Username = username;

                // Waits a full minute before killing the shell. Together with the 30 s wait below,
                // each retry round blocks the calling thread for at least 90 seconds before the
                // script is queued again.
                Thread.Sleep(60000);

                // Uses the useRemotePowerShell field, not the useRemote parameter, to set
                // UseRemote and to choose which shell type to kill.
                if (useRemotePowerShell)
                {
                    initArgs.UseRemote = 1;

                    // Asks the link to kill the remote shell described by these arguments before
                    // the script is queued again.
                    link.KillPowerShell(initArgs, ShellType.REMOTE);
                    log4.Debug("Exchange Health is killing the deamon");
                    log4.Debug("problemCount is " + problemCount);
                }
                else
                {
                    initArgs.UseRemote = 0;

                    link.KillPowerShell(initArgs, ShellType.LOCAL);
                }

                // A second pause, after the kill and before the rerun.
                Thread.Sleep(30000);
                // Clearing the result and replacing oldMessage means the retry reports only its
                // own values and text, not those of the failed pass.
                result.Clear();

                oldMessage = new StringBuilder();

                // Every option is read from the fields set by getExchangeHealthV2, not from that
                // method's original parameters.
                result = getExchangeInformationFromPowerShell(exchangeVersion, this.ignoreValidationCert, this.ignoreSBSMigrationFault, this.doExchangeDBCheck, this.doBackpressureCheck, this.ignoreContentIndex, this.ignoreServiceComponentState, this.ignoredExtendedChecks, this.alertMissingTestUser, this.isLocalExchange, isVirtual, interval, guid, link, shellType, result);
            }

            // Returns the result of the last pass. When the loop body never runs, the result
            // passed in comes back untouched.
            return result;
        }

        /// <summary>
        /// Queues the embedded ExchangeHealth.ps1 script on the container link, waits up to 20
        /// minutes for it, and converts the JSON output into ResultValue entries and message lines.
        /// Transient failures (timeout, error state, empty or remoting-transport output, null
        /// object, empty server info, unexpected queue state) increment problemCount and return
        /// ERROR while the count is at most 2. Past that limit, the null-object, empty-server-info
        /// and queue-state cases report UNKNOWN and run checkRequirements. Success, a full queue or
        /// an exception reset problemCount to 0.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(int version, bool ignoreValidationError, bool ignoreSBSMigrationFault, bool doExchangeDBCheck, bool doBackpressureCheck, bool ignoreContentIndex, bool ignoreServiceComponentState, List<string> ignoredExtendedChecks, bool alertMissingTestUser, bool isLocalExchange, bool isVirtual, int interval, string guid, IContainerLink link, ShellType shellType, Result result)
        {
            // fqdn appears in the server info output. It stays empty when the lookup below throws,
            // because that exception is swallowed.
            String fqdn = "";
            String domainname = "";

            try
            {
                // The machine's DNS domain, reused below to qualify the server name.
                domainname = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string serverName = Dns.GetHostName();
                // Appends the domain only when the host name does not already contain it: host
                // "ex01" with domain "corp.local" gives "ex01.corp.local". An empty domain is
                // contained in every string, so the bare host name is used.
                if (!serverName.Contains(domainname))
                {
                    fqdn = serverName + "." + domainname;
                }
                else
                {
                    fqdn = serverName;
                }
                // A configured server is kept. An empty one is replaced in the field by the local
                // FQDN, so later calls and restartHelper see that name.
                if (server != String.Empty)
                {
                    serverName = server;
                }
                else
                {
                    this.server = fqdn;
                }
            }
            catch (Exception) { }
            

            // Errors while building arguments, queuing or waiting fall through to the outer catch,
            // which resets problemCount and reports UNKNOWN.
            try
            {
                // The script bytes are read from the assembly's embedded resources on every call.
                var bytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeHealthAgent.ExchangeHealth.ps1"));

                // localArgs become script parameters, while initArgs describe the shell session.
                // In remote mode the credentials go into both.
                Dictionary<string, object> localArgs = new Dictionary<string, object>();
                ExchPSInitArgs initArgs = new ExchPSInitArgs();

                initArgs.AuthenticationMethod = authMethod;
                initArgs.Domain = domain;
                initArgs.Password = PowerShellAPI.Encrypt(password);

                // Same qualification rule as in restartHelper. Only initArgs gets the qualified
                // name; localArgs below receives the server value as configured.
                if (!server.EndsWith("." + domain) && !server.EndsWith(domainname))
                {
                    log4.Debug(server + "." + domainname);
                    initArgs.Servername = server + "." + domainname;
                }
                else
                {
                    initArgs.Servername = server;
                }

                initArgs.Username = username;

                if (useRemotePowerShell)
                {
                    initArgs.UseRemote = 1;
                    // Flags reach the script as the integers 1 or 0, not as booleans.
                    localArgs.Add("UseRemote", 1);
                    localArgs.Add("user", username);
                    localArgs.Add("pass", PowerShellAPI.Encrypt(password));
                    localArgs.Add("domain", domain);
                    localArgs.Add("servername", server);
                }
                else
                {
                    // A local run passes only the flag; no credentials go to the script.
                    initArgs.UseRemote = 0;
                    localArgs.Add("UseRemote", 0);
                }


                //adding version info
                initArgs.ExchangeVersion = exchangeVersion;

                // ignorePublicFolder and ignoreReplication come from fields, while the SSL flag
                // comes from the parameter. restartHelper passes the matching field for that
                // parameter, so both paths send the same values.
                if (ignorePublicFolder)
                    localArgs.Add("ignorePublicFolder", 1);
                else
                    localArgs.Add("ignorePublicFolder", 0);

                if (ignoreValidationError)
                    localArgs.Add("ignoreSSLValidation", 1);
                else
                    localArgs.Add("ignoreSSLValidation", 0);

                if (ignoreReplication)
                    localArgs.Add("ignoreReplication", 1);
                else
                    localArgs.Add("ignoreReplication", 0);

                // The detected version year is passed both in initArgs and as the versionInfo
                // script parameter.
                localArgs.Add("versionInfo", exchangeVersion);

                // The wait event is created unsignalled before enqueuing, and the wait below
                // blocks on it. TimeoutInMinutes is 5, while the wait itself allows up to 20
                // minutes.
                PSResult psResult = new PSResult();
                psResult.WaitEvent = new ManualResetEvent(false);
                psResult.TimeoutInMinutes = 5;
                // From here on, the PSResult returned by EnqueuePowerShell is used. Its
                // CurrentState tells whether the job was accepted, rejected because the queue was
                // full, or something else.
                psResult = link.EnqueuePowerShell(guid, bytes, localArgs, initArgs, shellType, psResult);

                log4.Debug("Ex Health: Queue Status: " + psResult.CurrentState.ToString() + ", cycle: " + executionCycle);

                // A full queue is reported as ERROR and resets problemCount, so no restart is
                // triggered for it.
                if (QueueStatus.QUEUE_FULL == psResult.CurrentState)
                {
                    // No message line is added, so for this cycle Message holds only what earlier
                    // steps wrote.
                    result.State = DataTypes.Agents.ResultState.ERROR;
                    problemCount = 0;
                    return result;
                }
                else if (QueueStatus.OK == psResult.CurrentState)
                {
                    try
                    {
                        // Any exception from reading or logging the estimate is ignored, so the
                        // wait below still happens.
                        log4.Debug("Estimated waiting time in minutes is: " + psResult.EstimatedWaitingTime);
                    }
                    catch (Exception) { }

                    // Waits at most 1000 × 60 × 20 = 1,200,000 ms, that is 20 minutes. A timeout
                    // is turned into the TIMEOUT state, so it is handled the same way as an error
                    // state reported by the queue.
                    if (!psResult.WaitEvent.WaitOne((1000 * 60 * 20), true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        psResult.CurrentState = QueueStatus.TIMEOUT;
                    }

                    // ERROR and TIMEOUT always count as a problem. The timeout text is only added
                    // when problemCount is already 2 or more, which is on the third consecutive
                    // failure; the first two stay silent and leave the retry to restartHelper.
                    if (psResult.CurrentState == QueueStatus.ERROR || psResult.CurrentState == QueueStatus.TIMEOUT)
                    {
                        if (problemCount >= 2)
                        {
                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                            log4.Error("ExchangeHealthAgent, PowerShell result is: " + psResult.CurrentState.ToString());
                            this.oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.UNKNOWN));
                        }

                        //This is to ensure that whoever gets here. If the Sensor is called on exit exchange
                        //It gets jiggy -  the old powerShell thats called was somehow corrupted
                        //Thats it. No real analysis. But it works
                        log4.Debug("counted problemcount because of currentState");
                        // This branch increments with no upper check, unlike the other branches,
                        // which first test problemCount <= 2.
                        problemCount += 1;
                    }
                    else
                    {
                        // The raw JSON text returned by the script.
                        var jsonResult = psResult.Result;

                        log4.Debug("Exchange FULL RESULT:" + jsonResult);

                        //restart PowerShell if something goes wrong now!
                        if (string.IsNullOrEmpty(jsonResult) || (jsonResult.Contains("OperationStopped") && jsonResult.Contains("PSRemotingTransportException")))
                        {
                            // Empty output, or output that mentions both OperationStopped and
                            // PSRemotingTransportException, counts as a problem while problemCount
                            // is at most 2. After that the check falls through, the counter is
                            // reset, and the output is parsed like any other.
                            if (problemCount <= 2)
                            {
                                log4.Debug("counted problemcount because of problems in result, cycle:" + executionCycle);
                                problemCount += 1;
                                result.State = ResultState.ERROR;
                                return result;
                            }
                        }

                        // Reaching this point ends the failure streak, so restartHelper stops
                        // looping.
                        problemCount = 0;

                       // getErrorMsg returns an object array holding the Result and the
                       // StringBuilder. Both are taken back, because either may be a different
                       // instance from the one passed in.
                       var parseResult= PScriptFuncs.getErrorMsg(jsonResult, result, oldMessage, alertMissingTestUser);
                       result = (Result)parseResult[0];
                       oldMessage = (StringBuilder)parseResult[1];

                        // Detailed parsing happens only when getErrorMsg left the state OK.
                        // Otherwise the result keeps the state and text that getErrorMsg set.
                        if (result.State == ResultState.OK)
                        {
                            try
                            {
                                // A null object from the conversion is handled below the same way
                                // as missing output.
                                SimplePSObject resultPsObj = PowerShellAPI.convertJSONToSimpleObject(jsonResult);

                                if (result.State == ResultState.OK)
                                {
                                    if (resultPsObj == null)
                                    {
                                        // Same rule as for empty output: ERROR while problemCount
                                        // is at most 2, then a final UNKNOWN with a requirement
                                        // check.
                                        if (problemCount <= 2)
                                        {
                                            log4.Debug("counted problemcount because of resultPsObj was null, cycle:" + executionCycle);
                                            problemCount += 1;
                                            result.State = ResultState.ERROR;
                                            return result;
                                        }

                                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                        result.addValue("exPSError", new ResultValue(ResultState.UNKNOWN));
                                        this.oldMessage.AppendLine("--No information via powershell available!!");
                                        // checkRequirements runs a separate script to explain the
                                        // failure. It returns the Result and message builder,
                                        // which replace the current ones.
                                        var reqCheckparseResult = this.checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                                        result = (Result)reqCheckparseResult[0];
                                        this.oldMessage = (StringBuilder)reqCheckparseResult[1];
                                    }
                                    else
                                    {
                                        // When getErrorMsg added the hint about creating a test
                                        // user and alerting on it is enabled, the result is raised
                                        // to UNKNOWN even if every test passes. The single &
                                        // evaluates both sides but gives the same outcome as &&.
                                        if (oldMessage.ToString().Contains("For additional tests you can create an test user account according to this") & alertMissingTestUser)
                                        {
                                            result.State = ResultState.UNKNOWN;
                                        }

                                        // extraData holds the script's JSON object. It is turned
                                        // back into a string and parsed with Newtonsoft, so the
                                        // sections can be read as JObject and JArray.
                                        JObject resultJObject = JObject.Parse(((QuaneVex.PowerShell.API.Json.JToken)resultPsObj.extraData).ToJsonString());

                                        // Only the first serverInfo entry is used. A missing or
                                        // empty array throws here and ends in the processing-error
                                        // catch at the end.
                                        JObject serverInfoJObject = (JObject)((JArray)resultJObject["serverInfo"])[0];

                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");
                                        // An INFO value with Roles, FQDN and Version, plus
                                        // shortVers and versionDet when they can be derived.
                                        ResultValue myServInfoVal = new ResultValue(DataTypes.Agents.ResultState.INFO);
                                        myServInfoVal.addValue("Roles", ((JValue)serverInfoJObject["roles"]).Value.ToString());
                                        myServInfoVal.addValue("FQDN", fqdn);
                                        myServInfoVal.addValue("Version", ((JValue)serverInfoJObject["version"]).Value.ToString());

                                        try
                                        {
                                            // For example, "Version 15.1 (Build 2507.6)" becomes "
                                            // 15.1 (Build 2507.6)", and the trimmed text before
                                            // "(" gives "15.1". Without a "(", IndexOf returns -1,
                                            // Substring throws, and shortVers is left out.
                                            var versionString = ((JValue)serverInfoJObject["version"]).Value.ToString().Replace("Version", "");
                                            var shortVersion = versionString.Substring(0, versionString.IndexOf("(")).Trim();
                                            myServInfoVal.addValue("shortVers", shortVersion);
                                        }
                                        catch (Exception) { }

                                        oldMessage.AppendLine("FQDN:" + fqdn);
                                        oldMessage.AppendLine("Roles:" + ((JValue)serverInfoJObject["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)serverInfoJObject["version"]).Value.ToString());

                                        try
                                        {
                                            // versionDet is optional in the script output. If it
                                            // is absent, or reading it fails, only these two
                                            // additions are skipped.
                                            if (serverInfoJObject.ContainsKey("versionDet"))
                                            {
                                                myServInfoVal.addValue("versionDet", ((JValue)serverInfoJObject["versionDet"]).Value.ToString());
                                                oldMessage.AppendLine("Version (detailed):" + ((JValue)serverInfoJObject["versionDet"]).Value.ToString());
                                            }
                                        }
                                        catch (Exception) { }

                                        // Server info is added before the emptiness check, so it
                                        // is present in the result even on the retry path below.
                                        result.addValue("serverInfo", myServInfoVal);

                                        // Only when roles and version are both empty is the output
                                        // treated as broken. If just one of them is empty, the
                                        // tests are still evaluated.
                                        if (string.IsNullOrEmpty(((JValue)serverInfoJObject["roles"]).Value.ToString()) && string.IsNullOrEmpty(((JValue)serverInfoJObject["version"]).Value.ToString()))
                                        {
                                            if (problemCount <= 2)
                                            {
                                                log4.Debug("counted problemcount because roles or version were empty, cycle:" + executionCycle);
                                                problemCount += 1;
                                                result.State = ResultState.ERROR;
                                                return result;
                                            }

                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                            result.addValue("exPSError", new ResultValue(ResultState.UNKNOWN));
                                            this.oldMessage.AppendLine("--No information via powershell available!!");

                                            var reqCheckparseResult = this.checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                                            result = (Result)reqCheckparseResult[0];
                                            this.oldMessage = (StringBuilder)reqCheckparseResult[1];
                                        }
                                        else
                                        {
                                            // Tests is an array of single-property objects: the
                                            // property name is the test and its value is that
                                            // test's array. A missing Tests key makes the foreach
                                            // throw, which ends in the processing-error catch.
                                            JArray everything = (JArray)resultJObject["Tests"];
                                            oldMessage.AppendLine();
                                            // Each evaluated section adds one ResultValue here.
                                            // Sections skipped by their flags, empty optional
                                            // sections and the certificate section add none, so
                                            // they do not count toward successCnt.
                                            List<ResultValue> testCollection = new List<ResultValue>();
                                            // Incremented once per section that has at least one
                                            // failing entry, not once per failing entry.
                                            int cntTestErrors = 0;

                                            foreach (JObject testItem in everything)
                                            {
                                                ResultValue curTest = new ResultValue(DataTypes.Agents.ResultState.INFO);
                                                // Only the first property is read; any further
                                                // properties in the same item are ignored.
                                                JProperty testProp = (JProperty)testItem.First;

                                                // Test names not listed here reach default and are
                                                // skipped without any output.
                                                switch (testProp.Name)
                                                {
                                                    //exchange version independent
                                                    #region Service Check
                                                    case "Test-ServiceHealth":
                                                        // Each entry pairs a Role with its
                                                        // ServicesNotRunning text. Blank text means every
                                                        // service of that role is running.
                                                        var serviceCollection = (JArray)testProp.Value;

                                                        var serviceError = false;

                                                        oldMessage.AppendLine("Service Check");
                                                        var stoppedSvcCount = 0;

                                                        List<ResultValue> svcErrTable = new List<ResultValue>();
                                                        foreach (JObject myService in serviceCollection)
                                                        {
                                                            string serviceString = ((JValue)myService["ServicesNotRunning"]).Value.ToString();
                                                            var svcDetected = false;

                                                            if (serviceString.Trim() != string.Empty)
                                                            {
                                                                string[] outArray;

                                                                if (serviceString.Contains(","))
                                                                {
                                                                    // RemoveEmptyEntries drops empty pieces, such as the
                                                                    // one after a trailing comma. The pieces are not
                                                                    // trimmed, so "A, B" yields "A" and " B".
                                                                    outArray = serviceString.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                                                }
                                                                else
                                                                {
                                                                    outArray = new string[] { serviceString };
                                                                }

                                                                var resultService = string.Empty;
                                                                foreach (string iterItem in outArray)
                                                                {
                                                                    svcDetected = true;
                                                                    stoppedSvcCount++;
                                                                    // Every name is wrapped in braces and concatenated:
                                                                    // "A,B" gives "{A}{B}" and adds 2 to
                                                                    // stoppedSvcCount.
                                                                    resultService = resultService + "{" + iterItem + "}";
                                                                }

                                                                // A value made only of commas splits into no pieces,
                                                                // so nothing is reported for that role even though
                                                                // the text was not blank.
                                                                if (svcDetected)
                                                                {
                                                                    string role = ((JValue)myService["Role"]).Value.ToString();
                                                                    result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                                    serviceError = true;

                                                                    string outString = string.Format("Role:{0},Services not Running:{1}", role, resultService);
                                                                    oldMessage.AppendLine(outString);

                                                                    ResultValue svcErrVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                    svcErrVal.addValue("role", role);
                                                                    svcErrVal.addValue("svcNotRunning", resultService);

                                                                    svcErrTable.Add(svcErrVal);
                                                                }
                                                            }
                                                        }

                                                        // The test entry gets a display name that differs
                                                        // from the cmdlet name used to select this case.
                                                        curTest.addValue("name", "Service Check");

                                                        if (!serviceError)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!");
                                                        }
                                                        else
                                                        {
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                            cntTestErrors++;

                                                            // A summary value holding the total number of
                                                            // stopped services across all roles, followed by one
                                                            // items entry per affected role.
                                                            ResultValue svcErrVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);

                                                            svcErrVal.addValue("notStartedCnt", stoppedSvcCount);
                                                            svcErrTable.ForEach(item => svcErrVal.addValue("items", item));
                                                            result.addValue("svcNotRunList", svcErrVal);
                                                        }

                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;

                                                    case "Get-ServerComponentState":
                                                        // When component state checks are ignored, this
                                                        // section adds no test entry at all, so it does not
                                                        // affect successCnt.
                                                        if (ignoreServiceComponentState) break;

                                                        var serverComponentCollection = (JArray)testProp.Value;

                                                        oldMessage.AppendLine("Server ComponentState");
                                                        var cmpStateErrDetect = false;

                                                        List<ResultValue> cmpErrTable = new List<ResultValue>();
                                                        foreach (JObject myService in serverComponentCollection)
                                                        {
                                                            string component = ((JValue)myService["Component"]).Value.ToString();
                                                            string state = ((JValue)myService["State"]).Value.ToString();
                                                            // A component counts as failing when its state is
                                                            // anything other than exactly "Active". PopProxy and
                                                            // ImapProxy are never reported.
                                                            if (state != "Active" && component != "PopProxy" && component != "ImapProxy")
                                                            {
                                                                // For a local Exchange, ForwardSyncDaemon,
                                                                // ProvisioningRps and UMCallRouter are also exempt;
                                                                // for a non-local one they are reported like the
                                                                // rest. For example, an inactive UMCallRouter is
                                                                // flagged only when isLocalExchange is false.
                                                                if (!isLocalExchange || (component != "ForwardSyncDaemon" && component != "ProvisioningRps" && component != "UMCallRouter"))
                                                                {
                                                                    oldMessage.AppendLine("Component " + component + " state is " + state);
                                                                    cmpStateErrDetect = true;

                                                                    ResultValue cmpErrorValue = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                    cmpErrorValue.addValue("cmp", component);
                                                                    cmpErrorValue.addValue("cmpState", state);
                                                                    cmpErrTable.Add(cmpErrorValue);
                                                                }
                                                            }
                                                        }

                                                        if (!cmpStateErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);

                                                            ResultValue cmdErrVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);

                                                            // cmpNotRunCnt equals the number of reported
                                                            // components, with one items entry per component.
                                                            cmdErrVal.addValue("cmpNotRunCnt", cmpErrTable.Count);
                                                            cmpErrTable.ForEach(item => cmdErrVal.addValue("items", item));
                                                            result.addValue("cmpErrTable", cmdErrVal);
                                                        }

                                                        curTest.addValue("name", "Get-ServerComponentState");

                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Mapi Connectivity check
                                                    case "Test-MapiConnectivity":
                                                        // Entries with an empty Error are successes. Each
                                                        // failing entry adds its own mapiErrorTable value to
                                                        // the result.
                                                        var mapiCollection = (JArray)testProp.Value;

                                                        var mapiErrDetect = false;

                                                        oldMessage.AppendLine("MAPI Connecvitiy");
                                                        foreach (JObject myMapi in mapiCollection)
                                                        {
                                                            var errorText = ((JValue)myMapi["Error"]).Value.ToString();

                                                            if (errorText == string.Empty)
                                                                continue;
                                                            else
                                                            {
                                                                mapiErrDetect = true;
                                                                string srv = ((JValue)myMapi["Server"]).Value.ToString();
                                                                string mailbox = ((JValue)myMapi["Mailbox"]).Value.ToString();
                                                                string db = ((JValue)myMapi["Database"]).Value.ToString();
                                                                // Latency is parsed with TimeSpan.Parse and reported
                                                                // in milliseconds. A value that cannot be parsed
                                                                // throws and ends the whole parsing in the
                                                                // processing-error catch.
                                                                TimeSpan latency = TimeSpan.Parse(((JValue)myMapi["Latency"]).Value.ToString());

                                                                oldMessage.AppendLine(string.Format("Mailbox/Srv:{0}/{4},DB:{1},Latency<MS>:{2},Error:{3}", db, mailbox, latency.TotalMilliseconds, errorText, srv));

                                                                ResultValue mapiErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                mapiErr.addValue("Error", errorText);
                                                                mapiErr.addValue("Mailbox", mailbox);
                                                                mapiErr.addValue("Database", db);
                                                                mapiErr.addValue("Server", srv);
                                                                mapiErr.addValue("Latency", latency.TotalMilliseconds.ToString());

                                                                result.addValue("mapiErrorTable", mapiErr);
                                                            }
                                                        }
                                                        // The test entry's name and state are set only after
                                                        // every entry has been checked; one failing entry is
                                                        // enough for UNKNOWN.
                                                        curTest.addValue("name", "MAPI Connectivity");
                                                        if (!mapiErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Test Mailflow check
                                                    case "Test-Mailflow":
                                                        var mailCollection = (JArray)testProp.Value;

                                                        var mailErrDetect = false;

                                                        oldMessage.AppendLine("Mailflow Test");
                                                        foreach (JObject myMail in mailCollection)
                                                        {
                                                            // Two result strings count as success. Any other
                                                            // value, including an empty one, is a failure.
                                                            var testMailFlowRes = ((JValue)myMail["TestMailFlowResult"]).Value.ToString();

                                                            if (testMailFlowRes.Equals("Success") || testMailFlowRes.Equals("Erfolgreich"))
                                                                continue;

                                                            else
                                                            {
                                                                mailErrDetect = true;
                                                                // MinValue marks a latency that could not be parsed.
                                                                // The try below leaves it there on failure instead
                                                                // of aborting the whole parsing as the MAPI section
                                                                // does.
                                                                var msgLatency = TimeSpan.MinValue;
                                                                try
                                                                {
                                                                    msgLatency = TimeSpan.Parse(((JValue)myMail["MessageLatencyTime"]).Value.ToString());
                                                                }
                                                                catch (Exception) { };
                                                                var identity = ((JValue)myMail["Identity"]).Value.ToString();

                                                                ResultValue mailFlowErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                mailFlowErr.addValue("Identity", identity);

                                                                // Either marker value is reported as -1 ms, both in
                                                                // the result value and in the text line.
                                                                if (msgLatency == TimeSpan.MinValue || msgLatency.TotalMilliseconds == -9.22337203685477E+14)
                                                                {
                                                                    mailFlowErr.addValue("MessageLatencyTime", -1);
                                                                    oldMessage.AppendLine(string.Format("MailFlowTest( Identity:{2}, Result:{0}, MsgLatency:{1} MS)", testMailFlowRes, -1, identity));
                                                                }
                                                                else
                                                                {
                                                                    mailFlowErr.addValue("MessageLatencyTime", msgLatency.TotalMilliseconds.ToString());
                                                                    oldMessage.AppendLine(string.Format("MailFlowTest( Identity:{2}, Result:{0}, MsgLatency:{1} MS)", testMailFlowRes, msgLatency.TotalMilliseconds, identity));
                                                                }
                                                                mailFlowErr.addValue("TestMailFlowResult", testMailFlowRes.ToString());
                                                                // Each failing mail flow entry adds its own
                                                                // mailFlowErrors value.
                                                                result.addValue("mailFlowErrors", mailFlowErr);
                                                            }
                                                        }

                                                        curTest.addValue("name", "Mailflow Test");
                                                        if (!mailErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }

                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Test Certificate Expiration
                                                    case "Get-ExchangeCertificate":

                                                        // With no monitored thumbprints the section is
                                                        // skipped. This section never adds a test entry, so
                                                        // its outcome reaches the result only through the
                                                        // values and state it sets.
                                                        if (monitoredCertificates.Count <= 0)
                                                            break;

                                                        var certCollection = (JArray)testProp.Value;
                                                        var certErrDetect = false;
                                                        var certErrStat = new List<ResultValue>();

                                                        var foundMons = new List<string>();

                                                        oldMessage.AppendLine("Certificate Test");

                                                        // For example, certMinDays 7 gives a 7-day span: a
                                                        // certificate expiring in 5 days is flagged, and one
                                                        // expiring in 10 days counts as OK.
                                                        var certLengthSpan = TimeSpan.FromDays(this.certMinDays);
                                                        int okCertCnt = 0;
                                                        foreach (JObject cert in certCollection)
                                                        {
                                                            var curSubject = cert["Subject"].Value<string>();
                                                            var curThumb = cert["Thumbprint"].Value<string>();

                                                            // Only certificates whose thumbprint is in the
                                                            // monitored list are examined, by exact string
                                                            // match. Other certificates on the server are
                                                            // ignored.
                                                            if (this.monitoredCertificates.Contains(curThumb))
                                                            {
                                                                foundMons.Add(curThumb);

                                                                // DateTime.MinValue marks a NotAfter value that is
                                                                // missing or cannot be read as a date. Such a
                                                                // certificate is flagged as expiring.
                                                                var curExpDate = DateTime.MinValue;
                                                                try
                                                                {
                                                                    curExpDate = cert["NotAfter"].Value<DateTime>();
                                                                }
                                                                catch { };

                                                                var curState = false;
                                                                // A date already in the past gives a negative
                                                                // difference and is flagged as well.
                                                                if (curExpDate == DateTime.MinValue || curExpDate - DateTime.Now < certLengthSpan)
                                                                {
                                                                    curState = true;
                                                                    certErrDetect = true;

                                                                }
                                                                else
                                                                {
                                                                    okCertCnt++;
                                                                }

                                                                // The per-certificate value holds the expiry date as
                                                                // d.M.yyyy, its own OK or UNKNOWN expirationState,
                                                                // the subject and the thumbprint.
                                                                ResultValue curCertValue = new ResultValue();
                                                                curCertValue.addValue("expirationDate", curExpDate.ToString("d.M.yyyy"));
                                                                curCertValue.addValue("expirationState", (curState ? ResultState.UNKNOWN : ResultState.OK));
                                                                curCertValue.addValue("subject", curSubject);
                                                                curCertValue.addValue("thumbprint", curThumb);
                                                                certErrStat.Add(curCertValue);
                                                            }
                                                        }

                                                        // The summary is added only when at least one
                                                        // monitored certificate was found. OkCertCnt counts
                                                        // the certificates outside the warning span;
                                                        // selectedCertCnt counts the configured thumbprints,
                                                        // whether found or not.
                                                        if (certErrStat.Count > 0)
                                                        {
                                                            ResultValue certOVVal = new ResultValue(certErrDetect ? DataTypes.Agents.ResultState.UNKNOWN : DataTypes.Agents.ResultState.OK);

                                                            // Entries are ordered by their ResultValue State, in
                                                            // descending order, before being added.
                                                            certErrStat = certErrStat.OrderByDescending(item => item.State).ToList();
                                                            certErrStat.ForEach(item => certOVVal.addValue("items", item));

                                                            certOVVal.addValue("OkCertCnt", okCertCnt);
                                                            certOVVal.addValue("selectedCertCnt", this.monitoredCertificates.Count);
                                                            result.addValue("certificates", certOVVal);

                                                            if (certErrDetect) result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                        }

                                                        // Report any mons that may been permantently deleted while still having stored in the JSON settings
                                                        var notFoundMons = this.monitoredCertificates.Except(foundMons).ToList();
                                                        // Except compares exact strings and drops
                                                        // duplicates, so a thumbprint listed twice is
                                                        // reported once. Missing certificates make the
                                                        // result UNKNOWN even when all the certificates that
                                                        // were found are fine.
                                                        if (notFoundMons.Count > 0)
                                                        {
                                                            ResultValue notFoundMonsVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                            foreach (string mon in notFoundMons)
                                                            {
                                                                ResultValue mythumbnail;
                                                                mythumbnail = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                mythumbnail.addValue("thumbprint", mon);
                                                                notFoundMonsVal.addValue("items", mythumbnail);
                                                            }
                                                            result.addValue("missingCertificates", notFoundMonsVal);
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                        }

                                                        break;
                                                    #endregion

                                                    #region Public folder Check
                                                    case "Get-PublicFolder":
                                                        // Skipped through the ignorePublicFolder field,
                                                        // which is also passed to the script as a parameter.
                                                        if (this.ignorePublicFolder)
                                                            break;

                                                        var publicfoCollection = (JArray)testProp.Value;

                                                        var publicFoErrDetect = false;

                                                        oldMessage.AppendLine("Public Folder");
                                                        foreach (var myDBPF in publicfoCollection)
                                                        {
                                                            var myStatus = ((JValue)((JObject)myDBPF)["Status"]).Value.ToString();

                                                            // Any status other than exactly "Mounted" is a
                                                            // failure. Each one adds its own publicFoldErr value
                                                            // carrying the status text.
                                                            if (myStatus != "Mounted")
                                                            {
                                                                publicFoErrDetect = true;
                                                                ResultValue publicFoStatus = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                publicFoStatus.addValue("statusInfo", myStatus);

                                                                result.addValue("publicFoldErr", publicFoStatus);
                                                                oldMessage.AppendLine("ERROR: Public Folder seems to be not mounted!");

                                                            }
                                                        }

                                                        curTest.addValue("name", "Public Folder");
                                                        if (!publicFoErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--is mounted!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);

                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region ActiveSync Check
                                                    case "Test-ActiveSyncConnectivity":
                                                        // Skipped when its cmdlet name is in
                                                        // ignoredExtendedChecks, and also when the array is
                                                        // empty. In both cases no test entry is added.
                                                        if (this.ignoredExtendedChecks.Contains("Test-ActiveSyncConnectivity"))
                                                            break;

                                                        var activesyncCollection = (JArray)testProp.Value;

                                                        var actSyncErrDetect = false;

                                                        if (activesyncCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("Active Sync Connectivity");
                                                        foreach (JObject actSyncI in activesyncCollection)
                                                        {
                                                            log4.Debug("in activeSyncCheck");
                                                            var result1 = ((JValue)actSyncI["Result"]).Value.ToString();
                                                            // The whole entry is serialized to text so the
                                                            // filter below can find both markers anywhere in it,
                                                            // including in nested fields.
                                                            var actSyncString = ((JObject)actSyncI).ToString();

                                                            //filtering for extest... prefix users as they throw a lot of wrong server exceptions
                                                            if (actSyncString.Contains("WrongServerException") && actSyncString.Contains("extest_"))
                                                            {
                                                                continue;
                                                            }

                                                            // Two result strings count as success. Every other
                                                            // value is recorded with server, scenario, latency
                                                            // and error.
                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;

                                                            else
                                                            {
                                                                actSyncErrDetect = true;
                                                                var localSite = ((JValue)actSyncI["MailboxServer"]).Value.ToString();
                                                                var scenario = ((JValue)actSyncI["Scenario"]).Value.ToString();
                                                                var lat = ((JValue)actSyncI["Latency"]).Value.ToString();
                                                                var error = ((JValue)actSyncI["Error"]).Value.ToString();


                                                                oldMessage.AppendLine("LocalSite " + localSite + " Scenario: " + scenario + " Result: " + result1 + " Latency: " + lat + " Error: " + error);

                                                                ResultValue actSyncErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                actSyncErr.addValue("server", localSite);
                                                                actSyncErr.addValue("scenario", scenario);
                                                                actSyncErr.addValue("Latency", lat);
                                                                actSyncErr.addValue("Error", error);
                                                                actSyncErr.addValue("Result", result1);
                                                                result.addValue("activeSyncErrs", actSyncErr);
                                                            }
                                                        }

                                                        curTest.addValue("name", "Active Sync Connectivity");

                                                        if (!actSyncErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);

                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region IMAP Check
                                                    case "Test-ImapConnectivity":
                                                        if (this.ignoredExtendedChecks.Contains("Test-ImapConnectivity"))
                                                            break;

                                                        var imapCollection = (JArray)testProp.Value;

                                                        var iMapErrDetect = false;

                                                        //we only wanna display results if we have any values
                                                        if (imapCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("IMAP Connectivity");
                                                        foreach (JObject iMI in imapCollection)
                                                        {
                                                            var result1 = ((JValue)iMI["Result"]).Value.ToString();
                                                            // Serialized so that the WrongServerException and
                                                            // "extest_" markers can be searched for anywhere in
                                                            // the entry.
                                                            var iMIJSON = ((JObject)iMI).ToString();

                                                            //filtering for prefix user as they spam this error
                                                            if (iMIJSON.Contains("WrongServerException") && iMIJSON.Contains("extest_"))
                                                            {
                                                                continue;
                                                            }

                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;
                                                            else
                                                            {
                                                                iMapErrDetect = true;
                                                                var error = ((JValue)iMI["Error"]).Value.ToString();
                                                                var scenario = ((JValue)iMI["Scenario"]).Value.ToString();
                                                                // IMAP and POP read the site from LocalSite, while
                                                                // ActiveSync reads MailboxServer and OWA and
                                                                // WebServices read ServerInfo.
                                                                var localSite = ((JValue)iMI["LocalSite"]).Value.ToString();

                                                                oldMessage.AppendLine("LocalSite " + localSite + " Scenario: " + scenario + " Result: " + result1 + " Error: " + error);

                                                                ResultValue iMapConnErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                iMapConnErr.addValue("LocalSite", localSite);
                                                                iMapConnErr.addValue("Scenario", scenario);
                                                                iMapConnErr.addValue("Error", error);
                                                                iMapConnErr.addValue("Result", result1);
                                                                result.addValue("imapConnErrs", iMapConnErr);
                                                            }
                                                        }

                                                        curTest.addValue("name", "IMAP Connectivity");

                                                        if (!iMapErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Pop Check
                                                    case "Test-PopConnectivity":
                                                        if (this.ignoredExtendedChecks.Contains("Test-PopConnectivity"))
                                                            break;

                                                        var popCollection = (JArray)testProp.Value;

                                                        var popErrDetect = false;

                                                        //we only wanna display results if we have any values
                                                        if (popCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("POP Connectivity");
                                                        foreach (JObject popI in popCollection)
                                                        {
                                                            // Handled exactly like the IMAP section, including
                                                            // the test-user filter, with its rows stored under
                                                            // popConnErrs.
                                                            var result1 = ((JValue)popI["Result"]).Value.ToString();
                                                            var popJSON = ((JObject)popI).ToString();

                                                            //filtering for prefix user as they spam this error
                                                            if (popJSON.Contains("WrongServerException") && popJSON.Contains("extest_"))
                                                            {
                                                                continue;
                                                            }

                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;
                                                            else
                                                            {
                                                                popErrDetect = true;
                                                                var error = ((JValue)popI["Error"]).Value.ToString();
                                                                var scenario = ((JValue)popI["Scenario"]).Value.ToString();
                                                                var localSite = ((JValue)popI["LocalSite"]).Value.ToString();


                                                                oldMessage.AppendLine("LocalSite " + localSite + " Scenario: " + scenario + " Result: " + result1 + " Error: " + error);

                                                                ResultValue popConnErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                popConnErr.addValue("LocalSite", localSite);
                                                                popConnErr.addValue("Scenario", scenario);
                                                                popConnErr.addValue("Error", error);
                                                                popConnErr.addValue("Result", result1);
                                                                result.addValue("popConnErrs", popConnErr);
                                                            }
                                                        }

                                                        curTest.addValue("name", "POP Connectivity");

                                                        if (!popErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Owa Connectivity Check
                                                    case "Test-OwaConnectivity":
                                                        if (this.ignoredExtendedChecks.Contains("Test-OwaConnectivity"))
                                                            break;

                                                        var owaCollection = (JArray)testProp.Value;

                                                        var owaErrDetect = false;

                                                        //we only wanna display results if we have any values
                                                        if (owaCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("OWA Connectivity");
                                                        foreach (JObject owaI in owaCollection)
                                                        {
                                                            // Unlike the ActiveSync, IMAP and POP sections,
                                                            // there is no test-user filter here; every
                                                            // non-success entry is reported.
                                                            var result1 = ((JValue)owaI["Result"]).Value.ToString();

                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;
                                                            else
                                                            {
                                                                owaErrDetect = true;
                                                                var localSite = ((JValue)owaI["ServerInfo"]).Value.ToString();
                                                                var scenario = ((JValue)owaI["Scenario"]).Value.ToString();
                                                                var error = ((JValue)owaI["Error"]).Value.ToString();

                                                                oldMessage.AppendLine("MailboxServer " + localSite + " Scenario: " + scenario + " Result: " + result1 + " Error: " + error);

                                                                ResultValue owaConnErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                owaConnErr.addValue("ServerInfo", localSite);
                                                                owaConnErr.addValue("Result", result1);
                                                                owaConnErr.addValue("Error", error);
                                                                owaConnErr.addValue("Scenario", scenario);
                                                                result.addValue("owaConnErrs", owaConnErr);
                                                            }
                                                        }

                                                        curTest.addValue("name", "OWA Connectivity");

                                                        if (!owaErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region WebService COnnectivity Check
                                                    case "Test-WebServicesConnectivity":
                                                        // Besides the ignore list, this section is dropped
                                                        // when the externalIPNotReachable field, set from
                                                        // the parameter, is true.
                                                        if (ignoredExtendedChecks.Contains("Test-WebServicesConnectivity") || externalIPNotReachable)
                                                            break;

                                                        var webSvcCollection = (JArray)testProp.Value;

                                                        var webSvcErrDetect = false;

                                                        //we only wanna display results if we have any values
                                                        if (webSvcCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("WebServices Connectivity");
                                                        foreach (JObject webSvcI in webSvcCollection)
                                                        {
                                                            var result1 = ((JValue)webSvcI["Result"]).Value.ToString();

                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;
                                                            else
                                                            {
                                                                webSvcErrDetect = true;
                                                                var localSite = ((JValue)webSvcI["ServerInfo"]).Value.ToString();
                                                                var scenario = ((JValue)webSvcI["Scenario"]).Value.ToString();
                                                                var error = ((JValue)webSvcI["Error"]).Value.ToString();


                                                                oldMessage.AppendLine("LocalSite " + localSite + " Scenario: " + scenario + " Result: " + result1 + " Error: " + error);

                                                                ResultValue webSvcConnErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                webSvcConnErr.addValue("ServerInfo", localSite);
                                                                webSvcConnErr.addValue("Result", result1);
                                                                webSvcConnErr.addValue("Error", error);
                                                                webSvcConnErr.addValue("Scenario", scenario);
                                                                result.addValue("webSvcErrs", webSvcConnErr);
                                                            }
                                                        }


                                                        curTest.addValue("name", "WebService Connectivity");

                                                        if (!webSvcErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Outlook Conn Check
                                                    case "Test-OutlookConnectivity":
                                                        if (ignoredExtendedChecks.Contains("Test-OutlookConnectivity"))
                                                            break;

                                                        var ocCollection = (JArray)(testProp.Value);

                                                        var ocErrDetect = false;

                                                        // Set on the first failing Mailbox::Connect entry
                                                        // and kept for the rest of the loop. It therefore
                                                        // only affects Mailbox::Logon entries that come
                                                        // later in the array.
                                                        var sbsErrDetect = false;

                                                        // Failures are buffered here and written to
                                                        // oldMessage and the result only if the section ends
                                                        // with ocErrDetect true.
                                                        StringBuilder outlookOldMessage = new StringBuilder();
                                                        List<ResultValue> outlookErrs = new List<ResultValue>();
                                                        //we only wanna display results if we have any values
                                                        if (ocCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("Outlook Connectivity");
                                                        foreach (JObject ocI in ocCollection)
                                                        {
                                                            var result1 = ((JValue)ocI["Result"]).Value.ToString();

                                                            if (result1.Equals("Success") || result1.Equals("Erfolgreich"))
                                                                continue;
                                                            else
                                                            {
                                                                ocErrDetect = true;
                                                                var scenario = ((JValue)ocI["Scenario"]).Value.ToString();
                                                                var serverInfo = ((JValue)ocI["ServerInfo"]).Value.ToString();


                                                                //We check for errors by the mailbox server in the SBS Migration and setup journaling scenario
                                                                //If the Server can not access its own mailbox result = not accessible
                                                                if (scenario.Contains("Mailbox::Connect"))
                                                                {
                                                                    log4.Debug("detected outlook mailbox connect error");
                                                                    sbsErrDetect = true;

                                                                }

                                                                //If the mailbox of the site is not accessible we ignore the issue
                                                                // During Mailbox migration the Mailbox::Logon will always fail in this step
                                                                //Therefore we can ignore Mailbox Connect error as without a connection no logon can happen
                                                                //Therefore we ignore the finding of Mailbox Logon errors as long as we found an Connectivity error
                                                                if (sbsErrDetect && scenario.Contains("Mailbox::Logon"))
                                                                {
                                                                    // A later Mailbox::Logon entry whose result is
                                                                    // Skipped, in either of the two accepted spellings,
                                                                    // is excused only when ignoreSBSMigrationFault is
                                                                    // set. Any other Logon result is still recorded.
                                                                    if (result1.Equals("Ausgelassen") || result1.Equals("Skipped"))
                                                                        if (ignoreSBSMigrationFault)
                                                                        {
                                                                            ocErrDetect = false;
                                                                            continue;
                                                                        }
                                                                }

                                                                // Every failing entry that is not excused, including
                                                                // the Connect failure itself, sets the flag and is
                                                                // buffered.
                                                                ocErrDetect = true;


                                                                outlookOldMessage.AppendLine(serverInfo + " Scenario: " + scenario + " Result: " + result1);

                                                                ResultValue n = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                n.addValue("ServerInfo", serverInfo);
                                                                n.addValue("Scenario", scenario);
                                                                n.addValue("Result", result1);
                                                                outlookErrs.Add(n);
                                                            }
                                                        }


                                                        curTest.addValue("name", "Outlook Connectivity");

                                                        if (!ocErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                            // The buffered lines are appended after the section
                                                            // header only when the section failed.
                                                            oldMessage.AppendLine(outlookOldMessage.ToString());

                                                            foreach (var outlookErr in outlookErrs)
                                                            {
                                                                result.addValue("outlookConnErrs", outlookErr);
                                                            }
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;


                                                    #endregion

                                                    #region Replication health
                                                    case "Test-ReplicationHealth":
                                                        if (ignoredExtendedChecks.Contains("Test-ReplicationHealth"))
                                                            break;

                                                        var repHealthCollection = (JArray)testProp.Value;

                                                        var repHealthErrDetect = false;

                                                        //we only wanna display results if we have any values
                                                        if (repHealthCollection.Count <= 0)
                                                            break;

                                                        oldMessage.AppendLine("Replication Health");
                                                        foreach (var repHealthI in repHealthCollection)
                                                        {
                                                            // Entries are judged by Error alone: a non-empty
                                                            // Error is a failure whatever Result says.
                                                            var error = ((JValue)repHealthI["Error"]).Value.ToString();
                                                            if (error != string.Empty)
                                                            {
                                                                var result1 = ((JValue)repHealthI["Result"]).Value.ToString();
                                                                var check = ((JValue)repHealthI["Check"]).Value.ToString();

                                                                repHealthErrDetect = true;
                                                                oldMessage.AppendLine("DAG-Check " + check + ", Result: " + result1 + " Error:" + error);

                                                                ResultValue repHealthErr = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                repHealthErr.addValue("Check", check);
                                                                repHealthErr.addValue("Result", result1);
                                                                repHealthErr.addValue("Error", error);

                                                                result.addValue("repHealthErrs", repHealthErr);
                                                            }
                                                        }



                                                        curTest.addValue("name", "Replication Health");

                                                        if (!repHealthErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);
                                                        }
                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Mailbox Check
                                                    case "Get-MailboxDatabase":
                                                        // Unlike the other optional sections, an empty
                                                        // database list is not skipped; it produces an OK
                                                        // test entry.
                                                        if (ignoredExtendedChecks.Contains("Get-MailboxDatabase"))
                                                            break;

                                                        var mailDBCollection = (JArray)testProp.Value;

                                                        var dbMailErrDetect = false;

                                                        oldMessage.AppendLine("Mailbox-DB Copy State");
                                                        foreach (JObject myMailDB in mailDBCollection)
                                                        {
                                                            var contentIndexState = ((JValue)myMailDB["ContentIndexState"]).Value.ToString();
                                                            var dbStatus = ((JValue)myMailDB["Status"]).Value.ToString();
                                                            var myDatabase = ((JValue)myMailDB["Name"]).Value.ToString();

                                                            log4.Debug("Status: " + dbStatus + ", index state: " + contentIndexState + " name: " + myDatabase);

                                                            // A Status of Mounted or Healthy and a
                                                            // ContentIndexState of NotApplicable or Healthy
                                                            // count as good.
                                                            var statusHealthy = dbStatus == "Mounted" || dbStatus == "Healthy";
                                                            var contentHealthy = contentIndexState == "NotApplicable" || contentIndexState == "Healthy";

                                                            // For example, a Mounted database with
                                                            // ContentIndexState Failed is reported (ContentState
                                                            // UNKNOWN, StatusState OK) when content index checks
                                                            // are on, and ignored when they are off. A
                                                            // Dismounted database is always reported.
                                                            if (!statusHealthy || (!contentHealthy && !ignoreContentIndex))
                                                            {
                                                                dbMailErrDetect = true;

                                                                oldMessage.AppendLine(string.Format("DatabaseCopyState( Identity:{2}, State:{0}, ContentIndexState:{1})", dbStatus, contentIndexState, myDatabase));

                                                                ResultValue dbErrValue = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                dbErrValue.addValue("Name", myDatabase);
                                                                dbErrValue.addValue("ContentIndexState", contentIndexState);

                                                                if (!contentHealthy && !ignoreContentIndex)
                                                                    dbErrValue.addValue("ContentState", DataTypes.Agents.ResultState.UNKNOWN);
                                                                else
                                                                    dbErrValue.addValue("ContentState", DataTypes.Agents.ResultState.OK);

                                                                if (!statusHealthy)
                                                                    dbErrValue.addValue("StatusState", DataTypes.Agents.ResultState.UNKNOWN);
                                                                else
                                                                    dbErrValue.addValue("StatusState", DataTypes.Agents.ResultState.OK);

                                                                dbErrValue.addValue("StatusStr", dbStatus);

                                                                result.addValue("mailDbErrs", dbErrValue);
                                                            }
                                                        }

                                                        curTest.addValue("name", "Mailbox-DB Copy State");

                                                        if (!dbMailErrDetect)
                                                        {
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                            oldMessage.AppendLine("--has finished without errors!!");
                                                        }
                                                        else
                                                        {
                                                            cntTestErrors++;
                                                            result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                            curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);

                                                        }

                                                        testCollection.Add(curTest);
                                                        oldMessage.AppendLine("");
                                                        break;
                                                    #endregion

                                                    #region Diagnostic Information
                                                    case "Get-ExchangeDiagnosticInfo":
                                                        // This section depends on the doBackpressureCheck
                                                        // parameter. When it is off, no test entry is added.
                                                        if (doBackpressureCheck)
                                                        {
                                                            var diagCollection = (JArray)testProp.Value;

                                                            var diagErrDetect = false;

                                                            oldMessage.AppendLine("Exchange Diagnostic Info");

                                                            // The XML comes from the xml field of the first
                                                            // array entry only.
                                                            var xmlString = ((JValue)diagCollection[0]["xml"]).Value.ToString();

                                                            XmlDocument diagXML = new XmlDocument();
                                                            // With XmlResolver set to null, external entities
                                                            // and DTDs referenced by the document are not
                                                            // resolved while loading.
                                                            diagXML.XmlResolver = null;

                                                            diagXML.LoadXml(xmlString);

                                                            // The element indexer returns null for a missing
                                                            // child, but only the last step is checked. A
                                                            // missing Diagnostics or Components element throws
                                                            // and ends in the processing-error catch.
                                                            XmlElement resourceThrottElem = diagXML["Diagnostics"]["Components"]["ResourceThrottling"];

                                                            var resourceMeters = new List<ResourceMeter>();
                                                            var resourceObservers = new List<ResourceLevelObserver>();


                                                            if (resourceThrottElem != null)
                                                            {
                                                                // ResourceTracker holds the meters. Without it, the
                                                                // section is flagged as not supported by the
                                                                // process.
                                                                XmlElement resMedia = resourceThrottElem["ResourceTracker"];

                                                                if (resMedia != null)
                                                                {
                                                                    foreach (XmlNode item in resMedia.ChildNodes)
                                                                    {
                                                                        if (item.Name == "ResourceMeter")
                                                                        {
                                                                            ResourceMeter curRes = new ResourceMeter();
                                                                            // The meter name is the text of its first attribute,
                                                                            // whatever that attribute is called.
                                                                            curRes.Name = item.Attributes.Item(0).InnerText;

                                                                            foreach (XmlNode cItem in item.ChildNodes)
                                                                            {
                                                                                if (cItem.Name == "CurrentResourceUse")
                                                                                {
                                                                                    curRes.CurrentUse = cItem.InnerText;
                                                                                }

                                                                                if (cItem.Name == "Pressure")
                                                                                {
                                                                                    // int.Parse throws on non-numeric pressure text,
                                                                                    // which ends the whole parsing in the
                                                                                    // processing-error catch.
                                                                                    curRes.Pressure = int.Parse(cItem.InnerText);
                                                                                }
                                                                            }
                                                                            resourceMeters.Add(curRes);
                                                                        }
                                                                    }

                                                                    // Read only when ResourceTracker exists. A missing
                                                                    // ResourceLevelMediator throws here.
                                                                    foreach (XmlNode item in resourceThrottElem["ResourceLevelMediator"].ChildNodes)
                                                                    {
                                                                        if (item.Name == "ResourceLevelObserver")
                                                                        {
                                                                            ResourceLevelObserver curRes = new ResourceLevelObserver();
                                                                            curRes.Name = item.Attributes.Item(0).InnerText;

                                                                            foreach (XmlNode cItem in item.ChildNodes)
                                                                            {
                                                                                if (cItem.Name == "Paused")
                                                                                {
                                                                                    // bool.Parse accepts only true or false text,
                                                                                    // ignoring case; any other text throws.
                                                                                    curRes.Paused = bool.Parse(cItem.InnerText);
                                                                                }

                                                                                if (cItem.Name == "SubStatus")
                                                                                {
                                                                                    curRes.SubStatus = cItem.InnerText;
                                                                                }
                                                                            }
                                                                            resourceObservers.Add(curRes);
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    diagErrDetect = true;
                                                                    oldMessage.AppendLine("Resource Throtteling not supported by this process!!");
                                                                    result.addValue("resourceThrottNA", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                                                                }
                                                            }
                                                            else
                                                            {
                                                                diagErrDetect = true;
                                                                oldMessage.AppendLine("Resource Throtteling not supported by this process!!");
                                                                result.addValue("resourceThrottNA", new ResultValue(DataTypes.Agents.ResultState.UNKNOWN));
                                                            }


                                                            //Resource Observers
                                                            foreach (ResourceLevelObserver item in resourceObservers)
                                                            {
                                                                // A paused observer makes the section fail. A high
                                                                // resource meter on its own does not raise an error.
                                                                if (item.Paused)
                                                                {
                                                                    ResultValue throttRes = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                    throttRes.addValue("name", item.Name);
                                                                    throttRes.addValue("subStatus", item.SubStatus);
                                                                    result.addValue("lvlOrbInfo", throttRes);

                                                                    oldMessage.AppendLine("---Name: " + item.Name + " is paused (Sub-Status: " + item.SubStatus + ")");
                                                                    diagErrDetect = true;
                                                                }
                                                            }

                                                            curTest.addValue("name", "Get-ExchangeDiagnosticInfo");

                                                            if (!diagErrDetect)
                                                            {
                                                                curTest.addValue("testState", DataTypes.Agents.ResultState.OK);
                                                                oldMessage.AppendLine("--has finished without errors!!");
                                                            }
                                                            else
                                                            {
                                                                cntTestErrors++;
                                                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                                curTest.addValue("testState", DataTypes.Agents.ResultState.UNKNOWN);

                                                                foreach (ResourceMeter item in resourceMeters)
                                                                {
                                                                    // Meters are listed only when the section has
                                                                    // already failed, and only those whose CurrentUse is
                                                                    // not "Low".
                                                                    if (item.CurrentUse != "Low")
                                                                    {
                                                                        ResultValue resMeter = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                                                        resMeter.addValue("name", item.Name);
                                                                        resMeter.addValue("pressure", item.Pressure);
                                                                        resMeter.addValue("condition", item.CurrentUse);
                                                                        result.addValue("resourceMeter", resMeter);

                                                                        oldMessage.AppendLine("--Resource: " + item.Name + ", Pressure: " + item.Pressure + " (Current-Use: " + item.CurrentUse + ")");
                                                                    }
                                                                }
                                                            }

                                                            testCollection.Add(curTest);
                                                            oldMessage.AppendLine("");
                                                        }
                                                        break;
                                                    #endregion

                                                    default:
                                                        break;

                                                }
                                            }

                                            // The overall test table is UNKNOWN when any section
                                            // failed. successCnt is the number of recorded entries
                                            // minus the failing ones: 6 recorded sections with 2
                                            // failures give 4.
                                            ResultValue testOVVal = null;
                                            if (cntTestErrors > 0)
                                            {
                                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                                testOVVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                            }
                                            else
                                            {
                                                testOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                                            }

                                            int successCnt = testCollection.Count - cntTestErrors;
                                            testOVVal.addValue("successCnt", successCnt);
                                            testCollection.ForEach(item => testOVVal.addValue("items", item));
                                            result.addValue("testTable", testOVVal);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log4.Error("Exchange Health  powershell handle api results", e);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                result.addValue("psProcessErr", new ResultValue(ResultState.UNKNOWN));
                            }
                        }


                    }
                }
                else
                {
                    //powerShell is there, but may collect old data!!
                    if (this.problemCount <= 2)
                    {
                        // Any queue state other than QUEUE_FULL and OK is counted as a problem,
                        // returning ERROR while problemCount is at most 2.
                        log4.Debug("Queue State is: " + psResult.CurrentState.ToString());
                        log4.Debug("counted problemcount because of an queue state problem (other), cycle: " + executionCycle);
                        this.problemCount += 1;
                        result.State = ResultState.ERROR;
                    }
                    else
                    {
                        log4.Debug("problemcount: " + problemCount);
                        log4.Debug("Queue State is: " + psResult.CurrentState.ToString() + ", cycle: " + executionCycle);

                        // Past the retry limit, the state becomes UNKNOWN and the requirement
                        // check adds its explanation.
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        result.addValue("exPSError", new ResultValue(ResultState.UNKNOWN));
                        oldMessage.AppendLine("--No information via powershell available!!");
                        var reqCheckparseResult = this.checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                        result = (Result)reqCheckparseResult[0];
                        this.oldMessage = (StringBuilder)reqCheckparseResult[1];

                    }
                }
            }
            catch (Exception e)
            {
                // The exception text goes only to the log; the user sees the generic line.
                log4.Error("ExchangeHealh in powerShell funcs", e);
                // An exception is reported as UNKNOWN and resets problemCount, so restartHelper
                // does not retry it.
                problemCount = 0;
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("exPSError", new ResultValue(ResultState.UNKNOWN));
                oldMessage.AppendLine("--No information via powershell available!!");
            }


            // Callers must use the returned Result, because the helper calls above may have
            // replaced the instance passed in.
            return result;
        }

        /// <summary>
        /// Checks Exchange services through the Service Control Manager instead of PowerShell. Each
        /// installed service is matched by its lowercased name against the constants. Matching
        /// services with automatic start add an OK or UNKNOWN svc2003List value, and the management
        /// service adds an INFO value whatever its start mode. A stopped automatic service makes
        /// the result UNKNOWN.
        /// </summary>
        private Result getExchangeServicesFor2003(Result result)
        {
            oldMessage.AppendLine("Service Overview");
            oldMessage.AppendLine("------------------------------------");

            try
            {
                // Enumerates every service on the local machine. Each controller is closed in the
                // finally block below.
                ServiceController[] serviceOverview = ServiceController.GetServices();
                bool deviceErrDetect = false;

                log4.Debug("ServiceCOntroller count:" + serviceOverview.Length);
                foreach (ServiceController sc in serviceOverview)
                {
                    // svcInfo stays null for services that the switch does not list.
                    ResultValue svcInfo = null;
                    try
                    {

                        // Lowercasing the service name lets the lowercase constants match whatever
                        // casing Windows reports.
                        switch (sc.ServiceName.ToLower())
                        {
                            //Exchange 2003 Services - We wanna focus on the main services only
                            //We will Display critical Exchange Services only

                            case _EVENT:
                            case _INFORMATION_STORE:
                            case _SYSTEM_ATTENDANT:
                            case _IMAP4:
                            case _MTA_STACKS:
                            case _POP3:
                            case _SIMPLE_MAIL:
                            case _ROUTING_ENGINE:

                                log4.Debug("entered service name for service: " + sc.ServiceName);

                                //we will NOT monitor MANUAL services. Exchange sets them to manual if they are not critical to be running!!
                                if (new ServiceControllerEx(sc.ServiceName).isAutomatic())
                                {
                                    // Only services reported as automatic reach this point, so a
                                    // stopped manual service is not reported at all.
                                    log4.Debug("is automatic");
                                    // Any status other than Running, including StartPending or
                                    // Paused, counts as an error.
                                    if (sc.Status != ServiceControllerStatus.Running)
                                    {
                                        svcInfo = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                                        deviceErrDetect = true;

                                        oldMessage.AppendLine("--Service " + sc.ServiceName + " Status: " + sc.Status.ToString());
                                    }
                                    else
                                    {
                                        svcInfo = new ResultValue(DataTypes.Agents.ResultState.OK);
                                    }

                                    svcInfo.addValue("svcName", sc.ServiceName);
                                    svcInfo.addValue("svcDispName", sc.DisplayName);
                                    svcInfo.addValue("svcState", sc.Status.ToString());
                                    result.addValue("svc2003List", svcInfo);
                                    log4.Debug("added to result");
                                }
                                break;
                            //The Management Information is not critical - but we can notify the user that we can not access performance counters (by wmi) while the service is not listed
                            case _MANAGEMENT:
                                // The management service is always reported as INFO. When it is
                                // not running, a note is added, but the result state never
                                // changes.
                                svcInfo = new ResultValue(DataTypes.Agents.ResultState.INFO);
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    oldMessage.AppendLine("--INFO: Management Service is not running (for wmi monitoring necessary)");
                                }

                                svcInfo.addValue("svcName", sc.ServiceName);
                                svcInfo.addValue("svcDispName", sc.DisplayName);
                                svcInfo.addValue("svcState", sc.Status.ToString());
                                result.addValue("svc2003List", svcInfo);

                                break;


                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one service marks the result UNKNOWN and adds svc2003Err,
                        // but the loop continues with the next service.
                        log4.Error("Exchange Health 2003 serviceCheck", e);
                        oldMessage.AppendLine("--No info available!");
                        result.State = DataTypes.Agents.ResultState.UNKNOWN;
                        result.addValue("svc2003Err", new ResultValue(ResultState.UNKNOWN));
                    }
                    finally
                    {
                        // Errors from Close are swallowed so that one controller cannot stop the
                        // loop.
                        try
                        {
                            sc.Close();
                        }
                        catch (Exception)
                        { }
                    }
                }

                // The all-OK line is written only when no automatic service was found stopped. A
                // per-service exception does not set deviceErrDetect, so the all-OK line can still
                // appear after one.
                if (!deviceErrDetect)
                {
                    oldMessage.AppendLine("--All services are OK!");
                }

            }
            catch (Exception e)
            {
                // Reached when enumerating the services itself fails.
                log4.Error("ExchangeHealth services2003 error", e);
                oldMessage.AppendLine("--No info available!");
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("svc2003Err", new ResultValue(ResultState.UNKNOWN));
            }


            return result;
        }

        /// <summary>
        /// Looks through WMI for Application log events from the last 24 hours and marks the result
        /// UNKNOWN for each of two event groups found. Connection and query exceptions are not
        /// caught here, so they propagate to the caller.
        /// </summary>
        private Result getErrorsFromWMI(Result result)
        {
            StringBuilder errorInformation = new StringBuilder();

            // Connects to the local root\cimv2 namespace, where the Win32_NTLogEvent class is
            // found.
            ManagementScope oMs = new ManagementScope(@"root\cimv2");
            oMs.Connect();
            // The cutoff is converted to DMTF format because the query compares TimeGenerated
            // against it as a string.
            string querydate = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-1));

            // Selects by log name, event code, event type and time. The cutoff date is inlined
            // between quotes.
            ObjectQuery oQuery = new ObjectQuery("SELECT EventCode,EventType,TimeGenerated,Message From Win32_NTLogEvent where Logfile ='Application' AND (EventCode =9688 OR EventCode=9689 OR EventCode=9175) AND (EventType =1 OR EventType =2) AND TimeGenerated > '" + querydate + "'");

            bool storageGroupEvents = false;
            bool informationEvents = false;
            using (var oSearch = new ManagementObjectSearcher(oMs, oQuery))
            {
                foreach (var oItem in oSearch.Get())
                {
                    // Two of the codes set storageGroupEvents. Any other returned code, which by
                    // the query can only be the third, sets informationEvents.
                    var eventCode = ((ManagementObject)oItem)["EventCode"].ToString();
                    if (eventCode == "9688" || eventCode == "9689")
                    {
                        storageGroupEvents = true;
                    }
                    else
                    {
                        informationEvents = true;
                    }
                }
            }

            // Each group adds its value and text line once, however many matching events were
            // found.
            if (storageGroupEvents)
            {
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("ex2003StorEvent", new ResultValue(ResultState.UNKNOWN));
                errorInformation.AppendLine("Storagegroup Database Thresshold reached (event in the last 24 hours occured). Please check your storages groups to prevent dismount.");

            }

            if (informationEvents)
            {
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                result.addValue("ex2003InfoStorEvent", new ResultValue(ResultState.UNKNOWN));
                errorInformation.AppendLine("An information or mailbox store problem has occured in the last 24 hours. Please make sure all databases are mounted!");

            }





            // The event log header is written only when at least one group matched.
            if (errorInformation.ToString() != string.Empty)
            {
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                oldMessage.AppendLine();
                oldMessage.AppendLine("Event Log errors");
                oldMessage.AppendLine("------------------------------------");
                oldMessage.AppendLine(errorInformation.ToString());
            }

            return result;
        }

        /// <summary>
        /// check requirments for Exchange
        /// </summary>
        /// <remarks>
        /// since its difficult to determine in our powershell scripts why an error might occure we are using an separated script
        /// for the requirement check
        /// </remarks>
        private object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, QuaneVex.DataTypes.Agents.Result result, StringBuilder oldMessage)
        {
            // Runs the separate requirement test through PSRequirements and explains its outcome.
            // It returns a two-element array holding the Result and the message builder, which
            // callers cast back and assign. The builder is the one passed in, appended to in
            // place.
            object[] objArr = new object[2];

            // The test runs with the stored connection values passed in, and its outcome flags
            // drive the lines below.
            RequirementsResult res = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);

            ResultValue reqVal = null;

            // When the requirements are not met, the result becomes UNKNOWN and reqTestInfo gets
            // one entry per raised flag. Several flags can be set at once, so several error lines
            // may appear.
            if (!res.Fullfilled)
            {
                result.State = DataTypes.Agents.ResultState.UNKNOWN;
                reqVal = new ResultValue(DataTypes.Agents.ResultState.UNKNOWN);
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                if (res.ScriptExecutionErr)
                {
                    // A script execution policy problem is reported only as INFO, even in this
                    // failing branch.
                    reqVal.addValue("scriptExecErr", new ResultValue(ResultState.INFO));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }

                if (res.CredentialErr)
                {
                    reqVal.addValue("credErr", new ResultValue(ResultState.UNKNOWN));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }

                if (res.RemoteHostNotAvailable)
                {
                    reqVal.addValue("hostNotAvail", new ResultValue(ResultState.UNKNOWN));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }

                if (res.AddInsNotLoadedOrFound)
                {
                    reqVal.addValue("modNotAvail", new ResultValue(ResultState.UNKNOWN));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }

                if (res.UnknownError)
                {
                    reqVal.addValue("unknown", new ResultValue(ResultState.UNKNOWN));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", reqVal);

            }
            else
            {
                // When the requirements are met, the result state is not changed here; it keeps
                // whatever state the caller set before the call.
                reqVal = new ResultValue(DataTypes.Agents.ResultState.OK);

                // A script policy issue is still reported as INFO here. Otherwise, the note says
                // that all checks passed and lists possible reasons for the earlier failure.
                if (res.ScriptExecutionErr)
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    reqVal.addValue("scriptExecErr", new ResultValue(ResultState.INFO));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                    result.addValue("reqTestInfo", reqVal);
                }
                else
                {
                    oldMessage.AppendLine("Requirement Test Information");
                    oldMessage.AppendLine("--------------------------------------------");
                    reqVal.addValue("successfull", new ResultValue(ResultState.INFO));
                    oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                    oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                    oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                    result.addValue("reqTestInfo", reqVal);
                }
            }

            // Logs the whole message built so far, not only the requirement lines.
            log4.Debug("RequirementCheck message: " + oldMessage);

            // Index 0 holds the Result and index 1 the StringBuilder, the same order the callers
            // unpack from getErrorMsg.
            objArr[0] = result;
            objArr[1] = oldMessage;
            return objArr;
        }

        /// <summary>
        /// Get exchange server version
        /// </summary>
        /// <returns>exchange version seperator number</returns>
        public int getExchangeServerVersion()
        {
            // Reads the Exchange server's serialNumber from the Active Directory configuration
            // partition and maps it to a version year: 2003, 2007, 2010, 2013, 2014, or -1 when
            // not recognized.
            int verNumber = -1;
            string adVersion = "";
            try
            {
                //getting from active directory
                string domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString();

                // rootDSE is read first to get configurationNamingContext, which becomes the base
                // of the search.
                using (DirectoryEntry root = new DirectoryEntry(string.Format("LDAP://{0}/rootDSE", domain)))
                {
                    using (DirectoryEntry configurationContainer = new DirectoryEntry(string.Format("LDAP://{0}/{1}", domain, root.Properties["configurationNamingContext"].Value.ToString())))
                    {
                        // Finds every Exchange server object in the configuration partition; the
                        // loop then picks one by name.
                        using (DirectorySearcher searcher = new DirectorySearcher(configurationContainer, "(&(objectClass=msExchExchangeServer))"))
                        {
                            SearchResultCollection results = searcher.FindAll();
                            log4.Debug("ad detection results: " + results.Count);
                            // The first matching entry wins and ends the loop. With no match,
                            // adVersion stays empty and the fallback below applies.
                            foreach (SearchResult entry in results)
                            {
                                DirectoryEntry computerADEntry = entry.GetDirectoryEntry();
                                // With a configured server, the AD entry must match its name
                                // exactly, ignoring case. A name with a domain suffix such as
                                // "ex01.corp.local" is compared by its host part "ex01".
                                if (server != string.Empty)
                                {
                                    if (!computerADEntry.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                                        continue;

                                    adVersion = computerADEntry.Properties["serialNumber"].Value.ToString();
                                    log4.Debug("versionString bitch: " + adVersion);
                                    break;
                                }
                                else
                                {
                                    // Without a configured server, the local host name must match
                                    // the AD name, ignoring case.
                                    if (computerADEntry.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                                    {
                                        adVersion = computerADEntry.Properties["serialNumber"].Value.ToString();
                                        log4.Debug("versionString bitch: " + adVersion);

                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange Health, server Version detection error :'(", e);
                // Any exception during the AD lookup gives the same fallback string as a missing
                // match.
                adVersion = "8.3.083.6"; //falling back for the required exchange version as we are not able to detect it properly

            }

            // Trace: the fallback contains "8.3" and not "6.5", so it maps to 2007, which runs the
            // PowerShell path in getExchangeHealthV2.
            if (string.IsNullOrEmpty(adVersion)) //falling back for versions we can not detect
            {
                log4.Debug("We could not get any version, so we use 8.3.083.6 as a fallback");
                adVersion = "8.3.083.6";
            }

            try
            {
                try
                {
                    // Cutting at "(" keeps the digits of a trailing build number out of the
                    // substring tests below. For example, "Version 15.1 (Build ...)" becomes
                    // "Version 15.1 " and maps to 2013.
                    if (adVersion.Contains("("))
                    {
                        adVersion = adVersion.Remove(adVersion.IndexOf("("));
                    }
                }
                catch (Exception) { }
                // These are plain Contains tests run in this order, and the first match wins. Only
                // minor numbers 0 to 3 are recognized for each major version.
                if (adVersion.Contains("6.5"))
                    verNumber = 2003;
                else if (adVersion.Contains("8.0") || adVersion.Contains("8.1") || adVersion.Contains("8.2") || adVersion.Contains("8.3"))
                    verNumber = 2007;
                else if (adVersion.Contains("14.0") || adVersion.Contains("14.1") || adVersion.Contains("14.2") || adVersion.Contains("14.3"))
                    verNumber = 2010;
                else if (adVersion.Contains("15.0") || adVersion.Contains("15.1") || adVersion.Contains("15.2") || adVersion.Contains("15.3"))
                    verNumber = 2013;
                else if (adVersion.Contains("16.0") || adVersion.Contains("16.1") || adVersion.Contains("16.2") || adVersion.Contains("16.3"))
                    verNumber = 2014;
                else
                    verNumber = -1;
            }
            catch (Exception) { }

            // A -1 here leaves exchangeVersion undetected, so callers try detection again on their
            // next call.
            return verNumber;
        }

        /// <summary>
        /// Get exchange certificates
        /// </summary>
        /// <returns>certificate thumbprints with their expiration date and subject</returns>
        public Dictionary<string, string> getCertificates(string guid, string username, string password, string domain, string servername, string auth, IContainerLink link)
        {
            // Lists certificates through ExchangeCerts_getList.ps1 as a mapping from thumbprint to
            // "d.M.yyyy subject". Every failure is logged and swallowed, so callers get an empty
            // or partly filled dictionary instead of an exception.
            Dictionary<string, string> certificates = new Dictionary<string, string>();
            // Overwrites the connection fields that the health check on this instance also uses.
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;

            try
            {
                //getting version number seperator first
                if (this.exchangeVersion == -1)
                {
                    // The version is detected only if no earlier call on this instance has done
                    // so.
                    this.exchangeVersion = this.getExchangeServerVersion();
                }

                var hasCredentials = false;
                // Here IsNullOrEmpty is used, so null also counts as missing, unlike the
                // string.Empty test in getExchangeHealthV2.
                if (!string.IsNullOrEmpty(this.username) && !string.IsNullOrEmpty(this.password) && !string.IsNullOrEmpty(this.domain))
                {
                    hasCredentials = true;
                }
                else
                {
                    hasCredentials = false;
                    if (this.exchangeVersion >= 2013) //new systems just use anonymous for specific connection types -.- using remote can be failed. 
                    {
                        // Exceptions thrown in this method end in the outer catch, which only logs
                        // them; the message text is not returned to the caller.
                        throw new Exception("For the new Exchange systems (from 2013 and above) authentication is required!!");
                    }
                }

                // 2007 is rejected for certificate listing, even though the health check runs for
                // it.
                if (this.exchangeVersion >= 2010)
                {
                    if (hasCredentials)
                    {
                        // The flag is set here but never cleared in this method;
                        // getExchangeHealthV2 is where it is reset to false. Without credentials,
                        // it therefore keeps its previous value.
                        this.useRemotePowerShell = true;
                    }

                    string domainname = string.Empty;
                    try
                    {
                        domainname = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                        string serverName = Dns.GetHostName();
                        // An empty server is replaced by the bare host name here, not by an FQDN
                        // as in the health check.
                        if (this.server != string.Empty)
                        {
                            serverName = this.server;
                        }
                        else
                        {
                            this.server = serverName;
                        }
                    }
                    catch { }

                    try
                    {
                        Dictionary<string, object> localArgs = new Dictionary<string, object>();

                        if (useRemotePowerShell)
                        {
                            localArgs.Add("user", username);
                            localArgs.Add("pass", PowerShellAPI.Encrypt(password));
                            localArgs.Add("domain", domain);
                            // authMethod goes to the script only when it is set. The health check
                            // passes it through initArgs instead.
                            if (!string.IsNullOrEmpty(authMethod))
                            {
                                localArgs.Add("authMethod", authMethod);
                            }
                            localArgs.Add("useRemote", 1);
                            localArgs.Add("servername", server);
                            // srvConName is qualified with the same rule as initArgs.Servername in
                            // the health check, while servername keeps the configured value.
                            if (!this.server.EndsWith("." + this.domain) && !this.server.EndsWith(domainname))
                            {
                                localArgs.Add("srvConName", this.server + "." + domainname);
                            }
                            else
                            {
                                localArgs.Add("srvConName", this.server);
                            }
                        }
                        else
                        {
                            localArgs.Add("useRemote", 0);
                        }

                        //adding version info
                        localArgs.Add("versionInfo", this.exchangeVersion);

                        var bytes = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeHealthAgent.ExchangeCerts_getList.ps1"));
                        // Logs whether the script resource was found, and its length when it was.
                        if (bytes == null)
                        {
                            log4.Debug("script data is null");
                        }
                        else
                        {
                            log4.Debug("script data length: " + bytes.Length);
                        }

                        var psResult = new PSResult();
                        // DirectPowerShell is called without a wait event, and its state is
                        // checked as soon as it returns. Any state other than FINISHED is treated
                        // as a failure.
                        psResult = link.DirectPowerShell(guid, bytes, localArgs, psResult);

                        if (psResult.CurrentState != QueueStatus.FINISHED)
                        {
                            log4.Error("ExchangeQueue getRemoteData failed PSResult, " + psResult.Result);
                            throw new Exception("Could not read information from powershell");
                        }

                        var jsonResult = psResult.Result;
                        var result = new QuaneVex.DataTypes.Agents.Result("", -1, "");
                        var parseErrors = new StringBuilder();
                        // getErrorMsg fills a fresh builder, which also replaces the oldMessage
                        // field. Any text it adds is treated as an error and thrown.
                        var parseResult = PScriptFuncs.getErrorMsg(jsonResult, result, parseErrors);
                        result = (QuaneVex.DataTypes.Agents.Result)parseResult[0];
                        this.oldMessage = (StringBuilder)parseResult[1];

                        if (this.oldMessage.ToString() != string.Empty)
                        {
                            throw new Exception(this.oldMessage.ToString());
                        }

                        // A null object means no certificates, and the empty dictionary is
                        // returned.
                        SimplePSObject resultPsObj = PowerShellAPI.convertJSONToSimpleObject(jsonResult);

                        if (resultPsObj != null)
                        {
                            JObject resultJObject = JObject.Parse(((QuaneVex.PowerShell.API.Json.JToken)resultPsObj.extraData).ToJsonString());
                            // Unlike the health script, this output has a top-level
                            // Get-ExchangeCertificate array instead of a Tests list.
                            var certs = (JArray)resultJObject["Get-ExchangeCertificate"];
                            foreach (JObject cert in certs)
                            {
                                // Value<DateTime>() throws for a missing or unreadable NotAfter,
                                // which aborts the listing; the health check flags such a
                                // certificate instead.
                                var expiration = cert["NotAfter"].Value<DateTime>();
                                var subject = cert["Subject"].Value<string>();
                                var cleanThumb = cert["Thumbprint"].Value<string>();
                                var fullId = expiration.ToString("d.M.yyyy") + " " + subject;
                                // Dictionary.Add throws on a duplicate thumbprint. As with any
                                // failure after some entries were added, the certificates
                                // collected so far are still returned at the end.
                                certificates.Add(cleanThumb, fullId);
                            }
                        }
                        return certificates;
                    }
                    catch (Exception e)
                    {
                        log4.Error("ExchangeCertRD in powerShell funcs --list", e);
                        // The inner error is logged and replaced by a generic exception before it
                        // reaches the outer catch.
                        throw new Exception("--No information via powershell available!!");
                    }
                }
                else
                {
                    throw new Exception("Exchange from 2010 and above required for certificate monitoring");
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange cert funcs, main error --list", e);
            }

            // Reached after any caught failure; the dictionary holds whatever was added before
            // that failure.
            return certificates;
        }

        #endregion
        #endregion
    }
}
