/*
 * Monitors Sophos anti-virus detections on the local machine by reading threat records from the
 * Sophos SQL Server database. The agent class reads its parameters in execute and hands them to a
 * SophosVirusFuncs instance. It then appends a summary value that mirrors the final state.
 * SophosVirusFuncs finds the database name and server in the Sophos registry connection string,
 * connects, runs one threat query and turns each outstanding row into a result value and a text
 * block. getRemoteData lists local SQL Server instance names, and getConfigurations offers a
 * default setup only when a Sophos registry key exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.SophosVAgent
{
    /// <summary>
    /// The agent takes two required parameters, usedDatabase and useWindowsAuthentication, and
    /// optional username and password; execute rejects the run if either required one is empty.
    /// </summary>
    [Agent("SophosVAgent", "52043403-6DEF-4cf3-85B6-34D33755BD2B", true, Author = "John Doe", Version = "1.0", CreateDate = "31.10.2010", Category = "Network")]
    public class SophosVAgent : GenericAgent
    {
        /// <summary>
        /// Default instance name that execute falls back to when usedDatabase is empty;
        /// SophosVirusFuncs keeps its own field with the same value, which getConfigurations uses
        /// as the default setting.
        /// </summary>
        public static string SQL_INSTANCE = "SOPHOS";

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SophosVAgent));

        /// <summary>
        /// One helper per agent object; its counters and message text persist between calls, so
        /// getSophosVirusInformation and getVirusInfoFromDataTable reset them at the start of each
        /// run.
        /// </summary>
        private SophosVirusFuncs funcs = new SophosVirusFuncs();

        /**
         * Our method to get the necessary data.
         */
        public override Result execute()
        {
            String instanzName;
            // The helper only goes on to the database while the state of this result is Good, and
            // each failure path below moves it to Unknown or ConfigError.
            Result result = new Result("main", 100, Guid);
            // Both usedDatabase and useWindowsAuthentication must be non-empty; otherwise the run
            // stops here with ConfigError and no summary value is added.
            if (no_arguments())
            {
                result.State = ResultState.ConfigError;
                return result;
            }
            try
            {
                instanzName = string.Empty;
                //Here we need the information if we connect with a username and password to Sophos or we use the windows auth.
                string username = string.Empty;
                string password = string.Empty;
                String dbServer = string.Empty;
                var useWindowsAuth = true;
                var instance = String.Empty;
                //we get here the instance which is used by the user or if it is not exisiting the standard!
                if (!isParameterEmpty("usedDatabase"))
                {
                    instance = Parameter["usedDatabase"];
                    instanzName = System.Net.Dns.GetHostName() + "\\" + instance;
                }
                else
                {
                    instanzName = System.Net.Dns.GetHostName() + "\\" + SQL_INSTANCE;
                }
                if (!isParameterEmpty("useWindowsAuthentication"))
                {
                    // TryParse sets useWindowsAuth to false when the text is not true or false in
                    // any casing, so a value such as "yes" switches to username and password
                    // authentication.
                    Boolean.TryParse(Parameter["useWindowsAuthentication"], out useWindowsAuth);
                }
                //do we have to use a user/passwordauth , then we get the pw and username!
                if (!useWindowsAuth)
                {
                    // Missing credentials stay empty strings here; the helper detects that and
                    // reports authMiss rather than failing at this point.
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }
                    if (!isParameterEmpty("password"))
                    {
                        password = Parameter["password"];
                    }
                }
                // The helper replaces the instance with the server found in the Sophos registry
                // whenever that entry is non-empty, so this argument only matters when the
                // registry gives no server.
                result = funcs.getSophosVirusInformation(instance, useWindowsAuth, username, password, result);
            }
            catch (Exception ex)
            {
                // Marks the run Unknown and overwrites any message with a fixed one, adding
                // unknownInitErr as a marker value.
                log4.Error("SOPHOS Virus init,", ex);
                result.State = ResultState.Unknown;
                result.Message = "--Unknown error occured during the initialisation of our Sophos check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            //set a summary value for an uptime overview!
            var summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }

        /**
         * Our method to get additional information about our system!
         */

        public override RemoteData getRemoteData(string information)
        {
            // Lists local SQL Server instance names and ignores the information argument.
            // Instances come from the InstalledInstances registry value first; WMI is queried only
            // when that yields none.
            var data = new RemoteData();
            RegistryKey rk = null;
            try
            {
                rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
                List<String> instanceList = new List<String>();
                if (rk != null)
                {
                    try
                    {
                        // InstalledInstances is a multi-string value; if it is absent GetValue
                        // gives null, the List constructor throws, and the empty catch leaves the
                        // list empty so the WMI path runs.
                        instanceList = new List<string>((String[])rk.GetValue("InstalledInstances"));
                    }
                    catch (Exception)
                    {
                    }
                }
                if (instanceList.Count <= 0)
                {

                    // Queries the ComputerManagement10 WMI namespace first and, if that throws,
                    // the ComputerManagement namespace; an error is set on the data only when both
                    // fail.
                    try
                    {
                        //For SQL 2008 and 2012
                        var wmiColl = new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement10").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'");
                        foreach (System.Management.ManagementObject obj in wmiColl)
                        {
                            // Named instances run as services called MSSQL$name, so stripping the
                            // prefix turns MSSQL$SOPHOS into SOPHOS; a service name without the
                            // prefix is kept as is.
                            instanceList.Add(obj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                        }
                    }
                    catch (Exception ex)
                    {

                        try
                        {
                            var wmiColl = new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'");
                            foreach (System.Management.ManagementObject obj in wmiColl)
                            {
                                instanceList.Add(obj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                            }
                        }
                        catch (Exception e)
                        {
                            // Both exception messages are logged together so the failure of each
                            // namespace is visible.
                            log4.Error(e.Message + " ||||" + ex.Message);
                            data.setError("Failed to receive database instances");
                        }
                    }

                }
                int c = 1;
                if (instanceList.Count > 0)
                {
                    foreach (String element in instanceList)
                    {
                        // Each instance name is added as a key with the text "1"; the names
                        // themselves are what the caller receives.
                        data.addValue(element, c.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing is wrapped on its own so an error there cannot stop the data from being
                // returned.
                try
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            return data;
        }


        /**
         * In this Method we return all possible Configurations, with all possible 
         * intervals!
         */
        public override List<AgentConfiguration> getConfigurations()
        {
            // Returns either an empty list or one default Sophos check, depending on whether a
            // Sophos key exists under HKLM.
            var configurations = new List<AgentConfiguration>();
            RegistryKey rk = null;
            RegistryKey local = null;
            try
            {
                local = Microsoft.Win32.Registry.LocalMachine;
                var os = new OSInformation();
                os.getOSVersionString(false);
                // On 64-bit systems the Sophos key is looked up under Wow6432Node, the 32-bit
                // registry view.
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    rk = local.OpenSubKey(@"SOFTWARE\Wow6432Node\Sophos", false);
                }
                else
                {
                    rk = local.OpenSubKey(@"SOFTWARE\Sophos", false);
                }
                if (rk != null)
                {
                    // The default configuration preselects the SOPHOS instance and Windows
                    // authentication, which together satisfy no_arguments so execute can run
                    // without further input.
                    var configStandard = new AgentConfiguration(AgentType, "Sophos Virus Check", 5);
                    configStandard.addSetting("usedDatabase", SophosVirusFuncs.SQL_INSTANCE);
                    configStandard.addSetting("useWindowsAuthentication", "true");
                    configurations.Add(configStandard);
                }
            }
            catch (Exception ex)
            {
                // Any registry error is logged and the list is returned empty.
                log4.Error("SophosVAgent isInstallable" + ex);
            }
            finally
            {
                try
                {
                    if (rk != null)
                    {
                        rk.Close();
                    }
                    if (local != null)
                    {
                        local.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
            return configurations;
        }




        /**
         * Json config
         */
        public bool no_arguments()
        {
            // True when either required parameter is empty; username and password are not checked
            // here because Windows authentication needs neither.
            return isParameterEmpty("usedDatabase") ||
                   isParameterEmpty("useWindowsAuthentication");
        }
    }

    /*
     * Our additional class which we used to get our virus information!
     */

    class SophosVirusFuncs
    {
        /// <summary>
        /// Instance name used as the default usedDatabase setting by getConfigurations.
        /// </summary>
        public static string SQL_INSTANCE = "SOPHOS";

        /// <summary>
        /// Logs under the agent's type, so helper messages share the agent's logger.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SophosVAgent));

        /*
            * 0--item not found (100); 1--Cleaned: delete failed (500); 2--Cleaned: move failed(510); 3--Cleaned: rename failed(520); 4--Cleaned: quarantined (377); 5--Cleaned: deleted (531);
            * 6--Cleaned: renamed (521);7--Cleaned: moved (511); 8--Cleaning failed (499); 9--Cleaned: cleanup scheduled (530); 10--Not connected to Enterprise Console (300);
            * 11--Subscription lacks anti-virus; 12--Cleaning (301); 13--Start of thread failed (400); 14--Enterprise Console might now be unable to process detections
            * (because of communications problems), or other internal error (start of scan failed); 15--Waiting; 16--Isolated: delete failed (530); 17--Isolated: quarantined
            * (385); 18--Not specified status (-1)
            *
            * By the way we filter all cleaned up virusses!
            */
        const string QUERY =
            "SELECT tb1.name  As Computer, tb2.FirstDetectedAt,tb2.ThreatType, tb2.ThreatName, tb2.FullFilePath, tb2.IsRebootRequired , tb2.OutStanding, tb2.Status FROM ComputersAndDeletedComputers AS tb1, ThreatInstancesAll AS tb2 WHERE tb2.ComputerID = tb1.ID and tb1.Managed =1 and  tb1.Deleted = 0 and tb2.Outstanding = 1 and (Status != 50 and Status != 600 and Status != 250) ORDER BY tb2.FirstDetectedAt DESC";

        /// <summary>
        /// Like QUERY but without the managed, not-deleted and status filters and without the
        /// ThreatType column, so it also returns rows for deleted or unmanaged computers.
        /// </summary>
        const string OLDER_VIRUS_QUERY =
            "SELECT tb1.name As Computer, tb2.FirstDetectedAt, tb2.ThreatName, tb2.FullFilePath, tb2.IsRebootRequired , tb2.OutStanding, tb2.Status FROM ComputersAndDeletedComputers AS tb1, ThreatInstancesAll AS tb2 WHERE tb2.ComputerID = tb1.ID and OutStanding = 1  ORDER BY tb2.FirstDetectedAt DESC";



        /*
         * Counters for our information!
         */
        private int handledThreats;
        /// <summary>
        /// infected counts the outstanding rows reported; handledThreats counts non-outstanding
        /// rows first detected more than 24 hours before the run.
        /// </summary>
        private int infected;

        /// <summary>
        /// Collects the text block for each outstanding infection; getSophosVirusInformation treats
        /// any text here as a detection, so it must be reset before each query.
        /// </summary>
        private System.Text.StringBuilder virusMsg = new System.Text.StringBuilder();


        /*
         * Our main method to get the additional information about our sophos virus check!
         * it uses a function to get the latest database installation information from the registry
         * and gets some information about the infections of the computers!
         */

        public Result getSophosVirusInformation(string dbServer, bool useWindowsAuth, string username, string password, Result result)
        {
            // Builds the result in steps that each run only while the state is still Good:
            // registry lookup, credential check, connection, query, then the summary. Every failed
            // step adds its own marker value (dbInfoMiss, authMiss, dbConFail, noVirInfo) and a
            // line to the message.
            var message = new System.Text.StringBuilder();
            message.AppendLine("Sophos Virus Overview");
            message.AppendLine("--------------------------------------------");
            // Reset so text left from an earlier run of the same helper is not reported again.
            virusMsg = new System.Text.StringBuilder();
            DatabaseManager dbManager = null;
            MsSql database = null;
            try
            {
                // Index 0 holds the database name and index 1 the server, both parsed from the
                // Sophos registry.
                var dbRegInformation = getCurrentSophoDBConfig();
                var dataSource = dbRegInformation[0];
                // Only an empty string is caught here; the state turns Unknown, so no connection
                // is attempted later.
                if (dataSource == string.Empty)
                {
                    //We need this registry information!
                    result.State = ResultState.Unknown;
                    message.AppendLine("--Latest database information was not available. Please contact support under support@monitoring.example");
                    result.addValue("dbInfoMiss", new ResultValue(ResultState.Unknown));
                }
                try
                {
                    // A server found in the registry overrides the dbServer argument, e.g. a
                    // registry value HOST1\SOPHOS replaces whatever instance the configuration
                    // named.
                    var registryDbServer = dbRegInformation[1];
                    if (!string.IsNullOrEmpty(registryDbServer))
                    {
                        dbServer = registryDbServer;
                    }
                }
                catch (Exception)
                {
                }
                /*
                 * As we accepted both methods we use for the sql server, we need to check if we have a username authentication to that db.
                 */
                if (!useWindowsAuth)
                {
                    // With SQL authentication both fields must be filled; either one being empty
                    // blocks the connection.
                    if (username == string.Empty || password == string.Empty)
                    {
                        result.State = ResultState.Unknown;
                        message.AppendLine(
                            "--Missing authentication data. If you use an sql based authentication we need a username and password entered!");
                        result.addValue("authMiss", new ResultValue(ResultState.Unknown));
                    }
                }
                if (result.State == ResultState.Good)
                {

                    // The final MsSql argument is true when either credential is empty and false
                    // when both are given, so under Windows authentication, where execute leaves
                    // both empty, it is true.
                    if (
                            username.Equals(string.Empty) || password.Equals(string.Empty)
                        )
                    {
                        database = new MsSql(dataSource, dbServer, 0, username, password, true);
                    }
                    else
                    {
                        database = new MsSql(dataSource, dbServer, 0, username, password, false);
                    }

                    dbManager = new DatabaseManager(database);
                    // IsConnected is checked after the call; a false value stops the query and
                    // reports dbConFail.
                    dbManager.dbConnect();
                    if (!dbManager.IsConnected)
                    {
                        result.State = ResultState.Unknown;
                        message.AppendLine("--Could not connect to the Sophos database");
                        result.addValue("dbConFail", new ResultValue(ResultState.Unknown));
                    }
                }
                // Reached only on the path without an exception, so whenever the later setValue
                // calls run with state Good this object exists.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Items);
            }
            catch (Exception ex)
            {
                log4.Error("SOPHOS Virus funcs,", ex);
                result.State = ResultState.Unknown;
                message.AppendLine("--Could not connect to the Sophos database");
                result.addValue("dbConFail", new ResultValue(ResultState.Unknown));
            }
            /*
             * Let's check if we have connected to the Sohpos database or we have failed!
             */
            if (result.State == ResultState.Good)
            {
                try
                {
                    //send our querry
                    DataTable virusTable = dbManager.sendSqlCommandV2(QUERY, false);
                    // A query error or a failed column cast inside the row loop surfaces in the
                    // catch below as noVirInfo with Unknown state.
                    result =  getVirusInfoFromDataTable(virusTable, result);
                }
                catch (Exception ex)
                {
                    log4.Error("Sophps virus info sql", ex);
                    result.addValue("noVirInfo", new ResultValue(ResultState.Unknown));
                    message.AppendLine("--An error has occured during the access of the Sophos Virus information!");
                    result.State = ResultState.Unknown;
                }
                if (result.State == ResultState.Good)
                {
                    // Both counters come from getVirusInfoFromDataTable, which resets them before
                    // counting.
                    message.AppendLine("Solved infections of the last 24 hours: " + handledThreats);
                    message.AppendLine();
                    ResultValue sVal = null;
                    // Any reported infection, whatever its status, turns the state Unknown; only
                    // an empty block keeps it Good and adds nuUnhInf.
                    if (virusMsg.ToString() != String.Empty)
                    {
                        message.AppendLine("--ERROR: Found virus infections: ");
                        message.AppendLine(virusMsg.ToString());
                        sVal = new ResultValue(ResultState.Unknown);
                        result.State = ResultState.Unknown;
                    }
                    else
                    {
                        message.AppendLine("--OK: No unhandled infections found!");
                        result.addValue("nuUnhInf", new ResultValue(ResultState.Good));
                        sVal = new ResultValue(ResultState.Good);
                    }
                    // The sumInfo value carries both counters, and the same numbers go into the
                    // measurement values as Infections and Handled(24h).
                    sVal.addValue("solved", handledThreats);
                    sVal.addValue("infected", infected);
                    result.addValue("sumInfo", sVal);
                    result.MeasurementValues.setValue("Infections", infected);
                    result.MeasurementValues.setValue("Handled(24h)", handledThreats);
                }
            }
            result.Message = message.ToString();
            return result;
        }


        /*
         * Our method to receive some virus information based on a datatable
         */
        private Result getVirusInfoFromDataTable(DataTable virusTabl, Result result)
        {
            // Counters restart at zero on each call; rows arrive newest first from QUERY, so the
            // text block lists the most recent detections first.
            infected = 0;
            handledThreats = 0;
            foreach (DataRow dataRow in virusTabl.Rows)
            {
                var computer = dataRow["Computer"].ToString();
                var threat = dataRow["ThreatName"].ToString();
                var path = dataRow["FullFilePath"].ToString();
                // Paths on shadow copy volumes are skipped entirely, matched case-insensitively,
                // and counted nowhere.
                if (path.ToLower().Contains("harddiskvolumeshadowcopy"))
                {
                    continue;
                }
                // Direct casts need non-null values of these types; a DBNull throws
                // InvalidCastException, which ends the loop and is handled by the caller as
                // noVirInfo.
                var date = ((DateTime) dataRow["FirstDetectedAt"]);
                var outStanding = ((Boolean) dataRow["Outstanding"]);
                var rebootRequired = ((Boolean) dataRow["IsRebootRequired"]);
                var status = ((int) dataRow["Status"]);
                
                // Rows not outstanding never reach the report; they add to handledThreats only
                // when first detected earlier than 24 hours before now, e.g. a row from 30 hours
                // ago counts and one from 2 hours ago does not.
                if (!(outStanding))
                {
                    //we must count the infection!
                    if (date < (System.DateTime.Now).AddHours(-24))
                    {
                        handledThreats++;
                    }
                    continue;
                }
                //ok if it is not a handled virus, we check the case!
                VirusStatus virStatus = (VirusStatus) status;
                // For an outstanding row every case leaves the switch through break, so each such
                // row is reported below.
                switch (virStatus)
                {
                    case VirusStatus.Solved:
                    case VirusStatus.Solved2:
                        break;
                    case VirusStatus.Blocked:
                        /**
                             * We skip this information because we don't need it if the
                             * virus isn't outstanding and the state is blocked
                             */
                        if (!outStanding)
                        {
                            handledThreats++;
                            continue;
                        }
                        break;
                    default:
                        break;
                }
                //the infection was not handled by sophos and is outstanding.
                virusMsg.AppendLine("--Client: " + computer + " with threat " + threat + " from " + date);
                virusMsg.AppendLine("---------File: " + path);
                virusMsg.AppendLine("---------State: " + virStatus);
                // Each infection becomes a ResultValue with Unknown state under the repeated key
                // threats, carrying the client, threat, shortened file, date and status name.
                var virusVal = new ResultValue(ResultState.Unknown);
                virusVal.addValue("client", computer);
                virusVal.addValue("threat", threat);
                virusVal.addValue("file", shortenFilePath(path));
                virusVal.addValue("date", date);
                virusVal.addValue("tState", virStatus.ToString());
                // rebReq and outstanding are only added when true, so their absence means false.
                if (rebootRequired)
                {
                    virusVal.addValue("rebReq", 1);
                    virusMsg.AppendLine("---------Reboot required!");
                }
                if (outStanding)
                {
                    virusVal.addValue("outstanding", 1);
                    virusMsg.AppendLine("---------Infection is outstanding!");
                }
                
                result.addValue("threats", virusVal);
                virusMsg.AppendLine();
                infected++;
            }

            return result;
        }

        /**
         * a funcion to shorten the file path we send to much information.
         */
        public string shortenFilePath(string path)
        {
            // Paths of up to 78 characters pass unchanged; longer ones keep the first and last 35
            // characters around (..), e.g. a 100-character path becomes 35 + 4 + 35 = 74
            // characters.
            if (path.Length > 78)
            {
                var pathLength = path.Length;
                var first = 35;
                var c1 = path.Substring(0, (first));
                var c3 = path.Substring(path.Length - 35);
                path = c1 + "(..)" + c3;
            }
            return path;
        }


        /**
         * funcion to return a string array with: 
         * [0] the used database
         * [1] the database server.
         * from the sophos registry informtation
         * would not instantiate the class as it is a helper class!
         */
        private String[] getCurrentSophoDBConfig()
        {
            // Reads the DatabaseConnectionMS connection string from the Sophos Management Tools
            // key and cuts out one key=value pair each for the database and the server. Array
            // entries that are never assigned stay null.
            var initialCatalog = string.Empty;
            var sourceInd = string.Empty;
            var dataSource = string.Empty;
            var dbConnectionMs = string.Empty;
            var dbServer = new String[2];
            RegistryKey rk = null;

            try
            {
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    // Opens the 64-bit view of HKLM and then the Wow6432Node path inside it.
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64) ;
                    rk = rk.OpenSubKey(@"SOFTWARE\Wow6432Node\Sophos\EE\Management Tools");
                    log4.Debug("in 64 bit registry path");
                }
                else
                {
                    rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sophos\EE\Management Tools");
                }
                if (rk != null)
                {
                    //ok we have to parse the values and return it as a String array!
                    log4.Debug("key is not null");
                    // If the value is missing, ToString on null throws and the catch below returns
                    // the array as filled so far.
                    dbConnectionMs = rk.GetValue("DatabaseConnectionMS").ToString();
                    log4.Debug("DbConnMS: " + dbConnectionMs);
                    // Each pair is cut from its keyword up to the next semicolon and the prefix is
                    // removed, e.g. Server=HOST1;Database=db1; gives db1 at index 0 and HOST1 at
                    // index 1.
                    if (dbConnectionMs.Contains("Initial Catalog"))
                    {
                        initialCatalog = dbConnectionMs.Remove(0, dbConnectionMs.IndexOf("Initial Catalog"));
                        // A pair must end with a semicolon; if it is last without one, IndexOf
                        // gives -1, Remove throws and the catch leaves this entry null.
                        initialCatalog = initialCatalog.Remove(initialCatalog.IndexOf(";"));
                        initialCatalog = initialCatalog.Replace("Initial Catalog=", "");
                        dbServer[0] = initialCatalog;
                    }
                    else
                    {
                        log4.Debug("does contain database");
                        // Initial Catalog and Database are alternative keywords for the same
                        // setting; if neither is present IndexOf returns -1 and Remove throws,
                        // ending the parsing.
                        initialCatalog = dbConnectionMs.Remove(0, dbConnectionMs.IndexOf("Database"));
                        initialCatalog = initialCatalog.Remove(initialCatalog.IndexOf(";"));
                        initialCatalog = initialCatalog.Replace("Database=", "");
                        dbServer[0] = initialCatalog;
                    }
                    //We need to check some things do we have an source or an server!
                    if (dbConnectionMs.Contains("Data Source"))
                    {
                        // Data Source and Server are alternative keywords for the same setting, so
                        // whichever is present is used.
                        sourceInd = dbConnectionMs.Remove(0, dbConnectionMs.IndexOf("Data Source"));
                        sourceInd = sourceInd.Remove(sourceInd.IndexOf(";"));
                        sourceInd = sourceInd.Replace("Data Source=", "");
                        dbServer[1] = sourceInd;
                    }
                    else
                    {
                        sourceInd = dbConnectionMs.Remove(0, dbConnectionMs.IndexOf("Server"));
                        sourceInd = sourceInd.Remove(sourceInd.IndexOf(";"));
                        sourceInd = sourceInd.Replace("Server=", "");
                        dbServer[1] = sourceInd;
                    }
                }
                else
                {
                    //we need to access the Database Installer part of the registry!
                    if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                    {
                        // Without the connection string, only the Instance value from the Database
                        // Installer key is used, and the database name at index 0 stays null.
                        rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Sophos\EE\Management Tools\Database Installer");
                    }
                    else
                    {
                        rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sophos\EE\Management Tools\Database Installer");
                    }
                    if (rk != null)
                    {
                        sourceInd = rk.GetValue("Instance").ToString();
                        dbServer[1] = sourceInd;
                    }
                    else
                    {
                        // Without either key the server entry is an empty string, which the caller
                        // treats as no override.
                        dbServer[1] = sourceInd;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Exception with db infos", ex);
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so they cannot stop the parsed array from being
                    // returned.
                    if (rk != null)
                    {
                        rk.Close();
                        rk = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            return dbServer;
        }
    }

    /*
     * We need some additional objects for our virus handeling!
     */
    public enum VirusStatus
    {
        /// <summary>
        /// Values mirror the numeric Status column; Solved, Solved2 and Access_OK equal the three
        /// statuses QUERY excludes, so outstanding rows with those values never reach the report.
        /// </summary>
        Blocked = 300,
        Solved = 50,
        Solved2 = 600,
        Access_OK = 250,
        NOT_POSSIBLE = 200,
    }
}
