/*
 * Builds a Sophos health report for a monitoring agent and returns it in the caller's Result as a
 * text message plus structured values. getSophosUpdateHealth is the main path. It reads the
 * database name and server from the Sophos management registry key and connects. It then checks
 * SDDM update freshness and the state of the local Sophos services. Last, it loads every managed
 * computer's package state and splits the computers into servers and clients through Active
 * Directory before applying separate day and percentage thresholds. AD server/client flags are
 * cached in an instance field across calls, and getGroups reuses the same registry and connection
 * setup to list the console groups.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Collections;
using System.Text;
using System.Data;
using QuaneVex.Utilities;
using System.Data.Common;

namespace QuaneVex.Agents.SophosUpdateAgent
{
    /// <summary>
    /// Holds only the AD lookup cache as instance state, so repeated health checks on one instance
    /// reuse it instead of scanning the directory again.
    /// </summary>
    class SophosUpdateFuncs
    {
        /// <summary>
        /// Maps an AD computer name (the CN without the "CN=" prefix) to whether its OS counts as a
        /// server. It is filled once by findClientInfoFromAD and only while empty, so an empty AD
        /// result is retried on every call.
        /// </summary>
        private Dictionary<String, bool> computers = new Dictionary<string, bool>();
        private const String SQL_INSTANCE = "SOPHOS";
        /// <summary>
        /// Selects computers that are not deleted, whose last message is at least 4 days old by
        /// UTC, together with their group mapping; the LEFT JOIN keeps computers that have no
        /// group.
        /// </summary>
        private const String CLIENTS_NO_CONTACT =
            "SELECT " +
                "c.ID,c.name,c.OperatingSystem, " +
                "c.LastScanDateTime, " +
                "c.LastScanName, " +
                "c.LastMessageTime,cGM.GroupID " +
            "FROM ComputersAndDeletedComputers c " +
                "LEFT JOIN dbo.ComputerGroupMapping cGM WITH (NOLOCK) on cGM.ComputerID = c.ID " +
            "WHERE " +
                "LastMessageTime <= DATEADD(day, -4, GETUTCDATE()) and " +
                "c.Deleted = 0 " +
            "ORDER BY NAME ASC";

        /// <summary>
        /// Returns one row per SDDM version with the newest and oldest non-zero LastBinaryUpdate;
        /// rows with LastBinaryUpdate = 0 are excluded before grouping, and ISNULL makes the oldest
        /// value 0 instead of NULL.
        /// </summary>
        private const String LAST_SDDM_UPDATE =
            "SELECT " +
                "MAX(LastBinaryUpdate) AS FreshestSUMUpdate, ISNULL(MIN(LastBinaryUpdate), 0) AS StalestSUMUpdate ,SDDMVersion " +
            "FROM dbo.SDDMServers WITH (NOLOCK) " +
            "WHERE LastBinaryUpdate != 0 " +
            "group by " +
                "SDDMVersion";

        /// <summary>
        /// Lists managed, non-deleted live computers that have a policy-state row, with package
        /// expiry and versions, last message time and group. A computer in several groups appears
        /// once per group, because DISTINCT includes GroupID.
        /// </summary>
        private const String MACHINE_INFO =
          "SELECT DISTINCT c.ID,c.OperatingSystem,c.Name,p.ExpiryTime,p.EngineVersion,p.Expired,p.VirusDataVersion,c.LastMessageTime,cGM.GroupID " +
          "FROM dbo.AliveComputers c WITH (NOLOCK) " +
          "LEFT JOIN dbo.ComputerPolicyStates sav WITH (NOLOCK) " +
          "ON c.ID = sav.ComputerID  " +
          "LEFT JOIN dbo.Packages p WITH (NOLOCK) " +
          "ON c.PackageID = p.ID  " +
          "LEFT JOIN dbo.ComputerGroupMapping cGM WITH (NOLOCK) " +
          "on cGM.ComputerID = c.ID  " +
          "WHERE sav.ComputerID IS NOT NULL  " +
          "AND c.Managed = 1 and c.Deleted = 0  " +
          "ORDER BY c.ID ASC";

        /// <summary>
        /// Same selection as MACHINE_INFO without LastMessageTime, limited to packages whose
        /// ExpiryTime is more than 4 days before now (UTC). A missing ExpiryTime becomes 0, which
        /// SQL Server treats as its base date, so such rows always match.
        /// </summary>
        private const String OUT_OF_DATE =
        "SELECT DISTINCT c.ID,c.OperatingSystem,c.Name,p.ExpiryTime,p.EngineVersion,p.Expired,p.VirusDataVersion,cGM.GroupID " +
        "FROM dbo.AliveComputers c WITH (NOLOCK) " +
        "LEFT JOIN dbo.ComputerPolicyStates sav WITH (NOLOCK) " +
        "ON c.ID = sav.ComputerID " +
        "LEFT JOIN dbo.Packages p WITH (NOLOCK) " +
        "ON c.PackageID = p.ID " +
        "LEFT JOIN dbo.ComputerGroupMapping cGM WITH (NOLOCK) " +
        "on cGM.ComputerID = c.ID " +
        "WHERE sav.ComputerID IS NOT NULL " +
        "AND c.Managed = 1 and c.Deleted = 0 " +
        "AND ISNULL(p.ExpiryTime,0) < DATEADD(day, -4, GETUTCDATE()) " +
        "ORDER BY c.ID ASC";

        /// <summary>
        /// Format template; {0} is filled by getOperatingSystem with an integer it has already
        /// parsed, so only digits are inserted into the statement.
        /// </summary>
        private const String OS_STRING =
            "SELECT Description,EnumID,Position from dbo.Enumerations where EnumID=10 AND Position={0}";


        /// <summary>
        /// Reads every group; duplicate IDs are possible, and getGroups handles them.
        /// </summary>
        private const String GROUPS =
            "SELECT ID,Name from Groups";

        /// <summary>
        /// Message templates with String.Format placeholders for expiry time and versions, last
        /// contact time, and day count plus last scan time.
        /// </summary>
        private const String EXPIRED_MSG =
            "Expired at {0}, EngineVersion: {1}, VirusDataVersion: {2}";

        private const String LAST_CONTACT =
            "Last contact is longer than 6 hours, Last Contact : {0}";

        private const String LAST_FULL_SCAN =
            "Last Full scan is longer than {0} days ago, Last Scan: {1}";

        /// <summary>
        /// The logger is created under the SophosUpdateAgent type, so entries from these helpers
        /// appear under that class's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosUpdateAgent));

        /*
         * Funtion which accesses the database to retrieve all needed information
         */
        public Result getSophosUpdateHealth(string dbServer, string username, string password, bool detailed, bool useWindowsAuthentication,
            List<string> ignoredGroups, int daysClient, int daysServer, int maxNotConnectedClients, Result result )
        {
            // Parameters: the connection is declared outside the try because the later query
            // blocks and the final disconnect use it. builder collects the human-readable report
            // that becomes result.Message in every outcome.
            DatabaseManager dbManager = null;
            MsSql sql = null;
            String dbName = String.Empty;
            StringBuilder builder = new StringBuilder();

            try
            {
                // Creates the measurement container on first use so the two out-of-date counts can
                // be set at the end without a null check.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.TimeOrder);
                }

                builder.AppendLine("Sophos Update Summary");
                builder.AppendLine("------------------------------------");

                //first define the data base sql connection
                string[] dbConfigs = getCurrentSophoDBConfig();
                // Slot 0 of the registry config is the database name. An empty name marks the
                // result as Error, and that state later skips every query.
                dbName = dbConfigs[0];
                if (dbName == String.Empty)
                {
                    result.State = ResultState.Error;
                    builder.AppendLine("--Latest database information was not available. Please contact support under support@monitoring.example");
                    result.addValue("dbInfoMiss", new ResultValue(ResultState.Error));
                }

                try
                {
                    // Slot 1 is the server or instance found in the registry. When present it
                    // replaces the dbServer argument; an empty or null slot keeps the caller's
                    // value.
                    String dbSer = dbConfigs[1];
                    if (!String.IsNullOrEmpty(dbSer))//overwite server for sqlite and instancename configurations
                    {
                        dbServer = dbSer;
                    }
                }
                catch (Exception) { }

                log4.Debug("dbName:" + dbName);
                log4.Debug("dbServer:" + dbServer);
                // With SQL authentication both credentials must be non-empty, otherwise the check
                // ends in Error before any connection attempt.
                if (!useWindowsAuthentication)
                {
                    if (username == String.Empty || password == String.Empty)
                    {
                        result.State = ResultState.Error;
                        builder.AppendLine("--Missing authentication data. If you use an sql based authentication we need a username and password entered!");
                        result.addValue("authMiss", new ResultValue(ResultState.Error));
                    }
                }

                // Connects only if no earlier step set Error. That includes a state the caller set
                // before this call, since result is passed in and not reset.
                if (result.State == ResultState.Ok)
                {
                    // The last MsSql flag is true whenever either credential is empty and false
                    // only when both are given, independent of useWindowsAuthentication.
                    if (username.Equals(String.Empty) || password.Equals(String.Empty))
                    {
                        sql = new MsSql(dbName, dbServer, 0, username, password, true);
                    }
                    else
                    {
                        sql = new MsSql(dbName, dbServer, 0, username, password, false);
                    }

                    //start the database connection
                    dbManager = new DatabaseManager(sql);
                    dbManager.dbConnect();


                    // dbConnect is followed by an explicit IsConnected check, because a failed
                    // connection is reported through that flag and not only through an exception.
                    if (!dbManager.IsConnected)
                    {
                        result.State = ResultState.Error;
                        builder.AppendLine("--Could not connect to the Sophos database");
                        result.addValue("dbConFail", new ResultValue(ResultState.Error));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception while reading the registry or connecting is reported the same way
                // as a failed connection: the state becomes Error and a dbConFail value is added.
                log4.Error("SOPHOS update funcs,", ex);
                result.State = ResultState.Error;
                builder.AppendLine("--Could not connect to the Sophos database");
                result.addValue("dbConFail", new ResultValue(ResultState.Error));

            }

            // The checks below run only after a successful connection. Each of the two blocks has
            // its own catch, so a failure in the SDDM/service part still lets the update overview
            // run.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // Fills the AD cache before any per-client lookup; a failing AD query just
                    // returns an empty map, and names are then resolved one by one later.
                    if (computers.Count == 0)
                    {
                        computers = findClientInfoFromAD();
                    }

                    //get administration info data retrieval for the last sum update via SDDM first
                    IEnumerator enu = dbManager.sendSqlCommandV2(LAST_SDDM_UPDATE, false).Rows.GetEnumerator();
                    // Each row is one SDDM version and adds its own adminInfo value. Several
                    // versions therefore give several adminInfo entries, and any stale one sets
                    // the whole result to Error.
                    while (enu.MoveNext())
                    {
                        DataRow itm = (DataRow)enu.Current;
                        ResultValue sddmValue = new ResultValue(ResultState.Info);
                        string version = itm["SDDMVersion"].ToString();

                        // SQL datetime values come back with Unspecified kind, which ToLocalTime
                        // treats as UTC, so the comparison below uses local time on both sides.
                        DateTime lastUpdate = ((DateTime)itm["FreshestSUMUpdate"]).ToLocalTime();

                        builder.AppendLine(" - Version: " + version);



                        // Example: with daysServer = 2 an update older than now minus 2 days is an
                        // error, and the text reports the limit as 48 hours (daysServer * 24).
                        if (lastUpdate < DateTime.Now.AddDays(-daysServer))
                        {
                            builder.AppendLine(" - ERROR: Last update " + lastUpdate.ToString() + " ( is older than " + (daysServer * 24).ToString() + "  hours )");
                            sddmValue.addValue("updStat", ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            builder.AppendLine(" - Last update: " + lastUpdate.ToString());
                            sddmValue.addValue("updStat", ResultState.Ok);
                        }

                        sddmValue.addValue("update", lastUpdate.ToString());
                        sddmValue.addValue("version", version);

                        result.addValue("adminInfo", sddmValue);
                    }

                    builder.AppendLine("");
                    builder.AppendLine("Service Health");
                    builder.AppendLine("-----------------------------------------");
                    //Check the health status of all existing sophos service which run automatically
                    ServiceController[] servicelist = ServiceController.GetServices();
                    bool hadServError = false;
                    int startedCnt = 0;
                    List<ResultValue> serVals = new List<ResultValue>();
                    // Walks every service on the local machine; the SDDM query above has no
                    // bearing on this scan.
                    foreach (ServiceController service in servicelist)
                    {

                        // A service counts only if its display name contains "sophos" in any case,
                        // it is not the web intelligence update service, and its startup type is
                        // automatic. Manual or disabled Sophos services are never judged.
                        if (service.DisplayName.ToLower().Contains("sophos") &&
                            service.DisplayName.ToLower() != "sophos web intelligence update" &&
                            new ServiceControllerEx(service.ServiceName).StartupType.ToLower() == "automatic")
                        {
                            ResultValue serVal = null;
                            if (service.Status != ServiceControllerStatus.Running)
                            {

                                //running is not nominal result
                                serVal = new ResultValue(ResultState.Error);
                                hadServError = true;
                                result.State = ResultState.Error;
                                builder.AppendLine("--Service " + service.DisplayName + " has a bad state: " + service.Status.ToString());
                            }
                            else
                            {
                                serVal = new ResultValue(ResultState.Ok);
                                startedCnt++;
                            }
                            serVal.addValue("svcName", service.ServiceName);
                            serVal.addValue("dispName", service.DisplayName);
                            serVal.addValue("svcState", service.Status.ToString());
                            serVals.Add(serVal);
                        }
                        // Every controller is closed and disposed, including services that did not
                        // match the filter, because GetServices returned a handle for each one.
                        service.Close();
                        service.Dispose();
                    }
                    // The svcInfo summary is added only when at least one matching service was
                    // found. With none, no entry is added, and the text still reports all services
                    // running because hadServError stays false.
                    if (serVals.Count > 0)
                    {

                        ResultValue serviceOVValue = null;
                        // The summary is Ok only when every matching service was running. Example:
                        // 4 matches with 3 running gives startCnt 3 and an Error summary.
                        if (serVals.Count == startedCnt)
                        {
                            serviceOVValue = new ResultValue(ResultState.Ok);
                        }
                        else
                        {
                            serviceOVValue = new ResultValue(ResultState.Error);
                        }

                        serVals.ForEach(items =>
                        {
                            serviceOVValue.addValue("items", items);
                        });
                        serviceOVValue.addValue("startCnt", startedCnt);

                        result.addValue("svcInfo", serviceOVValue);
                    }


                    if (!hadServError)
                    {
                        builder.AppendLine("All needed services are running!");
                    }

                }
                catch (Exception ex)
                {
                    // Any failure in the SDDM query, the AD fill or the service scan ends here.
                    // The stage is marked Error, and the update overview below still runs.
                    log4.Error("SOPHOS admin info sql", ex);

                    result.addValue("noSDDMInfo", new ResultValue(ResultState.Error));
                    builder.AppendLine("--An error has occured during the access of the Sophos SDDM information!");
                    result.State = ResultState.Error;
                }

                try
                {
                    builder.AppendLine();
                    builder.AppendLine("Update Overview");
                    builder.AppendLine("------------------------------------");

                    // oodSrv and oodCli collect out-of-date servers and clients. sophosClient
                    // holds one entry per distinct client built from the query rows.
                    List<SophosClient> oodSrv = new List<SophosClient>();
                    List<SophosClient> oodCli = new List<SophosClient>();
                    List<SophosClient> sophosClient = new List<SophosClient>();

                    //get the general information
                    IEnumerator enu = dbManager.sendSqlCommandV2(MACHINE_INFO, false).Rows.GetEnumerator();

                    // Converts each row into a SophosClient. NULL columns get fallbacks:
                    // ExpiryTime and LastContact become DateTime.MinValue, and Expired becomes
                    // true.
                    while (enu.MoveNext())
                    {
                        DataRow itm = (DataRow)enu.Current;
                        SophosClient client = new SophosClient();
                        client.Name = itm["Name"].ToString();
                        // A missing ExpiryTime becomes DateTime.MinValue. That is older than any
                        // threshold, so such a client is out of date whenever it also counts as
                        // expired.
                        if (!itm.IsNull("ExpiryTime"))
                        {
                            client.ExpiryTime = ((DateTime)itm["ExpiryTime"]).ToLocalTime();
                        }
                        else
                        {
                            client.ExpiryTime = DateTime.MinValue;
                            log4.Debug("Could ot parse ExpiryTime: " + itm["ExpiryTime"].ToString());
                        }
                        // Expired is parsed from its string form ("True"/"False"). A NULL or
                        // unparsable value counts as expired, so unknown state leans toward out of
                        // date.
                        try
                        {
                            if (!itm.IsNull("Expired"))
                            {
                                client.Expired = Boolean.Parse(itm["Expired"].ToString());
                            }
                            else
                            {
                                client.Expired = true;
                            }
                        }
                        catch (Exception)
                        {
                            client.Expired = true;
                        }

                        //EngineVersion
                        if (!itm.IsNull("VirusDataVersion"))
                        {
                            client.EngineVersion = itm["EngineVersion"].ToString();
                        }

                        //PatternVersion
                        if (!itm.IsNull("VirusDataVersion"))
                        {
                            client.PatternVersion = itm["VirusDataVersion"].ToString();
                        }

                        if (!itm.IsNull("LastMessageTime"))
                        {
                            client.LastContact = ((DateTime)itm["LastMessageTime"]).ToLocalTime();
                        }
                        else
                        {
                            log4.Debug("Could ot parse LastMessageTime: " + itm["LastMessageTime"].ToString());
                            client.LastContact = DateTime.MinValue;
                        }
                        if (!itm.IsNull("GroupID"))
                        {
                            client.GroupID = int.Parse(itm["GroupID"].ToString());
                        }

                        //only add unique entries
                        if (!sophosClient.Contains(client))
                        {
                            // List.Contains uses SophosClient's Equals, so duplicate rows, such as
                            // one computer in several groups, are dropped only as far as that
                            // equality treats them as the same.
                            sophosClient.Add(client);
                        }
                    }
                    //now go through the collected data
                    int maxCli = 0;
                    // maxSrv and maxCli count every classified machine that is not in an ignored
                    // group, whether up to date or not; they are the totals for the percentage and
                    // the report.
                    int maxSrv = 0;
                    foreach (var client in sophosClient)
                    {
                        // Ignored groups are matched by the string form of GroupID, so the
                        // caller's list must hold group IDs as decimal strings, not group names.
                        if (!ignoredGroups.Contains(client.GroupID.ToString()))
                        {
                            bool isServer = false;
                            // Uses the cached AD flag when the name is known and otherwise queries
                            // AD for that one name. Any lookup failure returns false, which counts
                            // the machine as a client.
                            if (computers.ContainsKey(client.Name))
                            {
                                isServer = computers[client.Name];
                            }
                            else
                            {
                                isServer = isComputerServerViaAD(client.Name);
                            }

                            // A machine is out of date only if it is marked expired and its
                            // ExpiryTime is more than daysServer (servers) or daysClient (clients)
                            // days in the past. Expired alone is not enough.
                            if (isServer)
                            {
                                maxSrv++;
                                if (client.Expired)
                                {
                                    if (client.ExpiryTime < DateTime.Now.AddDays(-daysServer))
                                    {
                                        oodSrv.Add(client);
                                    }
                                }
                            }
                            else
                            {
                                maxCli++;
                                if (client.Expired)
                                {
                                    if (client.ExpiryTime < DateTime.Now.AddDays(-daysClient))
                                    {
                                        oodCli.Add(client);
                                    }
                                }
                            }
                        }
                    }

                    // A single out-of-date server makes the whole result Error. The server list is
                    // always written to the text and to the structured items, whatever the
                    // detailed flag says.
                    if (oodSrv.Count > 0)
                    {
                        //one server has a problem -> whole server ood
                        result.State = ResultState.Error;
                        builder.AppendLine("--ERROR: " + oodSrv.Count + " servers are out of date (  of " + maxSrv + " )");
                        //ood server header -> always shown
                        List<ResultValue> oodSrvValues = new List<ResultValue>();
                        foreach (var client in oodSrv)
                        {
                            builder.AppendLine(" - " + client.Name + ", Last signature update:  " + client.ExpiryTime);
                            builder.AppendLine(" -                    , Last contact: " + client.LastContact);

                            ResultValue oodSrvVal = new ResultValue(ResultState.Info);
                            oodSrvVal.addValue("name", client.Name);
                            oodSrvVal.addValue("lastUpdate",client.ExpiryTime.ToString());
                            oodSrvVal.addValue("lastContact", client.LastContact.ToString());
                            oodSrvValues.Add(oodSrvVal);
                        }
                        // The header value carries count and total plus one Info item per stale
                        // server, each added under the same "items" key.
                        ResultValue oodSrvVal1 = new ResultValue(ResultState.Error);
                        oodSrvVal1.addValue("count", oodSrv.Count);
                        oodSrvVal1.addValue("total", maxSrv);
                        oodSrvValues.ForEach(items =>
                        {
                            oodSrvVal1.addValue("items",items);
                        });

                        result.addValue("oodSrvHeadErr", oodSrvVal1);

                    }
                    else
                    {
                        // With no stale servers, only the total is reported. With maxSrv = 0 the
                        // text says all 0 servers are up to date.
                        builder.AppendLine("OK: All servers are up to date ( " + (maxSrv).ToString() + " servers )");
                        ResultValue oodSrvVal = new ResultValue(ResultState.Ok);
                        oodSrvVal.addValue("total", (maxSrv));
                        result.addValue("oodSrvHeadOK", oodSrvVal);
                    }

                    builder.AppendLine();
                    //now client are checked
                    double connectedNotLatestPercent = Math.Round(((double)oodCli.Count / (double)maxCli) * 100.0,1);

                    // Clients are judged by percentage, rounded to one decimal. Example: 3 stale
                    // of 40 gives 7.5, which exceeds a threshold of 5 and is an Error. With maxCli
                    // = 0 the division gives NaN; NaN > threshold is false and the count is 0, so
                    // the "all up to date" branch runs.
                    if (connectedNotLatestPercent > maxNotConnectedClients)
                    {
                        result.State = ResultState.Error;
                        builder.AppendLine("Error: " + oodCli.Count + " clients are out of date ( " + connectedNotLatestPercent.ToString() + "% , your tresshold was " + maxNotConnectedClients.ToString() + "% )");
                        ResultValue oodcVal = new ResultValue(ResultState.Error);
                        if (detailed)
                        {
                            List<ResultValue> oodCliValues = new List<ResultValue>();
                            foreach (var client in oodCli)
                            {
                                builder.AppendLine(" - " + client.Name + ", Last signature update:  " + client.ExpiryTime);
                                builder.AppendLine(" -                    , Last contact: " + client.LastContact);

                                ResultValue oodSrvVal = new ResultValue(ResultState.Info);
                                oodSrvVal.addValue("name", client.Name);
                                oodSrvVal.addValue("lastUpdate", client.ExpiryTime.ToString());
                                oodSrvVal.addValue("lastContact", client.LastContact.ToString());
                                oodCliValues.Add(oodSrvVal);
                            }
                            if (oodCliValues.Count > 0)
                            {
                                oodCliValues.ForEach(items =>
                                {
                                    oodcVal.addValue("items", items);
                                });
                            }
                        }
                        oodcVal.addValue("count", oodCli.Count);
                        oodcVal.addValue("perc", connectedNotLatestPercent);
                        result.addValue("oodClHeadErr", oodcVal);


                    }
                    else if (oodCli.Count == 0)
                    {
                        // Reached when no client is stale, also when there are no clients at all;
                        // only the total is reported.
                        builder.AppendLine("OK: All clients are up to date ( " + (maxCli).ToString() + " clients )");
                        ResultValue oodcVal = new ResultValue(ResultState.Ok);
                        oodcVal.addValue("total", maxCli);
                        result.addValue("oodCHeadOK", oodcVal);
                    }
                    else
                    {
                        // Stale clients below the threshold give Info, not Error, and the state is
                        // left unchanged. The per-client list appears only when detailed is set,
                        // as in the error branch.
                        builder.AppendLine("OK: " + oodCli.Count + " clients are out of date ( " + connectedNotLatestPercent.ToString() + "% , thresshold: " + maxNotConnectedClients.ToString() + "% )");
                        ResultValue oodcVal = new ResultValue(ResultState.Info);
                        oodcVal.addValue("count", oodCli.Count);
                        oodcVal.addValue("perc", connectedNotLatestPercent);
                        List<ResultValue> oodCliValues = new List<ResultValue>();
                        if (detailed)
                        {
                            foreach (var client in oodCli)
                            {
                                builder.AppendLine(" - " + client.Name + ", Last signature update:  " + client.ExpiryTime);
                                builder.AppendLine(" -                    , Last contact: " + client.LastContact);

                                ResultValue oodSrvVal = new ResultValue(ResultState.Info);
                                oodSrvVal.addValue("name", client.Name);
                                oodSrvVal.addValue("lastUpdate", client.ExpiryTime.ToString());
                                oodSrvVal.addValue("lastContact", client.LastContact.ToString());
                                oodCliValues.Add(oodSrvVal);
                            }

                            if (oodCliValues.Count > 0)
                            {
                                oodCliValues.ForEach(items =>
                                {
                                    oodcVal.addValue("items", items);
                                });
                            }
                        }
                        result.addValue("oodClHeadInf", oodcVal);

                    }

                    // The measurement counts are set only when this block finishes without an
                    // exception. The client count is the raw number, not the percentage.
                    result.MeasurementValues.setValue("Clients Out of date", oodCli.Count);
                    result.MeasurementValues.setValue("Servers Out of date", oodSrv.Count);
                    
                    
                }
                catch (Exception ex)
                {
                    log4.Error("Sophps update info sql", ex);
                    result.addValue("noUpdInfo", new ResultValue(ResultState.Error));
                    builder.AppendLine("--An error has occured during the access of the Sophos Update information!");
                    result.State = ResultState.Error;
                }
                try
                {
                    // The connection is closed only after both query blocks; a failure while
                    // disconnecting is ignored so the report is still returned.
                    if (dbManager != null)
                    {
                        dbManager.dbDisconnect();
                        dbManager = null;
                    }
                }
                catch (Exception) { }
            }
            
            // The text report is assigned in every path, including early configuration and
            // connection errors, so the caller always gets the accumulated lines.
            result.Message = builder.ToString();
            return result;
        }

        /// <summary>
        /// Returns a map from group ID to name. Any failure in configuration, connection or reading
        /// is logged and returns whatever groups were read before it, possibly none.
        /// </summary>
        public Dictionary<Int32, String> getGroups(string dbServer, string username, string password, bool useWindowsAuthentication)
        {
            Dictionary<Int32, String> groups = new Dictionary<Int32, String>();
            DbDataReader reader = null;
            string dbName = string.Empty;
            DatabaseManager dbManager = null;
            MsSql sql = null;

            // Uses the same registry lookup and server override as getSophosUpdateHealth, but a
            // missing database name throws into the catch below instead of setting a result state.
            try
            {
                //first define the data base sql connection
                string[] dbConfigs = getCurrentSophoDBConfig();
                dbName = dbConfigs[0];
                if (dbName == String.Empty)
                {
                    throw new Exception("Latest database information was not available. Please contact support under support@monitoring.example");
                }

                try
                {
                    String dbSer = dbConfigs[1];
                    if (!String.IsNullOrEmpty(dbSer))//overwite server for sqlite and instancename configurations
                    {
                        dbServer = dbSer;
                    }
                }
                catch (Exception) { }
                

                // The last MsSql flag is true when either credential is empty and false only when
                // both are given; the useWindowsAuthentication argument is not consulted.
                if (username.Equals(String.Empty) || password.Equals(String.Empty))
                {
                    sql = new MsSql(dbName, dbServer, 0, username, password, true);
                }
                else
                {
                    sql = new MsSql(dbName, dbServer, 0, username, password, false);
                }

                //start the database connection
                dbManager = new DatabaseManager(sql);
                dbManager.dbConnect();

                //get all groups
                reader = dbManager.sendSqlCommand(GROUPS, false);

                // Reads ID as Int32 and Name as String through their ordinals, so the columns must
                // have exactly those types or GetInt32/GetString throws and the loop stops in the
                // catch.
                while (reader.Read())
                {
                    
                    Int32 Id = reader.GetInt32(reader.GetOrdinal("ID"));
                    String name = reader.GetString(reader.GetOrdinal("Name"));

                    //sometimes the group table contains duplicates
                    if (!groups.ContainsKey(Id))
                    {
                        // On a duplicate ID the first name read is kept and later rows are
                        // skipped, so Add never throws on a repeat.
                        groups.Add(Id, name);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("SOPHOS group funcs,", ex);
            }
            finally
            {
                // The reader is closed before disconnecting, so the connection is not released
                // while a reader is still open on it.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close(); //reader may not been closed which causes further error
                }

                try
                {
                    if (dbManager != null)
                    {
                        dbManager.dbDisconnect();
                        dbManager = null;
                    }
                }
                catch (Exception) { }
            }

            return groups;
        }

        /// <summary>
        /// Maps a numeric OS code to its description through its own short-lived connection built
        /// from the given MsSql settings. It returns an empty string on a non-numeric code, no
        /// match or any error.
        /// </summary>
        private String getOperatingSystem(MsSql sql, String os)
        {
            String ret = String.Empty;

            int position;
            // Returns early for non-numeric input, so the database is never opened, and only a
            // parsed integer is formatted into OS_STRING.
            if (!int.TryParse(os, out position))
            {
                return ret;
            }

            DatabaseManager dbManager = null;
            DbDataReader reader = null;
            try
            {
                //start the database connection
                dbManager = new DatabaseManager(sql);
                dbManager.dbConnect();

                //get the description of the operating system
                reader = dbManager.sendSqlCommand(String.Format(OS_STRING, position),false);

                // If several rows match, the last Description read wins; with none, ret stays
                // empty.
                while (reader.Read())
                {
                    ret = reader.GetString(reader.GetOrdinal("Description"));
                }

            }
            catch (Exception ex)
            {
                log4.Error("SOPHOS, operating system match", ex);
            }
            finally
            {
                try
                {
                    // Reader close and disconnect each sit in their own try, so a failure closing
                    // the reader does not skip the disconnect.
                    if (reader != null && !reader.IsClosed)
                    {
                        reader.Close(); //reader may not been closed which causes further error
                    }
                }
                catch (Exception) { }

                try
                {
                    if (dbManager != null)
                    {
                        // Disconnects only when the connection was actually opened, because
                        // dbConnect may have failed before the exception reached the catch.
                        if (dbManager.IsConnected)
                        {
                            dbManager.dbDisconnect();
                        }
                    }
                }
                catch (Exception) { }
            }

            return ret;
        }

        /// <summary>
        /// Looks up one computer by CN in the current domain and classifies it with
        /// OSTools.isServer from its AD OS name and version.
        /// </summary>
        private bool isComputerServerViaAD(String client)
        {
            try
            {
                // The LDAP path is built from the WMI domain name; if getMyDomain throws, the
                // outer catch returns false.
                using (DirectoryEntry myCompter = new DirectoryEntry("LDAP://" + getMyDomain()))
                {

                    using (DirectorySearcher mySearcher = new DirectorySearcher(myCompter))
                    {
                        //Specify Directory Searcher Filter
                        mySearcher.Filter = "(&(objectCategory=computer)(CN=" + escapeLdapFilterValue(client) + "))";
                        // Only the two OS attributes are requested, and both are needed by
                        // isServer. If either is missing on the object, Value is null and the
                        // resulting exception makes the method return false.
                        mySearcher.PropertiesToLoad.Add("operatingsystem");
                        mySearcher.PropertiesToLoad.Add("operatingsystemversion");
                        //Search and loop through the AD
                        var myCompters = mySearcher.FindAll();
                        // Only the first match decides; with no match the loop does not run and
                        // the method returns false.
                        foreach (SearchResult item in myCompters)
                        {

                            String os = item.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                            return QuaneVex.Utilities.OSTools.isServer(item.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), os);

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Escapes the characters that carry meaning in an LDAP search filter as a backslash plus
        /// two hex digits. Example: "pc(1)*" becomes "pc\281\29\2a". Null is returned unchanged.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        
        /// <summary>
        /// Builds the name-to-server map for every computer object in the domain. Entries that fail
        /// to read are skipped, and a failure of the whole search returns an empty map.
        /// </summary>
        private Dictionary<string, bool> findClientInfoFromAD()
        {
            var CLientInfo = new Dictionary<string, bool>();
            try
            {
                using (DirectoryEntry myCompter = new DirectoryEntry("LDAP://" + getMyDomain()))
                {
                    using (DirectorySearcher mySearcher = new DirectorySearcher(myCompter))
                    {
                        //Specify Directory Searcher Filter
                        mySearcher.Filter = "(objectClass=computer)";
                        // Only OS name and version are requested; the name is taken from the
                        // entry's RDN instead.
                        mySearcher.PropertiesToLoad.Add("operatingsystem");
                        mySearcher.PropertiesToLoad.Add("operatingsystemversion");
                        //Search and loop through the AD
                        var myCompters = mySearcher.FindAll();
                        foreach (SearchResult item in myCompters)
                        {
                            try
                            {
                                // DirectoryEntry.Name is the relative name such as "CN=HOST", so
                                // removing "CN=" leaves "HOST". That is the form compared with
                                // client.Name from the Sophos database.
                                String name = item.GetDirectoryEntry().Name;
                                name = name.Replace("CN=", "");
                                String os = item.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();

                                bool isServer = QuaneVex.Utilities.OSTools.isServer(item.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), os);
                                // Add throws on a duplicate name or when an OS attribute was
                                // missing above. The inner catch then drops only that entry and
                                // the scan continues.
                                CLientInfo.Add(name, isServer);
                                log4.Debug("added " + name + " isServer: " + isServer);
                            }
                            catch (Exception)
                            {
                            }

                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return CLientInfo;
        }

        /// <summary>
        /// Returns the Domain property of the first Win32_ComputerSystem instance. It throws
        /// ManagementException when the WMI query fails or returns no instance, and both AD methods
        /// absorb that in their catch blocks.
        /// </summary>
        private string getMyDomain()
        {

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    String domain = queryObj["Domain"].ToString();
                    return domain;
                }
            }
            catch (Exception e)
            {
                throw new ManagementException("Konnte Domäne nicht auslesen.", e);
            }
            throw new ManagementException("Konnte Domäne nicht auslesen.");
        }

        //returns atring[2] DBname at index 0 , server at index 1
        private string[] getCurrentSophoDBConfig()
        {
            // Each slot of the returned two-element array is set only by the branch that finds it.
            // A slot that is never reached, including one skipped after an exception part way
            // through, stays null.
            string dbName = string.Empty;
            string dbInstance = string.Empty;
            string dbUrl = string.Empty;
            string regSqlName = string.Empty;
            string[] ret = new string[2];
            RegistryKey registry = null;
            try
            {
                // On a 64-bit system the 64-bit registry view is opened and the Wow6432Node path
                // is read explicitly, where the 32-bit Sophos tools keep their settings.
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    registry = registry.OpenSubKey(@"SOFTWARE\Wow6432Node\Sophos\EE\Management Tools");
                    log4.Debug("in 64 bit registry path");
                }
                else
                {

                    registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sophos\EE\Management Tools");
                }

                if (registry != null)
                {
                    log4.Debug("key is not null");
                    // DatabaseConnectionMS holds a full connection string; the database and server
                    // are cut out of it by text position, not by a connection-string parser.
                    regSqlName = registry.GetValue("DatabaseConnectionMS").ToString();
                    log4.Debug("DbConnMS read from registry");
                    if (regSqlName.Contains("Initial Catalog"))
                    {
                        // Example: from "Data Source=srv\inst;Initial Catalog=db;..." the text
                        // from "Initial Catalog" on is "Initial Catalog=db;...". Cutting at the
                        // first ";" leaves "Initial Catalog=db", and removing the key gives "db".
                        // If no ";" follows the key, Remove(-1) throws and the catch leaves the
                        // slot null.
                        dbName = regSqlName.Remove(0, regSqlName.IndexOf("Initial Catalog"));
                        dbName = dbName.Remove(dbName.IndexOf(";"));
                        dbName = dbName.Replace("Initial Catalog=", "");
                        ret[0] = dbName;
                    }
                    else
                    {
                        log4.Debug("does contain database");
                        // Falls back to the "Database=" key. If that key is also absent, IndexOf
                        // returns -1, Remove throws, and the outer catch logs it with slot 0 still
                        // unset.
                        dbName = regSqlName.Remove(0, regSqlName.IndexOf("Database"));
                        dbName = dbName.Remove(dbName.IndexOf(";"));
                        dbName = dbName.Replace("Database=", "");
                        ret[0] = dbName;
                    }

                    

                    
                    // Extracts the server in the same way from "Data Source=" or else "Server=",
                    // including any instance suffix after the backslash, for example "srv\inst".
                    if (regSqlName.Contains("Data Source"))
                    {
                        dbUrl = regSqlName.Remove(0, regSqlName.IndexOf("Data Source"));
                        dbUrl = dbUrl.Remove(dbUrl.IndexOf(";"));
                        dbUrl = dbUrl.Replace("Data Source=", "");
                        ret[1] = dbUrl;
                    }
                    else
                    {
                        dbUrl = regSqlName.Remove(0, regSqlName.IndexOf("Server"));
                        dbUrl = dbUrl.Remove(dbUrl.IndexOf(";"));
                        dbUrl = dbUrl.Replace("Server=", "");
                        ret[1] = dbUrl;
                    }
                }
                else
                {
                    //just give back the instance for sqlite
                    if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                    {
                        // Without the connection-string key, only the installer's Instance value
                        // is read. This path uses the process's default registry view, unlike the
                        // explicit 64-bit view above.
                        registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Sophos\EE\Management Tools\Database Installer");
                    }
                    else
                    {
                        registry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sophos\EE\Management Tools\Database Installer");
                    }

                    // In this branch slot 0 is never set, so callers get a null database name
                    // alongside the instance.
                    if (registry != null)
                    {
                        //instance is only searched for SQLite Configuration
                        dbInstance = registry.GetValue("Instance").ToString();
                        // The instance name becomes the server override for the caller's
                        // connection.
                        ret[1] = dbInstance;
                    }
                    else
                    {
                        // dbUrl is still empty here, so slot 1 becomes an empty string and the
                        // caller keeps its own dbServer argument.
                        ret[1] = dbUrl;
                    }
                }
            }
            catch (Exception ex)
            {
                // Registry and parsing errors are only logged at debug level and not rethrown, so
                // callers get a partly filled array instead of an exception.
                log4.Debug("Exception with db infos", ex);
            }
            finally
            {
                try
                {
                    // Closes whichever key was opened last. In the 64-bit path the base key itself
                    // is replaced by the subkey and is not closed here.
                    if (registry != null)
                    {
                        registry.Close();
                        registry = null;
                    }
                }
                catch (Exception) { }
            }
            // Index 0 is the database name and index 1 the server or instance; either may be null
            // or empty depending on which registry values existed.
            return ret;
        }
    }
}
