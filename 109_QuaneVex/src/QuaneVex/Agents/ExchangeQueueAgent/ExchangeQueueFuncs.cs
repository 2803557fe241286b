/*
 * Checks Exchange transport queues and lists them, picking a data source by the server version
 * read from Active Directory: WMI for 2003, and an embedded PowerShell script run through the
 * container link for 2007, 2010, 2013 and 2014. getExchangeQueueHealthV2 and getExchangeQueuesV2
 * are the entry points, and both copy their credentials and server name into fields that the
 * PowerShell helpers, the restart loop and the requirement test read later. The health path judges
 * each chosen queue against a message limit and, optionally, each message against an age limit,
 * and collects text in the shared oldMessage builder that becomes the result message. Failed or
 * empty PowerShell runs raise problemCount, and restartHelper then kills the shell, waits and
 * retries until a run succeeds or the counter passes two. exchangeVersion and problemCount live on
 * the instance, so they carry over between calls on the same object.
 */
using System;
using System.Collections.Generic;
using System.Management;
using QuaneVex.Agent.Common.WMI;
using log4net;
using System.Reflection;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System.Text;
using QuaneVex.DataTypes.Enums;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using QuaneVex.DataTypes.PowerShell;
using Newtonsoft.Json.Linq;
using QuaneVex.PowerShell.API;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net;
using System.Security.Permissions;
using QuaneVex.Agents.PScriptAgent;
using QuaneVex.Agents.Helpers.Windows.PowerShell;

namespace QuaneVex.Agents.ExchangeQueueAgent
{
    /// <summary>
    /// Holds per-instance state across calls: the cached Exchange version, the retry counter and
    /// the connection settings. Calls on one instance should therefore not overlap, because each
    /// entry point overwrites the shared fields.
    /// </summary>
    class ExchangeQueueFuncs
    {
        /// <summary>
        /// The logger is keyed to the ExchangeQueueAgent type, so entries from these helpers appear
        /// under that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ExchangeQueueAgent));

        /// <summary>
        /// Message text built up during one check. Most helpers append to this field rather than
        /// returning text; restartHelper and getExchangeQueuesFromPowerShell replace it outright,
        /// so only the text from the last attempt reaches the result.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// True when credentials were supplied and a 2007+ server is checked. The PowerShell
        /// helpers read it to choose remote arguments and UseRemote = 1, and restartHelper reads it
        /// to choose which shell to kill.
        /// </summary>
        private bool useRemotePowerShell;
        /// <summary>
        /// Connection settings copied from the latest entry-point call. They are used later by the
        /// PowerShell init arguments, the kill arguments and the requirement test, so they must be
        /// set before any of those run.
        /// </summary>
        private string username;
        private string password;
        private string domain;
        private string server;
        private string authMethod;

        private int emptyCount;
        /// <summary>
        /// Retry counter for unusable PowerShell runs. It stays at 0 after a usable run, is raised
        /// by timeouts, cancellations, empty output or unexpected queue states, and drives
        /// restartHelper, which loops only while the counter is 1 or 2. It is not cleared at the
        /// start of a check, so its value carries into the next call.
        /// </summary>
        private int problemCount;

        /// <summary>
        /// -1 means the version has not been detected yet. Once detection yields a year, that year
        /// is cached for the life of the instance; a detection that returns -1 is retried on the
        /// next call.
        /// </summary>
        private int exchangeVersion = -1;

        /// <summary>
        /// Measures the Exchange queue roughly
        /// </summary>
        /// <remarks>
        /// User should have access to Exchange queue</remarks>
        /// <returns>The filled result of the queue check</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Result getExchangeQueueHealthV2(int messageMax, string queue, double maxHoursInQueue, int interval, string guid, string username, string password, string domain, string servername, string auth, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            // A fresh builder per check, so text from an earlier check on this instance is not
            // carried over.
            oldMessage = new StringBuilder();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            // Reset on every health check; it is set back to true below only when credentials are
            // present and the 2007+ branch runs.
            this.useRemotePowerShell = false;
            // Only creates the measurement container when the caller passed none, using messageMax
            // and a count unit, so a caller-supplied container is reused as it is.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(messageMax, MeasurementUnit.Count);
            }
            try
            {
                // Detection queries Active Directory, so it runs once. At this point the server
                // field already holds servername, and detection matches that name, or the local
                // host name when it is empty.
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }
                bool remotePowerShell = false;
                // Only empty strings count as missing credentials. A null value compares unequal
                // to "", so it selects the remote path. Missing credentials are rejected for 2013
                // and above before any query runs; for 2003, 2007 and 2010 they lead to a local
                // shell.
                if (username == "" || password == "" || domain == "")
                {
                    if (exchangeVersion >= 2013)
                    {
                        result.State = ResultState.UnknownError;
                        oldMessage.AppendLine("For the new Exchange systems (from 2013 and above) authentication is required!!");
                        result.addValue("authReq", new ResultValue(ResultState.UnknownError));
                        result.Message = oldMessage.ToString();
                        return result;
                    }
                }
                else { remotePowerShell = true; }
                // Routes by version year: 2003 uses WMI, the four PowerShell years share one
                // branch, and anything else, including -1 from failed detection, ends in the
                // unsupported-version error.
                switch (exchangeVersion)
                {
                    case 2003:
                        // getExchangeQueue2003 rethrows its failures, so a WMI error lands in the
                        // outer catch below and sets unknownErr.
                        result = getExchangeQueue2003(queue, messageMax, result);
                        break;
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        ShellType type = ShellType.Local;
                        bool execute = true;
                        if (remotePowerShell)
                        {
                            useRemotePowerShell = true;
                            type = ShellType.Remote;
                            // Credentials are checked against the domain before any shell is
                            // started. A false answer stops the run with credErr, but an exception
                            // from the check is only logged and leaves execute true, so the query
                            // still runs.
                            try
                            {
                                if (!SecurityTools.validateCredentials(domain, username, password))
                                {
                                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                                    oldMessage.AppendLine("Also consider that the credentials are only required for Exchange 2013 and newer systems");
                                    result.State = ResultState.UnknownError;
                                    result.addValue("credErr", new ResultValue(ResultState.UnknownError));
                                    execute = false;
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Error("Exchange userAuth", ex);
                            }

                        }
                        if (execute)
                        {
                            // First attempt. It may leave problemCount at 1 or 2, which makes the
                            // following restartHelper call kill the shell and try again; otherwise
                            // restartHelper returns the result unchanged.
                            result = getExchangeInformationFromPowerShell(queue, messageMax, maxHoursInQueue, interval, guid, link, type, result);
                            result = this.restartHelper(type, queue, messageMax, maxHoursInQueue, interval, guid, link, result);
                        }

                        break;
                    default:
                        result.State = ResultState.UnknownError;
                        oldMessage.AppendLine("No (supported) Exchange version found. Supported version are 2003 and above");
                        result.addValue("exNotSuppVers", new ResultValue(ResultState.UnknownError));
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exchange Queue funcs v2, main error", ex);
                oldMessage.AppendLine("Unknown error occured while executing our Exchange Queue check!");
                result.State = ResultState.UnknownError;
                result.addValue("unknownErr", new ResultValue(ResultState.UnknownError));
            }
            // Set on every path except the early authentication return, which sets its own
            // message. By now oldMessage may be a builder that restartHelper replaced, so it holds
            // only the text from the final attempt.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Retries the PowerShell query while problemCount is 1 or 2. Each round waits 60 s, kills
        /// the local or remote shell for these credentials, waits 30 s, clears the result and
        /// message, and runs the query again. The loop ends once a run sets the counter to 0 or
        /// raises it to 3. Example: three timeouts in a row raise the counter from 0 to 1, 2 and 3,
        /// which means two restarts; the third run also adds timeOutScript.
        /// </summary>
        private Result restartHelper(ShellType shell, string queue, int messageMax, double maxHoursInQueue, int interval, string guid, QuaneVex.Agent.ContainerLink.IContainerLink link, Result result)
        {
            while (this.problemCount == 1 || this.problemCount == 2)
            {
                ExchPSInitArgs killargs = new ExchPSInitArgs();
                killargs.AuthenticationMethod = authMethod;
                killargs.Domain = domain;
                // The password is encrypted before it is handed to the container link, matching
                // the init arguments used to start the shell.
                killargs.Password = PowerShellAPI.Encrypt(password);

                // Builds the host name for the kill request the same way
                // getExchangeInformationFromPowerShell does, so the kill targets the same
                // connection. Example: server "ex01", domain "corp" and network domain
                // "corp.local" give "ex01.corp.local". If the network domain is empty,
                // EndsWith("") is true and the name is kept unchanged.
                string nwDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!server.EndsWith("." + domain) && !server.EndsWith(nwDomain))
                {

                    log4.Debug("used " + server + "." + nwDomain + " for deamon");
                    killargs.Servername = server + "." + nwDomain;
                }
                else { killargs.Servername = server; }

                killargs.Username = username;
                // Each retry round blocks the calling thread for at least 90 seconds in total,
                // plus the time the query itself takes.
                Thread.Sleep(60000);
                if (useRemotePowerShell)
                {
                    killargs.UseRemote = 1;
                    log4.Debug("Exchange Queue is killing the deamon");
                    log4.Debug("problemCount is " + problemCount);
                    link.KillPowerShell(killargs, ShellType.Remote);
                }
                else
                {
                    killargs.UseRemote = 0;
                    link.KillPowerShell(killargs, ShellType.Local);
                }
                Thread.Sleep(30000);
                // Values from the failed attempt are cleared so they don't mix with the retry's
                // values, and the message builder is replaced for the same reason.
                result.Clear();
                oldMessage = new StringBuilder();
                result = getExchangeInformationFromPowerShell(queue, messageMax, maxHoursInQueue, interval, guid, link, shell, result);
            }
            return result;
        }

        /// <summary>
        /// Lists the known queues with their current message count
        /// </summary>
        /// <returns>QueueName, Message Count</returns>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public Dictionary<string, string> getExchangeQueuesV2(string guid, string username, string password, string domain, string servername, string auth, QuaneVex.Agent.ContainerLink.IContainerLink link)
        {
            // Returned as is when any step fails, since every exception is caught below. Callers
            // therefore get an empty or partial map rather than an error.
            Dictionary<string, string> data = new Dictionary<string, string>();
            this.username = username;
            this.password = password;
            this.domain = domain;
            this.server = servername;
            this.authMethod = auth;
            try
            {
                if (exchangeVersion == -1)
                {
                    exchangeVersion = getExchangeServerVersion();
                }
                // Same credential rule as the health check, but a missing login on 2013+ throws
                // inside the try. It is caught and logged, so the caller receives an empty map.
                bool goRemote = false;
                if (username == "" || password == "" || domain == "")
                {
                    if (exchangeVersion >= 2013)
                    {
                        throw new Exception("For the new Exchange systems (from 2013 and above) authentication is required!!");
                    }
                }
                else { goRemote = true; }
                switch (exchangeVersion)
                {
                    case 2003:
                        data = getExchange03List();
                        break;
                    case 2007:
                    case 2010:
                    case 2013:
                    case 2014:
                        // useRemotePowerShell is only ever set to true here and never to false, so
                        // in local mode it keeps whatever value an earlier call on this instance
                        // left.
                        if (goRemote) { useRemotePowerShell = true; }
                        // getExchangeQueuesFromPowerShell throws on any failure, so data keeps its
                        // empty map and the catch below only logs.
                        data = getExchangeQueuesFromPowerShell(link, guid);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                log4.Error("Exchange Queue funcs v2, main error--list", ex);
            }
            return data;
        }


        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private Result getExchangeInformationFromPowerShell(string chosenQueues, int maxCount, double maxHoursInQueue, int interval, string guid, Agent.ContainerLink.IContainerLink link, ShellType type, Result result)
        {
            Newtonsoft.Json.Linq.JObject additionalInfos = null;
            try
            {
                additionalInfos = new Newtonsoft.Json.Linq.JObject();
            }
            catch (Exception e)
            {
            }
            // Both stay empty if the lookup below throws; fullservername is later written into the
            // serverInfo value and the message.
            string fullservername = "";
            string networkdomain = "";
            try
            {
                networkdomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string servername = Dns.GetHostName();
                // An empty server setting is replaced in the field itself by the local host name,
                // so all later name building in this class uses that host name.
                if (server != string.Empty)
                {
                    servername = server;
                }
                else { server = servername; }
                // Qualifies a bare host name with the network domain for display, e.g. "ex01" with
                // "corp.local" gives "ex01.corp.local". When the network domain is empty,
                // Contains("") is true and the name is kept.
                if (!servername.Contains(networkdomain))
                {
                    fullservername = servername + "." + networkdomain;
                }
                else
                {
                    fullservername = servername;
                }
                additionalInfos.Add("FQDN", fullservername);
            }
            catch (Exception e)
            {
            }
            try
            {
                // The script is an embedded resource under this exact manifest name, so renaming
                // or moving the .ps1 file changes the name passed here.
                byte[] data = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeQueueAgent.ExchangeQueue.ps1"));
                Dictionary<string, object> psArguments = new Dictionary<string, object>();
                ExchPSInitArgs init = new ExchPSInitArgs();
                init.AuthenticationMethod = authMethod;
                init.Domain = domain;
                init.Password = PowerShellAPI.Encrypt(password);
                // Connection name for the shell: a name already ending in ".domain" or in the
                // network domain is kept, any other name gets the network domain appended.
                // Example: "ex01" with domain "corp" and network domain "corp.local" gives
                // "ex01.corp.local".
                if (!server.EndsWith("." + domain) && !server.EndsWith(networkdomain))
                {
                    log4.Debug(server + "." + networkdomain);
                    init.Servername = server + "." + networkdomain;
                }
                else
                {
                    init.Servername = server;
                }
                init.Username = username;
                if (useRemotePowerShell)
                {
                    init.UseRemote = 1;
                    // The script receives the unqualified server setting as its servername
                    // argument only in remote mode; the qualified name goes only into init.
                    psArguments.Add("servername", server);
                }
                else
                {
                    init.UseRemote = 0;
                }
                init.ExchangeVersion = exchangeVersion;
                PSResult res = new PSResult();
                // The wait event starts unset and is handed to the link, which is expected to
                // signal it when the queued script finishes.
                res.WaitEvent = new ManualResetEvent(false);
                res.TimeoutInMinutes = 6;
                res = link.EnqueuePowerShell(guid, data, psArguments, init, type, res);
                // Overrun returns at once with Timeout and leaves problemCount unchanged, so
                // restartHelper does not start a retry for this state.
                if (res.CurrentState == QueueStatus.Overrun)
                {
                    result.State = ResultState.Timeout;
                    return result;
                }
                else if (res.CurrentState == QueueStatus.Waiting)
                {
                    try { log4.Debug("Estimated waiting time in minutes is: " + res.EstimatedWaitingTime); }
                    catch (Exception ee) { }
                    // Waits at most 1000 * 60 * 20 ms = 1,200,000 ms, which is 20 minutes. If the
                    // event is never signalled, the state is forced to Timeout so the branch below
                    // handles it like a timed-out script.
                    if (!res.WaitEvent.WaitOne((1000 * 60) * 20, true))
                    {
                        log4.Debug("ExchangeQueue: Timeout waitOne");
                        res.CurrentState = QueueStatus.Timeout;
                    }
                    if (res.CurrentState == QueueStatus.Timeout || res.CurrentState == QueueStatus.Canceled)
                    {
                        // The counter is tested before it is raised, so the timeout error is only
                        // reported from the third consecutive timeout on (counter 2 → 3). Earlier
                        // timeouts leave the state untouched so restartHelper can retry quietly.
                        if (problemCount >= 2)
                        {
                            result.State = ResultState.UnknownError;
                            log4.Error("ExchangeQueueAgent, PowerShell result is: " + res.CurrentState.ToString());
                            oldMessage.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                            result.addValue("timeOutScript", new ResultValue(ResultState.UnknownError));
                        }
                        problemCount++;
                    }
                    else
                    {
                        string psresult = res.Result;
                        log4.Debug("Exchange FULL RESULT:" + psresult);
                        // && binds tighter than ||, so this matches empty output, or output that
                        // contains both "OperationStopped" and "PSRemotingTransportException".
                        // While the counter is at most 2 such a run counts as a problem and
                        // returns Timeout. At 3 it falls through, resets the counter and is parsed
                        // like normal output.
                        if (string.IsNullOrEmpty(psresult) || psresult.Contains("OperationStopped") && psresult.Contains("PSRemotingTransportException"))
                        {
                            log4.Debug("Empty count in Exchange Queue: " + emptyCount.ToString());
                            if (problemCount <= 2)
                            {
                                problemCount++;
                                result.State = ResultState.Timeout;
                                return result;
                            }
                        }
                        // A usable run clears the counter, which ends the restartHelper loop.
                        problemCount = 0;

                        // getErrorMsg returns a two-element array, the Result at index 0 and the
                        // message builder at index 1. The order of the casts must match that
                        // layout.
                        var retVar = PScriptFuncs.getErrorMsg(psresult, result, oldMessage);
                        result = (Result)retVar[0];
                        oldMessage = (StringBuilder)retVar[1];
                        if (result.State == ResultState.OK)
                        {
                            try
                            {
                                // Parsing only goes ahead when the error scan left the state OK. A
                                // null object means the script gave no parsable data, and the
                                // requirement test then adds its diagnosis to the message.
                                SimplePSObject observedItem = PowerShellAPI.convertJSONToSimpleObject(psresult);
                                if (result.State == ResultState.OK)
                                {
                                    if (observedItem == null)
                                    {
                                        result.State = ResultState.UnknownError;
                                        result.addValue("exPSError", new ResultValue(ResultState.UnknownError));
                                        oldMessage.AppendLine("--No information via powershell available!!");
                                        var retVarReq = checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                                        result = (Result)retVarReq[0];
                                        oldMessage = (StringBuilder)retVarReq[1];
                                    }
                                    else
                                    {
                                        // Expects extraData to hold "serverInfo" (an array whose
                                        // first object has "roles" and "version"), "queues" and
                                        // "messages". A missing key or wrong shape throws here or
                                        // below, which the catch turns into psProcessErr.
                                        JObject returnJson1 = JObject.Parse(observedItem.extraData.ToJsonString());
                                        JObject serverInfo = (JObject)((JArray)returnJson1["serverInfo"])[0];
                                        oldMessage.AppendLine("Server Information");
                                        oldMessage.AppendLine("---------------------------------");
                                        ResultValue serverInfoValue = new ResultValue(ResultState.Info);
                                        serverInfoValue.addValue("Roles", ((JValue)serverInfo["roles"]).Value.ToString());
                                        serverInfoValue.addValue("FQDN", fullservername);
                                        serverInfoValue.addValue("Version", ((JValue)serverInfo["version"]).Value.ToString());
                                        try
                                        {
                                            // Derives a short version from the version text. For
                                            // "Version X.Y (Build Z)", removing "Version" and
                                            // cutting at the first "(" leaves "X.Y". If there is
                                            // no "(", IndexOf returns -1, Substring throws, and
                                            // shortVers is simply left out.
                                            string versString = ((JValue)serverInfo["version"]).Value.ToString();
                                            string strippedVers = versString.Replace("Version", "");
                                            string shortVer = strippedVers.Substring(0, strippedVers.IndexOf("(")).Trim();
                                            serverInfoValue.addValue("shortVers", shortVer);
                                        }
                                        catch (Exception e) { }
                                        result.addValue("serverInfo", serverInfoValue);
                                        oldMessage.AppendLine("FQDN:" + fullservername);
                                        oldMessage.AppendLine("Roles:" + ((JValue)serverInfo["roles"]).Value.ToString());
                                        oldMessage.AppendLine("Version:" + ((JValue)serverInfo["version"]).Value.ToString());
                                        try
                                        {
                                            // Copies roles and version into the FQDN object built
                                            // above. Any failure here is swallowed, so the result
                                            // and message don't depend on it.
                                            additionalInfos.Add("Roles", ((JValue)serverInfo["Roles"]).Value.ToString());
                                            additionalInfos.Add("Version", ((JValue)serverInfo["Version"]).Value.ToString());
                                        }
                                        catch (Exception e) { }
                                        oldMessage.AppendLine();
                                        JArray queuesInformation = (JArray)returnJson1["queues"];
                                        StringBuilder sb = new StringBuilder();
                                        // Running totals over the selected queues only: the summed
                                        // message count, whether any queue matched the selection,
                                        // and how many were within the limit.
                                        int overallMessageCount = 0;
                                        bool queueSearchEntry = false;
                                        List<ResultValue> queueOVValues = new List<ResultValue>();
                                        int succCount = 0;
                                        foreach (JToken queue in queuesInformation)
                                        {
                                            JObject queueObj = (JObject)queue;
                                            string queueName = ((JValue)queueObj["name"]).Value.ToString();
                                            // "ALL" selects every queue. Any other value is tested
                                            // as a substring, so a queue is included when its name
                                            // appears anywhere in chosenQueues; for example,
                                            // "Poison" is included by "Submission;Poison".
                                            if (chosenQueues != "ALL")
                                            {
                                                if (!chosenQueues.Contains(queueName))
                                                {
                                                    continue;
                                                }
                                            }
                                            queueSearchEntry = true;
                                            // Message counts are parsed as int; a non-numeric or
                                            // missing count throws and ends the check as
                                            // psProcessErr.
                                            int messageCount = int.Parse(((JValue)queueObj["messageCount"]).Value.ToString());
                                            overallMessageCount = overallMessageCount + messageCount;
                                            ResultValue queueInfoValue = null;
                                            // The limit is exclusive: with maxCount 100, a queue
                                            // of 100 stays OK and 101 marks it and the whole
                                            // result as an error and lists it under the full
                                            // queues.
                                            if (messageCount > maxCount)
                                            {
                                                queueInfoValue = new ResultValue(ResultState.UnknownError);
                                                sb.AppendLine("Queue: " + queueName + ",MessageCount:" + messageCount.ToString());
                                                result.State = ResultState.UnknownError; // too many messages in the queue
                                            }
                                            else
                                            {
                                                queueInfoValue = new ResultValue(ResultState.OK);
                                                succCount++;
                                            }
                                            queueInfoValue.addValue("name", queueName);
                                            queueInfoValue.addValue("messageCount", messageCount.ToString());
                                            queueOVValues.Add(queueInfoValue);
                                        }
                                        if (!queueSearchEntry)
                                        {
                                            oldMessage.AppendLine("No queues found (regarding your chose!)");
                                            result.State = ResultState.UnknownError;
                                            result.addValue("noQueue", new ResultValue(ResultState.UnknownError));
                                        }
                                        else
                                        {
                                            ResultValue queueOVVal = null;
                                            // A mismatch means at least one selected queue is over
                                            // the limit. The summary then carries the error state,
                                            // and every per-queue value is nested under it as
                                            // "items".
                                            if (succCount != queueOVValues.Count)
                                            {
                                                result.State = ResultState.UnknownError;
                                                queueOVVal = new ResultValue(ResultState.UnknownError);
                                            }
                                            else
                                            {
                                                queueOVVal = new ResultValue(ResultState.OK);
                                            }
                                            queueOVVal.addValue("succCnt", succCount);
                                            queueOVValues.ForEach(delegate (ResultValue item)
                                            {
                                                queueOVVal.addValue("items", item);
                                            });
                                            result.addValue("queueInfo", queueOVVal);
                                            if (sb.ToString() == string.Empty)
                                            {
                                                oldMessage.AppendLine("Message Queues are OK");
                                            }
                                            else
                                            {
                                                oldMessage.AppendLine("The following queues are full:");
                                                oldMessage.AppendLine(sb.ToString());
                                            }
                                        }
                                        // The total covers only the selected queues. It is written
                                        // even when none matched, in which case it is 0.
                                        result.MeasurementValues.setValue("QueueCount Total", overallMessageCount);
                                        // A value of -1 turns the age check off; any other value,
                                        // including 0, checks every message with a date.
                                        if (maxHoursInQueue != -1 && maxHoursInQueue != -1)
                                        {
                                            StringBuilder sbtoOld = new StringBuilder();
                                            JArray messagesInformation = (JArray)returnJson1["messages"];
                                            foreach (JToken message in messagesInformation)
                                            {
                                                JObject messageObj = (JObject)message;
                                                string date = ((JValue)messageObj["date"]).Value.ToString();
                                                // Messages without a date are skipped. Dates are
                                                // parsed with the invariant culture and compared
                                                // with local time.
                                                if (!string.IsNullOrEmpty(date))
                                                {
                                                    var oldDate = DateTime.Parse(date, System.Globalization.CultureInfo.InvariantCulture);
                                                    var diff = DateTime.Now - oldDate;
                                                    // outMinutes holds hours rounded to one decimal.
                                                    // Example: a message queued 3 h 5 min ago gives
                                                    // 3.083 and rounds to 3.1, which is over a limit of
                                                    // 3 and is reported. One queued 3 h 2 min ago rounds
                                                    // to 3.0, which is not over the limit.
                                                    var outMinutes = diff.TotalHours;
                                                    outMinutes = Math.Round(outMinutes, 1);
                                                    if (outMinutes > maxHoursInQueue)
                                                    {

                                                        result.State = ResultState.UnknownError; // old queue messages
                                                        string from = ((JValue)messageObj["from"]).Value.ToString();
                                                        string idMessage = ((JValue)messageObj["id"]).Value.ToString();
                                                        sbtoOld.AppendLine("--ERROR: Item " + idMessage + " from " + from + "! In queue since " + outMinutes.ToString() + " hours (" + oldDate.ToString() + ")!");
                                                        ResultValue resultValue = new ResultValue(ResultState.UnknownError);
                                                        resultValue.addValue("id", idMessage);
                                                        resultValue.addValue("date", oldDate.ToString());
                                                        resultValue.addValue("hours", outMinutes);
                                                        resultValue.addValue("from", from);
                                                        // Each old message adds its own "oldMessages" value
                                                        // with id, date, age in hours and sender. The text
                                                        // lines are collected separately and appended under
                                                        // one heading afterwards.
                                                        result.addValue("oldMessages", resultValue);
                                                    }
                                                }
                                            }
                                            if (!string.IsNullOrEmpty(sbtoOld.ToString()))
                                            {
                                                oldMessage.AppendLine();
                                                oldMessage.AppendLine("Messages that are too long in the queue");
                                                oldMessage.AppendLine("----------------------------------------------------------");
                                                oldMessage.AppendLine(sbtoOld.ToString());
                                            }
                                        }
                                    }
                                }

                            }
                            catch (Exception ee)
                            {
                                log4.Error("ExchangeQueueAgent  powershell handle api results", ee);
                                oldMessage.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.UnknownError;
                                result.addValue("psProcessErr", new ResultValue(ResultState.UnknownError));
                            }

                        }
                    }
                }
                else if (this.problemCount <= 2)
                {
                    log4.Debug("Queue State is: " + res.CurrentState.ToString());
                    log4.Debug("counted problemcount because of an queue state problem (other)");
                    this.problemCount++;
                    result.State = ResultState.Timeout;
                }
                else
                {
                    log4.Debug("Queue State is: " + res.CurrentState.ToString());
                    result.State = ResultState.UnknownError;
                    result.addValue("exPSError", new ResultValue(ResultState.UnknownError));
                    oldMessage.AppendLine("--No information via powershell available!!");
                    var retVarState = checkRequirements(link, guid, server, username, password, domain, authMethod, result, oldMessage);
                    result = (Result)retVarState[0];
                    oldMessage = (StringBuilder)retVarState[1];
                }

            }
            catch (Exception exc)
            {
                // Any exception before or outside the JSON processing, such as a missing script
                // resource or a failing link call, ends up here. problemCount is not changed on
                // this path, so no retry follows.
                log4.Error("ExchangeQueue in powerShell funcs", exc);
                result.State = ResultState.UnknownError;
                result.addValue("exPSError", new ResultValue(ResultState.UnknownError));
                oldMessage.AppendLine("--No information via powershell available!!");
            }
            return result;
        }

        /// <summary>
        /// Runs the Exchange requirement test for these settings and writes its findings into the
        /// result and message. Like getErrorMsg, it returns a two-element array with the Result at
        /// index 0 and the builder at index 1. A failed test sets UnknownError and adds one
        /// reqTestInfo value with an entry for each failed check. A passed test only adds
        /// information: an execution-policy notice, or a note that every check passed.
        /// </summary>
        private Object[] checkRequirements(QuaneVex.Agent.ContainerLink.IContainerLink link, string agentGuid, string server, string username, string password, string domain, string authMethod, Result result, StringBuilder oldMessage)
        {
            object[] retArray = new object[2];
            RequirementsResult res = PSRequirements.testForExchangeRequirements(link, agentGuid, server, username, password, domain, authMethod);

            ResultValue reqInfos = new ResultValue();
            if (!res.Fullfilled)
            {
                result.State = ResultState.UnknownError;
                oldMessage.AppendLine("Requirement Test Failed");
                oldMessage.AppendLine("--------------------------------------------");

                // The script-execution finding is added as Info even when the test failed, so it
                // does not raise the state by itself; the other findings are added as errors.
                if (res.ScriptExecutionErr)
                {
                    reqInfos.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                    oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                }
                if (res.CredentialErr)
                {
                    reqInfos.addValue("credErr", new ResultValue(ResultState.UnknownError));
                    oldMessage.AppendLine("--ERROR: The credentials you have entered are false! Please re-check your settings!");
                    oldMessage.AppendLine("---------Also consider that the credentials are only required for Exchange 2013 and newer systems");
                }
                if (res.RemoteHostNotAvailable)
                {
                    reqInfos.addValue("hostNotAvail", new ResultValue(ResultState.UnknownError));
                    oldMessage.AppendLine("--ERROR: An connection to the remote system was not possible! Please make sure that the servername is correct and the WinRM services are working properly (or support the given authentication method). You can verify this by running winrm quickconfig on the system.");
                }
                if (res.AddInsNotLoadedOrFound)
                {
                    reqInfos.addValue("modNotAvail", new ResultValue(ResultState.UnknownError));
                    oldMessage.AppendLine("--ERROR: The exchange commands were not available! Please make sure that this sensor is created on an exchange system. If so, make sure all entered settings are correct and the exchange snapins are available (Does the Exchange Management shell work?).");
                }
                if (res.UnknownError)
                {
                    reqInfos.addValue("unknown", new ResultValue(ResultState.UnknownError));
                    oldMessage.AppendLine("--ERROR: An unknown error has occured. Please make sure that this sensor is created on an exchange system. Provide the QuaneVex support Team with the necessary logs (use our ErrorReportTool), so we can improve our error feedback!");
                }
                result.addValue("reqTestInfo", reqInfos);
            }
            else if (res.ScriptExecutionErr)
            {
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                reqInfos.addValue("scriptExecErr", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--INFO: Scripts are not allowed for execution (This can cause several problems so we recommended to use the RemoteSigned execution policy");
                result.addValue("reqTestInfo", reqInfos);
            }
            else
            {
                oldMessage.AppendLine("Requirement Test Information");
                oldMessage.AppendLine("--------------------------------------------");
                reqInfos.addValue("successfull", new ResultValue(ResultState.Info));
                oldMessage.AppendLine("--OK: All checks have been completed successfully. This can mean several things: ");
                oldMessage.AppendLine("-------1) This fault came through a faulty connection share. Please check all other Exchange related sensors for their requirement checks and correct possible errors (authentication data wrong, etc)");
                oldMessage.AppendLine("-------2) This was an temporary issue, if this persists contact our support team for a further analysis");
                result.addValue("reqTestInfo", reqInfos);
            }
            retArray[0] = result;
            retArray[1] = oldMessage;
            return retArray;
        }


        /// <summary>
        /// Lists all Queues known
        /// </summary>
        /// <returns>QueueName, Message Count</returns>
        /// <exception cref="System.Exception"></exception>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private Dictionary<string, string> getExchangeQueuesFromPowerShell(QuaneVex.Agent.ContainerLink.IContainerLink link, string guid)
        {
            Dictionary<string, string> queues = new Dictionary<string, string>();
            string networkdomain = "";
            try
            {
                // Failures of the domain and host lookup are ignored; networkdomain then stays
                // empty and, because EndsWith("") is true, the server name is used without a
                // suffix.
                networkdomain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string servername = Dns.GetHostName();
                if (server != string.Empty)
                {
                    servername = server;
                }
                else { server = servername; }
            }
            catch (Exception ee) { }

            try
            {

                Dictionary<string, object> psArguments = new Dictionary<string, object>();
                // In remote mode the credentials, the optional authentication method and both the
                // plain and the qualified server names go to the script as arguments. Local mode
                // only passes useRemote = 0 and the version.
                if (useRemotePowerShell)
                {
                    psArguments.Add("user", username);
                    psArguments.Add("pass", PowerShellAPI.Encrypt(password));
                    psArguments.Add("domain", domain);
                    if (!String.IsNullOrEmpty(authMethod)) { psArguments.Add("authMethod", authMethod); }
                    psArguments.Add("useRemote", 1);
                    psArguments.Add("servername", server);

                    if (!server.EndsWith("." + domain) && !server.EndsWith(networkdomain))
                    {
                        psArguments.Add("srvConName", server + "." + networkdomain);
                    }
                    else { psArguments.Add("srvConName", server); }

                }
                else { psArguments.Add("useRemote", 0); }
                psArguments.Add("versionInfo", exchangeVersion);
                byte[] data = StreamTools.convertStreamToByteArray(Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.ExchangeQueueAgent.ExchangeQueue_getList.ps1"));
                
                if (data == null) { log4.Debug("script data is null"); } else { log4.Debug("script data length: " + data.Length); }
                PSResult retData = new PSResult();
                retData = link.DirectPowerShell(guid, data, psArguments, retData);
                // Only Completed is accepted, and unlike the health check there is no retry or
                // problemCount change.
                if (retData.CurrentState != QueueStatus.Completed)
                {
                    log4.Error("ExchangeQueue getRemoteData failed PSResult, " + retData.Result);
                    throw new Exception("Could not read information from powershell");
                }
                // getErrorMsg fills a throwaway Result here. Only the returned builder is used,
                // and it replaces the shared oldMessage field, so any text it holds becomes the
                // exception message.
                var tmpResultVal = new Result("", -1, "");
                var tmpErrMsg = new StringBuilder();
                var retVar = PScriptFuncs.getErrorMsg(retData.Result, tmpResultVal, tmpErrMsg);
                tmpResultVal = (Result)retVar[0];
                oldMessage = (StringBuilder)retVar[1];
                if (oldMessage.ToString() != string.Empty)
                {
                    throw new Exception(oldMessage.ToString());
                }
                SimplePSObject observedItem = PowerShellAPI.convertJSONToSimpleObject(retData.Result);
                // A null parse result yields an empty map without an error.
                if (observedItem != null)
                {
                    JObject returnJson1 = JObject.Parse(observedItem.extraData.ToJsonString());
                    JArray queuesInformation = (JArray)returnJson1["queues"];
                    foreach (JToken queue in queuesInformation)
                    {
                        JObject queueObj = (JObject)queue;
                        string queueName = ((JValue)queueObj["name"]).Value.ToString();
                        int messageCount = int.Parse(((JValue)queueObj["messageCount"]).Value.ToString());
                        queues.Add(queueName, messageCount.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                log4.Error("ExchangeDatabase in powerShell funcs --list", exc);
                throw new Exception("--No information via powershell available!!");
            }

            return queues;
        }


        /// <summary>
        /// Reads Exchange_Queue objects from the local root\MicrosoftExchangeV2 WMI namespace,
        /// totals the message counts of the chosen queues and flags each queue over maxCount.
        /// Errors add unknownQueue2003 and a message line, then are rethrown to the caller.
        /// </summary>
        private Result getExchangeQueue2003(string queue, int maxCount, Result result)
        {
            int sum = 0;
            ManagementObjectSearcher query = null;
            try
            {
                ConnectionOptions oConn = new ConnectionOptions();
                // Impersonation with privileges enabled runs the WMI query under the caller's
                // identity on the local machine.
                oConn.Impersonation = ImpersonationLevel.Impersonate;
                oConn.Authentication = AuthenticationLevel.Default;
                oConn.EnablePrivileges = true;
                ManagementScope objectScope = new ManagementScope(@"\\.\Root\MicrosoftExchangeV2", oConn);
                ObjectQuery sq2 = new ObjectQuery("Select * FROM Exchange_Queue");
                query = new ManagementObjectSearcher(objectScope, sq2);
                ManagementObjectCollection entryCollection = null;
                try
                {
                    entryCollection = query.Get();
                }
                catch (System.Runtime.InteropServices.COMException exc)
                {
                    log4.Debug("ExchangeQueue 2003 receiving queues", exc);
                    throw exc;
                }
                log4.Debug("Instance count: " + entryCollection.Count);
                StringBuilder sb = new StringBuilder();
                bool queueSearchEntry = false;
                foreach (ManagementObject currentObject in entryCollection)
                {
                    int queLen = 0;
                    log4.Debug("chosenqueue: " + queue);
                    // The link name is upper-cased before it is compared, and the chosen queue is
                    // not, so a single queue only matches when it is passed in upper case; "ALL"
                    // selects every queue. Unlike the PowerShell path, this is an exact match, not
                    // a substring test.
                    if (queue.Equals("ALL") || currentObject["LinkName"].ToString().ToUpper().Equals(queue))
                    {
                        log4.Debug("entered check: ");
                        queLen = int.Parse(currentObject["MessageCount"].ToString());
                        sum += queLen;
                        ResultValue queueInfoValue = null;
                        queueSearchEntry = true;
                        // Same exclusive limit as the PowerShell path: a count equal to maxCount
                        // is OK. Each matched queue adds its own "queueInfo" value, with no
                        // summary value.
                        if (queLen > maxCount)
                        {
                            queueInfoValue = new ResultValue(ResultState.UnknownError);
                            result.State = ResultState.UnknownError;
                            sb.AppendLine("Queue: " + currentObject["LinkName"].ToString() + ",MessageCount:" + currentObject["MessageCount"].ToString());

                        }
                        else
                        {
                            queueInfoValue = new ResultValue(ResultState.OK);
                        }
                        queueInfoValue.addValue("name", currentObject["LinkName"].ToString());
                        queueInfoValue.addValue("messageCount", currentObject["MessageCount"].ToString());
                        result.addValue("queueInfo", queueInfoValue);

                    }
                    // Every returned object is disposed, whether it matched the chosen queue or
                    // not.
                    currentObject.Dispose();
                }
                if (!queueSearchEntry)
                {
                    oldMessage.AppendLine("No queues found (regarding your choice!)");
                    result.State = ResultState.UnknownError;
                    result.addValue("noQueue", new ResultValue(ResultState.UnknownError));
                }
                else
                {
                    if (sb.ToString() == string.Empty)
                    {
                        oldMessage.AppendLine("Message Queues are OK");
                    }
                    else
                    {
                        oldMessage.AppendLine("The following queues are full:");
                        oldMessage.AppendLine(sb.ToString());
                    }
                }
                // The total is written even when no queue matched, in which case it is 0.
                result.MeasurementValues.setValue("QueueCount Total", sum);
                entryCollection.Dispose();
            }
            catch (Exception ex)
            {
                log4.Error("ExchangeQueue WMI call", ex);
                result.addValue("unknownQueue2003", new ResultValue(ResultState.UnknownError));
                oldMessage.AppendLine("No queue information available");
                throw ex;
            }
            finally
            {
                // If the searcher was never created, query is null and Dispose throws; the empty
                // catch keeps that from replacing the original exception.
                try
                {
                    query.Dispose();
                }
                catch (Exception ee) { }
            }
            return result;
        }

        /// <summary>
        /// Lists every Exchange_Queue on the local machine through the WMI helper as link name →
        /// message count. Errors are logged and whatever was collected so far is returned; a
        /// repeated link name makes Dictionary.Add throw and stops the listing there.
        /// </summary>
        private Dictionary<string, string> getExchange03List()
        {
            Dictionary<string, string> queues = new Dictionary<string, string>();

            try
            {
                WMI wmi = new WMI("localhost", "MicrosoftExchangeV2");

                ManagementObjectCollection coll = wmi.query("SELECT * FROM Exchange_Queue");
                foreach (ManagementObject mo in coll)
                {
                    queues.Add(mo["LinkName"].ToString(), mo["MessageCount"].ToString());
                    mo.Dispose();
                }
                coll.Dispose();
            }
            catch (Exception exc)
            {
                log4.Error("Exchange Queue 2003 list receiving", exc);
            }

            return queues;
        }


        /// <summary>
        /// Finds this server's Exchange object in the Active Directory configuration partition and
        /// maps its serialNumber text to a version year: 2003, 2007, 2010, 2013 or 2014, or -1 when
        /// nothing matches. The server field is used for matching, so it should be set before this
        /// runs; when it is empty, the local host name is used instead.
        /// </summary>
        public int getExchangeServerVersion()
        {
            int returnNumber = -1;
            string tmpString = "";
            try
            {
                // Binds to rootDSE of the current domain to read the configuration naming context,
                // then searches it for msExchExchangeServer objects. Throws outside a domain,
                // which the catch below handles.
                String domainName = Domain.GetCurrentDomain().ToString();
                using (DirectoryEntry entryRootDSE = new DirectoryEntry(String.Format("LDAP://{0}/rootDSE", domainName)))
                {
                    using (
                        DirectoryEntry entryExchangeServer =
                            new DirectoryEntry(String.Format("LDAP://{0}/{1}", domainName,
                                entryRootDSE.Properties["configurationNamingContext"].Value.ToString())))
                    {
                        using (
                            var ds =
                                new DirectorySearcher(entryExchangeServer, "(&(objectClass=msExchExchangeServer))")
                            )
                        {
                            SearchResultCollection resultColl = ds.FindAll();
                            log4.Debug("ad detection results: " + resultColl.Count.ToString());
                            // The loop stops at the first match. If no entry matches, tmpString
                            // stays empty, no pattern below matches it, and the method returns -1.
                            foreach (var result in resultColl)
                            {
                                DirectoryEntry queryEntry = ((SearchResult)result).GetDirectoryEntry();

                                // Matches the configured server name, or the local host name when
                                // none is set, against the AD "name" without regard to case. A
                                // fully qualified server setting is compared by its host part.
                                if (server != string.Empty)
                                {
                                    if (queryEntry.Properties["name"].Value.ToString().ToLower().Equals(server.Split('.')[0].ToLower()))
                                    {

                                        tmpString = queryEntry.Properties["serialNumber"].Value.ToString();
                                        log4.Debug("versionString bitch: " + tmpString);
                                        break;
                                    }
                                }
                                else
                                {
                                    if (queryEntry.Properties["name"].Value.ToString().ToLower().Equals(Dns.GetHostName().ToLower()))
                                    {
                                        tmpString = queryEntry.Properties["serialNumber"].Value.ToString();
                                        log4.Debug("versionString bitch: " + tmpString);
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
                // On any lookup error the fixed string below is used. It contains "8.3", so a
                // failed lookup gives 2007 instead of -1.
                tmpString = "8.3.083.6";
            }


            try
            {
                try
                {
                    // Cuts the text at the first "(", so digits inside the parenthesized part
                    // cannot match a version pattern below.
                    if (tmpString.Contains("("))
                    {
                        tmpString = tmpString.Remove(tmpString.IndexOf("("));
                    }
                }
                catch (Exception e)
                {
                }
                // Checks run top to bottom and the first substring found wins. For example, text
                // containing "14.3" gives 2010, and text containing "15.1" gives 2013.
                if (tmpString.Contains("6.5"))
                {
                    returnNumber = 2003;
                }
                else if (tmpString.Contains("8.0") || tmpString.Contains("8.1") || tmpString.Contains("8.2") || tmpString.Contains("8.3"))
                {
                    returnNumber = 2007;
                }
                else if (tmpString.Contains("14.0") || tmpString.Contains("14.1") || tmpString.Contains("14.2") || tmpString.Contains("14.3"))
                {
                    returnNumber = 2010;
                }
                else if (tmpString.Contains("15.0") || tmpString.Contains("15.1") || tmpString.Contains("15.2") || tmpString.Contains("15.3"))
                {
                    returnNumber = 2013;
                }
                else if (tmpString.Contains("16.0") || tmpString.Contains("16.1") || tmpString.Contains("16.2") || tmpString.Contains("16.3"))
                {
                    returnNumber = 2014;
                }
                else
                {
                    returnNumber = -1;
                }
            }
            catch (Exception e) { }
            return returnNumber;
        }

    }
}
