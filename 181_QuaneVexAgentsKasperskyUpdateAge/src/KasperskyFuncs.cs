/*
 * Checks the health of a Kaspersky administration server by querying its SQL Server database
 * directly and writing the outcome into a caller-supplied Result. getKasperskyHealth builds the
 * server name and tests a connection, falling back from the configured database to "KSC". It then
 * runs separate sections, each on its own connection: admin update state with local service state,
 * per-host signature freshness, infections from the last 30 days, and license expiry. Every
 * section writes into one shared text report and adds keyed ResultValue entries, and a section
 * whose query fails marks the result CRITICAL. removeDuplicates collapses repeated host rows, the
 * instance keeps stale-update counters and a cached computer map between calls, and the AD and WMI
 * helpers classify hosts and find the domain.
 */
using log4net;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using SimpleImpersonation;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using static QuaneVex.Agents.Helpers.ServiceInfo.Services;

namespace QuaneVex.Agents.KasperskyUpdateAgent
{
    /// <summary>
    /// Holds per-instance state that carries over between calls, so the stale-update counters and
    /// the computer map only build up when the same instance is reused for repeated checks.
    /// </summary>
    class KasperskyFuncs
    {
        /// <summary>
        /// Guards the removeDuplicates call; the list it works on is local to each call, and the
        /// lock is per instance.
        /// </summary>
        private readonly object duplicateLock = new object();
        /// <summary>
        /// Maps host name to the number of checks in which that host's last update was older than
        /// its threshold. Entries are only added or incremented in this class, and a host is
        /// reported only once its count reaches 3.
        /// </summary>
        public Dictionary<string, int> clientUpdateFails = new Dictionary<string, int>();
        /// <summary>
        /// The logger is registered under the KasperskyUpdateAgent type, so this class logs under
        /// that agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(KasperskyUpdateAgent));
        /// <summary>
        /// Starts as "KAV" and is static, so a non-empty dbName or a switch to the "KSC" fallback
        /// stays in force for later calls and for every instance until another non-empty dbName is
        /// passed.
        /// </summary>
        private static string databaseInUse = DATABASE_NAME;
        const string DATABASE_NAME = "KAV";
        /// <summary>
        /// Fetches only the newest ev_event row matching the fixed task state and product filters;
        /// its rise_time is read as the admin server's last update and product_displ_version as its
        /// version.
        /// </summary>
        const string KAV_ADMIN_LAST_UPD = "SELECT TOP 1 [event_id] ,[severity] ,[origin_is_policy] ,[task_id] ,[task_display_name]," +
                "[product_name] ,[product_version] ,[product_displ_version]," +
                "[rise_time]  FROM [dbo].[ev_event] where  task_new_state = 4 and (" +
                "  product_name = '1093') order by rise_time DESC";
        /// <summary>
        /// The joins produce one row per host, key and product-state combination, so a host can
        /// appear several times. VirusCount is the difference of the two counters, and rows with
        /// product 1 or 3 or a null av-bases date are dropped.
        /// </summary>
        const string MACHINE_INFO = "SELECT h.strwinhostname as WinHostName, h.tmLastVisible ,h.tmLastUpdate, prd.tmAvbasesDate , " +
            "h.nVirusCount - h.nVirusCountBase as VirusCount, k.tmExpirationTime,tmInstallTime " +
            "FROM [dbo].[Hosts]as h " +
            "JOIN [dbo].[apphostskeys] as k ON h.nId = k.nIdhost " +
            "join [dbo].hst_prdstates prd on prd.nHostId = k.nIdhost where " +
            "prd.nProduct != 1 and prd.nProduct != 3 and prd.tmAvbasesDate is not null";
        /// <summary>
        /// Identical to MACHINE_INFO except that it joins hst_prdstates2; it is run only when the
        /// first query throws.
        /// </summary>
        const string MACHINE_INFO_2 = "SELECT h.strwinhostname as WinHostName, h.tmLastVisible ,h.tmLastUpdate, prd.tmAvbasesDate , " +
           "h.nVirusCount - h.nVirusCountBase as VirusCount, k.tmExpirationTime,tmInstallTime " +
           "FROM [dbo].[Hosts]as h " +
           "JOIN [dbo].[apphostskeys] as k ON h.nId = k.nIdhost " +
           "join [dbo].hst_prdstates2 prd on prd.nHostId = k.nIdhost where " +
           "prd.nProduct != 1 and prd.nProduct != 3 and prd.tmAvbasesDate is not null";
        /// <summary>
        /// Lists hosts whose last status code in hst_host_status is nonzero, together with that
        /// code.
        /// </summary>
        const string BAD_STATUS_MACHINES = "Select h.strwinhostname as WinHostName,hStat.nId,hStat.nLastStatus FROM [dbo].[hst_host_status] " +
            "as hStat JOIN [dbo].[Hosts]as h ON h.nId = hStat.nId where hStat.nLastStatus != 0";
        /// <summary>
        /// Infected items stored within the last 30 days; SQL Server subtracts the integer 30 from
        /// GETUTCDATE() as days.
        /// </summary>
        const string KAV_VIRUS_LAST_30_DAYS = "SELECT  v.wstrFileTitle, v.nStatus, v.tmStore, v.wstrVirusName , v.wstrUserName, h.strwinhostname FROM [dbo].[v_akpub_infected_item] as v JOIN [dbo].[Hosts]as h ON h.nId = v.nHostId where (v.tmStore > GETUTCDATE() - 30)";
 
        /// <summary>
        /// Host name to is-server flag. It is filled from ActiveDirectory.Instance.ComputerList
        /// only while empty, then reused by later calls on this instance.
        /// </summary>
        private Dictionary<string, bool> computers = new Dictionary<string, bool>();

        /// <summary>
        /// This Method directly requests the Kaspersky SQL Server for the needed Information and returns a result to the agent to be send
        /// to the Server
        /// </summary>
        /// <param name="usedDatabase">The Database name to use</param>
        /// <param name="explicitInstance">Is Database an explicit Instance</param>
        /// <param name="dbName">Database Name</param>
        /// <param name="clientTreshDays">How many days the client may not updated?</param>
        /// <param name="serverTreshDays">How many days the server may not be updated?</param>
        /// <param name="minLastExpirationDate">min expiration date. If lower alert</param>
        /// <param name="maxNotConnectedClients">How many clients may be not connected?</param>
        /// <param name="UseWindowsAuthentication">Use windows or ssql authentification</param>
        /// <param name="user">username</param>
        /// <param name="pass">username password</param>
        /// <param name="detailed">show detailed valueinformation</param>
        /// <param name="result">the result object to sende</param>
        public Result getKasperskyHealth(string usedDatabase, bool explicitInstance, string dbName,
            int clientTreshDays, int serverTreshDays, int minLastExpirationDate,
            int maxNotConnectedClients, bool UseWindowsAuthentication,
            string user, string pass, bool detailed, Result result)
        {
            // Creates measurement values only when the caller supplied none; existing ones are
            // kept as they are.
            if (result.MeasurementValues == null)
            {
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.NONE);
            }
            // Set once during setup and reused by every connection this call opens.
            string dbserver = string.Empty;
            StringBuilder info = new StringBuilder();
            // Set when a host row has no license expiration time; it produces a WAITING note at
            // the end of the report.
            Boolean failedCleanupDetected = false;

            info.AppendLine("Kaspersky Health");
            info.AppendLine("----------------------------------");

            try
            {
                // Without an explicit instance, usedDatabase is treated as a named instance on
                // this machine, for example host "HOST" and "KAVSQL" give "HOST\KAVSQL".
                if (!explicitInstance)
                {
                    log4.Debug("not explicit instanz");
                    dbserver = Dns.GetHostName() + "\\" + usedDatabase;
                }
                else
                {
                    dbserver = usedDatabase;
                }
                log4.Debug("dbserver" + dbserver);

                // With SQL authentication, an empty user or password sets CRITICAL, and because
                // the block below only runs on OK, no connection test or check is made.
                if (!UseWindowsAuthentication)
                {
                    //sql auth
                    if (user == string.Empty || pass == string.Empty)
                    {
                        result.State = ResultState.CRITICAL;
                        info.AppendLine("--Missing authentication data. If you use an sql based authentication we need " +
                            "a username and password entered!");
                        result.addValue("authMiss", new ResultValue(ResultState.CRITICAL));
                    }
                }
                
                //try to connect if all data like authentification settings filled out
                if (result.State == ResultState.OK)
                {
                    // A non-empty dbName replaces the static databaseInUse for this call and for
                    // later calls.
                    if (!String.IsNullOrEmpty(dbName))
                    {
                        databaseInUse = dbName;
                    }
                    DatabaseManager dbm;
                        // This manager only tests that a connection is possible; it is closed in
                        // the finally block, and the checks below create their own managers.
                        dbm = new DatabaseManager(new MsSql(databaseInUse, dbserver, 0, user, pass,
                                UseWindowsAuthentication,
                                true));// CONNECTSTRING if not windows authentication!
                    try
                    {
                        try
                        {
                            log4.Debug("Trying to connect to " + databaseInUse);
                            //then connect
                            dbm.dbConnect();
                        }

                        catch (Exception e)
                        {
                            // On failure the code waits five seconds and retries once against
                            // "KSC". If that succeeds, databaseInUse stays "KSC" for the rest of
                            // this call and for later calls.
                            log4.Debug("Connection to " + databaseInUse + " not possible. Reasons: ", e);
                            log4.Debug("Retry with another database in 5 sec");
                            Thread.Sleep(5000);
                            try
                            {
                                databaseInUse = "KSC";
                                log4.Debug("Using Fallback: " + databaseInUse);
                                dbm = new DatabaseManager(new MsSql(databaseInUse, dbserver, 0, user, pass,
                                    UseWindowsAuthentication,
                                    true));// CONNECTSTRING if not windows authentication!
                                dbm.dbConnect();
                            }
                            catch(Exception ex)
                            {
                                // Both attempts failed: the CRITICAL state makes every check below
                                // skip, leaving only the report text and the dbConFail value.
                                log4.Error("Kaspersky init database connect failed", ex);
                                result.State = ResultState.CRITICAL;
                                info.AppendLine("--Could not connect to Kaspersky database");
                                result.addValue("dbConFail",
                                new ResultValue(ResultState.CRITICAL));
                            }
                        }
                        

                    }
                    finally // if db exception -> close connection and set dbm null
                    {
                        // The test connection is closed whether or not it was opened; errors while
                        // disconnecting are ignored.
                        try
                        {
                            if (dbm != null)
                            {
                                dbm.dbDisconnect();
                                dbm = null;
                            }
                        }
                        catch (Exception) { }
                    }
                    // The computer map is loaded once per instance; if the load returns an empty
                    // map, the next call tries again.
                    if (computers.Count == 0)
                    {
                        computers = ActiveDirectory.Instance.ComputerList;
                    }
                }



            }
            catch (ImpersonationException iex)
            {
                // An ImpersonationException raised during setup gets its own key, so credential
                // problems can be told apart from the generic unknownErr case.
                log4.Error("Kaspersky funcs init error in impersonation,", iex);
                result.State = ResultState.CRITICAL;
                result.Message =
                    "No Kaspersky health check could be made. Initialisation failed! Please check your credentials and settings!";
                result.addValue("impersErr",
                    new ResultValue(ResultState.CRITICAL));
            } 
            catch (Exception e)
            {
                log4.Error("Kaspersky funcs init error,", e);
                result.State = ResultState.CRITICAL;
                result.Message = "No Kaspersky health check could be made. Initialisation failed!";
                result.addValue("unknownErr",
                        new ResultValue(ResultState.CRITICAL));
            }


            // All checks run only when setup left the state OK; a caller passing a result that is
            // already non-OK also skips them.
            if (result.State == ResultState.OK)
            {

                // Shared connection settings. Each section below builds its own DatabaseManager
                // from this object and disconnects it in its own finally block, so a failure in
                // one section does not stop the next.
                var dbUpdate = new MsSql(databaseInUse, dbserver, 0, user, pass,
                                    UseWindowsAuthentication,
                                    true);// CONNECTSTRING if not windows authentication!

                DatabaseManager dbMan = null;
                
                #region adminInfo
                /////////////////////ADMIN INFO //////////////
                try
                {
                    dbMan = new DatabaseManager(dbUpdate);
                    dbMan.dbConnect();

                    DataTable sqlResult2 = dbMan.sendSqlCommandV2(KAV_ADMIN_LAST_UPD, false);
                    // TOP 1 gives at most one row; with no matching event no adminInfo value is
                    // added and the state is left unchanged.
                    foreach (DataRow row in sqlResult2.Rows)
                    {
                        ResultValue value = new ResultValue( ResultState.WAITING);
                        string version = row["product_displ_version"].ToString();
                        DateTime lastUpdate = (DateTime)row["rise_time"];
                        // ToLocalTime treats the unspecified-kind value read from SQL as UTC
                        // before converting it to local time.
                        DateTime lastUpdate_local = ((DateTime)row["rise_time"]).ToLocalTime();

                        info.AppendLine(" -Version: " + version);
                        // For example, serverTreshDays 2 marks the admin server CRITICAL when its
                        // last update is more than 48 hours old, and the report states that limit
                        // in hours.
                        if (lastUpdate_local < DateTime.Now.AddDays(-serverTreshDays))
                        {
                            info.AppendLine(" - ERROR: Last update " + lastUpdate_local +
                                " ( is older than " + (serverTreshDays * 24).ToString() + "  hours )");

                            value.addValue("updStat", ResultState.CRITICAL);
                            result.State = ResultState.CRITICAL;
                        }
                        else
                        {
                            info.AppendLine(" - Last update: " + lastUpdate_local);
                            value.addValue("updStat", ResultState.OK);
                        }
                        // The update time is stored as local-time text alongside the version and
                        // the OK or CRITICAL updStat flag.
                        value.addValue("update",lastUpdate_local.ToString());
                        value.addValue("version", version);

                        result.addValue("adminInfo", value);
                    }


                    info.AppendLine("");
                    info.AppendLine("Service Health");
                    info.AppendLine("-----------------------------------------");


                    //check all services
                    Boolean svcerr = false;
                    // Each returned controller is read for status and names in the loop below,
                    // then closed and disposed there.
                    List<ServiceController> problemServices = getAutomaticServices(new List<string>() { "kaspersky", "Kaspersky" }, true);
                    List<ResultValue> resutlValues = new List<ResultValue>();

                    // Counts the services found running; reported as startCnt in the summary
                    // value.
                    int sstarted = 0;

                    foreach (ServiceController svc in problemServices)
                    {
                        ResultValue svcValue = null;

                        // Any status other than Running, including pending states, marks that
                        // service and the whole result CRITICAL.
                        if (svc.Status != ServiceControllerStatus.Running)
                        {
                            svcValue = new ResultValue(ResultState.CRITICAL);
                            svcerr = true;  result.State = ResultState.CRITICAL;
                            info.AppendLine("--Service " + svc.DisplayName + " has a bad state: " + svc.Status.ToString());
                        }
                        else
                        {
                            sstarted++;
                            svcValue = new ResultValue(ResultState.OK);

                        }
                        svcValue.addValue("svcName", svc.ServiceName);
                        svcValue.addValue("dispName", svc.DisplayName);
                        svcValue.addValue("svcState", svc.Status.ToString());
                        resutlValues.Add(svcValue);

                        svc.Close(); svc.Dispose();
                    }
                    // The summary is OK only when no listed service is stopped; with no services
                    // returned it is OK with startCnt 0. It carries each per-service value under
                    // "items".
                    ResultValue svcOVVal = null;
                    if (!svcerr)
                    {
                        info.AppendLine("All needed services are running!");
                        svcOVVal = new ResultValue(ResultState.OK);
                    }

                    else
                    {
                        result.State = ResultState.CRITICAL;
                        svcOVVal = new ResultValue(ResultState.CRITICAL);
                    }
                    svcOVVal.addValue("startCnt", sstarted);
                    resutlValues.ForEach((item) =>
                    {
                        svcOVVal.addValue("items", item);
                    });
                    result.addValue("svcInfo", svcOVVal);

                }
                catch (Exception err)
                {
                    // A failed admin query or service read adds noKAVInfo and sets CRITICAL, but
                    // the sections below still run.
                    log4.Error("Kasperksy admin info sql", err);
                    result.addValue("noKAVInfo",
                        new ResultValue(ResultState.CRITICAL));
                    info.AppendLine("--An error has occured during the access of the Kaspersky Administrator information!");
                    result.State = ResultState.CRITICAL;
                }
                finally // if db exception -> close connection and set dbm null
                {
                    try
                    {
                        if (dbMan != null)
                        {
                            dbMan.dbDisconnect();
                            dbMan = null;
                        }
                    }
                    catch (Exception) { }
                }
                #endregion
                
                // Declared outside the update section so that the license report after the virus
                // section can read expStations.
                var infectedClients = new Dictionary<string, InfectedClient>();
                List<KasperskyClient> expStations = new List<KasperskyClient>();

                ///////////////////// END ADMIN INFO ///////

                try
                {
                    dbMan = new DatabaseManager(dbUpdate);
                    dbMan.dbConnect();


                    info.AppendLine();
                    info.AppendLine("Update Overview");
                    info.AppendLine("------------------------------------");

                    // wsOODClients collects stale servers and notConn stale clients; only hosts
                    // whose stale count has reached 3 are added to either.
                    List<KasperskyClient> wsOODClients = new List<KasperskyClient>();
                    List<KasperskyClient> notConn = new List<KasperskyClient>();

                    List<KasperskyClient> clients = new List<KasperskyClient>();

                    DataTable dt = null;

                    // If the first query throws, MACHINE_INFO_2 is tried; if that also throws, the
                    // whole update section ends in its catch block.
                    try
                    {
                        dt = dbMan.sendSqlCommandV2(MACHINE_INFO, false);

                    }
                    catch (Exception e)
                    {
                        log4.Debug("Using fallback for version 13.1");
                        dt = dbMan.sendSqlCommandV2(MACHINE_INFO_2, false);
                    }
                    foreach (DataRow row in dt.Rows)
                    {
                        KasperskyClient kClient = new KasperskyClient();
                        kClient.Name = row["WinHostName"].ToString();

                        // A missing last-visible time becomes DateTime.MinValue.
                        if (row["tmLastVisible"] != null && row["tmLastVisible"] != DBNull.Value)
                        {
                            kClient.LastVisible = ((DateTime)row["tmLastVisible"]).ToLocalTime();
                        }
                        else
                        {
                            kClient.LastVisible = DateTime.MinValue;
                        }

                        //Check for Update 
                        if (row["tmLastUpdate"] != null)
                        {
                            try
                            {
                                kClient.LastSuccessfullUpdate = ((DateTime)row["tmLastUpdate"]).ToLocalTime();
                            }
                            catch (Exception e)
                            {
                                kClient.LastSuccessfullUpdate = DateTime.MinValue;
                            }
                        }
                        else
                        {
                            kClient.LastSuccessfullUpdate = DateTime.MinValue;
                        }
                        

                        //overwrite if current is larger
                        try
                        {
                            // The av-bases date replaces the update time when it is newer: last
                            // update 5 days ago with bases from 1 day ago gives 1 day ago. A
                            // DBNull value throws and is ignored.
                            if (row["tmAvbasesDate"] != null)
                            {
                                try
                                {
                                    var avBase = ((DateTime)row["tmAvbasesDate"]).ToLocalTime();
                                    if(avBase > kClient.LastSuccessfullUpdate)
                                    {
                                        kClient.LastSuccessfullUpdate = avBase;
                                    }
                                } catch (Exception e)
                                {
                                }
                            }
                            
                        }catch(Exception e)
                        {

                        }

                        // A DBNull VirusCount turns into an empty string, which int.Parse rejects,
                        // so the whole update section ends in its catch block.
                        kClient.VirusCount = int.Parse(row["VirusCount"].ToString());
                        // A row without an expiration time is skipped entirely, so it takes no
                        // part in deduplication, staleness counting or the license check, and
                        // failedCleanupDetected is raised.
                        if (row["tmExpirationTime"] != null && row["tmExpirationTime"] != DBNull.Value)
                        {
                            try
                            {
                                // An unreadable value is logged and becomes MinValue, which is
                                // earlier than any enabled license threshold.
                                kClient.ExpirationDate = ((DateTime)row["tmExpirationTime"]).ToLocalTime();
                            }
                            catch (Exception e)
                            {
                                
                                log4.Debug("Could not parse tmExpirationTime", e);
                                try
                                {
                                    log4.Debug("Trying to get the missing information: " + row["tmExpirationTime"].ToString());
                                } catch (Exception e2)
                                {
                                    log4.Debug("Can't say whats inside", e2);
                                }
                                kClient.ExpirationDate = DateTime.MinValue;
                            }
                        }
                        else
                        {
                            log4.Debug("Expiration date is null or not defined! ");
                            failedCleanupDetected = true;
                            
                            //skip this client
                            continue;
                        }

                        try
                        {
                            // A DBNull install time makes the cast throw, and the empty catch
                            // leaves InstallTime unassigned here.
                            if (row["tmInstallTime"] != null)
                            {
                                kClient.InstallTime = ((DateTime)row["tmInstallTime"]).ToLocalTime();
                            }
                            else
                            {
                                kClient.InstallTime = DateTime.MinValue;
                            }
                        }
                        catch (Exception e) { }

                        // Relies on KasperskyClient equality; rows for the same name with
                        // different times are merged later by removeDuplicates.
                        if (!clients.Contains(kClient))
                        {
                            clients.Add(kClient);
                        }


                    }
                    // counter counts non-server hosts and counterComps servers, both counted
                    // before the staleness filter.
                    int counter =0;
                    int counterComps = 0;
                    log4.Debug("Count all before filter: " + clients.Count);
                    try
                    {
                        // If deduplication throws, the unfiltered list is kept and checking goes
                        // on with possible repeated names.
                        lock (duplicateLock)
                        {
                            clients = removeDuplicates(clients);    
                        }
                        
                    } catch (Exception e)
                    {
                        log4.Debug("Error in removing duplicates. Enumeration may include duplicates!", e);
                    }
                    log4.Debug("Count all after filter: " + clients.Count);

                    foreach (var client in clients)
                    {
                        //check if the date was a server, because servers normaly should have no license, just the clients.
                        bool isServer = false;
                        // The cached map is used first; names missing from it are looked up one at
                        // a time in AD.
                        if (computers.ContainsKey(client.Name))
                        {
                            isServer = computers[client.Name];
                        }
                        else
                        {
                            isServer = ActiveDirectory.Instance.isComputerServerViaAD(client.Name);
                        }

                        if (isServer == true)
                        {
                            counterComps++;

                            // Stale server: the first stale check sets its count to 1, the second
                            // raises it to 2, and it is reported only from the third on. Every
                            // skipped pass also skips the license check below.
                            if (client.LastSuccessfullUpdate < DateTime.Now.AddDays(-serverTreshDays))
                            {
                                if (!clientUpdateFails.ContainsKey(client.Name))
                                {
                                    clientUpdateFails.Add(client.Name, 1);
                                    continue;
                                }
                                else
                                {
                                    clientUpdateFails[client.Name]++;
                                    if (clientUpdateFails[client.Name] < 3)
                                    {
                                        continue;
                                    }
                                }



                                // Reached only on the third or later stale check of this server.
                                wsOODClients.Add(client);
                            }
                        }
                        else
                        {
                            //normal client
                            counter++;
                            // Same three-step rule with clientTreshDays; for example 3 counts any
                            // update older than 72 hours.
                            if (client.LastSuccessfullUpdate < DateTime.Now.AddDays(-clientTreshDays))
                            {
                                log4.Debug("Station: " + client.Name);
                                if (!clientUpdateFails.ContainsKey(client.Name))
                                {
                                    log4.Debug("Station added with counter 1");
                                    clientUpdateFails.Add(client.Name, 1);
                                    continue;
                                }
                                else
                                {
                                    clientUpdateFails[client.Name]++;
                                    log4.Debug("Station counter is: " + clientUpdateFails[client.Name]);
                                    if (clientUpdateFails[client.Name] < 3)
                                    {
                                        continue;
                                    }
                                }
                                // Reached only on the third or later stale check of this client.
                                notConn.Add(client);

                            }
                        }
                            //licence check
                            if (minLastExpirationDate > 0)
                            {
                                log4.Debug("Checking Licence Expiration Date on " + client.Name + ": " +
                                    client.ExpirationDate.ToString("dd.MM.yyyy HH:mm") + ", Threshold: " + DateTime.Now.AddDays(-minLastExpirationDate).ToString("dd.MM.yyyy HH:mm"));

                                // Runs for every host not skipped above, servers included. With
                                // minLastExpirationDate 30, a license that expires within 30 days
                                // or has already expired is listed; zero or less disables the
                                // check.
                                if (client.ExpirationDate < DateTime.Now.AddDays(minLastExpirationDate))
                                {
                                    log4.Debug(client.Name + ", licence surpassing threshold");
                                    expStations.Add(client);

                                }
                            }
                            else
                            {
                                log4.Debug("Licence check disabled");
                            }
                        
 
                    }

                    // Any reported stale server makes the result CRITICAL. Each one gets an
                    // oodSrvs value, followed by an oodSrvHeadErr summary with count and total.
                    if (wsOODClients.Count > 0)
                    {
                        result.State = ResultState.CRITICAL;
                        info.AppendLine("--ERROR: " + wsOODClients.Count.ToString() + " servers are out of date (  of " + counterComps.ToString() + " )");

                        foreach (KasperskyClient client in wsOODClients)
                        {
                            info.AppendLine(" - " + client.Name + ", Last signature update:  " + client.LastSuccessfullUpdate);
                            ResultValue roodSrvsVal = new ResultValue(ResultState.WAITING);
                            roodSrvsVal.addValue("name", client.Name);
                            roodSrvsVal.addValue("lastUpdate",
                                    client.LastSuccessfullUpdate.ToString());
                            result.addValue("oodSrvs", roodSrvsVal);
                        }

                        ResultValue rood2ServerVal = new ResultValue(ResultState.CRITICAL);
                        rood2ServerVal.addValue("count", wsOODClients.Count);
                        rood2ServerVal.addValue("total", counterComps);
                        result.addValue("oodSrvHeadErr", rood2ServerVal);
                    }
                    else
                    {
                        // Also reached when servers are stale but still below their third stale
                        // check.
                        info.AppendLine("OK: All servers are up to date ( " + counterComps.ToString() + " servers )");
                        ResultValue ood2SrvVOK = new ResultValue(ResultState.OK);
                        ood2SrvVOK.addValue("total", counterComps);
                        result.addValue("oodSrvHeadOK", ood2SrvVOK);
                    }

                    log4.Debug("client Count: " + counter.ToString());
                    info.AppendLine();
                    // Share of counted clients that are reported stale, rounded to one decimal: 3
                    // of 40 gives 7.5. With no clients, 0/0 in double arithmetic is NaN, the
                    // comparison is false, and the all-up-to-date branch follows.
                    double perc = Math.Round(((double)notConn.Count / counter) * 100, 1);

                    //Add clients to result message if client count is greater than client tresshold.
                    if (perc > maxNotConnectedClients)
                    {
                        result.State = ResultState.CRITICAL;
                        info.AppendLine("Error: " + notConn.Count.ToString() + " clients are out of date ( " + perc.ToString() +
                            "% , your tresshold was " + maxNotConnectedClients.ToString() + "% )");
                        foreach (KasperskyClient client in notConn)
                        {
                            info.AppendLine(" - " + client.Name + ", Last signature update:  " + client.LastSuccessfullUpdate);
                            
                            ResultValue outAVal = new ResultValue(ResultState.WAITING);
                            outAVal.addValue("name", client.Name);
                            outAVal.addValue("lastUpdate",
                                    client.LastSuccessfullUpdate.ToString());
                            result.addValue("oodClients", outAVal);
                        }
                        ResultValue outCError = new ResultValue(ResultState.CRITICAL);
                        outCError.addValue("count", notConn.Count);
                        outCError.addValue("perc", perc);
                        result.addValue("oodClHeadErr", outCError);
                    }
                    else if (notConn.Count == 0)
                    {
                        info.AppendLine("OK: All clients are up to date ( " + counter.ToString() + " clients )");
                        ResultValue ood2ClOK = new ResultValue(ResultState.OK);
                        ood2ClOK.addValue("total", counter);
                        result.addValue("oodCHeadOK",ood2ClOK);
                    }
                    else
                    {
                        // Stale clients within the threshold are listed with WAITING values but
                        // leave the overall state unchanged.
                        info.AppendLine("OK: " + notConn.Count.ToString() + " clients are out of date ( " + perc.ToString() +
                            "% , thresshold: " + maxNotConnectedClients.ToString() + "% )");
                        ResultValue outCResult = new ResultValue(ResultState.WAITING);
                        outCResult.addValue("count", notConn.Count);
                        outCResult.addValue("perc", perc);
                        result.addValue("oodClHeadInf", outCResult);
                        foreach (KasperskyClient client in notConn)
                        {
                            info.AppendLine(" - " + client.Name + ", Last signature update:  " + client.LastSuccessfullUpdate);
                            ResultValue outAValResult = new ResultValue(ResultState.WAITING);
                            outAValResult.addValue("name", client.Name);
                            outAValResult.addValue("lastUpdate",
                                    client.LastSuccessfullUpdate.ToString());
                            result.addValue("oodClients", outAValResult);
                        }
                    }



                }
                catch (Exception e)
                {
                    // A failure anywhere in host reading or evaluation adds noUpdInfo and
                    // CRITICAL; hosts already placed in expStations are still reported later.
                    log4.Error("Kasperksy update info sql", e);
                    result.addValue("noUpdInfo",
                        new ResultValue(ResultState.CRITICAL));
                    info.AppendLine("--An error has occured during the access of the Kaspersky Machine information!");
                    result.State = ResultState.CRITICAL;
                }
                finally // if db exception -> close connection and set dbm null
                {
                    try
                    {
                        if (dbMan != null)
                        {
                            dbMan.dbDisconnect();
                            dbMan = null;
                        }
                    }
                    catch (Exception) { }
                }


                try
                {
                    // The virus section opens its own connection, independent of the outcome of
                    // the update section.
                    dbMan = new DatabaseManager(dbUpdate);
                    dbMan.dbConnect();

                    info.AppendLine();
                    info.AppendLine("Virus Overview");
                    info.AppendLine("------------------------------------");

                    foreach (DataRow row in
                        dbMan.sendSqlCommandV2(KAV_VIRUS_LAST_30_DAYS, false).Rows)
                    {
                        var pc = row["strwinhostname"].ToString();
                        var filetitle = row["wstrFileTitle"].ToString();
                        // A DBNull tmStore makes the cast throw and ends the whole virus section
                        // in its catch block. The date is kept as read, without ToLocalTime.
                        var store = (DateTime)row["tmStore"];
                        var virus = row["wstrVirusName"].ToString();
                        var username = row["wstrUserName"].ToString();
                        var infect = new InfectedClient();
                        infect.Date = store;
                        infect.FileName = filetitle;
                        infect.VirusName = virus;
                        infect.Username = username;
                        infect.Name = pc;
                        // Rows with nStatus 0, 1, 3 to 7 or 9 are logged and skipped; only other
                        // values count as infections.
                        var status = int.Parse(row["nStatus"].ToString());
                        switch (status)
                        {
                            case 0:
                            case 1:
                            case 3:
                            case 4:
                            case 5:
                            case 6:
                            case 7:
                            case 9:
                                log4.Debug("found client with virus " + pc + " file " + filetitle + " but state is: " +
                                    status + " , so ignored..");
                                continue;
                        }

                        // Only the first counted row per host is kept, so each host is reported
                        // once with that row's file, virus and user.
                        if (!infectedClients.ContainsKey(infect.Name))
                        {
                            infectedClients.Add(infect.Name, infect);
                        }
                    }

                    if (infectedClients.Count <= 0)
                    {
                        info.AppendLine("No infections found ( in the last month)");

                        result.addValue("noInfect",
                        new ResultValue(ResultState.OK));
                    }
                    else
                    {
                        // Any counted infection makes the result CRITICAL, with one infectInfo
                        // value per host.
                        result.State = ResultState.CRITICAL;
                        info.AppendLine("The following clients are infected: ");
                        foreach (KeyValuePair<string, InfectedClient> inf in infectedClients)
                        {
                            ResultValue value = new ResultValue(ResultState.CRITICAL);
                            info.AppendLine("--Name: " + inf.Value.Name);
                            info.AppendLine("----Occured at " + inf.Value.Date);

                            // Empty fields are left out of both the report and the value.
                            if (inf.Value.FileName != string.Empty)
                            {
                                value.addValue("file", inf.Value.FileName);
                                info.AppendLine("----File: " + inf.Value.FileName);
                            }
                            if (inf.Value.VirusName != string.Empty)
                            {
                                value.addValue("virus", inf.Value.VirusName);
                                info.AppendLine("----Virus: " + inf.Value.VirusName);
                            }
                            if (inf.Value.Username != string.Empty)
                            {
                                value.addValue("username", inf.Value.Username);
                                info.AppendLine("----Username: " + inf.Value.Username);
                            }
                            info.AppendLine();
                            value.addValue("name", inf.Value.Name);
                            
                            value.addValue("date", inf.Value.Date);
                            
                            result.addValue("infectInfo", value);
                        }
                    }


                }
                catch (Exception e)
                {
                    // A failed virus query or unreadable row adds noVirusInfo and sets CRITICAL.
                    log4.Error("Kaspersky Server virus sql", e);
                    result.addValue("noVirusInfo",
                        new ResultValue(ResultState.CRITICAL));
                    info.AppendLine("--An error has occured during the access of the Kaspersky Server virus information of the clients!");
                    result.State = ResultState.CRITICAL;
                }
                finally // if db exception -> close connection and set dbm null
                {
                    try
                    {
                        if (dbMan != null)
                        {
                            dbMan.dbDisconnect();
                            dbMan = null;
                        }
                    }
                    catch (Exception) { }
                }
                try
                {
                    // Expired stations come only from the update section, so after a failure there
                    // only hosts handled before it are listed.
                    if (expStations.Count > 0)
                    {
                        result.State = ResultState.CRITICAL;
                        info.AppendLine();
                        info.AppendLine("Expired Stations");
                        info.AppendLine("------------------------------------");

                        int counter = 0;
                        foreach (KasperskyClient stat in expStations)
                        {
                            // Only the first ten stations get report lines and expInfo values; the
                            // counter still runs over all of them.
                            if (counter < 10)
                            {
                                ResultValue expVal = new ResultValue(ResultState.CRITICAL);
                                info.AppendLine("--Name: " + stat.Name);
                                info.AppendLine("----Expire date: " + stat.ExpirationDate);

                                info.AppendLine();
                                expVal.addValue("name", stat.Name);
                                expVal.addValue("expDate",
                                    stat.ExpirationDate.ToString());
                                result.addValue("expInfo", expVal);
                            }
                            counter++;

                        }

                    }
                }
                catch (Exception e)
                {

                }

                try
                {
                    if (dbMan != null)
                    {
                        dbMan.dbDisconnect();
                        dbMan = null;
                    }
                }
                catch (Exception) { }
            }

            // The note is added even when a later section failed, because the flag is set while
            // host rows are read.
            if (failedCleanupDetected)
            {
                
                log4.Debug("failedCleanupDetected is set on true, database not consistent! ");
                info.AppendLine("");
                info.AppendLine("---Information");
                info.AppendLine("---Some entries in database have missing information. ");
                info.AppendLine("");
                result.addValue("cleanupFail",
                        new ResultValue(ResultState.WAITING));

            }

            // The report text built in every section becomes the result message.
            result.Message = info.ToString();

            return result;
        }

        /// <summary>
        /// This method removes duplicate names, it uses last successful update first, then install time as priority.
        /// </summary>
        /// <param name="clients">Client list to clean</param>
        private List<KasperskyClient> removeDuplicates(List<KasperskyClient> clients)
        {
            // Keeps one entry per name: a later LastSuccessfullUpdate wins, equal update times
            // fall back to the later InstallTime, and on a full tie the first entry seen stays.
            // For example, two "PC1" rows updated 2 and 5 days ago keep the 2-day one.
            Dictionary<string, KasperskyClient> result = new Dictionary<string, KasperskyClient>();
            foreach (var and in clients)
            {
                if (result.ContainsKey(and.Name))
                {
                    log4.Debug("duplicate found, checking for " + and.Name);
                    //Have one dude, check for update
                    if (and.LastSuccessfullUpdate > result[and.Name].LastSuccessfullUpdate)
                    {
                        var span = and.LastSuccessfullUpdate.Subtract(result[and.Name].LastSuccessfullUpdate);
                        log4.Debug("> Timespan1: " + span.ToString());
                        // The entry is removed before being added again because Dictionary.Add
                        // throws on an existing key.
                        result.Remove(and.Name);
                        result.Add(and.Name, and);
                    }
                    else if (and.LastSuccessfullUpdate < result[and.Name].LastSuccessfullUpdate)
                    {
                        var span = and.LastSuccessfullUpdate.Subtract(result[and.Name].LastSuccessfullUpdate);
                        log4.Debug("< Timespan2: " + span.ToString());
                    }
                    else
                    {
                        log4.Debug("Equals, using installtime (" + and.Name + ")");
                        if (and.InstallTime > result[and.Name].InstallTime)
                        {
                            var span = and.InstallTime.Subtract(result[and.Name].InstallTime);
                            log4.Debug("Installtime1: " + and.InstallTime.ToString() + " compared to " + result[and.Name].InstallTime.ToString());
                            log4.Debug("> Timespan: " + span.ToString());
                            result.Remove(and.Name);
                            result.Add(and.Name, and);
                        }
                        else if (and.InstallTime < result[and.Name].InstallTime)
                        {
                            log4.Debug("Installtime2: " + and.InstallTime.ToString() + " compared to " + result[and.Name].InstallTime.ToString());
                            var span = and.InstallTime.Subtract(result[and.Name].InstallTime);
                            log4.Debug("< Timespan: " + span.ToString());
                        }

                        
                    }
                }
                else
                {
                    result.Add(and.Name, and);
                }
            }
            // The returned order follows the dictionary's enumeration, not the query order.
            return result.Values.ToList<KasperskyClient>();
        }


        /// <summary>
        /// Searches the current domain for a computer whose CN equals the name and returns
        /// OSTools.isServer for the first match; no match or any exception gives false.
        /// </summary>
        private bool isComputerServerViaAD(string client)
        {
            // normaly not needed
            string opSystem = string.Empty;
            string opVers = string.Empty;
            try
            {
                // getMyDomain throws a ManagementException when the domain cannot be read; the
                // catch below turns that into false as well.
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + getMyDomain()))
                {
                    using (DirectorySearcher mySearcher = new DirectorySearcher(root))
                    {
                       
                        mySearcher.Filter = ("(&(objectCategory=computer)(CN=" + client + "))");
                        mySearcher.PropertiesToLoad.Add("operatingsystem");
                        mySearcher.PropertiesToLoad.Add("operatingsystemversion");

                        foreach (SearchResult result2 in mySearcher.FindAll())
                        {
                            // A missing OS property leaves Value null, so ToString throws and the
                            // method returns false.
                            opSystem = result2.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                            opVers = result2.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString();
                            
                            bool servStatus = OSTools.isServer(opVers, opSystem);
                            log4.Debug("OS: " + opSystem + ", Version: " + opVers + ", isServer: " + (servStatus).ToString());
                            return servStatus;
                        }
                    }
                }
            }
            catch (Exception e) { }
            return false;
        }

        /// <summary>
        /// Searches AD for client information, returns
        /// True: server
        /// False: client 
        /// </summary>
        /// <returns>Dictionary with computer name as Key, and IsServer as value</returns>
        private Dictionary<string,bool> findClientInfoFromAD()
        {
            // Builds a name-to-is-server map for every computer object in the domain, using the
            // same OSTools.isServer test.
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            try
            {
                // gets the current domain of the DC
                DirectoryEntry entry = new DirectoryEntry("LDAP://" + getMyDomain());

                // uses the domain to prepare a directory search
                DirectorySearcher mySearcher = new DirectorySearcher(entry);
                mySearcher.Filter = ("(objectClass=computer)");

                mySearcher.PropertiesToLoad.Add("operatingsystem");
                mySearcher.PropertiesToLoad.Add("operatingsystemversion");

                foreach (SearchResult result2 in mySearcher.FindAll())
                {
                    try
                    {
                        // The entry Name has the form "CN=name"; removing the prefix gives a key
                        // that matches the host names read from SQL.
                        string dbName = result2.GetDirectoryEntry().Name;
                        dbName = dbName.Replace("CN=", "");

                        string opSys = result2.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                        string opVer = result2.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString();
                        // isClient holds the OSTools.isServer result, so true in the map means
                        // server, as the summary states.
                        bool isClient = OSTools.isServer(opVer, opSys);
                        log4.Debug("OS: " + opSys + ", Version: " + opVer + ", isServer: " + isClient.ToString());
                        // Entries without OS properties throw and are skipped; a repeated name
                        // makes Add throw, so the first entry for it is kept.
                        result.Add(dbName, isClient);
                    }   catch (Exception e)
                    {

                    }
                }


            }
            catch (Exception e)
            {

            }

            // If the search fails partway, the entries gathered so far are returned; a failure
            // before the search returns an empty map.
            return result;
        }

        /// <summary>
        /// Reads the Domain property of the first Win32_ComputerSystem instance through WMI. Query
        /// errors are wrapped in a ManagementException, and an empty result throws one without an
        /// inner exception.
        /// </summary>
        private string getMyDomain()
        {
            try
            {
                ManagementObject objMO = null;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2",
                                "SELECT * FROM Win32_ComputerSystem");
                ManagementObjectCollection information = searcher.Get();
                foreach (ManagementBaseObject managementBaseObject in information)
                {
                    objMO = (ManagementObject)managementBaseObject;
                    // Returns from inside the loop, so only the first instance is ever read.
                    return objMO["Domain"].ToString();
                }
            }
            catch (Exception ex)
            {
                throw new ManagementException("Konnte Domäne nicht auslesen.", ex);
            }
            throw new ManagementException("Konnte Domäne nicht auslesen.");
        }
    }
}
