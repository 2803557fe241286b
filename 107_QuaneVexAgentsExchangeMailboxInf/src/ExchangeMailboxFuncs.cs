/*
 * Runs an Exchange mailbox size and quota check, and a lookup of mailboxes or servers, by
 * executing PowerShell scripts embedded in this assembly through an IContainerLink and turning
 * their JSON replies into Result values and a text message. getExchangeMBInfoV2 stores the
 * connection settings and filter lists in fields and detects the Exchange version from Active
 * Directory, caching it in a field. It then queues the check script via
 * getExchangeInformationFromPowerShell, which rates each mailbox against an own size limit or its
 * database quota status. Failed or empty runs raise the shared problemCount field, and
 * restartHelper kills the PowerShell session and repeats the run while that count is 1 or 2.
 * getRemoteData runs a list script directly instead and caches its JSON per guid in a file for up
 * to two hours. Calls on one instance share the oldMessage, problemCount and connection fields.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.PowerShell.API;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.PowerShell;
using System.Text;
using QuaneVex.Utilities;
using System.Threading;
using System.IO;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows.PowerShell;
using QuaneVex.Agents.PScriptAgent;
using System.Reflection;

namespace QuaneVex.Agents.ExchangeMailboxInfoAgent
{
    class ExchangeMailboxFuncs
    {
        /// <summary>
        /// The logger is taken for the ExchangeMailboxInfoAgent type, so every entry from this
        /// class is filed under that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeMailboxInfoAgent));

        /// <summary>
        /// Set to true only when a username, password and domain are all given. It selects the
        /// RemoteExchange shell type, UseRemote = 1 in the init arguments and the extra server
        /// arguments passed to the scripts. getExchangeMBInfoV2 resets it to false on each call;
        /// getRemoteData does not.
        /// </summary>
        private bool useRemotePowerShell = false;

        /// <summary>
        /// Connection settings copied in by getExchangeMBInfoV2 or getRemoteData and read by the
        /// helpers below, so each call overwrites those of the previous one. An empty server is
        /// replaced by the local host name, and the later steps of that call use the replacement.
        /// </summary>
        private string username;
        private string password;
        private string domain;
        private string server;
        private string authMethod;
        /// <summary>
        /// Counts consecutive unusable PowerShell runs. getExchangeInformationFromPowerShell raises
        /// it on a failure and sets it to 0 on a usable reply or a cancelled queue entry, and
        /// restartHelper keeps rerunning while it is 1 or 2. getExchangeMBInfoV2 does not reset it,
        /// so a count left at 3 by one call carries into the next call on the same instance.
        /// </summary>
        private int problemCount = 0;

        public ExchangeMailboxFuncs()
        {
        }

        /// <summary>
        /// Entry point of the mailbox check: stores the settings, parses the filter lists, detects
        /// the Exchange version if none is cached, checks that credentials are present where
        /// needed, then runs the PowerShell check with retries. Every outcome, errors included,
        /// comes back in the passed result, and exceptions are caught. The FullTrust demand makes
        /// the runtime check callers for full trust before the body runs.
        /// </summary>
        [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeMBInfoV2(string maxSize, bool isVirtual, int interval, string guid, string username, string password, string domain, string servername, string auth, string chosenMailboxes, string ignoredMailboxes, string mailboxServersRaw, bool checkQuarantine, IContainerLink link, DataTypes.Agents.Result result)
        {

            // Each call starts with an empty message and empty filter lists and with the local
            // shell until credentials are found below, so the text and shell choice of an earlier
            // call are not carried over.
            oldMessage = new StringBuilder();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;

            chosenBoxes = new List<string>();
            mailboxServers = new List<string>();
            useRemotePowerShell = false;

            // The mailbox loop later stores TotalMBCount through result.MeasurementValues, so a
            // result without one gets a MeasurementValues with the Other unit here; an existing
            // one is kept.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Other);
            }

            try
            {
                // These lists are compared later with List.Contains, which is case-sensitive.
                // Chosen and ignored entries must match SamAccountName exactly, and server entries
                // must be lower case because the script's server name is lowered before the
                // lookup.
                chosenBoxes = OCCRemoteListParser.parseRemoteList(chosenMailboxes);
                mailboxServers = OCCRemoteListParser.parseRemoteList(mailboxServersRaw);
                ignoredBoxes = OCCRemoteListParser.parseRemoteList(ignoredMailboxes);
                // -1 means not yet detected. A detected version stays in the field for later calls
                // on this instance, while a failed detection, which gives -1 again, is repeated on
                // the next call.
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }
                bool hasCreds = false;
                // Only empty strings count as missing. A null username, password or domain is not
                // equal to string.Empty and so counts as given, making hasCreds true. Any one of
                // the three being empty is enough for the missing case.
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    // Without credentials, versions below 2013 go on with the local Exchange
                    // shell. An undetected version (-1) also passes here and then lands in the
                    // default branch of the switch. Versions 2013 and 2014 stop at once with
                    // Critical and the authReq value.
                    if (exchangeVersion < 2013)
                    {
                        //its ok
                    }
                    else
                    {
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.Critical));
                        result.Message = oldMessage.ToString();
                        return result;
                    }
                }
                else
                {
                    hasCreds = true;
                }
                // Only the codes 2007, 2010, 2013 and 2014 from getExchangeServerVersion run the
                // check. 2003, -1 and any other value take the default branch with Critical and
                // exNotSuppVers, and the message is written after the switch.
                switch (exchangeVersion)
                {
                    default:
                        //no exchange version found
                        result.State = ResultState.Critical;
                        oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2007 and above");
                        result.addValue("exNotSuppVers", new DataTypes.Agents.ResultValue(ResultState.Critical));
                        break;

                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        // maxSize either holds a value and unit joined by '|', which GenericUnit
                        // parses, or anything else, which gives a limit of -1 bytes. The mailbox
                        // loop rates against maxUsed only when its byte value is positive and uses
                        // the database quota status otherwise.
                        GenericUnit maxUsed = null;
                        //parsing the maxSize
                        if (maxSize.Contains("|"))
                        {
                            maxUsed = new GenericUnit(maxSize);
                        }
                        else
                        {
                            log4.Debug("use the 1 byte");
                            //in bytes
                            maxUsed = new GenericUnit(-1, MeasurementUnit.Byte);
                        }
                        // The local Exchange shell is the default. It switches to RemoteExchange
                        // only when credentials were given, and the same type is passed to the
                        // first run and to restartHelper.
                        var serverShellType = QuaneVex.DataTypes.PowerShell.ShellType.Exchange;

                        var goOnCheck = true;
                        // Check if the user want to use remote powershell
                        if (hasCreds)
                        {
                            useRemotePowerShell = true;
                            serverShellType = QuaneVex.DataTypes.PowerShell.ShellType.RemoteExchange;

                            // Check if the entered credentials are correct
                            try
                            {
                                // A negative answer stops the check with Critical and credErr. An
                                // exception from the validation itself is only logged, and the
                                // check goes on, so an error during validation does not stop the
                                // PowerShell run.
                                if (!SecurityTools.validateCredentials(domain, username, password))
                                {
                                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                    oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                    result.State = ResultState.Critical;
                                    result.addValue("credErr", new DataTypes.Agents.ResultValue(ResultState.Critical));
                                    goOnCheck = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exchange userAuth", ex);
                                //if for some reason authentification fails.. if possible go on and forget this.
                            }
                        }

                        // With wrong credentials nothing is run. The Critical state and credErr
                        // set above are returned, with the message written after the switch.
                        if (!goOnCheck)
                        {
                            //ignore
                        }
                        else
                        {
                            // The first run may leave problemCount at 1 or 2. restartHelper then
                            // repeats the run after restarting the shell; for any other count it
                            // returns the result as it is.
                            result = getExchangeInformationFromPowerShell(maxUsed, isVirtual, interval, checkQuarantine, guid, link, serverShellType, result);
                            result = restartHelper(serverShellType, link, maxUsed, isVirtual, interval, checkQuarantine, guid, result);
                        }

                        break;

                }
            }
            catch (Exception e)
            {
                // Any exception not handled further down, such as one from list parsing, turns
                // into Critical with unknownErr. The details go only to the log.
                log4.Error("Exchange Mailbox funcs v2, main error", e);
                oldMessage.AppendLine("Unknown error occured while executing our Exchange Mailbox check!");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(ResultState.Critical));
            }

            // The message built up in oldMessage by all helpers is copied into the result only
            // here, after every branch. restartHelper may have replaced oldMessage with a fresh
            // builder in between.
            result.Message = oldMessage.ToString();
            return result;

        }

        #region restart Handling

        /// <summary>
        /// Reruns the check while problemCount is 1 or 2. Each pass waits 60 seconds, kills the
        /// PowerShell daemon for this shell type via the link, waits 30 seconds more, clears the
        /// result and message, and runs getExchangeInformationFromPowerShell again, which moves the
        /// count. Example with an empty reply every time: the first run takes the count from 0 to
        /// 1, pass one to 2, pass two to 3, and the loop ends with Pending. The sleeps block the
        /// calling thread.
        /// </summary>
        private Result restartHelper(ShellType shellType, IContainerLink link, GenericUnit maxUsed, bool isVirtual, int interval, bool checkQuarantine, string guid, Result result)
        {
            while (problemCount == 1 || problemCount == 2)
            {
                // The init arguments are built as in getExchangeInformationFromPowerShell, so
                // KillPowerShell addresses the session that run used. The password is passed
                // through PowerShellAPI.Encrypt.
                DataTypes.PowerShell.ExchPSInitArgs initArgs = new ExchPSInitArgs() { AuthenticationMethod = authMethod, Domain = domain, Password = PowerShellAPI.Encrypt(password) };

                string compDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                // The machine's DNS domain is appended unless the server already ends with '.'
                // plus the configured domain or with that DNS domain. Example: server exch01,
                // domain corp and machine domain corp.local give exch01.corp.local. With no
                // machine DNS domain, EndsWith of an empty string is true, and the name stays as
                // it is.
                if (!server.EndsWith("." + domain) && !server.EndsWith(compDomainName))
                {
                    //append the domainname
                    log4.Debug(server + "." + compDomainName);
                    initArgs.Servername = server + "." + compDomainName;
                }
                else
                {
                    initArgs.Servername = server;
                }
                initArgs.Username = username;

                System.Threading.Thread.Sleep(60000);

                // UseRemote and the shell type given to KillPowerShell follow useRemotePowerShell,
                // which getExchangeMBInfoV2 set together with the shell type of the run.
                if (useRemotePowerShell)
                {
                    initArgs.UseRemote = 1;
                    link.KillPowerShell(initArgs, ShellType.RemoteExchange);
                    log4.Debug("Exchange Mailbox Info is killing the deamon");
                    log4.Debug("problemCount is " + problemCount.ToString());

                }
                else
                {
                    initArgs.UseRemote = 0;
                    link.KillPowerShell(initArgs, ShellType.Exchange);
                }

                System.Threading.Thread.Sleep(30000);
                //try again with clean start
                result.Clear();
                oldMessage = new StringBuilder();

                result = getExchangeInformationFromPowerShell(maxUsed, isVirtual, interval, checkQuarantine, guid, link, shellType, result);
            }

            return result;
        }


        #endregion

        #region Version 2 PowerShell oriented
        /// <summary>
        /// Runs the embedded mailbox script once and turns its reply into the result. The script is
        /// queued through the container link and waited for. A timeout, failure, empty reply,
        /// transport error or missing JSON raises problemCount so restartHelper runs it again, and
        /// the last allowed attempt reports Critical. A usable reply resets the count and is rated
        /// mailbox by mailbox against maxUsed or the quota status. Values go into result and text
        /// into oldMessage.
        /// </summary>
        private Result getExchangeInformationFromPowerShell(GenericUnit maxUsed, bool isVirtual, int interval, bool checkQuarantine, string guid, IContainerLink link, DataTypes.PowerShell.ShellType type, DataTypes.Agents.Result result)
        {
            JObject sensorData = null;
            try
            {
                sensorData = new JObject();
            }
            catch (Exception)
            {
            }

            string compName = "";
            string compDomainName = "";
            try
            {
                // The FQDN is the configured server name or, if there is none, the local host
                // name, with the machine's DNS domain appended unless the name already contains
                // it. Example: exch01 with domain corp.local gives exch01.corp.local, and
                // exch01.corp.local stays as it is. An empty DNS domain is contained in every
                // string, so the name then stays unchanged. An error here leaves compName empty.
                compDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostname = System.Net.Dns.GetHostName();

                // if customer only give some hostname
                // don't use the hostname from windows !!

                if (server != string.Empty)
                {
                    hostname = server;
                }
                else
                {
                    //its an remote host without dingsel or its our first data process
                    server = hostname;
                }

                // append search domain
                if (!hostname.Contains(compDomainName))
                {
                    //but only if not exists
                    compName = hostname + "." + compDomainName;
                }
                else
                {
                    //already on
                    compName = hostname;
                }

                sensorData.Add("FQDN", compName);

            }
            catch (Exception)
            {
            }

            try
            {
                // The script is read from a resource embedded in this assembly by its full
                // manifest name, so that name must match the embedded file.
                byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeMailboxInfoAgent.ExchangeMailboxInfo.ps1"));
                Dictionary<string, Object> psArgs = new Dictionary<string, object>();

                DataTypes.PowerShell.ExchPSInitArgs initArgs = new ExchPSInitArgs() { AuthenticationMethod = authMethod, Domain = domain, Password = PowerShellAPI.Encrypt(password) };

                // This uses the same server-name rule as restartHelper; the two must agree so that
                // a restart kills the session created here.
                if (!server.EndsWith("." + domain) && !server.EndsWith(compDomainName))
                {
                    //append the domainname
                    log4.Debug(server + "." + compDomainName);
                    initArgs.Servername = server + "." + compDomainName;
                }
                else
                {
                    initArgs.Servername = server;
                }
                initArgs.Username = username;

                // In remote mode the script also gets the server name as given, or as replaced by
                // the local host name above, rather than the domain-qualified Servername of the
                // init arguments.
                if (useRemotePowerShell)
                {
                    initArgs.UseRemote = 1;
                    psArgs.Add("servername", server);
                }
                else
                {
                    initArgs.UseRemote = 0;
                }

                // The detected version goes to the script as versionInfo and also to the shell
                // initialisation.
                psArgs.Add("versionInfo", exchangeVersion);
                initArgs.ExchangeVersion = exchangeVersion;

                PSResult queueObject = new PSResult();

                // The link sets WaitEvent when the queued run ends. TimeoutInMinutes is 6 on the
                // queue entry, while this method itself waits up to 20 minutes below.
                queueObject.WaitEvent = new ManualResetEvent(false);
                queueObject.TimeoutInMinutes = 6;

                // EnqueuePowerShell returns the entry to work with, and its CurrentState picks the
                // path. Cancelled returns at once and InQueue is waited for. Any other state is
                // handled as a failed run in the final else branch.
                queueObject = link.EnqueuePowerShell(guid, script, psArgs, initArgs, type, queueObject);

                // A cancelled queue entry returns Pending at once and resets the problem count, so
                // restartHelper does not retry it.
                if (queueObject.CurrentState == QueueStatus.Cancelled)
                {
                    result.State = ResultState.Pending;
                    problemCount = 0;
                    return result;
                }

                if (queueObject.CurrentState == QueueStatus.InQueue)
                {
                    try
                    {
                        log4.Debug("Estimated waiting time in minutes is: " + queueObject.EstimatedWaitingTime.ToString());
                    }
                    catch (Exception) { }

                    // WaitOne with 20 * 60 * 1000 = 1,200,000 ms waits up to 20 minutes. If the
                    // event is not set by then, the entry is marked Timeout here, so the branch
                    // below treats it like a failure reported by the link.
                    if (!queueObject.WaitEvent.WaitOne(20 * 60 * 1000, true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        queueObject.CurrentState = QueueStatus.Timeout;
                    }

                    if (queueObject.CurrentState == QueueStatus.Timeout || queueObject.CurrentState == QueueStatus.Failure)
                    {
                        // At a count of 0 or 1 the count is only raised, the result state stays as
                        // it was, and restartHelper runs again. At 2 the result becomes Critical
                        // with timeOutScript and the count goes to 3, which ends the retries.
                        if (problemCount >= 2)
                        {
                            result.State = ResultState.Critical;
                            log4.Error("ExchangeMailbox, PowerShell result is: " + queueObject.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.Critical));
                        }
                        //try it again.. this could be an temporary direct issuej
                        problemCount++;
                    }
                    else
                    {
                        string resultString = queueObject.Result;
                        log4.Debug("Exchange FULL RESULT:" + resultString);
                        // A reply is unusable when it is null or empty, or when it contains both
                        // OperationStopped and PSRemotingTransportException, the exception
                        // PowerShell raises for remoting transport problems.
                        if (string.IsNullOrEmpty(resultString) || (resultString.Contains("OperationStopped") && resultString.Contains("PSRemotingTransportException")))
                        {
                            // Counts 0, 1 and 2 are raised and answered with Pending so
                            // restartHelper retries. From 3 on, the run is reported Critical with
                            // exPSError and no requirement test.
                            if (problemCount <= 2)
                            {
                                //if someone has nothing to offer try it again
                                problemCount++;
                                //go to restarter
                                result.State = ResultState.Pending;
                                return result;
                            }
                            else
                            {
                                result.State = ResultState.Critical;
                                result.addValue("exPSError", new ResultValue(ResultState.Critical));
                                oldMessage.AppendLine("--No information via powershell available!!");
                                return result;
                            }
                        }
                        // The count from before the reset is kept because a reply that passes
                        // getErrorMsg but yields no JSON is retried on that basis below. Resetting
                        // to 0 first means an exception during the processing below leaves no
                        // retry pending.
                        int previousCount = problemCount;
                        problemCount = 0;

                        //do some error handling
                        object[] returnObj = PScriptFuncs.getErrorMsg(resultString, result, oldMessage);
                        result = (Result)returnObj[0];
                        oldMessage = (StringBuilder)returnObj[1];


                        //get the powershell value
                        if (result.State == ResultState.Ok)
                        {
                            try
                            {

                                // A null from convertJSONToSimpleObject is handled as a missing
                                // answer in the branch below; otherwise its extraData is turned
                                // back into a JObject.
                                SimplePSObject json = PowerShellAPI.convertJSONToSimpleObject(resultString);

                                if (result.State == ResultState.Ok)
                                {
                                    //if we have no values from the powershell then we had an error => no permissions
                                    if (json == null)
                                    {
                                        // An Ok state with no parsed JSON is retried like an empty
                                        // reply while the count from before the reset above is at
                                        // most 2. After that, the
                                        // block below reports it and runs the requirement test for
                                        // a cause.
                                        if (previousCount <= 2)
                                        {
                                            //if someone has nothing to offer try it again
                                            problemCount = previousCount + 1;
                                            //go to restarter
                                            result.State = ResultState.Pending;
                                            return result;
                                        }
                                        {
                                            result.State = ResultState.Critical;
                                            result.addValue("exPSError", new ResultValue(ResultState.Critical));

                                            oldMessage.AppendLine("--No information via powershell available!!");

                                            object[] retObj = checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                                            result = (Result)retObj[0];
                                            oldMessage = (StringBuilder)retObj[1];
                                        }
                                    }
                                    else
                                    {

                                        bool allBoxesNull = true;

                                        // The reply's JSON must hold the arrays serverInfo,
                                        // databaseTreshs and mbData, and only the first serverInfo
                                        // entry is used. A missing key or a value of another type
                                        // throws and ends in the catch with psProcessErr.
                                        var psResult = JObject.Parse(json.extraData.ToJsonString());
                                        var serverInfo = (JObject)((JArray)psResult["serverInfo"])[0];

                                        //server info
                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");

                                        var srvInfoRes = new ResultValue(ResultState.Info);
                                        // Roles and version are read with lower-case keys from
                                        // serverInfo. They feed both the serverInfo result value
                                        // and the text lines below.
                                        srvInfoRes.addValue("Roles", ((JValue)serverInfo["roles"]).Value.ToString());
                                        srvInfoRes.addValue("FQDN", compName);
                                        srvInfoRes.addValue("Version", ((JValue)serverInfo["version"]).Value.ToString());
                                        try
                                        {
                                            // shortVers keeps only the number before the build
                                            // part. Example: Version 15.1 (Build 2044.4) loses the
                                            // word Version, is cut before '(' and is trimmed to
                                            // 15.1. Without '(', IndexOf gives -1, Substring
                                            // throws, and shortVers is simply left out.
                                            string versString = ((JValue)serverInfo["version"]).Value.ToString().Replace("Version", "");
                                            string shortvers = versString.Substring(0, versString.IndexOf("(")).Trim();
                                            srvInfoRes.addValue("shortVers", shortvers);

                                        }
                                        catch (Exception ex)
                                        {
                                        }

                                        result.addValue("serverInfo", srvInfoRes);
                                        //nicht vergessen!
                                        oldMessage.AppendLine("FQDN:" + compName);
                                        oldMessage.AppendLine("Roles:" + ((JValue)serverInfo["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)serverInfo["version"]).Value.ToString());

                                        try
                                        {
                                            sensorData.Add("Roles", ((JValue)serverInfo["Roles"]).Value.ToString());
                                            sensorData.Add("Version", ((JValue)serverInfo["Version"]).Value.ToString());
                                        }
                                        catch (Exception)
                                        {
                                        }


                                        //DatabaseQuotas
                                        Dictionary<string, ExchangeDatabaseQuota> dbQuotaDict = new Dictionary<string, ExchangeDatabaseQuota>();
                                        // Quota limits per database are parsed to bytes, with -1
                                        // for unlimited or unreadable values, and kept by database
                                        // name. When a name appears more than once, the first
                                        // entry wins.
                                        foreach (JToken ob in ((JArray)psResult["databaseTreshs"]))
                                        {
                                            var objInfo = (JObject)ob;
                                            string name = ((JValue)objInfo["Name"]).Value.ToString();
                                            string ProhibitSendQuota = ((JValue)objInfo["ProhibitSendQuota"]).Value.ToString();
                                            string IssueWarningQuota = ((JValue)objInfo["IssueWarningQuota"]).Value.ToString();
                                            string ProhibitSendReceiveQuota = ((JValue)objInfo["ProhibitSendReceiveQuota"]).Value.ToString();

                                            double ProhibitSendQuotaByte = -1;
                                            double IssueWarningQuotaByte = -1;
                                            double ProhibitSendReceiveQuotaByte = -1;

                                            ProhibitSendQuotaByte = translateQuotaStringToDouble(ProhibitSendQuota);
                                            ProhibitSendReceiveQuotaByte = translateQuotaStringToDouble(ProhibitSendReceiveQuota);
                                            IssueWarningQuotaByte = translateQuotaStringToDouble(IssueWarningQuota);

                                            if (!dbQuotaDict.ContainsKey(name))
                                            {
                                                dbQuotaDict.Add(name, new ExchangeDatabaseQuota(ProhibitSendQuotaByte, IssueWarningQuotaByte, ProhibitSendReceiveQuotaByte));
                                            }

                                        }
                                        oldMessage.AppendLine();

                                        // Mailboxes are sorted by used size, largest first, so the
                                        // detail lists capped at ten below show the biggest
                                        // mailboxes. Sizes that cannot be parsed become -1 and
                                        // sort to the end.
                                        var mbData = new JArray(((JArray)psResult["mbData"])
                                                            .OrderByDescending(obj => translateQuotaStringToDouble((string)obj["TotalItemSize"])));

                                        var resVal = new ResultValue(ResultState.Info);
                                        // count and TotalMBCount use the number of all mailboxes
                                        // in the reply, before the ignored, chosen and server
                                        // filters. The same holds for total in the summaries.
                                        resVal.addValue("count", mbData.Count.ToString());
                                        result.addValue("mbInfo", resVal);

                                        try
                                        {
                                            result.MeasurementValues.setValue("TotalMBCount", mbData.Count);
                                        }
                                        catch (Exception ex)
                                        {
                                            log4.Debug("added mb count measurement failed...", ex);
                                        }

                                        StringBuilder failMailboxes = new StringBuilder();
                                        StringBuilder succMailboxes = new StringBuilder();
                                        int failCount = 0;
                                        int succCount = 0;

                                        StringBuilder quarantined = new StringBuilder();

                                        // Each mailbox passes the filters in turn (ignored list,
                                        // chosen list, server list) and is then rated. A failing
                                        // mailbox only raises failCount, and the Critical state
                                        // for it is set after the loop, while a quarantined
                                        // mailbox sets Critical at once.
                                        foreach (var ob in mbData)
                                        {
                                            var objInfo = (JObject)ob;
                                            bool doBreakAloop = false;
                                            string displayName = ((JValue)objInfo["DisplayName"]).Value.ToString();
                                            string dn = ((JValue)objInfo["LegacyDN"]).Value.ToString();
                                            bool useDbQuota = false;

                                            bool.TryParse(((JValue)objInfo["UseDatabaseQuotaDefaults"]).Value.ToString(), out useDbQuota);

                                            string samAccountname = ((JValue)objInfo["SamAccountName"]).Value.ToString();

                                            //check if ignored
                                            if (ignoredBoxes != null && ignoredBoxes.Count > 0 && ignoredBoxes.Contains(samAccountname))
                                            {
                                                continue;
                                            }

                                            //check if in use
                                            if (chosenBoxes != null && chosenBoxes.Count > 0)
                                            {
                                                // A non-empty chosen list acts as an allow list; an
                                                // empty one lets every mailbox through.
                                                if (!chosenBoxes.Contains(samAccountname))
                                                {
                                                    continue;
                                                }
                                            }

                                            //check mbServer
                                            if (mailboxServers.Count > 0)
                                            {
                                                // The mailbox's server name is lowered before the
                                                // lookup, so only lower-case entries in the server
                                                // filter can match.
                                                string mbServerName = ((JValue)objInfo["Server"]).Value.ToString().ToLower();
                                                if (!mailboxServers.Contains(mbServerName))
                                                {
                                                    continue;
                                                }
                                            }


                                            // This point is reached only by mailboxes that passed
                                            // all filters. If none does, the check ends with
                                            // noCheckDone instead of a size rating.
                                            allBoxesNull = false;
                                            string lastLogonTime = ((JValue)objInfo["lastlogon"]).Value.ToString();
                                            string archiveDB = ((JValue)objInfo["ArchiveDatabase"]).Value.ToString();
                                            string identity = ((JValue)objInfo["Identity"]).Value.ToString();
                                            string TotalItemSize = ((JValue)objInfo["ProhibitSendQuota"]).Value.ToString();
                                            string TotalItemSize2 = ((JValue)objInfo["IssueWarningQuota"]).Value.ToString();
                                            string TotalItemSize3 = ((JValue)objInfo["ProhibitSendReceiveQuota"]).Value.ToString();
                                            double TotalItemSize_b = -1, TotalItemSize2_b = -1, TotalItemSize3_b = -1;

                                            TotalItemSize_b = translateQuotaStringToDouble(TotalItemSize);
                                            TotalItemSize2_b = translateQuotaStringToDouble(TotalItemSize2);
                                            TotalItemSize3_b = translateQuotaStringToDouble(TotalItemSize3);


                                            // StorageLimitStatus, held in ArchiveQuota, is the
                                            // value that quota mode switches on. TotalItemSize is
                                            // parsed to bytes for size mode and for the text.
                                            string ArchiveQuota = ((JValue)objInfo["StorageLimitStatus"]).Value.ToString();
                                            string TotalUsed = ((JValue)objInfo["TotalItemSize"]).Value.ToString();
                                            double TotalUsed_b = translateQuotaStringToDouble(TotalUsed);
                                            string archiveServer = ((JValue)objInfo["Database"]).Value.ToString();


                                            // Boolean.Parse accepts only true or false, in any
                                            // casing. Any other value throws and ends the whole
                                            // run in the psProcessErr catch. Each quarantined
                                            // mailbox adds one quarMBs value and its identity to
                                            // the quarantine text.
                                            if (checkQuarantine && Boolean.Parse(((JValue)objInfo["quarantined"]).Value.ToString()))
                                            {
                                                result.State = ResultState.Critical;
                                                ResultValue resQua = new ResultValue(ResultState.Critical);
                                                resQua.addValue("identity", identity);
                                                result.addValue("quarMBs", resQua);
                                                quarantined.Append("--Name: " + identity);
                                            }

                                            // maxAllowedSizeMB holds the byte value from
                                            // getAsByte, the same unit as TotalUsed_b. A positive
                                            // limit selects size mode; zero or less selects quota
                                            // mode.
                                            double maxAllowedSizeMB = -1;
                                            bool useDbQuotaDict = false;
                                            if (maxUsed.getAsByte() > 0)
                                            {
                                                maxAllowedSizeMB = maxUsed.getAsByte();
                                            }
                                            else
                                            {
                                                useDbQuotaDict = true;
                                            }

                                            ResultValue resMail = null;

                                            //do we use db treshholds?
                                            if (!useDbQuotaDict)
                                            {

                                                // In size mode a mailbox fails when its bytes exceed
                                                // the limit, and an equal size counts as OK.
                                                // Example: with a limit of 2,147,483,648 bytes, a
                                                // mailbox using 3,221,225,472 bytes fails with
                                                // sizeinMB 3072 and sizeinGB 3. An unreadable size
                                                // (-1) never exceeds a positive limit.
                                                if (TotalUsed_b > maxAllowedSizeMB)
                                                {
                                                    //Collect them if they are over this limit
                                                    failCount++;
                                                    doBreakAloop = true;
                                                    resMail = new ResultValue(ResultState.Critical);
                                                    //!! nur 10 abnormale mailboxen ausgeben!!! wegen laufzeit
                                                    if (failCount <= 10)
                                                    {
                                                        resMail.addValue("accName", samAccountname);
                                                        resMail.addValue("database", archiveServer);
                                                        resMail.addValue("sizeinMB", Math.Round(TotalUsed_b / (1024.0 * 1024.0), 1));
                                                        resMail.addValue("sizeinGB", Math.Round(TotalUsed_b / (1024.0 * 1024.0 * 1024.0), 1));
                                                        resMail.addValue("logon", lastLogonTime);
                                                        result.addValue("failListMB", resMail);
                                                        failMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                    }
                                                }
                                                else
                                                {
                                                    succCount++;
                                                    resMail = new ResultValue(ResultState.Ok);
                                                    //!! nur 10 abnormale mailboxen ausgeben!!! wegen laufzeit
                                                    if (succCount <= 10)
                                                    {
                                                        resMail.addValue("accName", samAccountname);
                                                        resMail.addValue("database", archiveServer);
                                                        resMail.addValue("sizeinMB", Math.Round(TotalUsed_b / (1024.0 * 1024.0), 1));
                                                        resMail.addValue("sizeinGB", Math.Round(TotalUsed_b / (1024.0 * 1024.0 * 1024.0), 1));
                                                        resMail.addValue("logon", lastLogonTime);
                                                        result.addValue("succListMB", resMail);
                                                        succMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                string resSTring = String.Empty;
                                                // In quota mode, NoChecking and BelowLimit count as
                                                // passing, and IssueWarning, ProhibitSend and
                                                // MailboxDisabled as failing. Details are added only
                                                // while the counter is at most 10 and no chosen list
                                                // is set; with a chosen list only the counts and the
                                                // summary appear.
                                                switch (ArchiveQuota)
                                                {
                                                    case "NoChecking":
                                                        succCount++;
                                                        if (succCount <= 10 && chosenBoxes.Count == 0)
                                                        {
                                                            succMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                            succMailboxes.AppendLine("           ---No quota defined!");
                                                            resSTring = "no quota defined";
                                                        }
                                                        break;

                                                    case "BelowLimit":
                                                        succCount++;
                                                        if (succCount <= 10 && chosenBoxes.Count == 0)
                                                        {
                                                            succMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                            succMailboxes.AppendLine("           ---All quotas are OK");
                                                            resSTring = "all quotas OK";
                                                        }
                                                        break;

                                                    case "IssueWarning":
                                                        failCount++;
                                                        doBreakAloop = true;
                                                        if (failCount <= 10 && chosenBoxes.Count == 0)
                                                        {
                                                            failMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                            failMailboxes.AppendLine("           ---ERROR: reached warning quota!");
                                                            resSTring = "reached warning";
                                                        }
                                                        break;

                                                    case "ProhibitSend":
                                                        failCount++;
                                                        doBreakAloop = true;
                                                        if (failCount <= 10 && chosenBoxes.Count == 0)
                                                        {
                                                            failMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                            failMailboxes.AppendLine("           ---ERROR: reached prohibit send quota!");
                                                            resSTring = "reached prohibit send";
                                                        }
                                                        break;

                                                    case "MailboxDisabled":
                                                        failCount++;
                                                        doBreakAloop = true;
                                                        if (failCount <= 10 && chosenBoxes.Count == 0)
                                                        {
                                                            failMailboxes.AppendLine("    Mailbox " + displayName + " Database: " + archiveServer + " Size: " + Math.Round((TotalUsed_b / (1024.0 * 1024.0)), 1) + " MB");
                                                            failMailboxes.AppendLine("           ---ERROR: reached mailbox disabled quota!");
                                                            resSTring = "reached disable mailbox";
                                                        }
                                                        break;
                                                }

                                                //add the failed mailbox
                                                if (doBreakAloop)
                                                {
                                                    if (failCount <= 10 && chosenBoxes.Count == 0)
                                                    {
                                                        resMail = new ResultValue(ResultState.Critical);
                                                        resMail.addValue("accName", samAccountname);
                                                        resMail.addValue("database", archiveServer);
                                                        resMail.addValue("sizeinMB", Math.Round(TotalUsed_b / (1024.0 * 1024.0), 1));
                                                        resMail.addValue("sizeinGB", Math.Round(TotalUsed_b / (1024.0 * 1024.0 * 1024.0), 1));
                                                        resMail.addValue("quotaInfo", resSTring);
                                                        result.addValue("failListMB", resMail);
                                                    }
                                                }
                                                else
                                                {
                                                    // A status not named in the switch raises neither
                                                    // counter. It then takes this branch and, while
                                                    // succCount is at most 10 and no chosen list is set,
                                                    // adds an Ok entry with an empty quotaInfo.
                                                    if (succCount <= 10 && chosenBoxes.Count == 0)
                                                    {
                                                        resMail = new ResultValue(ResultState.Ok);
                                                        resMail.addValue("accName", samAccountname);
                                                        resMail.addValue("database", archiveServer);
                                                        resMail.addValue("sizeinMB", Math.Round(TotalUsed_b / (1024.0 * 1024.0), 1));
                                                        resMail.addValue("sizeinGB", Math.Round(TotalUsed_b / (1024.0 * 1024.0 * 1024.0), 1));
                                                        resMail.addValue("quotaInfo", resSTring);
                                                        result.addValue("succListMB", resMail);
                                                    }
                                                }

                                            }
                                        }

                                        // If every mailbox was filtered out, or the reply held
                                        // none, the result is Critical with noCheckDone, and no
                                        // summary or quarantine text follows.
                                        if (allBoxesNull)
                                        {
                                            result.State = ResultState.Critical;
                                            result.addValue("noCheckDone", new ResultValue(ResultState.Critical));
                                            oldMessage.AppendLine("--ERROR: no check done!! Please check your selection criteria.");
                                        }
                                        else
                                        {
                                            // Any failing mailbox makes the whole result Critical.
                                            // The summary names the own limit with its unit when
                                            // maxUsed is not -1 bytes; otherwise it speaks of the
                                            // prohibit send threshold for every quota failure.
                                            if (failCount > 0)
                                            {
                                                result.State = ResultState.Critical;
                                                if (maxUsed.getAsByte() != -1)
                                                {
                                                    ResultValue res = new ResultValue(ResultState.Critical);
                                                    res.addValue("mailboxOverSize", failCount);
                                                    res.addValue("mbUnitString", maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString);
                                                    res.addValue("total", mbData.Count);
                                                    result.addValue("mbOverviewOwn", res);
                                                    oldMessage.AppendLine("ERROR: " + failCount.ToString() + " mailboxes over your threshhold ( " + maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString + " )");
                                                }
                                                else
                                                {
                                                    //if we check here for the db databse quota threshholds
                                                    ResultValue res = new ResultValue(ResultState.Critical);
                                                    res.addValue("mailboxOverSize", failCount);
                                                    res.addValue("total", mbData.Count);
                                                    result.addValue("mbOverviewOwn", res);
                                                    oldMessage.AppendLine("ERROR: " + failCount.ToString() + " mailboxes over your prohibit send threshhold");
                                                }
                                                // On failure the text lists the failing mailboxes
                                                // first and then the passing ones under Other
                                                // mailboxes. On success only the passing list
                                                // follows the summary.
                                                oldMessage.AppendLine(failMailboxes.ToString());
                                                oldMessage.AppendLine("Other mailboxes:");
                                                oldMessage.AppendLine(succMailboxes.ToString());
                                            }
                                            else
                                            {
                                                if (maxUsed.getAsByte() != -1)
                                                {
                                                    ResultValue res = new ResultValue(ResultState.Ok);
                                                    res.addValue("mailboxOverSize", failCount);
                                                    res.addValue("mbUnitString", maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString);
                                                    res.addValue("total", mbData.Count);
                                                    result.addValue("mbOverviewOwn", res);
                                                    oldMessage.AppendLine("OK: " + failCount.ToString() + " mailboxes over your threshhold ( " + maxUsed.getAsCustom(maxUsed.Unit).ToString() + " " + maxUsed.UnitAsString + " )");
                                                }
                                                else
                                                {
                                                    //if we check here for the db databse quota threshholds
                                                    oldMessage.AppendLine("OK: " + failCount.ToString() + " mailboxes over your prohibit send threshhold");
                                                    ResultValue res = new ResultValue(ResultState.Ok);
                                                    res.addValue("mailboxOverSize", failCount);
                                                    res.addValue("total", mbData.Count);
                                                    result.addValue("mbOverviewOwn", res);
                                                }
                                                oldMessage.AppendLine(succMailboxes.ToString());
                                            }

                                            //quarantined mailboxes 
                                            if (quarantined.ToString() != string.Empty)
                                            {
                                                oldMessage.AppendLine("");
                                                oldMessage.AppendLine("Quarantined Mailboxes");
                                                oldMessage.AppendLine("----------------------------------------------");
                                                oldMessage.AppendLine(quarantined.ToString());
                                            }
                                        }

                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any exception while reading the JSON or rating mailboxes, such
                                // as a missing key or a failed cast, gives Critical with
                                // psProcessErr. problemCount is already 0 here, so restartHelper
                                // does not retry.
                                log4.Error("ExchangeMailbox  powershell handle api results", e);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Critical;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Critical));
                            }
                        }
                    }
                }
                else
                {
                    //if its {we check a maximum of 3 times} <- we need a better "restart" handling
                    if (problemCount <= 2)
                    {
                        log4.Debug("Queue State is: " + queueObject.CurrentState.ToString());
                        log4.Debug("counted problemcount because of an queue state problem (other)");
                        problemCount++;
                        //go to restarter
                        result.State = ResultState.Pending;
                    }
                    else
                    {
                        log4.Debug("Queue State is: " + queueObject.CurrentState.ToString());
                        result.State = ResultState.Critical;
                        result.addValue("exPSError", new ResultValue(ResultState.Critical));

                        oldMessage.AppendLine("--No information via powershell available!!");

                        // checkRequirements returns the updated result and message in an array,
                        // and these replace the current ones.
                        object[] retObj = checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                        result = (Result)retObj[0];
                        oldMessage = (StringBuilder)retObj[1];
                    }
                }

            }
            catch (Exception e)
            {
                // Exceptions outside the reply processing, such as while building the arguments or
                // enqueuing, give Critical with exPSError. problemCount is left as it was.
                log4.Error("ExchangeMailbox in powerShell funcs", e);
                result.State = ResultState.Critical;
                result.addValue("exPSError", new ResultValue(ResultState.Critical));

                oldMessage.AppendLine("--No information via powershell available!!");
            }

            return result;
        }

        /// <summary>
        /// Runs the Exchange requirement test through PSRequirements and explains its outcome in
        /// the result and message. It returns both as a two-element array, result first, because
        /// both may change. It sets Critical only when the test is not fulfilled; otherwise the
        /// caller's state stays.
        /// </summary>
        private Object[] checkRequirements(IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, Result result, StringBuilder oldMessage)
        {

            Object[] returningObj = new object[2];

            //REQUIREMENT CHECK
            //now check for errors
            RequirementsResult retResult;

            retResult = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);

            ResultValue reqTestInfo = new ResultValue();
            // When the test fails, the state becomes Critical and each flagged problem adds its
            // own value and line. Several flags can apply together, and script execution is
            // reported as Info within the same block.
            if (!retResult.Fullfilled)
            {
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                if (retResult.ScriptExecutionErr)
                {
                    reqTestInfo.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (retResult.CredentialErr)
                {
                    reqTestInfo.addValue("credErr", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }
                if (retResult.RemoteHostNotAvailable)
                {
                    reqTestInfo.addValue("hostNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }
                if (retResult.AddInsNotLoadedOrFound)
                {
                    reqTestInfo.addValue("modNotAvail", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (retResult.UnknownError)
                {
                    reqTestInfo.addValue("unknown", new ResultValue(ResultState.Critical));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }

                result.addValue("reqTestInfo", reqTestInfo);

            }
            else if (retResult.ScriptExecutionErr)
            {
                // When the test is fulfilled but script execution is restricted, only an Info
                // value and a hint are added, and the state is not changed.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");

                reqTestInfo.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");

                result.addValue("reqTestInfo", reqTestInfo);
            }
            else
            {
                // When the test passed fully, the text puts the failure that led here down to a
                // shared connection or a passing issue, again without changing the state.
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");

                reqTestInfo.addValue("successfull", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");


                result.addValue("reqTestInfo", reqTestInfo);
            }

            returningObj[0] = result;
            returningObj[1] = oldMessage;

            return returningObj;
        }
        #endregion



        /// <summary>
        /// Returns either the mailboxes (SamAccountName to TotalItemSize) or the Exchange server
        /// names, as chosen by getMailboxes. Unlike getExchangeMBInfoV2 it reports problems by
        /// throwing: every failure, including missing credentials and an unsupported version,
        /// leaves as an Exception with one generic message, and the cause goes only to the log.
        /// useRemotePowerShell is set to true when credentials are given and otherwise left as an
        /// earlier call set it.
        /// </summary>
        public Dictionary<string, string> getRemoteData(string guid, string username, string password, string domain, string servername, string auth, string mailboxServers, IContainerLink link, bool getMailboxes)
        {
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;

            // An empty server is replaced in the field by the local host name, which
            // getExchangeServerVersion then also uses for its lookup.
            string hostname = System.Net.Dns.GetHostName();

            // if customer only give some hostname
            // don't use the hostname from windows !!

            if (server != string.Empty)
            {
                hostname = server;
            }
            else
            {
                //its an remote host without dingsel or its our first data process
                server = hostname;
            }

            authMethod = auth;


            try
            {
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }
                bool hasCreds = false;
                // The credential rule is the same as in getExchangeMBInfoV2: only empty strings
                // count as missing, and for codes 2013 and above missing credentials throw.
                if (username == string.Empty || password == string.Empty || domain == string.Empty)
                {
                    if (exchangeVersion >= 2013)
                    {
                        throw new Exception("For the new Exchange systems (from 2013 and above) authentication is required!!");
                    }
                }
                else
                {
                    hasCreds = true;
                }
                // 2003 throws, and the four supported codes run the list script. Any other value,
                // including -1 from a failed detection, matches no case and returns an empty
                // dictionary.
                switch (exchangeVersion)
                {
                    case 2003:
                        throw new Exception("Not supported on older systems than Exchange 2007");

                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        if (hasCreds)
                        {
                            useRemotePowerShell = true;
                        }
                        retValue = getExchangeDataFromFromPowerShell(mailboxServers, link, guid, getMailboxes);
                        break;
                }
            }
            catch (Exception e)
            {
                // The original exception is logged and replaced, so callers only see this one
                // message.
                log4.Error("Exchange Database funcs v2, getList", e);
                //something totally went wrong!! break up!!
                throw new Exception("Unknown error occured while receiving our Exchange databases!");
            }

            //eof
            return retValue;
        }
        /// <summary>
        /// Loads the list script's JSON, from the per-guid cache when it is younger than two hours
        /// or else by running the script directly, and builds the dictionary from mbData or exSrvs.
        /// Any error is logged and rethrown with a generic message.
        /// </summary>
        private Dictionary<string, string> getExchangeDataFromFromPowerShell(string mailboxServersRaw, IContainerLink link, string guid, bool mailboxes)
        {
            Dictionary<string, string> retValue = new Dictionary<string, string>();
            try
            {
                var mailboxServers = OCCRemoteListParser.parseRemoteList(mailboxServersRaw);

                // The cache file is keyed by guid only. Mailbox and server requests for the same
                // guid therefore share one JSON, and a cached reply is used whatever the mailboxes
                // flag says.
                string jsonString = readJSONFromLocalFile(guid);

                SimplePSObject ps;
                if (string.IsNullOrEmpty(jsonString))
                {
                    log4.Debug("load by shell");
                    Dictionary<string, Object> psArgs = new Dictionary<string, Object>();

                    // Remote mode passes the credentials to the script itself, with the password
                    // encrypted, plus servername and a connection name srvConName built by the
                    // same domain-append rule as elsewhere. Local mode passes only useRemote = 0.
                    if (useRemotePowerShell)
                    {
                        psArgs.Add("user", username);
                        psArgs.Add("pass", PowerShellAPI.Encrypt(password));
                        psArgs.Add("domain", domain);
                        if (!string.IsNullOrEmpty(authMethod))
                        {
                            psArgs.Add("authMethod", authMethod);
                        }
                        psArgs.Add("useRemote", 1);

                        string compDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                        string hostname = System.Net.Dns.GetHostName();

                        // if customer only give some hostname
                        // don't use the hostname from windows !!

                        if (server != string.Empty)
                        {
                            hostname = server;
                        }
                        else
                        {
                            //its an remote host without dingsel or its our first data process
                            server = hostname;
                        }
                        psArgs.Add("servername", server);
                        if (!server.EndsWith("." + domain) && !server.EndsWith(compDomainName))
                        {
                            //append the domainname
                            psArgs.Add("srvConName", server + "." + compDomainName);
                        }
                        else
                        {
                            psArgs.Add("srvConName", server);
                        }
                    }
                    else
                    {
                        psArgs.Add("useRemote", 0);
                    }

                    psArgs.Add("versionInfo", exchangeVersion);
                    byte[] script = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeMailboxInfoAgent.ExchangeMailboxInfo_getList.ps1"));


                    PSResult queueObject = new PSResult();
                    // DirectPowerShell runs the script without the queue used by the mailbox
                    // check. Any final state other than Finished throws after the raw result is
                    // logged.
                    queueObject = link.DirectPowerShell(guid, script, psArgs, queueObject);

                    if (queueObject.CurrentState != QueueStatus.Finished)
                    {
                        log4.Error("ExchangeMailboxInfo getRemoteData failed PSResult, " + queueObject.Result);
                        throw new Exception("Could not read information from powershell");
                    }

                    Result result = new Result("", -1, "");

                    var oldmessage = new StringBuilder();
                    // getErrorMsg runs on a throwaway Result only to collect error text. Any text
                    // at all aborts with that text as the exception message, which the catch below
                    // then replaces with the generic one.
                    object[] returnObj = PScriptFuncs.getErrorMsg(queueObject.Result, result, oldmessage);
                    result = (Result)returnObj[0];
                    oldMessage = (StringBuilder)returnObj[1];

                    if (oldMessage.ToString() != string.Empty)
                    {
                        throw new Exception(oldMessage.ToString());
                    }

                    jsonString = queueObject.Result;

                }
                // A reply that yields no object leaves the dictionary empty and writes no cache.
                ps = PowerShellAPI.convertJSONToSimpleObject(jsonString);
                if (ps != null)
                {
                    var psResult = JObject.Parse(ps.extraData.ToJsonString());

                    log4.Debug("JSON DATA: " + psResult.ToString());
                    if (mailboxes)
                    {
                        // Each mailbox with a non-empty SamAccountName is added, filtered by
                        // lower-cased server name as in the check. Dictionary.Add throws on a
                        // repeated account name, and that ends in the generic exception.
                        foreach (JObject ob in (JArray)psResult["mbData"])
                        {
                            string itemName = ((JValue)ob["SamAccountName"]).Value.ToString();
                            string totalItem = ((JValue)ob["TotalItemSize"]).Value.ToString();
                            if (!string.IsNullOrEmpty(itemName))
                            {
                                //check mbServer
                                if (mailboxServers.Count > 0)
                                {
                                    string mbServerName = ((JValue)ob["Server"]).Value.ToString().ToLower();
                                    if (!mailboxServers.Contains(mbServerName))
                                    {
                                        continue;
                                    }
                                }
                                retValue.Add(itemName, totalItem);
                            }
                        }
                    }
                    else
                    {
                        foreach (JObject ob in (JArray)psResult["exSrvs"])
                        {
                            string serverName = ((JValue)ob["Name"]).Value.ToString();
                            if (!string.IsNullOrEmpty(serverName))
                            {
                                // Server names are lowered for both key and value, and a repeated
                                // name throws like a repeated mailbox.
                                retValue.Add(serverName.ToLower(), serverName.ToLower());
                            }
                        }
                    }

                    // The JSON is written back even when it came from the cache. This renews the
                    // file's write time, so the two-hour age counts from the last successful use.
                    if (!string.IsNullOrEmpty(jsonString))
                    {
                        saveJSONToLocalFile(guid, jsonString);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("ExchangeMailbox, getRemoteData, detail", e);
                throw new Exception("No information via powershell available!!");
            }

            return retValue;
        }

        /// <summary>
        /// Writes the JSON to agentID.json in the sensorCache data folder from PathTools, creating
        /// the folder when needed and overwriting an older file. Failures are only logged, and
        /// without a cache file the script simply runs next time.
        /// </summary>
        private void saveJSONToLocalFile(string agentID, string json)
        {
            try
            {
                String dataLocation = PathTools.getDataFolder("sensorCache");

                if (!Directory.Exists(dataLocation))
                {
                    Directory.CreateDirectory(dataLocation);
                }

                File.WriteAllText(Path.Combine(dataLocation, agentID + ".json"), json);
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to save to local file", ex);
            }
        }

        /// <summary>
        /// Returns the cached JSON for agentID, or an empty string when there is none, when it is
        /// older than two hours, or when reading fails. An expired file is deleted rather than
        /// read.
        /// </summary>
        private string readJSONFromLocalFile(string agentID)
        {

            string readText = String.Empty;

            try
            {
                String dataLocation = PathTools.getDataFolder("sensorCache");

                if (Directory.Exists(dataLocation))
                {
                    string fullPath = Path.Combine(dataLocation, agentID + ".json");
                    if (File.Exists(fullPath))
                    {
                        FileInfo fi = new FileInfo(fullPath);

                        // Age is measured from the last write in local time. For example, a file
                        // written 2.5 hours ago is deleted, and the script runs instead.
                        if ((DateTime.Now - fi.LastWriteTime).TotalHours > 2)
                        {
                            File.Delete(fullPath);
                        }
                        else
                        {
                            readText = FileTools.ReadAllText(fullPath);
                            log4.Debug("load by cache");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Failed to read from local file", ex);
            }

            return readText;
        }

        #region Mailbox Size Detection

        /// <summary>
        /// Exchange Server Version
        /// </summary>
        private int exchangeVersion = -1;

        /// <summary>
        /// Message text shared by all helpers of one check. Several of them replace the builder
        /// with the one returned by getErrorMsg or checkRequirements, so it must be read from the
        /// field, not from an older reference.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Filter lists filled on each call of getExchangeMBInfoV2; an empty list means no
        /// filtering by that criterion.
        /// </summary>
        private List<string> chosenBoxes = new List<string>();
        private List<string> ignoredBoxes = new List<string>();
        private List<string> mailboxServers = new List<string>();

        /// <summary>
        /// Takes the text between the first '(' and the first ')', drops the word bytes and the
        /// thousands commas, and parses the rest. Example: 1.5 GB (1,610,612,736 bytes) gives
        /// 1610612736. A string without brackets makes Substring throw, and the catch returns -1.
        /// </summary>
        private double parseTotalByteStringToDouble(string byteString)
        {
            double retOB = -1;
            try
            {
                byteString = byteString.Substring(byteString.IndexOf("(") + 1, byteString.IndexOf(")") - byteString.IndexOf("(") - 1);
                byteString = byteString.Replace("bytes", "").Trim();

                while (byteString.Contains(","))
                {
                    byteString = byteString.Replace(",", "");
                }
                retOB = Double.Parse(byteString);
            }
            catch (Exception ex)
            {
            }

            return retOB;
        }

        /// <summary>
        /// Converts an Exchange quota or size string to bytes, returning -1 for unlimited and for
        /// anything it cannot read. A bracketed byte count is read from the brackets, and a plain
        /// string ending in B has that letter cut and the rest parsed.
        /// </summary>
        private double translateQuotaStringToDouble(string quotaVal)
        {
            //as default unlimited
            double retOB = -1;
            try
            {
                if (quotaVal != "unlimited")
                {
                    if (quotaVal.Contains("("))
                    {
                        // Example: 2 GB (2,147,483,648 bytes) gives 2147483648.
                        quotaVal = quotaVal.Substring(quotaVal.IndexOf("(") + 1, quotaVal.IndexOf(")") - quotaVal.IndexOf("(") - 1);
                        quotaVal = quotaVal.Replace("bytes", "").Trim();

                        while (quotaVal.Contains(","))
                        {
                            quotaVal = quotaVal.Replace(",", "");
                        }
                        retOB = Double.Parse(quotaVal);
                    }
                    else
                    {
                        // Example: 1024B gives 1024. A value such as 2 GB fails to parse once the
                        // B is cut and is logged and returned as -1. A string ending in any other
                        // character also returns -1, without logging.
                        if (quotaVal.EndsWith("B"))
                        {
                            retOB = Double.Parse(quotaVal.Substring(0, quotaVal.Length - 1));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Error during parsing", e);
                log4.Debug("Raw value is: " + quotaVal);
            }

            return retOB;
        }

        /// <summary>
        /// Finds the Exchange server objects in the configuration partition of the current AD
        /// domain and takes the serialNumber of the one whose name matches the server field's first
        /// label, or the local host name when server is empty. It maps that version text to the
        /// codes the callers switch on, or to -1 when nothing matches.
        /// </summary>
        public int getExchangeServerVersion()
        {
            int version = -1;
            string versionString = "";

            try
            {
                // The rootDSE entry supplies the configuration naming context, and the
                // msExchExchangeServer objects are searched under it.
                string domainName = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().ToString();

                //Determine the Exchange server version:
                using (System.DirectoryServices.DirectoryEntry dirRootDSE = new System.DirectoryServices.DirectoryEntry(String.Format("LDAP://{0}/rootDSE", domainName)))
                using (System.DirectoryServices.DirectoryEntry dirExSrvConfiguration = new System.DirectoryServices.DirectoryEntry(String.Format("LDAP://{0}/{1}", domainName, dirRootDSE.Properties["configurationNamingContext"].Value.ToString())))
                using (System.DirectoryServices.DirectorySearcher dsExServerSearch = new System.DirectoryServices.DirectorySearcher(dirExSrvConfiguration, "(&(objectClass=msExchExchangeServer))"))
                {
                    //Search Results:
                    System.DirectoryServices.SearchResultCollection srcExServer = dsExServerSearch.FindAll();
                    log4.Debug("ad detection results: " + srcExServer.Count);
                    foreach (var temp in srcExServer)
                    {
                        System.DirectoryServices.SearchResult resExServer = ((System.DirectoryServices.SearchResult)temp);


                        System.DirectoryServices.DirectoryEntry dirExServer = resExServer.GetDirectoryEntry();
                        if (server != string.Empty)
                        {
                            // Only the part before the first dot is compared, case-insensitively,
                            // so exch01.corp.local matches an object named EXCH01. The first match
                            // wins.
                            if (dirExServer.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                            {
                                versionString = dirExServer.Properties["serialNumber"].Value.ToString();
                                log4.Debug("versionString bitch: " + versionString);
                                break;
                            }
                        }
                        else
                        {
                            if (dirExServer.Properties["name"].Value.ToString().ToLower().Equals(System.Net.Dns.GetHostName().ToLower()))
                            {
                                versionString = dirExServer.Properties["serialNumber"].Value.ToString();
                                log4.Debug("versionString bitch: " + versionString);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Exchange Health, server Version detection error :'(", e);
                // When AD cannot be queried, this fixed string is used instead. By the matching
                // below it contains 8.3 and so yields 2007.
                versionString = "8.3.083.6";
                //continue working
            }

            try
            {

                try
                {
                    // The build part in brackets is cut off before matching because its digits can
                    // contain one of the patterns. Example: Version 15.0 (Build 318.1) would match
                    // 8.1 and count as 2007; cut to Version 15.0, it matches 15.0 and gives 2013.
                    if (versionString.Contains("("))
                    {
                        versionString = versionString.Remove(versionString.IndexOf("("));
                    }
                }
                catch (Exception exx)
                {
                }

                // The tests run in order and the first match wins. Majors 8, 14, 15 and 16 with
                // minors 0 to 3 map to 2007, 2010, 2013 and 2014, and 6.5 maps to 2003.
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
                    // No match gives -1, including the empty string left when no server object
                    // matched. getExchangeMBInfoV2 reports -1 as unsupported, and getRemoteData
                    // answers it with an empty dictionary.
                    version = -1;
                    //catch with standard
                }
            }
            catch (Exception)
            {
                //error with getter or setter

            }

            return version;
        }
        #endregion

        /// <summary>
        /// Splits a mailbox list joined by |,| into its entries, dropping empty ones. Example:
        /// a|,|b|,| gives a and b. A string without the separator becomes a one-item list, so an
        /// empty string yields a list holding one empty entry.
        /// </summary>
        private List<string> getUsedMailboxesList(string boxString)
        {
            string[] splBoxs;
            if (boxString.Contains("|,|"))
            {
                splBoxs = boxString.Split(new string[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                splBoxs = new string[] { boxString };
            }

            return new List<string>(splBoxs);
        }
    }
}
