/*
 * Checks the health of a WSUS server and the computers it manages, and writes the outcome into a
 * caller-supplied Result as a text report plus keyed ResultValue entries. There are two ways to
 * get the data. One overload queries the local WSUS administration API directly. The other runs an
 * embedded PowerShell script through an IContainerLink and parses the JSON that script returns.
 * Both paths sort computers into servers, standard clients and listed special clients, apply the
 * same thresholds, and report at most ten detailed entries per category. Two further methods
 * return each computer's installed-update percentage by name. The instance field emptyCount
 * carries state between successive calls of the PowerShell overload.
 */
using log4net;
using Microsoft.UpdateServices.Administration;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.PowerShell;
using QuaneVex.PowerShell.API;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.WSUSComputerOverviewAgent
{
    /// <summary>
    /// An instance holds no data apart from emptyCount. The empty-output handling of the PowerShell
    /// overload therefore depends on the same instance being reused from one check run to the next.
    /// </summary>
    public class WSUSCompFuncs
    {
        /// <summary>
        /// Only the link-based overview reads or changes this. Because it lives on the instance,
        /// every call made on the same object shares its value.
        /// </summary>
        private int emptyCount = 0;
        /// <summary>
        /// The logger is named after WSUSComputerOverviewAgent rather than this class, so entries
        /// from this class appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WSUSComputerOverviewAgent));

        /// <summary>
        /// Native overview. minPercentRation is the lowest accepted getPercentageInstalled value,
        /// and maxUnknown is the largest accepted unknown-update count. The three maxDays values
        /// are report-age limits in days for servers, standard clients and special clients; the
        /// server limit also bounds the age of the WSUS server's own last sync.
        /// maxPercentFailedClient is the share of standard clients allowed to be out of date. The
        /// passed result is changed in place and returned.
        /// </summary>
        public Result getWSUSComputerOverview(int minPercentRation,
            double maxDaysWithoutAReportServer,
            double maxDaysWithoutAReportClient,
            int maxPercentFailedClient,
            double maxDaysWithoutAReportClientSpecial,
            int maxUnknown,
            string ignoredClientsRAW,
            string specialClientsRAW,
            Result result)
        {
            // The report text is collected here and copied into result.Message at the end,
            // whichever branch or catch was taken.
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("WSUS Computer Overview");
            msg.AppendLine("-----------------------------------------");
            try
            {
                // Names are later matched with List.Contains, which is an exact, case-sensitive
                // comparison. Entries therefore have to equal the FullDomainName values that WSUS
                // reports.
                List<string> ignoredClients = OCCRemoteListParser.parseRemoteList(ignoredClientsRAW);
                List<string> specialClients = OCCRemoteListParser.parseRemoteList(specialClientsRAW);

                // Stays null if GetUpdateServer throws. The state test below is what keeps a null
                // server from being used.
                IUpdateServer updServer = null;
                try
                {
                    updServer = AdminProxy.GetUpdateServer();
                }
                catch (Exception ex)
                {
                    // The exception is logged at Error level and the method goes on. The error
                    // state set in this catch is what skips the rest.
                    log4.Error("WSUSCheck Unknown udpate server", ex);
                    msg.AppendLine("Failed to initalize WSUS server. Is WSUS installed on this server?");
                    // The wsusInitErr key tells consumers that the WSUS server itself could not be
                    // reached, as opposed to a failure during the later checks.
                    result.addValue("wsusInitErr", new ResultValue(ResultState.Error));
                    result.State = ResultState.Error;
                }


                // This is also false when the caller passes in a result whose state is not Ok. In
                // that case no WSUS data is queried at all and the message holds only the header
                // lines.
                if (result.State == ResultState.Ok)
                {
                    try
                    {
                        // If the subscription or sync info cannot be read, the exception goes to
                        // the inner catch and is reported as unknownErr.
                        ISynchronizationInfo syncInfo = updServer.GetSubscription().GetLastSynchronizationInfo();

                        // The group value starts as GreaterNull. The outcome of each individual
                        // test is attached as a named sub-value, so consumers can tell which check
                        // failed.
                        ResultValue wsusSyncvalue = new ResultValue(ResultState.GreaterNull);
                        bool foundErr = false;
                        // The threshold is a double, so fractional days work. For example, with
                        // maxDaysWithoutAReportServer = 1.5, a sync that ended 36 hours and one
                        // minute ago already counts as an error.
                        if (syncInfo.EndTime < DateTime.Now.AddDays(-maxDaysWithoutAReportServer))
                        {
                            result.State = ResultState.Error;
                            msg.AppendLine("--ERROR: Last syncronisation: " + syncInfo.EndTime);
                            wsusSyncvalue.addValue("syncDateState", ResultState.Error);
                            foundErr = true;
                        }
                        else
                        {
                            msg.AppendLine("--OK: Last syncronisation: " + syncInfo.EndTime);
                            wsusSyncvalue.addValue("syncDateState", ResultState.Ok);

                        }

                        // The end time is stored as a string using the current culture's default
                        // format. syncDateState holds its verdict separately.
                        wsusSyncvalue.addValue("syncDate", syncInfo.EndTime.ToString());
                        
                        // Any synchronization result other than Succeeded is treated as an error.
                        // The server's error text goes into both the message and syncErr.
                        if (syncInfo.Result != SynchronizationResult.Succeeded)
                        {
                            result.State = ResultState.Error;
                            msg.AppendLine("--ERROR: Last sync result: " + syncInfo.Result);
                            msg.AppendLine("------------Msg: " + syncInfo.ErrorText);
                            wsusSyncvalue.addValue("syncState", ResultState.Error);
                            foundErr = true;
                            wsusSyncvalue.addValue("syncErr", syncInfo.ErrorText);
                        }
                        else
                        {
                            msg.AppendLine("--OK: Last sync result: " + syncInfo.Result);
                            wsusSyncvalue.addValue("syncState", ResultState.Ok);
                        }

                        // summaryState combines the date test and the result test into one flag,
                        // so it is Error if either of them failed.
                        if (foundErr)
                        {
                            wsusSyncvalue.addValue("summaryState", ResultState.Error);
                        }
                        else
                        {
                            wsusSyncvalue.addValue("summaryState", ResultState.Ok);
                        }

                        // The raw enum name is kept alongside the Ok/Error verdict so the exact
                        // outcome can be shown.
                        wsusSyncvalue.addValue("syncStateStr", syncInfo.Result.ToString());

                        result.addValue("wsusInfo", wsusSyncvalue);

                        msg.AppendLine();

                        // The collections created first are replaced at once by the query results.
                        // One scope object is passed to both queries so that the targets and the
                        // summaries come from the same selection.
                        ComputerTargetCollection computertargetcollection = new ComputerTargetCollection();
                        ComputerTargetScope computerscope = new ComputerTargetScope();
                        computertargetcollection = updServer.GetComputerTargets(computerscope);
                        UpdateScope updatescope = new UpdateScope();
                        UpdateSummaryCollection summaryCollection = new UpdateSummaryCollection();
                        summaryCollection = updServer.GetSummariesPerComputerTarget(updatescope, computerscope);

                        // Each out-of-date list gathers computers that failed at least one
                        // threshold. The counts below are category totals that leave out ignored
                        // computers.
                        List<WSUSClient> oodServerList = new List<WSUSClient>();
                        List<WSUSClient> oodClientList = new List<WSUSClient>();
                        List<WSUSClient> oodSpecialClientList = new List<WSUSClient>();

                        int serversCount = 0;
                        int clientCount = 0;
                        int specialClientCount = 0;

                        // Update summaries are indexed by computer target id. If an id occurs
                        // twice, the first summary is kept and later ones are dropped silently.
                        Dictionary<string, WSUSClientUpdateInfo> compsUpdInfo = new Dictionary<string, WSUSClientUpdateInfo>();
                        foreach (IUpdateSummary updInfo in summaryCollection)
                        {
                            WSUSClientUpdateInfo newUpdInfo = new WSUSClientUpdateInfo();
                            newUpdInfo.Failed = updInfo.FailedCount;
                            newUpdInfo.Installed = updInfo.InstalledCount;
                            newUpdInfo.NotApplicable = updInfo.NotApplicableCount;
                            newUpdInfo.NotInstalled = updInfo.NotInstalledCount;
                            newUpdInfo.Downloaded = updInfo.DownloadedCount;
                            newUpdInfo.UnknownCount = updInfo.UnknownCount;

                            string id = updInfo.ComputerTargetId;
                            if (!compsUpdInfo.ContainsKey(id))
                            {
                                compsUpdInfo.Add(id, newUpdInfo);
                            }
                        }

                        // Each target is filtered against the ignore list, then sorted into a
                        // category, then tested against that category's thresholds.
                        foreach (IComputerTarget comp in computertargetcollection)
                        {
                            WSUSClient actClient = new WSUSClient();

                            actClient.FullDomName = comp.FullDomainName;

                            // The Count test is only a shortcut; Contains on an empty list would
                            // also return false. A skipped computer is counted nowhere.
                            if (ignoredClients.Count > 0)
                            { //look if actual client is part of the ignored list
                                //in this case skip
                                if (ignoredClients.Contains(actClient.FullDomName))
                                {
                                    continue;
                                }
                            }

                            // The last sync time is only used for display. Classification relies
                            // on the last reported status time.
                            actClient.LastSyncDate = comp.LastSyncTime;
                            actClient.LastReportDate = comp.LastReportedStatusTime;
                            actClient.Id = comp.Id;

                            bool isServer = false;
                            // Only ComputerRole.Server counts as a server. Every other role goes
                            // to the client branches, where it is first checked against the
                            // special list.
                            if (comp.ComputerRole == ComputerRole.Server)
                            {
                                isServer = true;
                            }

                            // If a target has no matching summary, the indexer throws
                            // KeyNotFoundException. The inner catch then turns the whole check
                            // into unknownErr.
                            WSUSClientUpdateInfo updInf = compsUpdInfo[actClient.Id];

                            // A server is out of date if any one of three tests fails. Example:
                            // with minPercentRation = 90, a server at 85 percent is listed even if
                            // it reported an hour ago.
                            if (isServer)
                            {
                                serversCount++;
                                //handle oodServers:
                                // last contact to server or high unknown count should not occure
                                if (actClient.LastReportDate.ToLocalTime() < DateTime.Now.AddDays(-maxDaysWithoutAReportServer) || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                {
                                    oodServerList.Add(actClient);
                                }
                            }
                            else
                            {
                                //decide in which cat the client belongs
                                if (specialClients.Contains(actClient.FullDomName))
                                {
                                    specialClientCount++;
                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClientSpecial);
                                    if (actClient.LastReportDate.ToLocalTime() < maxLastContact || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                    {
                                        oodSpecialClientList.Add(actClient);
                                    }

                                    continue;
                                }

                                //handle standard client
                                clientCount++;
                                // The cut-off time is computed again for each client, so the
                                // boundary moves slightly with DateTime.Now during a long loop.
                                DateTime maxLContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);
                                // These debug lines print the three thresholds once per standard
                                // client, not once per run.
                                log4.Debug("maxLastContact Thresh: " + maxLContact);
                                log4.Debug("minPercentation: " + minPercentRation);
                                log4.Debug("maxUnknown:" + maxUnknown);
                                
                                //also check for minUpdReation and for insane unknown counts
                                if (actClient.LastReportDate.ToLocalTime() < maxLContact || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                {
                                    // Logs the values that caused the client to be listed, to help
                                    // trace which threshold it crossed.
                                    log4.Debug("ws.local: " + actClient.LastReportDate.ToLocalTime());
                                    log4.Debug("updInf.local: " + updInf.getPercentageInstalled());
                                    log4.Debug("updInf.UnknownCount: " + updInf.UnknownCount);
                                    log4.Debug("ws.local: " + actClient.LastReportDate.ToLocalTime());

                                    oodClientList.Add(actClient);
                                }
                            }
                        }

                        msg.AppendLine("Computer Overview");
                        msg.AppendLine("-----------------------------------------");





                        // There is no tolerance for servers: a single out-of-date server sets the
                        // check to Error. Clients, by contrast, are judged by percentage.
                        if (oodServerList.Count > 0)
                        { //found ood servers

                            result.State = ResultState.Error;
                            // The number reported is the full size of the list, even though only
                            // ten get detailed entries.
                            msg.AppendLine("--ERROR: " + oodServerList.Count + " servers have problems ( " + " of " + serversCount + " )");

                            int servCounter = 0;

                            foreach (WSUSClient ood in oodServerList)
                            {
                                servCounter++;

                                // Only the first ten servers in enumeration order get detail lines
                                // and failedSrvs entries. The header value added after the loop
                                // still carries the full count.
                                if (servCounter <= 10)
                                {//make sure that we just add 10 ood servers
                                    result.State = ResultState.Error;
                                    msg.AppendLine("----" + ood.FullDomName);

                                    // The age test is redone here so that each detail entry can
                                    // show which of the three reasons applies to it.
                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportServer);

                                    // For servers, repState is always set to either Ok or Error.
                                    // The client blocks further down add repState only when it is
                                    // Error.
                                    ResultValue serverOOD = new ResultValue(ResultState.GreaterNull);
                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                    {
                                        serverOOD.addValue("repState", ResultState.Error);
                                        msg.AppendLine("------ERROR: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                    }
                                    else
                                    {
                                        serverOOD.addValue("repState", ResultState.Ok);
                                        msg.AppendLine("------OK: Last status report from " + ood.LastReportDate.ToLocalTime());
                                    }

                                    serverOOD.addValue("name", ood.FullDomName);
                                    serverOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                    serverOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                    msg.AppendLine("------INFO: Last synchronisation date from " + ood.LastSyncDate.ToLocalTime());


                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                    // Example: if minPercentRation is 95 and this is 94.5,
                                    // updState is Error and the message shows 94.5%.
                                    double perInstall = updInf.getPercentageInstalled();

                                    if (perInstall < minPercentRation)
                                    {
                                        serverOOD.addValue("updState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    else
                                    {
                                        serverOOD.addValue("updState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    serverOOD.addValue("updStateStr", perInstall);

                                    // The test is strictly greater-than, so an unknown count equal
                                    // to maxUnknown is still Ok.
                                    if (updInf.UnknownCount > maxUnknown)
                                    {
                                        serverOOD.addValue("unkState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    else
                                    {
                                        serverOOD.addValue("unkState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    serverOOD.addValue("unkStateStr", updInf.UnknownCount);

                                    // Updates that are downloaded but not yet installed count as
                                    // not installed here. For example, 3 not installed plus 2
                                    // downloaded gives 5.
                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                    serverOOD.addValue("notInstallStr", notInstalled);

                                    // Every server detail entry is added under the same key,
                                    // failedSrvs.
                                    result.addValue("failedSrvs", serverOOD);
                                }
                            }

                            // The summary header goes under oodSrvHeadErr with count and total.
                            // The healthy branch uses oodSrvHeadOK with total only, so consumers
                            // have to look for either key.
                            ResultValue headerOodServ = new ResultValue(ResultState.Error);
                            headerOodServ.addValue("count", oodServerList.Count);
                            headerOodServ.addValue("total", serversCount);

                            result.addValue("oodSrvHeadErr", headerOodServ);

                        }
                        else
                        { //all server are healty
                            // This branch also runs when there are no servers at all; it then
                            // reports zero servers as healthy.
                            msg.AppendLine("OK: All servers are healthy ( " + serversCount + " servers )");
                            ResultValue headerOodServ = new ResultValue(ResultState.Ok);
                            headerOodServ.addValue("total", serversCount);

                            result.addValue("oodSrvHeadOK", headerOodServ);
                        }


                        msg.AppendLine();

                        //check if we have enough clients so that we can set the correct percentation,

                        if (clientCount == 0)
                        {
                            //lower client count to prevent division by zero
                            clientCount = 1;
                        }

                        // Example: 3 out-of-date clients out of 40 gives 3/40*100 = 7.5, rounded
                        // to one decimal place. If there are no standard clients, the list is
                        // empty as well, so the result is 0.
                        double percClient = Math.Round(((double)oodClientList.Count / (double)clientCount) * 100.0, 1);

                        // The test is strictly greater-than. With a threshold of 5, a value of
                        // exactly 5.0 falls into one of the two non-error branches below.
                        if (percClient > maxPercentFailedClient)
                        { //we got too many clients failing to checkin

                            result.State = ResultState.Error;
                            msg.AppendLine("--Error: " + oodClientList.Count + " clients have problems ( "
                                + percClient + "% , your tresshold was " + maxPercentFailedClient + "% )");

                            // The detail loop caps entries at ten just as the server loop does. In
                            // this branch the client name is not written as its own message line;
                            // it is only stored in the name value.
                            int clientCounter = 0;
                            foreach (WSUSClient ood in oodClientList)
                            {
                                clientCounter++;

                                if (clientCounter <= 10)
                                {//make sure that we just add 10 ood server
                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);

                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);

                                    // Unlike the server block, repState is added only when the
                                    // report is too old. There is no Ok variant, so a missing
                                    // repState means the age test passed.
                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                    {
                                        clientOOD.addValue("repState", ResultState.Error);
                                        msg.AppendLine("------ERROR: Last report date from  " + ood.LastReportDate.ToLocalTime());
                                    }

                                    clientOOD.addValue("name", ood.FullDomName);
                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                    msg.AppendLine("------INFO: Last synchronisation date from " + ood.LastSyncDate.ToLocalTime());



                                    // The same summary lookup as in the classification loop. It
                                    // cannot miss here, because the client was only listed after
                                    // that lookup succeeded.
                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                    double perInstall = updInf.getPercentageInstalled();

                                    if (perInstall < minPercentRation)
                                    {
                                        clientOOD.addValue("updState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("updState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    clientOOD.addValue("updStateStr", perInstall);

                                    if (updInf.UnknownCount > maxUnknown)
                                    {
                                        clientOOD.addValue("unkState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("unkState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);

                                    // This count is reported for information only. It plays no
                                    // part in classifying the client.
                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                    clientOOD.addValue("notInstallStr", notInstalled);

                                    result.addValue("failedCls", clientOOD);
                                }
                            }


                            // The error header carries the out-of-date count and the percentage,
                            // but not the total number of clients.
                            ResultValue headerOodCl = new ResultValue(ResultState.Error);
                            headerOodCl.addValue("count", oodClientList.Count);
                            headerOodCl.addValue("perc", percClient);


                            result.addValue("oodClHeadErr", headerOodCl);


                        }
                        else if (oodClientList.Count == 0)
                        { //all clients are healty
                            msg.AppendLine("OK: All clients are healthy ( " + clientCount + " clients )");
                            ResultValue headerOodCl = new ResultValue(ResultState.Ok);
                            headerOodCl.addValue("total", clientCount);

                            result.addValue("oodCHeadOK", headerOodCl);
                        }
                        else
                        {//we got few clients that failed to checkin but everythings in the cage
                            msg.AppendLine("OK: " + oodClientList.Count + " clients have problems ( "
                                + percClient + "% , thresshold: " + maxPercentFailedClient + "% )");


                            ResultValue headerOodCl = new ResultValue(ResultState.GreaterNull);
                            headerOodCl.addValue("count", oodClientList.Count);
                            headerOodCl.addValue("perc", percClient);

                            result.addValue("oodClHeadInf", headerOodCl);


                            int clientCounter = 0;
                            foreach (WSUSClient ood in oodClientList)
                            {
                                clientCounter++;

                                if (clientCounter <= 10)
                                {//make sure that we just add 10 ood server
                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);

                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);
                                    // In this branch, unlike the error branch, each client's name
                                    // is written to the message before its details.
                                    msg.AppendLine("----" + ood.FullDomName);


                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                    {
                                        clientOOD.addValue("repState", ResultState.Error);
                                        msg.AppendLine("------ERROR: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                    }

                                    clientOOD.addValue("name", ood.FullDomName);
                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                    msg.AppendLine("------INFO: Last synchronisation date from " + ood.LastSyncDate.ToLocalTime());

                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                    double perInstall = updInf.getPercentageInstalled();

                                    if (perInstall < minPercentRation)
                                    {
                                        clientOOD.addValue("updState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("updState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    clientOOD.addValue("updStateStr", perInstall);

                                    if (updInf.UnknownCount > maxUnknown)
                                    {
                                        clientOOD.addValue("unkState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("unkState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);


                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                    clientOOD.addValue("notInstallStr", notInstalled);

                                    result.addValue("failedCls", clientOOD);
                                }
                            }

                        }

                        // Special clients are listed with details under failedSpCls. Unlike the
                        // server and standard-client blocks, this block never changes
                        // result.State, and nothing is written when none are out of date.
                        if (oodSpecialClientList.Count > 0)
                        {
                            msg.AppendLine("--Error: " + oodSpecialClientList.Count + " special clients have problems ( of "
                                    + specialClientCount + ")");

                            int clientCounter = 0;
                            foreach (WSUSClient ood in oodSpecialClientList)
                            {
                                clientCounter++;

                                if (clientCounter <= 10)
                                {//make sure that we just add 10 ood server
                                    // Special clients are judged against
                                    // maxDaysWithoutAReportClientSpecial, the same limit used to
                                    // classify them in the loop above.
                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClientSpecial);
                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);
                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                    {
                                        clientOOD.addValue("repState", ResultState.Error);
                                        msg.AppendLine("------ERROR: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                    }

                                    clientOOD.addValue("name", ood.FullDomName);
                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                    msg.AppendLine("------INFO: Last synchronisation date from  " + ood.LastSyncDate.ToLocalTime());


                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                    double perInstall = updInf.getPercentageInstalled();

                                    if (perInstall < minPercentRation)
                                    {
                                        clientOOD.addValue("updState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("updState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                    }
                                    clientOOD.addValue("updStateStr", perInstall);

                                    if (updInf.UnknownCount > maxUnknown)
                                    {
                                        clientOOD.addValue("unkState", ResultState.Error);
                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    else
                                    {
                                        clientOOD.addValue("unkState", ResultState.Ok);
                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                    }
                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);

                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                    clientOOD.addValue("notInstallStr", notInstalled);

                                    result.addValue("failedSpCls", clientOOD);
                                }
                            }


                        }
                    }
                    catch (Exception e)
                    {
                        // Covers every failure after the server was obtained, including a missing
                        // summary id. Values added before the failure stay in result alongside
                        // unknownErr, and the exception is logged only at Debug level.
                        log4.Debug("WSUS Computer funcs old", e);
                        result.State = ResultState.Error;
                        msg.AppendLine("An unknown error occured during the execution of our WSUS Computer Overview check!");
                        result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    }
                }


            }
            catch (Exception e)
            {
                // The outer catch mainly covers failures while parsing the ignore and special
                // lists. It is reported under unknownInitErr.
                log4.Debug("WSUS Computer funcs old", e);
                result.State = ResultState.Error;
                msg.AppendLine("An unknown error occured during the initialisation of our WSUS Computer Overview check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The report text is assigned on every path that reaches here, including after either
            // catch.
            result.Message = msg.ToString();

            return result;
        }

        /// <summary>
        /// PowerShell overload. The thresholds mean the same as in the native overload, but the
        /// data come from an embedded script that the container link runs for guid, returned as
        /// JSON. Classification, reporting and the ten-entry caps mirror the native version.
        /// Returns that exit early leave result.Message unchanged.
        /// </summary>
        public Result getWSUSComputerOverview(int minPercentRation,
            double maxDaysWithoutAReportServer,
            double maxDaysWithoutAReportClient,
            int maxPercentFailedClient,
            double maxDaysWithoutAReportClientSpecial,
            int maxUnknown,
            string ignoredClientsRAW,
            string specialClientsRAW,
            IContainerLink link,
            string guid,
            Result result)
        {
            StringBuilder msg = new StringBuilder();
            msg.AppendLine("WSUS Computer Overview");
            msg.AppendLine("-----------------------------------------");
            try
            {
                List<string> ignoredClients = OCCRemoteListParser.parseRemoteList(ignoredClientsRAW);
                List<string> specialClients = OCCRemoteListParser.parseRemoteList(specialClientsRAW);

                // The script is read from the assembly's embedded resources, so the resource name
                // has to match the embedded file's full manifest name exactly.
                byte[] script = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.WSUSComputerOverviewAgent.WSUSComputerOverview.ps1"));
                // The parameter dictionary stays empty: all thresholds are applied here in C#, not
                // inside the script.
                Dictionary<string, object> parameters = new Dictionary<string, object>();


                PSInitArgs initArgs = new PSInitArgs();

                // The wait event is created before enqueuing so the link can signal completion on
                // it. TimeoutInMinutes is passed along to the link as 5.
                PSResult reference = new PSResult();
                reference.WaitEvent = new ManualResetEvent(false);
                reference.TimeoutInMinutes = 5;
                // The reference returned by the link replaces the local one. The state and event
                // checked below are therefore those of the returned object.
                reference = link.EnqueuePowerShell(guid, script, parameters, initArgs, ShellType.ExtendedEnv, reference);

                // Returns right away with only the state set. The header collected in msg is
                // thrown away, because result.Message is not assigned on this path.
                if (reference.CurrentState == QueueStatus.UserNotInGroupForEnv)
                {
                    result.State = ResultState.UserNotInGroupForEnv;
                    return result;
                }

                // Only an Enqueued state goes on to wait. Any other state skips to the end with
                // just the header in the message and result.State untouched.
                if (reference.CurrentState == QueueStatus.Enqueued)
                {
                    // Waits at most 120000 ms, which is two minutes. If the event is not signalled
                    // in time, the state is set to Timeout locally.
                    if (!reference.WaitEvent.WaitOne(TimeSpan.FromMilliseconds(120000), true))
                    {
                        reference.CurrentState = QueueStatus.Timeout;
                    }

                    // This test also catches a Timeout state that the link itself set before
                    // signalling the event.
                    if (reference.CurrentState == QueueStatus.Timeout)
                    {
                        result.State = ResultState.Error;
                        log4.Error("WSUS V2, PowerShell result is: " + reference.CurrentState);
                        msg.AppendLine("--An timeout occured while doing this check. Please make sure the interval is high enough to complete the task of this sensor. We recommend an interval of 5 minutes");
                        result.addValue("timeOutScript", new ResultValue(ResultState.Error));
                    }
                    else
                    {

                        // On success, Result holds the script's JSON output, which is parsed
                        // below.
                        string returnvalue = reference.Result;

                        // When emptyCount is zero, an empty or null script output raises it and
                        // returns early with UserNotInGroupForEnv, again without a message; the
                        // next empty output is parsed and reported. Any non-empty output resets
                        // the counter to zero.
                        if (String.IsNullOrEmpty(returnvalue))
                        {
                            if (emptyCount == 0)
                            {
                                emptyCount++;
                                result.State = ResultState.UserNotInGroupForEnv;
                                return result;
                            }
                            else
                            {
                                emptyCount++;
                            }
                        }
                        else
                        {
                            emptyCount = 0;
                        }


                        // This still depends on the state the caller passed in. The empty-output
                        // rule above returns early instead of changing the state.
                        if (result.State == ResultState.Ok)
                        {

                            log4.Debug("WSUS RESULT: " + returnvalue);
                            try
                            {
                                // Conversion failures throw into the catch below. A null return
                                // means the script produced nothing usable and is reported as
                                // exPSError.
                                SimplePSObject returnvalueAPI = PowerShellAPI.convertJSONToSimpleObject(returnvalue);
                                if (result.State == ResultState.Ok)
                                {

                                    if (returnvalueAPI == null)
                                    {
                                        result.State = ResultState.Error;
                                        result.addValue("exPSError", new ResultValue(ResultState.Error));
                                        msg.AppendLine("--No information via powershell available!!");

                                    }
                                    else
                                    {
                                        //fill out all the information
                                        JObject jsonAll = JObject.Parse(returnvalueAPI.extraData.ToJsonString());
                                        // Only the first element of the wsusInfo array is read. A
                                        // missing key or an empty array throws and ends up as
                                        // psProcessErr.
                                        JObject wsusInfo = (JObject)((JArray)jsonAll["wsusInfo"])[0];

                                        // The sync date has to arrive as month/day/year with a
                                        // 24-hour clock, using two digits per field. Any other
                                        // layout throws FormatException, which is caught as
                                        // psProcessErr.
                                        DateTime syncDate = DateTime.ParseExact(((JValue)wsusInfo["SyncDate"]).Value.ToString(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                        string syncState = ((JValue)wsusInfo["SyncState"]).Value.ToString();
                                        string syncErr = ((JValue)wsusInfo["SyncErr"]).Value.ToString();

                                        ResultValue wsusSyncvalue = new ResultValue(ResultState.GreaterNull);
                                        // The parsed sync date is compared as it is, without the
                                        // ToLocalTime conversion that is applied to the computer
                                        // dates further down.
                                        if (syncDate < DateTime.Now.AddDays(-maxDaysWithoutAReportServer))
                                        {
                                            result.State = ResultState.Error;
                                            msg.AppendLine("--ERROR: Last syncronisation: " + syncDate);
                                            wsusSyncvalue.addValue("syncDateState", ResultState.Error);
                                        }
                                        else
                                        {
                                            msg.AppendLine("--OK: Last syncronisation: " + syncDate);
                                            wsusSyncvalue.addValue("syncDateState", ResultState.Ok);

                                        }

                                        // Here the DateTime object itself is stored, not a string
                                        // as in the native overload.
                                        wsusSyncvalue.addValue("syncDate", syncDate);

                                        // The comparison is an exact, case-sensitive string match
                                        // against Succeeded. Unlike the native overload, no
                                        // summaryState flag is added.
                                        if (syncState != "Succeeded")
                                        {
                                            result.State = ResultState.Error;
                                            msg.AppendLine("--ERROR: Last sync result: " + syncState);
                                            msg.AppendLine("------------Msg: " + syncErr);
                                            wsusSyncvalue.addValue("syncState", ResultState.Error);
                                            wsusSyncvalue.addValue("syncErr", syncErr);
                                        }
                                        else
                                        {
                                            msg.AppendLine("--OK: Last sync result: " + syncState);
                                            wsusSyncvalue.addValue("syncState", ResultState.Ok);
                                        }

                                        wsusSyncvalue.addValue("syncStateStr", syncState);

                                        result.addValue("wsusInfo", wsusSyncvalue);

                                        msg.AppendLine();

                                        List<WSUSClient> oodServerList = new List<WSUSClient>();
                                        List<WSUSClient> oodClientList = new List<WSUSClient>();
                                        List<WSUSClient> oodSpecialClientList = new List<WSUSClient>();

                                        int serversCount = 0;
                                        int clientCount = 0;
                                        int specialClientCount = 0;

                                        // This builds the same id-to-summary map as the native
                                        // overload, but from the script's cmpUpdInfo entries. The
                                        // first entry for an id wins.
                                        Dictionary<string, WSUSClientUpdateInfo> compsUpdInfo = new Dictionary<string, WSUSClientUpdateInfo>();

                                        JArray jsonComp = ((JArray)jsonAll["cmpUpdInfo"]);
                                        foreach (var jsonObj in jsonComp)
                                        {
                                            JObject updInfo = (JObject)jsonObj;
                                            WSUSClientUpdateInfo newUpdInfo = new WSUSClientUpdateInfo();
                                            // Each count is read as text and parsed as an int. A
                                            // missing field throws a null reference error, and a
                                            // non-integer value throws FormatException; both end
                                            // up as psProcessErr.
                                            newUpdInfo.Failed = int.Parse(((JValue)updInfo["Failed"]).Value.ToString());
                                            newUpdInfo.Installed = int.Parse(((JValue)updInfo["Installed"]).Value.ToString());
                                            newUpdInfo.NotApplicable = int.Parse(((JValue)updInfo["NotApplicableCount"]).Value.ToString());
                                            newUpdInfo.NotInstalled = int.Parse(((JValue)updInfo["NotInstalled"]).Value.ToString());
                                            newUpdInfo.Downloaded = int.Parse(((JValue)updInfo["Downloaded"]).Value.ToString());
                                            newUpdInfo.UnknownCount = int.Parse(((JValue)updInfo["UnknownCount"]).Value.ToString());

                                            string id = ((JValue)updInfo["Id"]).Value.ToString();
                                            if (!compsUpdInfo.ContainsKey(id))
                                            {
                                                compsUpdInfo.Add(id, newUpdInfo);
                                            }
                                        }

                                        // basicCmpInfo supplies one entry per computer. Its Id
                                        // values have to match the Id values in cmpUpdInfo.
                                        JArray jsonTargets = ((JArray)jsonAll["basicCmpInfo"]);
                                        foreach (var jsonObj in jsonTargets)
                                        {
                                            JObject comp = (JObject)jsonObj;

                                            WSUSClient actClient = new WSUSClient();

                                            actClient.FullDomName = ((JValue)comp["FullDomainName"]).Value.ToString();


                                            if (ignoredClients.Count > 0)
                                            { //look if actual client is part of the ignored list
                                                //in this case skip
                                                if (ignoredClients.Contains(actClient.FullDomName))
                                                {
                                                    continue;
                                                }
                                            }

                                            // ParseExact returns values of Unspecified kind. The
                                            // later ToLocalTime calls therefore treat these times
                                            // as UTC and shift them into local time.
                                            actClient.LastReportDate = DateTime.ParseExact(((JValue)comp["LastRepTime"]).Value.ToString(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                            actClient.LastSyncDate = DateTime.ParseExact(((JValue)comp["LastSyncTime"]).Value.ToString(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                                            actClient.Id = ((JValue)comp["Id"]).Value.ToString();

                                            bool isServer = false;
                                            // The role is compared as the exact string Server. Any
                                            // other text, including a different capitalization,
                                            // counts as a client.
                                            if (((JValue)comp["ComputerRole"]).Value.ToString() == "Server")
                                            {
                                                isServer = true;
                                            }



                                            // An Id with no cmpUpdInfo entry throws
                                            // KeyNotFoundException, and the whole PowerShell
                                            // result is then reported as psProcessErr.
                                            WSUSClientUpdateInfo updInf = compsUpdInfo[actClient.Id];

                                            if (isServer)
                                            {
                                                serversCount++;
                                                //handle oodServers:
                                                // last contact to server or high unknown count should not occure
                                                if (actClient.LastReportDate.ToLocalTime() < DateTime.Now.AddDays(-maxDaysWithoutAReportServer) || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                                {
                                                    oodServerList.Add(actClient);
                                                }
                                            }
                                            else
                                            {
                                                //decide in which cat the client belongs
                                                if (specialClients.Count > 0 && specialClients.Contains(actClient.FullDomName))
                                                {

                                                    specialClientCount++;
                                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClientSpecial);
                                                    if (actClient.LastReportDate.ToLocalTime() < maxLastContact || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                                    {
                                                        oodSpecialClientList.Add(actClient);
                                                    }

                                                    continue;
                                                }

                                                //handle standard client
                                                clientCount++;
                                                DateTime maxLContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);
                                                //also check for minUpdReation and for insane unknown counts
                                                if (actClient.LastReportDate.ToLocalTime() < maxLContact || updInf.getPercentageInstalled() < minPercentRation || updInf.UnknownCount > maxUnknown)
                                                {
                                                    oodClientList.Add(actClient);
                                                }
                                            }
                                        }

                                        msg.AppendLine("Computer Overview");
                                        msg.AppendLine("-----------------------------------------");





                                        // Server reporting matches the native overload: any
                                        // out-of-date server makes the state Error, and at most
                                        // ten detailed entries are written under failedSrvs.
                                        if (oodServerList.Count > 0)
                                        { //found ood servers

                                            result.State = ResultState.Error;
                                            msg.AppendLine("--ERROR: " + oodServerList.Count + " servers have problems ( " + " of " + serversCount + " )");

                                            int servCounter = 0;

                                            foreach (WSUSClient ood in oodServerList)
                                            {
                                                servCounter++;

                                                if (servCounter <= 10)
                                                {//make sure that we just add 10 ood servers
                                                    result.State = ResultState.Error;
                                                    msg.AppendLine("----" + ood.FullDomName);

                                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportServer);

                                                    ResultValue serverOOD = new ResultValue(ResultState.GreaterNull);
                                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                                    {
                                                        serverOOD.addValue("repState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                                    }
                                                    else
                                                    {
                                                        serverOOD.addValue("repState", ResultState.Ok);
                                                        msg.AppendLine("------OK: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                                    }

                                                    serverOOD.addValue("name", ood.FullDomName);
                                                    serverOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                                    serverOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                                    msg.AppendLine("------INFO: Last synchronisation date from  " + ood.LastSyncDate.ToLocalTime());


                                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                                    // Percentage, unknown count and not-installed count
                                                    // are reported exactly as in the native overload's
                                                    // server details.
                                                    double perInstall = updInf.getPercentageInstalled();

                                                    if (perInstall < minPercentRation)
                                                    {
                                                        serverOOD.addValue("updState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    else
                                                    {
                                                        serverOOD.addValue("updState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    serverOOD.addValue("updStateStr", perInstall);

                                                    if (updInf.UnknownCount > maxUnknown)
                                                    {
                                                        serverOOD.addValue("unkState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    else
                                                    {
                                                        serverOOD.addValue("unkState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    serverOOD.addValue("unkStateStr", updInf.UnknownCount);

                                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                                    serverOOD.addValue("notInstallStr", notInstalled);

                                                    result.addValue("failedSrvs", serverOOD);
                                                }
                                            }

                                            ResultValue headerOodServ = new ResultValue(ResultState.Error);
                                            headerOodServ.addValue("count", oodServerList.Count);
                                            headerOodServ.addValue("total", serversCount);

                                            result.addValue("oodSrvHeadErr", headerOodServ);

                                        }
                                        else
                                        { //all server are healty
                                            msg.AppendLine("OK: All servers are healthy ( " + serversCount + " servers )");
                                            ResultValue headerOodServ = new ResultValue(ResultState.Ok);
                                            headerOodServ.addValue("total", serversCount);

                                            result.addValue("oodSrvHeadOK", headerOodServ);
                                        }


                                        msg.AppendLine();

                                        //check if we have enough clients so that we can set the correct percentation,

                                        if (clientCount == 0)
                                        {
                                            //lower client count to prevent division by zero
                                            clientCount = 1;
                                        }

                                        // Same percentage rule as the native overload. For
                                        // example, 2 out-of-date clients among 8 gives 25.0, which
                                        // is an error when maxPercentFailedClient is 20.
                                        double percClient = Math.Round(((double)oodClientList.Count / (double)clientCount) * 100.0, 1);

                                        // Three outcomes: above the threshold is an Error header,
                                        // no failures is an Ok header, and failures within the
                                        // threshold give a GreaterNull info header.
                                        if (percClient > maxPercentFailedClient)
                                        { //we got too many clients failing to checkin

                                            result.State = ResultState.Error;
                                            msg.AppendLine("--Error: " + oodClientList.Count + " clients have problems ( "
                                                + percClient + "% , your tresshold was " + maxPercentFailedClient + "% )");

                                            int clientCounter = 0;
                                            foreach (WSUSClient ood in oodClientList)
                                            {
                                                clientCounter++;

                                                if (clientCounter <= 10)
                                                {//make sure that we just add 10 ood server
                                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);

                                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);

                                                    // repState is added only when it is Error, so its
                                                    // absence means the report date was recent enough.
                                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                                    {
                                                        clientOOD.addValue("repState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: Last report date from  " + ood.LastReportDate.ToLocalTime());
                                                    }

                                                    clientOOD.addValue("name", ood.FullDomName);
                                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                                    msg.AppendLine("------INFO: Last synchronisation date from  " + ood.LastSyncDate.ToLocalTime());



                                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                                    double perInstall = updInf.getPercentageInstalled();

                                                    if (perInstall < minPercentRation)
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    clientOOD.addValue("updStateStr", perInstall);

                                                    if (updInf.UnknownCount > maxUnknown)
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);

                                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                                    clientOOD.addValue("notInstallStr", notInstalled);

                                                    result.addValue("failedCls", clientOOD);
                                                }

                                            }


                                            // The error header carries the count and the rounded
                                            // percentage under oodClHeadErr.
                                            ResultValue headerOodCl = new ResultValue(ResultState.Error);
                                            headerOodCl.addValue("count", oodClientList.Count);
                                            headerOodCl.addValue("perc", percClient);


                                            result.addValue("oodClHeadErr", headerOodCl);


                                        }
                                        else if (oodClientList.Count == 0)
                                        { //all clients are healty
                                            // The key oodCHeadOK matches the native overload, so
                                            // consumers of either path read the same key.
                                            msg.AppendLine("OK: All clients are healthy ( " + clientCount + " clients )");
                                            ResultValue headerOodCl = new ResultValue(ResultState.Ok);
                                            headerOodCl.addValue("total", clientCount);

                                            result.addValue("oodCHeadOK", headerOodCl);
                                        }
                                        else
                                        {//we got few clients that failed to checkin but everythings in the cage
                                            msg.AppendLine("OK: " + oodClientList.Count + " clients have problems ( "
                                                + percClient + "% , thresshold: " + maxPercentFailedClient + "% )");


                                            // The info-level header sits under oodClHeadInf and
                                            // leaves result.State unchanged.
                                            ResultValue headerOodCl = new ResultValue(ResultState.GreaterNull);
                                            headerOodCl.addValue("count", oodClientList.Count);
                                            headerOodCl.addValue("perc", percClient);

                                            result.addValue("oodClHeadInf", headerOodCl);

                                            int clientCounter = 0;
                                            foreach (WSUSClient ood in oodClientList)
                                            {
                                                clientCounter++;

                                                if (clientCounter <= 10)
                                                {//make sure that we just add 10 ood server
                                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClient);

                                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);

                                                    msg.AppendLine("----" + ood.FullDomName);
                                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                                    {
                                                        clientOOD.addValue("repState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: status report update:  " + ood.LastReportDate.ToLocalTime());
                                                    }

                                                    clientOOD.addValue("name", ood.FullDomName);
                                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                                    msg.AppendLine("------INFO: Last synchronisation date from  " + ood.LastSyncDate.ToLocalTime());

                                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                                    double perInstall = updInf.getPercentageInstalled();

                                                    if (perInstall < minPercentRation)
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    clientOOD.addValue("updStateStr", perInstall);

                                                    if (updInf.UnknownCount > maxUnknown)
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);


                                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                                    clientOOD.addValue("notInstallStr", notInstalled);

                                                    result.addValue("failedCls", clientOOD);
                                                }
                                            }

                                        }

                                        // As in the native overload, out-of-date special clients
                                        // produce details under failedSpCls but never change
                                        // result.State.
                                        if (oodSpecialClientList.Count > 0)
                                        {
                                            msg.AppendLine("--Error: " + oodSpecialClientList.Count + " special clients have problems ( of "
                                                    + specialClientCount + ")");

                                            int clientCounter = 0;
                                            foreach (WSUSClient ood in oodSpecialClientList)
                                            {
                                                clientCounter++;

                                                if (clientCounter <= 10)
                                                {//make sure that we just add 10 ood server
                                                    DateTime maxLastContact = DateTime.Now.AddDays(-maxDaysWithoutAReportClientSpecial);
                                                    ResultValue clientOOD = new ResultValue(ResultState.GreaterNull);
                                                    if (ood.LastReportDate.ToLocalTime() < maxLastContact)
                                                    {
                                                        clientOOD.addValue("repState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: Last status report from  " + ood.LastReportDate.ToLocalTime());
                                                    }

                                                    clientOOD.addValue("name", ood.FullDomName);
                                                    clientOOD.addValue("syncDate", ood.LastSyncDate.ToLocalTime().ToString());
                                                    clientOOD.addValue("repDate", ood.LastReportDate.ToLocalTime().ToString());
                                                    msg.AppendLine("------INFO: Last synchronisation date from  " + ood.LastSyncDate.ToLocalTime());


                                                    WSUSClientUpdateInfo updInf = compsUpdInfo[ood.Id];

                                                    double perInstall = updInf.getPercentageInstalled();

                                                    if (perInstall < minPercentRation)
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("updState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + perInstall + "% updates (Installed/Not Applicable)");
                                                    }
                                                    clientOOD.addValue("updStateStr", perInstall);

                                                    if (updInf.UnknownCount > maxUnknown)
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Error);
                                                        msg.AppendLine("------ERROR: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    else
                                                    {
                                                        clientOOD.addValue("unkState", ResultState.Ok);
                                                        msg.AppendLine("------OK: " + updInf.UnknownCount + " updates in unknown state!");
                                                    }
                                                    clientOOD.addValue("unkStateStr", updInf.UnknownCount);

                                                    int notInstalled = updInf.NotInstalled + updInf.Downloaded;
                                                    msg.AppendLine("------INFO: " + notInstalled + " not installed updates");
                                                    clientOOD.addValue("notInstallStr", notInstalled);

                                                    result.addValue("failedSpCls", clientOOD);
                                                }
                                            }


                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Any failure while parsing or evaluating the PowerShell data is
                                // logged at Error level and marked psProcessErr. Values added
                                // before the failure remain in result.
                                log4.Error("WSUS Computer Overview  powershell handle api results", e);
                                msg.AppendLine("--Processing error occured from PowerShell data!");
                                result.State = ResultState.Error;
                                result.addValue("psProcessErr", new ResultValue(ResultState.Error));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The outer catch covers loading the resource, enqueuing, and waiting. It is
                // reported under unknownInitErr, as in the native overload.
                log4.Debug("WSUS Computer funcs", e);
                result.State = ResultState.Error;
                msg.AppendLine("An unknown init error occured during the initialisation of our WSUS Computer Overview check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Reached after normal processing and after either catch. It is not reached on the
            // early returns.
            result.Message = msg.ToString();

            return result;
        }

        //returns a dictionary of client name and percentage of installed updates
        public Dictionary<string, string> getWSUSComputers(string guid, IContainerLink link)
        {
            // Runs a separate embedded list script synchronously through DirectPowerShell, without
            // a wait event or timeout handling. Every computer from the script is included: there
            // is no ignore list and no split by role.
            Dictionary<string, string> retList = new Dictionary<string, string>();
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                byte[] script = StreamTools.convertStreamToByteArray(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("QuaneVex.Agents.WSUSComputerOverviewAgent.WSUSComputers_getList.ps1"));

                PSResult returnString = new PSResult();
                // DirectPowerShell returns the filled result object, which replaces the empty one
                // passed in.
                returnString = link.DirectPowerShell(guid, script, parameters, returnString);


                // Any state other than Result counts as failure. The raw output is logged, and a
                // generic exception is thrown, caught below, logged again and rethrown to the
                // caller.
                if (returnString.CurrentState != QueueStatus.Result)
                {
                    log4.Error("WSUSComputerOverview getRemoteData failed PSResult, " + returnString.Result);
                    throw new Exception("Could not read information from powershell");
                }
                else
                {
                    SimplePSObject returnvalueAPI = PowerShellAPI.convertJSONToSimpleObject(returnString.Result);

                    // A null conversion result skips all parsing, so the caller receives an empty
                    // dictionary rather than an error.
                    if (returnvalueAPI != null)
                    {



                        // This uses the same cmpUpdInfo layout and first-entry-wins rule as the
                        // PowerShell overview.
                        Dictionary<string, WSUSClientUpdateInfo> compsUpdInfo = new Dictionary<string, WSUSClientUpdateInfo>();

                        //looping through com info
                        JObject jsonAll = JObject.Parse(returnvalueAPI.extraData.ToJsonString());

                        JArray jsonComp = ((JArray)jsonAll["cmpUpdInfo"]);
                        foreach (var jsonObj in jsonComp)
                        {
                            JObject updInfo = (JObject)jsonObj;
                            // Every raw summary entry is written to the debug log before its
                            // fields are parsed.
                            log4.Debug("json basecmp: " + updInfo.ToString());
                            WSUSClientUpdateInfo newUpdInfo = new WSUSClientUpdateInfo();
                            newUpdInfo.Failed = int.Parse(((JValue)updInfo["Failed"]).Value.ToString());
                            newUpdInfo.Installed = int.Parse(((JValue)updInfo["Installed"]).Value.ToString());
                            newUpdInfo.NotApplicable = int.Parse(((JValue)updInfo["NotApplicableCount"]).Value.ToString());
                            newUpdInfo.NotInstalled =int.Parse(((JValue)updInfo["NotInstalled"]).Value.ToString());
                            newUpdInfo.Downloaded = int.Parse(((JValue)updInfo["Downloaded"]).Value.ToString());
                            newUpdInfo.UnknownCount = int.Parse(((JValue)updInfo["UnknownCount"]).Value.ToString());

                            string id = ((JValue)updInfo["Id"]).Value.ToString();
                            if (!compsUpdInfo.ContainsKey(id))
                            {
                                compsUpdInfo.Add(id, newUpdInfo);
                            }
                        }

                            
                        // Only Id and FullDomainName are read from each basicCmpInfo entry. Dates
                        // and role are not needed for this list.
                        JArray jsonTargets= ((JArray)jsonAll["basicCmpInfo"]);
                        foreach (var jsonObj in jsonTargets)
                        {
                            JObject comp = (JObject)jsonObj;
                            WSUSClient actClient = new WSUSClient();


                            actClient.Id = ((JValue)comp["Id"]).Value.ToString();

                            // A computer without a summary throws KeyNotFoundException, which is
                            // rethrown to the caller. No partial dictionary is returned.
                            WSUSClientUpdateInfo updInf = compsUpdInfo[actClient.Id];

                            string fullDomName = ((JValue)comp["FullDomainName"]).Value.ToString();
                            
                                
                            double perInstall = updInf.getPercentageInstalled();
                            // Add throws if two computers share a FullDomainName. The percentage
                            // is turned into text with the current culture, so the decimal
                            // separator follows the machine's settings; 87.5 may come out as 87,5.
                            retList.Add( fullDomName,perInstall.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("WSUSComputerOverview in powerShell funcs --list", e);
                // The bare throw keeps the original exception and its stack trace for the caller
                // after logging.
                throw;
            }

            return retList;
        }

        //returns a dictionary of client name and percentage of installed updates
        public Dictionary<string, string> getWSUSComputers()
        {
            // Native counterpart of the list method. It queries the local WSUS API the same way as
            // the native overview and applies no filtering.
            Dictionary<string, string> retList = new Dictionary<string, string>();
            try
            {

                // Failure to reach the server is not handled separately here. It is logged by the
                // catch below and rethrown.
                IUpdateServer updServer = AdminProxy.GetUpdateServer();
                ComputerTargetCollection computertargetcollection = new ComputerTargetCollection();
                ComputerTargetScope computerscope = new ComputerTargetScope();
                // As in the native overview, one scope object drives both the target query and the
                // summary query.
                computertargetcollection = updServer.GetComputerTargets(computerscope);
                UpdateScope updatescope = new UpdateScope();
                UpdateSummaryCollection summaryCollection = new UpdateSummaryCollection();
                summaryCollection = updServer.GetSummariesPerComputerTarget(updatescope, computerscope);

                Dictionary<string, WSUSClientUpdateInfo> compsUpdInfo = new Dictionary<string, WSUSClientUpdateInfo>();
                foreach (IUpdateSummary updInfo in summaryCollection)
                {
                    WSUSClientUpdateInfo newUpdInfo = new WSUSClientUpdateInfo();
                    newUpdInfo.Failed = updInfo.FailedCount;
                    newUpdInfo.Installed = updInfo.InstalledCount;
                    newUpdInfo.NotApplicable = updInfo.NotApplicableCount;
                    newUpdInfo.NotInstalled = updInfo.NotInstalledCount;
                    newUpdInfo.Downloaded = updInfo.DownloadedCount;
                    newUpdInfo.UnknownCount = updInfo.UnknownCount;

                    // Summaries are keyed by target id, and only the first summary for each id is
                    // kept.
                    string id = updInfo.ComputerTargetId;
                    if (!compsUpdInfo.ContainsKey(id))
                    {
                        compsUpdInfo.Add(id, newUpdInfo);
                    }
                }

                foreach (IComputerTarget comp in computertargetcollection)
                {
                    WSUSClient actClient = new WSUSClient();
                    actClient.Id = comp.Id;

                    // A target missing from the summaries throws KeyNotFoundException, which is
                    // logged and rethrown.
                    WSUSClientUpdateInfo updInf = compsUpdInfo[actClient.Id];

                    string fullDomName = comp.FullDomainName;
                    double perInstall = updInf.getPercentageInstalled();
                    // Duplicate names make Add throw ArgumentException. The percentage text
                    // follows the current culture, as in the PowerShell list method.
                    retList.Add(fullDomName, perInstall.ToString());



                }
            }
            catch (Exception e)
            {
                // Logged under a different label from the PowerShell list method, so the log shows
                // which path failed before the exception is rethrown.
                log4.Error("WSUSComputerOverview in native funcs --list", e);
                throw;
            }

            return retList;
        }
    }
}
