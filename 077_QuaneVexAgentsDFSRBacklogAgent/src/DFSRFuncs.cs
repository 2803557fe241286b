/*
 * Measures the DFSR backlog for this host. It reads replication groups, folders and connections
 * from the local root\MicrosoftDfs WMI namespace. For each enabled folder and connection in a
 * group, it connects to the partner's namespace with the supplied credentials and asks one side
 * for its outbound backlog against the other side's version vector. The per-pair counts are
 * summed, compared with a threshold and the five largest are reported, with text gathered in a
 * StringBuilder becoming the message. A successful run is stored in SensorDB. When WMI or a
 * partner fails, that stored result is reused for up to 120 minutes before the check turns
 * Critical.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Management;
using System.Net;
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.EventLog;
using QuaneVex.Agents.Helpers.OCC;
using Newtonsoft.Json;

namespace QuaneVex.Agents.DFSRBacklogAgent
{
    class DFSRFuncs
    {
        /// <summary>
        /// Assigned from the argument on each getBacklogCountForDFSR call. Used for the stored
        /// result and the failure-streak timestamp.
        /// </summary>
        private SensorDB db;
        /// <summary>
        /// Logs under the agent's type name, so entries from the agent and this helper share one
        /// logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(DFSRBacklogAgent));

        /// <summary>
        /// Builds the check result. Every stage after initialisation runs only while result.State
        /// is still OK, so the caller's Result must arrive in that state. ignoredGroupNamesRaw
        /// lists replication group GUIDs to skip. maxBacklogCount is the highest total still
        /// reported OK. The returned object is either the one passed in or the previously stored
        /// result.
        /// </summary>
        public Result getBacklogCountForDFSR(string username, string password, string domain,int maxBacklogCount, string ignoredGroupNamesRaw,SensorDB db,Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DFSR Backlog Overview");
            sb.AppendLine("-----------------------------------");

            List<string> ignoredReplicationGroupGuids = new List<string>();
            int backLogCountTotal = 0;
            // Keys have the form "groupName||folderName||host" and values are backlog file counts.
            // Inbound pairs use the partner name as host. Outbound pairs use the local host name
            // and add up across partners.
            Dictionary<string, int> topFolders = new Dictionary<string, int>();
            // Set when the local collection queries or any step of the backlog loop throws.
            // Together with connectionIssue it selects the stored-result fallback instead of the
            // normal report.
            bool wmiIssue = false;

            // Read before any new data is gathered, so the fallback shows the last good run. It is
            // null when nothing is stored, the field db is unset or the stored text does not
            // deserialize.
            Result lastResult = loadLastResult();

            this.db = db;

            try
            {
                //check 1, if requirements are met
                if (!areRequirementsMet())
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: We could not find the needed WMI namespace for DFSR. Are you sure the sensor is installed on a system that is using DFSR");
                    result.addValue("noDFSR", new ResultValue(ResultState.Critical));
                    
                }
                //check2, validate credentials for later authentication
                else if (!SecurityTools.validateCredentials(domain,username,password))
                {
                    result.State = ResultState.Critical;
                    sb.AppendLine("--ERROR: The entered credentials are not valid. Please make sure username,domain and password are correct!");
                    result.addValue("credErr",new ResultValue(ResultState.Critical));

                }

                // Runs even after a failed check. A throw from the parser lands in the catch below
                // and also makes the run Critical.
                ignoredReplicationGroupGuids = OCCRemoteListParser.parseRemoteList(ignoredGroupNamesRaw);
            }
            catch (Exception ex)
            {
                log4.Error("DFSR Agent check init", ex);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                sb.AppendLine("--An unknown error occured during the initialisation of our DFSR Backlog check");
            }

            //no critical error for the init part
            if (result.State == ResultState.OK)
            {
                //WMI scope for general(local)
                ManagementScope scope = null;

                // Ensures the measurement container exists, in items, before Total Backlogs and
                // the Top 5 values are set on it.
                if(result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Items);
                }

                //let's read out all the necessary data for groups,folders and connections
                Dictionary<string, string> replicationGroups = new Dictionary<string, string>();
                Dictionary<string, DFSRFolderInfo> replicationFolders = new Dictionary<string, DFSRFolderInfo>();
                Dictionary<string, DFSRConnectionInfo> replicationConnections = new Dictionary<string, DFSRConnectionInfo>();

                try
                {
                    // The dot denotes the local machine, so these three queries describe this
                    // host's own DFSR configuration.
                    scope = new ManagementScope("\\\\.\\root\\MicrosoftDfs");
                    scope.Connect();

                    //group wmi manager set up
                    ObjectQuery query = new ObjectQuery(@"SELECT * FROM DfsrReplicationGroupConfig");

                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        ManagementObjectCollection queryCollDFSRReplGroup = searcher.Get();

                        foreach (ManagementObject managementObject in queryCollDFSRReplGroup)
                        {
                            string guid = managementObject["ReplicationGroupGuid"].ToString();
                            string name = managementObject["ReplicationGroupName"].ToString();
                            // When a GUID appears more than once, the first row wins and later
                            // ones are ignored.
                            if (!replicationGroups.ContainsKey(guid))
                            {
                                replicationGroups.Add(guid, name);
                            }
                            managementObject.Dispose();
                        }

                        searcher.Dispose();
                        queryCollDFSRReplGroup.Dispose();
                    }

                    //Folders
                    query = new ObjectQuery(@"SELECT * FROM DfsrReplicatedFolderConfig");

                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        ManagementObjectCollection queryCollDFSRReplFoldConfigCim = searcher.Get();

                        foreach (ManagementObject managementObject in queryCollDFSRReplFoldConfigCim)
                        {
                            DFSRFolderInfo info = new DFSRFolderInfo();

                            info.Guid = managementObject["ReplicatedFolderGuid"].ToString();
                            info.ReplicationFolderName = managementObject["ReplicatedFolderName"].ToString();
                            info.ReplicationGroupGuid = managementObject["ReplicationGroupGuid"].ToString();
                            // Enabled is parsed from its string form. A value that is not a
                            // boolean throws and aborts the whole collection into the catch below.
                            info.Enabled = Boolean.Parse(managementObject["Enabled"].ToString());

                            if (!replicationFolders.ContainsKey(info.Guid))
                            {
                                replicationFolders.Add(info.Guid, info);
                            }

                            managementObject.Dispose();
                        }

                        searcher.Dispose();
                        queryCollDFSRReplFoldConfigCim.Dispose();

                    }

                    //Connections
                    query = new ObjectQuery(@"SELECT * FROM DfsrConnectionConfig ");

                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        ManagementObjectCollection queryCollDfsrConnConfigCim = searcher.Get();

                        foreach (ManagementObject managementObject in queryCollDfsrConnConfigCim)
                        {
                            DFSRConnectionInfo info = new DFSRConnectionInfo();

                            info.Guid = managementObject["ConnectionGuid"].ToString();
                            info.ReplicationGroupGuid = managementObject["ReplicationGroupGuid"].ToString();
                            info.Enabled = Boolean.Parse(managementObject["Enabled"].ToString());
                            info.Inbound = Boolean.Parse(managementObject["Inbound"].ToString());
                            // Trimmed because the name goes straight into the remote UNC WMI path.
                            info.PartnerName = managementObject["PartnerName"].ToString().Trim();

                            if (!replicationConnections.ContainsKey(info.Guid))
                            {
                                replicationConnections.Add(info.Guid, info);
                            }
                            managementObject.Dispose();
                        }
                        searcher.Dispose();
                        queryCollDfsrConnConfigCim.Dispose();
                    }

                    scope = null;

                }//query error of group,folder and connection data
                catch (Exception ex)
                {
                    log4.Error("DFSRBacklog, collect data for groups,folders,connections error", ex);
                    wmiIssue = true;
                }

                // Still true after a collection failure, because that catch does not touch State.
                // The final branch choice is made by the flags instead.
                if (result.State == ResultState.OK)
                {
                    ManagementScope WMIscope = null;
                    // Set when the partner or local DfsrReplicatedFolderInfo row for a pair is
                    // missing. Unlike an exception, it lets the loop go on to the remaining pairs.
                    bool connectionIssue = false;
                    //sums up all backlog information and count
                    try
                    {//iterate through replication groups
                        // Visits every folder of a group against every connection of the same
                        // group, and counts only pairs where both are enabled. For example, a
                        // group with 2 enabled folders and 3 enabled connections produces 6 remote
                        // lookups.
                        foreach (KeyValuePair<string, string> replGroup in replicationGroups)
                        {
                            //escape replgroup if in ignore list
                            if ((ignoredReplicationGroupGuids.Count > 0) && (ignoredReplicationGroupGuids.Contains(replGroup.Key)))
                            {
                                continue;
                            }

                            foreach (KeyValuePair<string, DFSRFolderInfo> replFolder in replicationFolders)
                            {
                                //folders associated with replgroup and enabled)
                                if (replFolder.Value.ReplicationGroupGuid == replGroup.Key)
                                {
                                    foreach (KeyValuePair<string, DFSRConnectionInfo> replConn in replicationConnections)
                                    {//connection associated with replgroup and enabled)
                                        if (replConn.Value.ReplicationGroupGuid == replGroup.Key && replFolder.Value.Enabled && replConn.Value.Enabled)
                                        {

                                            // An inbound connection means the partner sends to
                                            // this host. The partner's outbound backlog is
                                            // therefore measured against this host's version
                                            // vector.
                                            if (replConn.Value.Inbound)
                                            {
                                                bool isEnabled = false;
                                                ManagementObject queryResultConsObjOut = null;

                                                // Group GUID and folder name are escaped before
                                                // being placed inside quoted WQL literals.
                                                ObjectQuery queryDFSRParntConnFoldConfig = new ObjectQuery("SELECT * FROM DfsrReplicatedFolderConfig WHERE ReplicationGroupGUID = '" + escapeWql(replGroup.Key) + "' AND ReplicatedFolderName = '" + escapeWql(replFolder.Value.ReplicationFolderName) + "'");

                                                //remote connection
                                                var connectionOptions = new ConnectionOptions();
                                                // Impersonation with packet-level authentication,
                                                // using the validated credentials under an NTLM
                                                // domain authority.
                                                connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                                                connectionOptions.Authentication = AuthenticationLevel.Packet;
                                                connectionOptions.Username = username;
                                                connectionOptions.Authority = "ntlmdomain:" + domain;
                                                connectionOptions.Password = password;

                                                //search for outbound connections
                                                log4.Debug("Partner: " + replConn.Value.PartnerName);
                                                // A new remote scope is opened per pair. If Connect
                                                // throws, the outer catch ends the whole loop, so
                                                // later pairs are not counted either.
                                                WMIscope = new ManagementScope(@"\\" + replConn.Value.PartnerName + @"\root\MicrosoftDfs", connectionOptions);
                                                WMIscope.Connect();

                                                using (var searcher = new ManagementObjectSearcher(WMIscope, queryDFSRParntConnFoldConfig))
                                                {
                                                    ManagementObjectCollection getDFSRParntFoldConnConfig = searcher.Get();

                                                    // Only the first matching row is read. If the
                                                    // partner has no such folder, isEnabled stays false
                                                    // and the pair is skipped without any error.
                                                    foreach (ManagementObject outbObject in getDFSRParntFoldConnConfig)
                                                    {
                                                        isEnabled = Boolean.Parse(outbObject["Enabled"].ToString());
                                                        outbObject.Dispose();
                                                        break;
                                                    }

                                                    getDFSRParntFoldConnConfig.Dispose();
                                                    searcher.Dispose();
                                                }

                                                //local connection
                                                if (isEnabled)
                                                {//queryInbConFoldCfg
                                                    // The runtime class DfsrReplicatedFolderInfo carries
                                                    // GetVersionVector and GetOutboundBacklogFileCount.
                                                    // The same query is sent to the partner and to the
                                                    // local machine.
                                                    queryDFSRParntConnFoldConfig = new ObjectQuery("SELECT * FROM DfsrReplicatedFolderInfo WHERE ReplicationGroupGUID = '" + escapeWql(replGroup.Key) + "' AND ReplicatedFolderName = '" + escapeWql(replFolder.Value.ReplicationFolderName) + "'");
                                                    log4.Debug("Query: " + queryDFSRParntConnFoldConfig.QueryString);
                                                    using (var searcher = new ManagementObjectSearcher(WMIscope, queryDFSRParntConnFoldConfig))
                                                    {
                                                        ManagementObjectCollection queryCollOutbObject = searcher.Get();
                                                        log4.Debug("queryCollCount: " + queryCollOutbObject.Count.ToString());
                                                        foreach (ManagementObject queryObj in queryCollOutbObject)
                                                        {
                                                            // The first partner row becomes the sending side.
                                                            queryResultConsObjOut = queryObj;
                                                            break;
                                                        }
                                                    }

                                                    // The local scope is reconnected for each pair. The
                                                    // same query run here yields the receiving side.
                                                    scope = new ManagementScope("\\\\.\\root\\MicrosoftDfs");
                                                    scope.Connect();

                                                    //curReplFold --> queryInbConFoldCfg    
                                                    ManagementObject queryResultConsObjIn = null;
                                                    using (var searcher = new ManagementObjectSearcher(scope, queryDFSRParntConnFoldConfig))
                                                    {
                                                        ManagementObjectCollection queryCollInbObject = searcher.Get();

                                                        foreach (ManagementObject queryObj in queryCollInbObject)
                                                        {
                                                            queryResultConsObjIn = queryObj;
                                                            break;
                                                        }

                                                        //backlog calc
                                                        if (queryResultConsObjIn == null)
                                                        {
                                                            log4.Debug("Inbound is null");
                                                        }

                                                        if (queryResultConsObjOut == null)
                                                        {
                                                            log4.Debug("Outbound is null");
                                                        }

                                                        // If either side lacks the folder, the pair is
                                                        // counted as a connection issue and adds nothing to
                                                        // the total.
                                                        if ((queryResultConsObjOut == null) || (queryResultConsObjIn == null))
                                                        {
                                                            log4.Debug("Query " + queryDFSRParntConnFoldConfig.QueryString + " has connection issues (inbound or outbound = null)");
                                                            connectionIssue = true;

                                                        }
                                                        else
                                                        {
                                                            // The local version vector is passed to the
                                                            // partner's GetOutboundBacklogFileCount. This
                                                            // returns how many files the partner still has to
                                                            // send to this host.
                                                            ManagementBaseObject inbParams = queryResultConsObjIn.GetMethodParameters("GetVersionVector");
                                                            string verVecBytes = (string)queryResultConsObjIn.InvokeMethod("GetVersionVector", inbParams, null)["VersionVector"];
                                                            object[] backlogArgs = new object[] { verVecBytes, null };
                                                            queryResultConsObjOut.InvokeMethod("GetOutboundBacklogFileCount", backlogArgs);
                                                            // InvokeMethod with an argument array writes the out
                                                            // parameter back into its second slot, where the
                                                            // UInt32 count is read.
                                                            UInt32 backlogCount = (UInt32)backlogArgs[1];

                                                            backLogCountTotal += (int)backlogCount;
                                                            // The key uses the partner name. Dictionary.Add
                                                            // throws if the same key is added twice, which the
                                                            // outer catch would record as a WMI issue.
                                                            topFolders.Add(replGroup.Value + "||" + replFolder.Value.ReplicationFolderName + "||" + replConn.Value.PartnerName, (Int32)backlogCount);
                                                            searcher.Dispose();
                                                            queryCollInbObject.Dispose();
                                                            queryResultConsObjOut.Dispose();
                                                            queryResultConsObjIn.Dispose();
                                                        }
                                                    }
                                                }
                                                WMIscope = null;
                                                scope = null;

                                            }//if inbound
                                            else
                                            {
                                                //query searching
                                                ObjectQuery queryParntFoldConfig = new ObjectQuery("SELECT * FROM DfsrReplicatedFolderConfig WHERE ReplicationGroupGUID = '" + escapeWql(replGroup.Key) + "' AND ReplicatedFolderName = '" + escapeWql(replFolder.Value.ReplicationFolderName) + "'");

                                                var connectionOptions = new ConnectionOptions();
                                                connectionOptions.Impersonation = ImpersonationLevel.Impersonate;
                                                connectionOptions.Authentication = AuthenticationLevel.Packet;
                                                connectionOptions.Username = username;
                                                connectionOptions.Authority = "ntlmdomain:" + domain;
                                                connectionOptions.Password = password;

                                                //search for outbound connections
                                                WMIscope = new ManagementScope(@"\\" + replConn.Value.PartnerName + @"\root\MicrosoftDfs", connectionOptions);
                                                WMIscope.Connect();
                                                bool isEnabled = false;

                                                ManagementObject queryResultConsObjOut = null;

                                                // These searchers are not in using blocks, so they
                                                // are disposed explicitly right after the first row
                                                // is read.
                                                ManagementObjectSearcher parntConnFoldConfigSearcher = new ManagementObjectSearcher(WMIscope, queryParntFoldConfig);
                                                ManagementObjectCollection getParntFoldConnConfigColl = parntConnFoldConfigSearcher.Get();

                                                // Only the first row's Enabled flag is used. A
                                                // missing row leaves isEnabled false and the pair is
                                                // skipped.
                                                foreach (ManagementObject outbObject in getParntFoldConnConfigColl)
                                                {
                                                    isEnabled = Boolean.Parse(outbObject["Enabled"].ToString());
                                                    break;
                                                }

                                                getParntFoldConnConfigColl.Dispose();
                                                parntConnFoldConfigSearcher.Dispose();

                                                //search for local connections if remote connection is enabled
                                                if (isEnabled)
                                                {
                                                    queryParntFoldConfig = new ObjectQuery("SELECT * FROM DfsrReplicatedFolderInfo WHERE ReplicationGroupGUID = '" + escapeWql(replGroup.Key) + "' AND ReplicatedFolderName = '" + escapeWql(replFolder.Value.ReplicationFolderName) + "'");

                                                    parntConnFoldConfigSearcher = new ManagementObjectSearcher(WMIscope, queryParntFoldConfig);
                                                    getParntFoldConnConfigColl = parntConnFoldConfigSearcher.Get();

                                                    foreach (ManagementObject outbObject in getParntFoldConnConfigColl)
                                                    {
                                                        // Here the partner's row is only the source of the
                                                        // version vector.
                                                        queryResultConsObjOut = outbObject;
                                                        break;
                                                    }

                                                    scope = new ManagementScope("\\\\.\\root\\MicrosoftDfs");
                                                    scope.Connect();

                                                    ManagementObject queryResultConsObjIn = null;

                                                    // The local DfsrReplicatedFolderInfo row performs
                                                    // the count.
                                                    ManagementObjectSearcher consConnFoldConfigSearcher = new ManagementObjectSearcher(scope, queryParntFoldConfig);
                                                    ManagementObjectCollection getConsFoldConnConfigColl = consConnFoldConfigSearcher.Get();

                                                    foreach (ManagementObject consObject in getConsFoldConnConfigColl)
                                                    {
                                                        queryResultConsObjIn = consObject;
                                                        break;
                                                    }

                                                    //calc of backlogs
                                                    if (queryResultConsObjOut == null)
                                                    {
                                                        log4.Debug("Inbound(else) is null");
                                                    }

                                                    if (queryResultConsObjIn == null)
                                                    {
                                                        log4.Debug("Outbound(else) is null");
                                                    }


                                                    // A missing row on either side marks a connection
                                                    // issue instead of throwing.
                                                    if ((queryResultConsObjIn == null) || (queryResultConsObjOut == null))
                                                    {
                                                        log4.Debug("Query (else) " + queryParntFoldConfig.QueryString + " has connection issues (inbound or outbound = null)");
                                                        connectionIssue = true;

                                                    }
                                                    else
                                                    {
                                                        // In this branch queryResultConsObjOut holds the
                                                        // partner's object and supplies the vector, while
                                                        // queryResultConsObjIn is local and counts what this
                                                        // host still has to send.
                                                        ManagementBaseObject inbParams = queryResultConsObjOut.GetMethodParameters("GetVersionVector");
                                                        string verVecBytes = (string)queryResultConsObjOut.InvokeMethod("GetVersionVector", inbParams, null)["VersionVector"];
                                                        object[] backlogArgs = new object[] { verVecBytes, null };
                                                        queryResultConsObjIn.InvokeMethod("GetOutboundBacklogFileCount", backlogArgs);
                                                        UInt32 backlogCount = (UInt32)backlogArgs[1];

                                                        backLogCountTotal += (int)backlogCount;
                                                        //add for top folders-value
                                                        if (topFolders.ContainsKey(replGroup.Value + "||" + replFolder.Value.ReplicationFolderName + "||" + Dns.GetHostName()))
                                                        {
                                                            topFolders[replGroup.Value + "||" + replFolder.Value.ReplicationFolderName + "||" + Dns.GetHostName()] = topFolders[replGroup.Value + "||" + replFolder.Value.ReplicationFolderName + "||" + Dns.GetHostName()] + (Int32)backlogCount;
                                                        }//or create topFolder-value
                                                        else
                                                        {
                                                            topFolders.Add(replGroup.Value + "||" + replFolder.Value.ReplicationFolderName + "||" + Dns.GetHostName(), (Int32)backlogCount);
                                                        }

                                                        consConnFoldConfigSearcher.Dispose();
                                                        getConsFoldConnConfigColl.Dispose();


                                                        queryResultConsObjIn.Dispose();
                                                        queryResultConsObjOut.Dispose();
                                                    }
                                                }

                                                // Scope references are dropped before the next pair
                                                // creates new ones.
                                                WMIscope = null;
                                                scope = null;
                                            }//else connections inbound or outbound
                                        }//if bool-vars are true
                                    }//loop connections
                                }//if found conn
                            }//loop folders

                        }//foreach topFolders
                    }//try
                    catch (Exception ex)
                    {
                        wmiIssue = true;
                        log4.Error("DFSR Backlog , in getting backlog data", ex);
                    }

                   
                    // Either kind of failure keeps the fresh counts from being reported or stored.
                    if (wmiIssue | connectionIssue)
                    {

                        //first run of test means no saved result and no request of last time --> result is unknown
                        if (lastResult == null)
                        {

                            if (connectionIssue)
                            {
                                result.addValue("wmiConnErr", new ResultValue(ResultState.Critical));
                                sb.AppendLine("--ERROR: Some connection errors occured. ");
                                log4.Debug("Several WMI problems for outbound and/or inbound objects detected. Please see logging of wmi queries in earlier log lines. ");
                            }
                            else
                            {
                                result.addValue("DFRSInitErr", new ResultValue(ResultState.Critical));
                                sb.AppendLine("--ERROR: Some connection errors occured. ");
                                log4.Debug("No connection could be established");
                            }

                            result.State = ResultState.Critical;
                        }
                        else
                        {
                            ResultValue rv = null;
                            // The stored values and state of the last good run replace this run's
                            // result. Its message is still rebuilt from this run's text at the
                            // end.
                            result = lastResult;

                            // dfsrTime holds the start of the current failure streak. The first
                            // failing run stores the current time and reports the stored data as
                            // OK.
                            string date = db.readFromDB("dfsrTime");
                            DateTime nowTime = DateTime.Now;

                            if (string.IsNullOrEmpty(date))
                            {
                                db.saveInDB("dfsrTime", nowTime.ToString());
                                rv = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                // Parses the text written earlier by nowTime.ToString().
                                DateTime savedDate = DateTime.Parse(date);
                                // Example: a streak saved at 10:00 gives 90 minutes at 11:30,
                                // which stays OK. At 12:05 it gives 125 minutes, which turns
                                // Critical.
                                double totalMins = (nowTime - savedDate).TotalMinutes;

                                // Failures are tolerated for up to 120 minutes, with the stored
                                // data shown as OK. After that lastInf and the result turn Critical.
                                if (totalMins < 120)
                                {
                                    rv = new ResultValue(ResultState.OK);

                                }//since 2 hours same error
                                else
                                {
                                    rv = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    result.addValue("DFRSInitErr", new ResultValue(ResultState.Critical));
                                    sb.AppendLine("--ERROR: Some connection errors occured. ");
                                    log4.Debug("No connection could be established");

                                }
                            }

                            // lastInf records this attempt's time and whether the stored data
                            // still counts as current.
                            rv.addValue("date", nowTime.ToString());
                            result.addValue("lastInf", rv);
                        }


                    }//no error with wmi objects -->no null exception --> normal calc of backlogs
                    else
                    {
                        // No failures: the fresh total is reported and becomes the stored result.
                        try
                        {
                            ResultValue rv = null;

                            // The total is recorded as a measurement whatever its size.
                            result.MeasurementValues.setValue("Total Backlogs", backLogCountTotal);

                            // The comparison is strict. With a threshold of 25, a total of 25 is
                            // OK and 26 is Critical.
                            if (backLogCountTotal > maxBacklogCount)
                            {

                                sb.AppendLine("--ERROR: Total backlog count is "
                                        + backLogCountTotal.ToString());
                                rv = new ResultValue(ResultState.Critical);
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                sb.AppendLine("--OK: Total backlog count is "
                                        + backLogCountTotal.ToString());
                                rv = new ResultValue(ResultState.OK);
                            }

                            rv.addValue("count", backLogCountTotal);
                            result.addValue("backLogSum", rv);

                            // The Top 5 section appears only when at least one file is pending.
                            if (backLogCountTotal > 0)
                            {
                                sb.AppendLine("");
                                sb.AppendLine("Top 5 Backlog Folders");
                                sb.AppendLine("------------------------------------");

                                int colcount = 0;

                                //sorting
                                List<KeyValuePair<string, int>> topFoldersList = new List<KeyValuePair<string, int>>(topFolders);
                                // Sorts by count in descending order. List.Sort is not stable, so
                                // the order of equal counts is not fixed.
                                topFoldersList.Sort(delegate (KeyValuePair<string, int> x, KeyValuePair<string, int> y)
                                {
                                    return y.Value.CompareTo(x.Value);
                                });

                                foreach (KeyValuePair<string, int> tF in topFoldersList)
                                {
                                    // colcount keeps rising past five, but only the first five
                                    // entries are written.
                                    if (colcount < 5)
                                    {
                                        sb.AppendLine(tF.Key + " Count is " + tF.Value.ToString());
                                        //writing to results
                                        ResultValue tfRV = new ResultValue(ResultState.Info);
                                        tfRV.addValue("folderConn", tF.Key);
                                        tfRV.addValue("count", tF.Value);
                                        // Each of the five entries is added under the same name
                                        // "top5".
                                        result.addValue("top5", tfRV);
                                        // Each top entry also becomes its own measurement named
                                        // after the group, folder and host key.
                                        result.MeasurementValues.setValue("Top 5 | " + tF.Key, tF.Value);
                                    }//only write first top 5 folder to result

                                    colcount++;
                                }
                            }//just print out top folders, if there are any

                            //save into db
                            db.saveInDB("dfsrData", result.ToString());
                            // Clearing the streak start means the next failure begins a fresh
                            // 120-minute window.
                            if (!string.IsNullOrEmpty(db.readFromDB("dfsrTime")))
                            {
                                db.deleteFromDB("dfsrTime");
                            }

                            DateTime nowTime = DateTime.Now;
                            //for online indicator
                            ResultValue rvInd = new ResultValue(ResultState.OK);
                            rvInd.addValue("date", nowTime.ToString());
                            result.addValue("lastInf", rvInd);

                        }
                        catch (Exception ex)
                        {
                            // A failure while reporting marks the run Critical, even though the
                            // backlog data itself was collected.
                            log4.Error("DFSR Backlog , in getting backlog data", ex);
                            result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                            result.State = ResultState.Critical;
                            sb.AppendLine("--An unknown error occured during the execution of our DFSR Backlog check!");

                        }
                    }//no wmi issues when requesting --> backlog calc normal or there is last data for showing
                }
            }

            //final message and return result
            result.Message = sb.ToString(); ;
            // This is the stored result when the fallback ran, otherwise the object the caller
            // passed in.
            return result;
        }

        /// <summary>
        /// Escapes a value for a single-quoted WQL literal by doubling backslashes and prefixing
        /// single quotes with a backslash. For example, Team's\Share becomes Team\'s\\Share. Null
        /// is returned unchanged.
        /// </summary>
        private static string escapeWql(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Returns the stored result, or null when the field db is unset, nothing is stored or
        /// deserialization throws. Failures are logged at debug level only.
        /// </summary>
        private Result loadLastResult()
        {
            Result lastResult = null;
            try
            {
                if (db != null)
                {
                    lastResult = JsonConvert.DeserializeObject<Result>(db.readFromDB("dfsrData"));
                }
            }
            catch (Exception ex)
            {
                log4.Debug("dfsrData, loading result failed", ex);
            }
            return lastResult;
        }

        /// <summary>
        /// Reports whether a MicrosoftDfs namespace exists under root. Any WMI error counts as
        /// absent, and the ManagementClass is disposed whatever happens.
        /// </summary>
        public bool areRequirementsMet()
        {
            bool isInstallable = false;
            ManagementClass root = null;

            try
            {//namespace query, let us find out if DFSR is present
                // Enumerates the __namespace instances directly under root and stops at the first
                // one named MicrosoftDfs.
                root = new ManagementClass(new ManagementScope("root"), new ManagementPath("__namespace"), null);

                foreach (ManagementObject ns in root.GetInstances())
                {
                    if (ns["Name"].ToString() == "MicrosoftDfs")
                    {
                        isInstallable = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // An error while disposing is swallowed, so it cannot change the answer already
                // computed.
                if (root != null)
                {
                    try
                    {
                        root.Dispose();

                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return isInstallable;
        }

        /// <summary>
        /// Pairs an integer return value, which is -1 until set, with EventData.
        /// </summary>
        public class DFSRResult
        {
            private bool isDirtyBit = false;
            private int returnValue = -1;
            private EventData data;

            public int ReturnValue
            {
                get { return returnValue; }
                set { returnValue = value; }
            }

            public EventData Data
            {
                get { return data; }
                set { data = value; }
            }


        }
    }
}
