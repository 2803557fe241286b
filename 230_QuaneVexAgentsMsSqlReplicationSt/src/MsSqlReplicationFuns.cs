/*
 * Checks the health of SQL Server replication by loading the SQL Server management and replication
 * assemblies at run time and driving them only through reflection. getReplicationInformation picks
 * the newest loadable RMO version and loads the matching ConnectionInfo, Sfc, SMO and RMO
 * assemblies into fields. It then builds an SMO Server and its connection with either a SQL login
 * or Windows login, and hands both to getReplicationState. getReplicationState connects, asks a
 * ReplicationMonitor for the overall status, the publishers, the publications and the
 * subscriptions, and adds one message line per problem while setting IsError.
 * hasDatabaseReplications runs the same load-and-connect sequence as a yes/no probe of one
 * instance. Callers get one AgentResult whose text starts with a Good or Bad health line.
 */
using System;
using System.Collections;
using System.Data;
using System.Management;
using System.Reflection;
using System.Text;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.MsSqlReplicationStateAgent
{
    public class MsSqlReplicationFuns
    {
        /// <summary>
        /// The logger is keyed on the agent class's type rather than this class, so entries written
        /// here appear under the same logger name as the agent's own entries.
        /// </summary>
        private static readonly  log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlReplicationStateAgent));

        /// <summary>
        /// The four assembly fields start as null and are loaded on the first call to
        /// getReplicationInformation or hasDatabaseReplications. Later calls on the same instance
        /// skip loading, so all four stay on the version detected by that first call, even if a
        /// later detection would return another version.
        /// </summary>
        private Assembly sqlConnInf;


        private Assembly sqlSdkSfc;


        /// <summary>
        /// Supplies the Microsoft.SqlServer.Management.Smo.Server type that both public entry
        /// points instantiate.
        /// </summary>
        private Assembly sqlSMO;

        /// <summary>
        /// Supplies ReplicationMonitor, PublisherMonitor and the RMO enums (ReplicationStatus,
        /// PublicationType, SubscriptionResultOption) that are all resolved by name through
        /// reflection.
        /// </summary>
        private Assembly sqlRMO;

        /// <summary>
        /// Runs in two stages, each with its own catch. Stage one loads assemblies and builds the
        /// Server plus its ServerConnection. Stage two runs only when stage one set no error, and
        /// it merges getReplicationState's messages and error flag into this result. At the end,
        /// one header line ("Replication Health is Good" or "Bad") is placed in front of everything
        /// collected.
        /// </summary>
        public AgentResult getReplicationInformation(string dbServer, bool useIntegrated, string username,
            string password)
        {
            AgentResult result = new AgentResult();
            string errorString = string.Empty;
            string detectedSMO = string.Empty;

            object serverClass = null;
            Object srvConn = null;

            try
            {
                detectedSMO = detectRMO();
                if (string.IsNullOrEmpty(detectedSMO))
                {
                    result.IsError = true;
                    result.Message.AppendLine(
                        "--ERROR: We could not find any SQL interfaces (SMO). Please install the SharedManagementObjects and SQLClearTypes based on your used SQL Server version!");
                }
                else
                {
                    if (sqlRMO == null)
                    {
                        // Loaded once per instance; the strong name combines the detected version
                        // with a fixed public key token and neutral culture.
                        sqlRMO = Assembly.Load("Microsoft.SqlServer.Rmo, Version = " + detectedSMO +
                                               ", PublicKeyToken = 89845dcd8080cc91, Culture = Neutral");
                    }
                }
                if (sqlConnInf == null)
                {
                    sqlConnInf = Assembly.Load("Microsoft.SqlServer.ConnectionInfo, Version=" + detectedSMO +
                                               ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                }
                if (sqlSdkSfc == null)
                {
                    sqlSdkSfc = Assembly.Load("Microsoft.SqlServer.Management.Sdk.Sfc, Version=" + detectedSMO +
                                              ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                }
                if (sqlSMO == null)
                {
                    sqlSMO = Assembly.Load("Microsoft.SqlServer.Smo, Version=" + detectedSMO +
                                           ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                }
                // Server construction only happens when detection succeeded, so with no RMO found
                // the result carries just the install hint plus the Bad header.
                if (!result.IsError)
                {
                    object[] args = null;
                    System.Type serverType = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");
                    if (!useIntegrated)
                    {
                        // With SQL authentication, an empty user name or password is rejected.
                        // Returning here leaves the message without the Good/Bad header that the
                        // end of the method adds.
                        if (username == string.Empty || password == string.Empty)
                        {
                            result.Message.AppendLine(
                                "Please enter your sql authentification information, or use the windows authentification!");
                            result.IsError = true;
                            return result;
                        }
                        args = new object[] {dbServer, username, password};
                        // Uses the ServerConnection(server, login, password) constructor. The new
                        // object is then passed to the Server(ServerConnection) constructor, so
                        // the Server and srvConn share one connection object.
                        object connString = Activator.CreateInstance(sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection"), args);
                        args = new object[] { connString };

                        serverClass = Activator.CreateInstance(serverType, args);
                        srvConn = serverClass.GetType().GetProperty("ConnectionContext").GetValue(serverClass, null);
                        // LoginSecure false makes the connection use the SQL login given above
                        // instead of the Windows identity.
                        srvConn.GetType().GetProperty("LoginSecure").SetValue(srvConn, false, null);


                    }
                    else
                    {
                        // Uses the Server(string) constructor. With LoginSecure true, the
                        // connection authenticates as the current Windows identity, which is the
                        // impersonated user when the agent runs this inside RunAsUser.
                        args = new object[] {dbServer};
                        serverClass = Activator.CreateInstance(serverType, args);
                        srvConn = serverClass.GetType().GetProperty("ConnectionContext").GetValue(serverClass, null);
                        srvConn.GetType().GetProperty("LoginSecure").SetValue(srvConn, true, null);
                    }


                }
            }
            catch (Exception e)
            {
                // Any failure while loading an assembly, resolving a type or constructing objects
                // ends up here. The exception is logged and only a generic message reaches the
                // result.
                log4.Error("Ms Replication authentication", e);
                result.Message.AppendLine(
                    "Error while parsing authentication information. Please check settings for correct information");
                result.IsError = true;
            }
            if(!result.IsError)
            {
                try
                {
                    if (srvConn != null)
                    {
                        // The monitor's text is appended even when it reports no error, so a
                        // healthy run still shows its overall state and its "no errors" line.
                        var monitorResult = getReplicationState(serverClass, srvConn);
                        if (monitorResult.IsError)
                        {
                            result.IsError = true;
                        }
                        result.Message.AppendLine(monitorResult.Message.ToString());
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Ms Replication read result", e);
                    result.Message.AppendLine(
                        "Error while parsing authentication information. Please check settings for correct information");
                    result.IsError = true;
                }
            }

            if (result.IsError)
            {
                // The header is placed before everything else. For example, messages "Publisher P
                // has a failed state..." become "Replication Health is Bad", a newline, then that
                // line.
                result.Message = new StringBuilder("Replication Health is Bad" + Environment.NewLine + result.Message.ToString());
            }
            else
            {
                result.Message = new StringBuilder("Replication Health is Good" + Environment.NewLine + result.Message.ToString());
            }

            return result;
        }

        /// <summary>
        /// Expects a Server and its ServerConnection built by getReplicationInformation. The
        /// monitor is given that same connection object, so the Connect call below opens the
        /// connection the monitor queries. Each read phase has its own catch that logs the
        /// exception and adds a message line. Any failed read forces IsError at the end, and the
        /// connection is closed afterwards whatever the outcome.
        /// </summary>
        private AgentResult getReplicationState(object serverClass, Object srvConn)
        {
            object ReplicationMonitor = null;

            ReplicationMonitor = Activator.CreateInstance(sqlRMO.GetType("Microsoft.SqlServer.Replication.ReplicationMonitor"), null);
            ReplicationMonitor.GetType().GetProperty("ConnectionContext").SetValue(ReplicationMonitor, srvConn, null);
            var retVal = new AgentResult();
            try
            {
                // The ConnectionContext read here is the same object as srvConn, and Connect is
                // invoked on srvConn. A failure is recorded as an error, but the method goes on to
                // the monitor calls below anyway.
                serverClass.GetType().GetProperty("ConnectionContext").GetValue(serverClass, null).GetType().GetMethod("Connect").Invoke(srvConn, null);
            }
            catch (Exception e)
            {
                log4.Error("Ms Replication connect sql", e);
                retVal.IsError = true;
                retVal.Message.AppendLine(
                    "Error connecting to the sql server. Please check your entered parameters. Database server has to be in the format servername/instance");
            }
            try
            {
                // Loads the monitor's properties from the server. The returned value is only
                // logged; it is not checked.
                object response = ReplicationMonitor.GetType().GetMethod("LoadProperties").Invoke(ReplicationMonitor, null);
                log4.Debug("Return Value on LP: " + response.ToString());
                
                // readingFailed tracks whether any read phase threw. If the overall status cannot
                // be read, the publisher and subscription phases are skipped entirely. Any failure
                // also makes the whole result an error further down.
                bool readingFailed = false;
                try
                {
                    var state = ReplicationMonitor.GetType().GetProperty("Status").GetValue(ReplicationMonitor, null).ToString();
                    log4.Debug("State: " + state);
                    Type rep = sqlRMO.GetType("Microsoft.SqlServer.Replication.ReplicationStatus");

                    var sqlServerName = ReplicationMonitor.GetType().GetProperty("SqlServerName").GetValue(ReplicationMonitor, null).ToString();
                    // Both the Status text and "Failed " are parsed case-insensitively into the
                    // RMO ReplicationStatus enum, and the two enum values are compared. Only the
                    // Failed value is reported as an error; every other state is simply echoed.
                    if (Enum.Parse(rep, state.ToString(), true).Equals(Enum.Parse(rep, "Failed ", true)))
                    {
                        
                        retVal.Message.AppendLine("Replication Overall State of " + sqlServerName + " is failed");
                        retVal.IsError = true;
                        
                    }
                    else
                    {
                        retVal.Message.AppendLine("Replication Overall State is " + state);
                        
                    }
                    
                }
                catch (Exception e)
                {
                    log4.Error("Ms Replication overallStatus", e);
                    retVal.Message.AppendLine("No Replication information available. Could not find any health information.");
                    readingFailed = true;
                }
                if (!readingFailed)
                {
                    try
                    {
                        // EnumPublishers2 returns a DataSet. Every row in every table is checked,
                        // and a row whose status equals Status.Failed (6) is reported together
                        // with the text for its warning code.
                        var publisherInfo = ((DataSet) ReplicationMonitor.GetType().GetMethod("EnumPublishers2").Invoke(ReplicationMonitor, null));

                        foreach (DataTable table in publisherInfo.Tables)
                        {
                            foreach (DataRow row in table.Rows)
                            {
                                // The numeric status column is compared with this project's Status
                                // enum. For example, a status of 6 matches Failed, while 3
                                // (InProgress) or 5 (Retrying) are not reported.
                                if (int.Parse(row["status"].ToString()) == (int)Status.Failed)
                                {
                                    var publisherName = row["publisher"].ToString();
                                    int warning = int.Parse(row["warning"].ToString());
                                    retVal.Message.AppendLine("Publisher " + publisherName + " has a failed state. Additional: " + translateWarningToErrorText(warning));
                                    retVal.IsError = true;
                                }
                            }
                        }
         
                    }
                    catch (Exception e)
                    {
                        log4.Error("MSReplication funcs, read publisher info", e);
                        retVal.Message.AppendLine("Could not read publisher information");
                        readingFailed = true;
                    }
                    try
                    {
                        var mon = ReplicationMonitor.GetType().GetMethod("get_PublisherMonitors").Invoke(ReplicationMonitor, new object[0]);

                        Type Pubmon = sqlRMO.GetType("Microsoft.SqlServer.Replication.PublisherMonitor");
                        // Copies the monitor's PublisherMonitors collection into a typed array, so
                        // each PublisherMonitor can be enumerated without a compile-time reference
                        // to RMO.
                        var pubMonCol = getSMOCollectionFromType(ReplicationMonitor, Pubmon, "PublisherMonitors");
                        foreach (var pubmons in pubMonCol)
                        {
                            log4.Debug("in Publisher Mon");
                            // Lists the publications of one publisher monitor. Failed rows are
                            // reported using their publisher_db, publication and warning columns.
                            var enumPublications2 = (DataSet)pubmons.GetType().GetMethod("EnumPublications2").Invoke(pubmons, null);
                           
                            log4.Debug("TableCnt publications: " + enumPublications2.Tables.Count.ToString());
                            
                            foreach (DataTable table in enumPublications2.Tables)
                            {
                                log4.Debug("rowCnt publications: " + table.Rows.Count.ToString());
                                
                                foreach (DataRow row in table.Rows)
                                {
                                    if (int.Parse(row["status"].ToString()) == (int) Status.Failed)
                                    {
                                        var publisherName = row["publisher_db"].ToString();
                                        var publication = row["publication"].ToString();
                                        int warning = int.Parse(row["warning"].ToString());
                                        retVal.Message.AppendLine("Publication " + publication + "(" + publisherName + ") has a failed state. Additional: " + translateWarningToErrorText(warning));
                                        retVal.IsError = true;
                                    }
                                }
                            }

                            // Subscriptions are requested twice per monitor, once with
                            // PublicationType Merge and once with Snapshot, both with
                            // SubscriptionResultOption AllSubscriptions. The two DataSets are then
                            // checked with identical rules.
                            foreach (var monitor in pubMonCol)
                            {
                                Type queryArg = sqlRMO.GetType("Microsoft.SqlServer.Replication.SubscriptionResultOption");
                                Type publicationTypeEnum = sqlRMO.GetType("Microsoft.SqlServer.Replication.PublicationType");
                                // The enum arguments are built by name with Enum.Parse, because
                                // the enum types exist only in the dynamically loaded RMO
                                // assembly.
                                object[] args2 = new object[2]
                                {Enum.Parse(publicationTypeEnum, "Merge"), Enum.Parse(queryArg, "AllSubscriptions")};
                                object[] args3 = new object[2]
                                {Enum.Parse(publicationTypeEnum, "Snapshot"), Enum.Parse(queryArg, "AllSubscriptions")};
                                var enumSubscriptions1 = (DataSet) monitor.GetType().GetMethod("EnumSubscriptions").Invoke(monitor, args2);
                                var enumSubscriptions2 = (DataSet) monitor.GetType().GetMethod("EnumSubscriptions").Invoke(monitor, args3);
                                
                                log4.Debug("Subcription 1 TableCnt " + enumSubscriptions1.Tables.Count.ToString());
                                log4.Debug("Subcription 2 TableCnt " + enumSubscriptions2.Tables.Count.ToString());
                                foreach (DataTable table in enumSubscriptions1.Tables)
                                {
                                    log4.Debug("Subcription 1 RowCnt " + table.Rows.Count.ToString());
                                    foreach (DataRow row in table.Rows)
                                    {
                                        int ret = int.Parse(row["status"].ToString());
                                        log4.Debug("name: " + row["publication"].ToString());
                                        log4.Debug("Status:" + row["monitorranking"].ToString());
                                        log4.Debug("SubStatus:" + row["status"].ToString());
                                        int pubType = int.Parse(row["publication_type"].ToString());
                                        var monitorRank = string.Empty;
                                        // publication_type 1 is read with the transactional
                                        // ranking enum and 2 with the merge ranking enum. Any
                                        // other type leaves monitorRank empty, so only the status
                                        // column decides. For example, a transactional row with
                                        // monitorranking 52 gives "Bad Monitor ranking,
                                        // Warning_expiring_soon_or_expired". A number not defined
                                        // in the enum shows as its digits.
                                        if (pubType == 1)
                                        {
                                            var transactRanking = (TransactSubcriptionState)int.Parse(row["monitorranking"].ToString());
                                            if (transactRanking != TransactSubcriptionState.Running_starting_or_idle)
                                            {
                                                monitorRank = "Bad Monitor ranking,  " + transactRanking.ToString();
                                            }
                                        }
                                        else if (pubType == 2)
                                        {
                                           
                                            var mergeRanking = (MergedSubcriptionState)int.Parse(row["monitorranking"].ToString());
                                            if (mergeRanking != MergedSubcriptionState.Running_starting_or_idle)
                                            {
                                                monitorRank = "Bad Monitor ranking,  " + mergeRanking.ToString();
                                            }
                                        }

                                        // A row counts as a problem when its status is Failed or
                                        // its ranking differs from the enum's
                                        // Running_starting_or_idle member. The ranking text is
                                        // added to the line only when it is present.
                                        if (ret == (int)Status.Failed || monitorRank != string.Empty)
                                        {
                                            var warning = int.Parse(row["warning"].ToString());
                                            var publisherName = row["publisher_db"].ToString();
                                            var publication = row["publication"].ToString();
                                            var subscriber = row["subscriber"].ToString();
                                            if (monitorRank == string.Empty)
                                            {
                                                retVal.Message.AppendLine("Subscription " + subscriber + "(" + publication + ", from publisher " + publisherName + ") has a failed state. " +
                                                    "Additional: " + translateWarningToErrorText(warning));
                                            }
                                            else
                                            {
                                                retVal.Message.AppendLine("Subscription " + subscriber + "(" + publication + ", from publisher " + publisherName + ") has a failed state. " +
                                                   "Additional: " + translateWarningToErrorText(warning) + "," + monitorRank);
                                            }
                                                retVal.IsError = true;
                                        }
                                    }
                                }
                                // The Snapshot result set goes through the same ranking and status
                                // checks as the Merge set above.
                                foreach (DataTable table in enumSubscriptions2.Tables)
                                {
                                    log4.Debug("Subcription 2 RowCnt " + table.Rows.Count.ToString());
                                    foreach (DataRow row in table.Rows)
                                    {
                                        int ret = int.Parse(row["status"].ToString());
                                        int pubType = int.Parse(row["publication_type"].ToString());
                                        var monitorRank = string.Empty;
                                        log4.Debug("name: " + row["publication"].ToString());
                                        log4.Debug("Status:" + row["monitorranking"].ToString());
                                        log4.Debug("SubStatus:" + row["status"].ToString());
                                        if (pubType == 1)
                                        {
                                            var transactRanking = (TransactSubcriptionState) int.Parse(row["monitorranking"].ToString());
                                            if (transactRanking != TransactSubcriptionState.Running_starting_or_idle)
                                            {
                                                monitorRank = "Bad Monitor ranking,  " + transactRanking.ToString();
                                            }
                                        }
                                        else if (pubType == 2)
                                        {
                                            var mergeRanking = (MergedSubcriptionState) int.Parse(row["monitorranking"].ToString());
                                            if (mergeRanking != MergedSubcriptionState.Running_starting_or_idle)
                                            {
                                                monitorRank = "Bad Monitor ranking,  " + mergeRanking.ToString();
                                            }
                                        }

                                        if (ret == (int) Status.Failed || monitorRank != string.Empty)
                                        {
                                            var warning = int.Parse(row["warning"].ToString());
                                            var publisherName = row["publisher_db"].ToString();
                                            var publication = row["publication"].ToString();
                                            var subscriber = row["subscriber"].ToString();
                                            if (monitorRank == string.Empty)
                                            {
                                                retVal.Message.AppendLine("Subscription " + subscriber + "(" + publication +
                                                                          ", from publisher " + publisherName +
                                                                          ") has a failed state. " +
                                                                          "Additional: " + translateWarningToErrorText(warning));
                                            }
                                            else
                                            {
                                                retVal.Message.AppendLine("Subscription " + subscriber + "(" + publication +
                                                                      ", from publisher " + publisherName +
                                                                      ") has a failed state. " +
                                                                      "Additional: " + translateWarningToErrorText(warning) + "," + monitorRank);
                                            }
                                            retVal.IsError = true;
                                        }
                                    }
                                }

                            }


                        }
 
                    }
                    catch (Exception e)
                    {
                        log4.Error("MSReplication funcs, read subscriber info", e);
                        retVal.Message.AppendLine("Could not read publication/subscribing information");
                        readingFailed = true;
                    }
                }
                
                // A read failure turns the result into an error even when no row was reported as
                // failed, so partial information is never shown as healthy.
                if (readingFailed)
                {
                    retVal.IsError = true;
                }
                // The "no errors" line is added only when nothing in any phase set IsError,
                // including a failed Connect.
                if (!retVal.IsError)
                {
                    retVal.Message.AppendLine("No replication errors found. Everything is working normally");
                }
                try
                {
                    // The connection is closed here. Any exception from this call is ignored, so
                    // cleanup never changes the result.
                    srvConn.GetType().GetMethod("Disconnect", Type.EmptyTypes).Invoke(srvConn, null);
                    ReplicationMonitor = null;
                    serverClass = null;
                }
                catch (Exception)
                {
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the inner blocks, mainly monitor
                // construction-independent calls such as LoadProperties. The disconnect block is
                // skipped when the exception happens before it.
                log4.Error("Ms Replication Monitor", e);
                retVal.Message.AppendLine("Error receiving monitoring information");
                retVal.IsError = true;
            }
            return retVal;
        }

        /// <summary>
        /// Maps the warning column to readable text. Only exact single values match a case. Because
        /// the Warning members are powers of two, a combined code such as 3 (Expiration plus
        /// Latency) matches no case and falls through to the default text.
        /// </summary>
        private string translateWarningToErrorText(int warning)
        {
            switch (warning)
            {
                case (int)Warning.Expiration:
                    return "A subscription to a transactional publication has exceeded the retention period by more than the allowable threshold, as a percentage of the retention period.";
                case (int)Warning.Latency:
                    return "The time taken to replicate data from a transactional Publisher to the Subscriber exceeds the threshold, in seconds.";
                case (int)Warning.Mergeexpiration:
                    return "A subscription to a merge publication has exceeded the retention period by more than the allowable threshold, as a percentage of the retention period.";
                case (int)Warning.Mergefastrunduration:
                    return "The time taken to complete synchronization of a merge subscription exceeds the threshold over a fast network connection, in seconds.";
                case (int)Warning.Mergeslowrunduration:
                    return "The time taken to complete synchronization of a merge subscription exceeds the threshold over a slow or dial-up network connection, in seconds.";
                case (int)Warning.Mergefastrunspeed:
                    return "The delivery rate for rows during synchronization of a merge subscription has failed to maintain the threshold rate over a fast network connection, in rows per second.";
                case (int)Warning.Mergeslowrunspeed:
                    return "The delivery rate for rows during synchronization of a merge subscription has failed to maintain the threshold rate over a slow or dial-up network connection, in rows per second.";
                // A warning of 0 means the row carries no warning, and this case keeps it from
                // falling to the default text.
                case 0:
                    return "No warnings found";
                default:
                    return "Warning case is not documented. Please look in the Replication Monitor for further failure analysis";
            }

        }

        /// <summary>
        /// Probes one instance with a Windows login as the current identity. It uses the same
        /// cached assemblies and connection sequence as getReplicationInformation. It returns false
        /// if no RMO version is found or if any step throws. Otherwise it returns true, whatever
        /// status the monitor reports.
        /// </summary>
        public bool hasDatabaseReplications(string dbServer)
        {
            try
            {
                    string detectedSMO = detectRMO();
                    // Without RMO, nothing is loaded and no connection is tried.
                    if (string.IsNullOrEmpty(detectedSMO))
                    {
                        return false;
                    }
                    if (sqlRMO == null)
                    {
                        sqlRMO = Assembly.Load("Microsoft.SqlServer.Rmo, Version = " + detectedSMO +
                                               ", PublicKeyToken = 89845dcd8080cc91, Culture = Neutral");
                    }
                    if (sqlConnInf == null)
                    {
                        sqlConnInf = Assembly.Load("Microsoft.SqlServer.ConnectionInfo, Version=" + detectedSMO +
                                                   ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    }
                    if (sqlSdkSfc == null)
                    {
                        sqlSdkSfc = Assembly.Load("Microsoft.SqlServer.Management.Sdk.Sfc, Version=" + detectedSMO +
                                                  ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    }
                    if (sqlSMO == null)
                    {
                        sqlSMO = Assembly.Load("Microsoft.SqlServer.Smo, Version=" + detectedSMO +
                                               ", PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    }

                object[] args = null;
                object srvConn = null;
                object serverClass = null;
                object ReplicationMonitor = null;
                System.Type serverType = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");
                args = new object[] { dbServer };
                serverClass = Activator.CreateInstance(serverType, args);
                srvConn = serverClass.GetType().GetProperty("ConnectionContext").GetValue(serverClass, null);

                srvConn.GetType().GetProperty("LoginSecure").SetValue(srvConn, true, null);
                 object sqlCon = sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection");
                ReplicationMonitor = Activator.CreateInstance(sqlRMO.GetType("Microsoft.SqlServer.Replication.ReplicationMonitor"), null);
                ReplicationMonitor.GetType().GetProperty("ConnectionContext").SetValue(ReplicationMonitor, srvConn, null);
                // Connect is invoked on srvConn, the ServerConnection shared with the monitor. The
                // LoadProperties call then needs that open connection to succeed.
                serverClass.GetType().GetProperty("ConnectionContext").GetValue(serverClass, null).GetType().GetMethod("Connect").Invoke(srvConn, null);
                ReplicationMonitor.GetType().GetMethod("LoadProperties").Invoke(ReplicationMonitor, null);
                var state = ReplicationMonitor.GetType().GetProperty("Status").GetValue(ReplicationMonitor, null).ToString();
                // Disconnect is reached only when every earlier step succeeded. An exception
                // before this point goes straight to the catch.
                srvConn.GetType().GetMethod("Disconnect", Type.EmptyTypes).Invoke(srvConn, null);
                ReplicationMonitor = null;

            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Reads the named collection property and creates an array of collType sized to its Count.
        /// It fills the array through the collection's CopyTo(array, int) overload and returns it
        /// as IEnumerable. For example, two publisher monitors give a PublisherMonitor[2]. If no
        /// matching CopyTo exists, the reflection call throws, and the caller's catch handles it.
        /// </summary>
        private IEnumerable getSMOCollectionFromType(Object baseObj, System.Type collType, string property)
        {
            Object coll = baseObj.GetType().GetProperty(property).GetValue(baseObj, null);
            int count = (int)coll.GetType().GetProperty("Count").GetValue(coll, null);
            System.Type arrType = collType.MakeArrayType();
            Object dBCollection = Activator.CreateInstance(arrType, new object[] {count});
            coll.GetType().GetMethod("CopyTo", new System.Type[] {arrType, typeof(int)}).Invoke(coll, new object[] {dBCollection, 0});
            log4.Debug("Collection count for " + property + " : " + count.ToString());
            return (IEnumerable)dBCollection;
        }

        /// <summary>
        /// Tries SMO 13.0 down to 9.0, newest first, and returns the first version that loads. It
        /// returns an empty string when none load.
        /// </summary>
        private string detectSMO()
        {
            string detectedVersion = string.Empty;
            try
            {
                Assembly.Load("Microsoft.SqlServer.Smo, Version=13.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                detectedVersion = "13.0.0.0";
            }
            catch (Exception e)
            {
                try
                {
                    Assembly.Load("Microsoft.SqlServer.Smo, Version=12.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    detectedVersion = "12.0.0.0";
                }
                catch (Exception e2)
                {
                    try
                    {
                        Assembly.Load("Microsoft.SqlServer.Smo, Version=11.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                        detectedVersion = "11.0.0.0";
                    }
                    catch (Exception e3)
                    {
                        try
                        {
                            Assembly.Load("Microsoft.SqlServer.Smo, Version=10.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                            detectedVersion = "10.0.0.0";
                        }
                        catch (Exception e4)
                        {
                            try
                            {
                                Assembly.Load("Microsoft.SqlServer.Smo, Version=9.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                                detectedVersion = "9.0.0.0";
                            }
                            catch (Exception e5)
                            {
                                detectedVersion = string.Empty;
                            }

                        }
                    }
                } 
            }
                log4.Debug("Detected SMO version: " + detectedVersion);
            return detectedVersion;
        }private string detectRMO()
        {
            string detectedVersion = string.Empty;
            try
            {
                Assembly.Load("Microsoft.SqlServer.Rmo, Version=14.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                detectedVersion = "14.0.0.0";
            }
            catch (Exception e)
            {
                try
                {
                    Assembly.Load("Microsoft.SqlServer.Rmo, Version=13.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    detectedVersion = "13.0.0.0";
                }
                catch (Exception e13)
                {
                try
                {
                    Assembly.Load("Microsoft.SqlServer.Rmo, Version=12.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                    detectedVersion = "12.0.0.0";
                }
                catch (Exception e2)
                {
                    try
                    {
                        Assembly.Load("Microsoft.SqlServer.Rmo, Version=11.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                        detectedVersion = "11.0.0.0";
                    }
                    catch (Exception e3)
                    {
                        try
                        {
                            Assembly.Load("Microsoft.SqlServer.Rmo, Version=10.0.0.0, PublicKeyToken=89845dcd8080cc91, Culture=Neutral");
                            detectedVersion = "10.0.0.0";
                        }
                        catch (Exception e4)
                        {
                           
                            detectedVersion = string.Empty;
                           

                        }
                    }
                }
                }
            }
            log4.Debug("Detected RMO version: " + detectedVersion);
            return detectedVersion;
        }

    }
}
