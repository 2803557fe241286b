/*
 * Checks the health of an anti-virus management server by finding its install directory through
 * its Windows service, reading the database name and SQL server from its config files, and
 * querying that database. getManagementServerHealth resolves the connection and tests it. When a
 * remote server is reached with Windows authentication, it first logs on as the given account and
 * impersonates it. It then hands off to getAllInfoFromManagementServer, which runs one section
 * after another, each inside its own try block. All sections share the oldMessage text and the
 * result object, and any of them can set result.State to Error. getEndpoints follows the same
 * resolve, test and impersonate path but only returns machine names with their last signature
 * date.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Xml;

namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// Instances carry state between calls. oldMessage is rebuilt at the start of every health
    /// check. computers is loaded from Active Directory only while it is empty, so later calls on
    /// the same instance reuse the first load. DATABASE_NAME is overwritten whenever a database
    /// name is found in the config.
    /// </summary>
    class GDataManagementSrvHealthFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type rather than to this class, so entries from these
        /// checks go to the agent's own logger.
        /// </summary>
        private readonly static ILog log4 = LogManager.GetLogger(typeof(GDataManagementServerAgent));

        

#region SQL Strings


        /// <summary>
        /// These are the Win32 LogonUser arguments for an interactive logon with the default
        /// provider. Both impersonation paths, in the health check and in getEndpoints, pass them
        /// unchanged.
        /// </summary>
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        //GDATA SQL STRINGS
        private String DATABASE_NAME = "GDATA_AntiVirus_ManagementServer";
        /// <summary>
        /// This server is used only when neither config file yields a server name. Because it
        /// contains ".\", the connection-path test treats it as local, so it is never reached
        /// through impersonation.
        /// </summary>
        private string DATABASE_SERVER = @".\GDATASQLSRV2K8";

        //V12 and above
        private const string MANGEMENT_SERVER_INFO = "SELECT  ID,Name,ServerType,LastAccess,ProgramVersion,ProgramUpdateDate,ProgramUpdateState,Engine1Version,Engine2Version,ClientUpdateVersion FROM [dbo].[mms] where ServerType = 0";
        //V15
        private const string MANGEMENT_SERVER_INFO_UTC = "SELECT  ID,Name,ServerType,LastAccessUtc,ProgramVersion,ProgramUpdateDate,ProgramUpdateState,Engine1Version,Engine2Version,ClientUpdateVersion FROM [dbo].[mms] where ServerType = 0";

        //V12 and above
        private const String SUB_MANAGEMENT_SERVERS = "SELECT  ID,Name,ServerType,LastAccess,ProgramVersion,ProgramUpdateDate,ProgramUpdateState,Engine1Version,Engine2Version,ClientUpdateVersion FROM [dbo].[mms] where ServerType = 1";
        //V15
        private const String SUB_MANAGEMENT_SERVERS_UTC = "SELECT  ID,Name,ServerType,LastAccessUtc,ProgramVersion,ProgramUpdateDate,ProgramUpdateState,Engine1Version,Engine2Version,ClientUpdateVersion FROM [dbo].[mms] where ServerType = 1";

        //V12 and above
        private const String CLIENT_NAME = "Select MachineName,SigsUpToDate FROM[dbo].[client] where MachineName NOT LIKE  '%~::%'";
        //V15 and above
        private const String CLIENT_NG_NAME = "Select ng.MachineName,c.SigsUpToDate FROM [dbo].[client] as c left join [dbo].[netgroup] as ng on ng.id = c.NetgroupId where ng.MachineName NOT LIKE  '%~::%' and ng.PlatformID = 2 AND ng.Node != 3";

        //V12 and above
        private const String CLIENT_INFO = "Select MachineName,LastAccess,Engine1Version,Engine2Version,SigUpdateDate,PgmUpdateDate,SigsUpToDate FROM[dbo].[client] where MachineName NOT LIKE  '%~::%'";
        //V15 and above
        private const String CLIENT_NG_INFO = "Select ng.MachineName,ng.OSProductType,ng.Comment,c.LastAccess,c.Engine1Version,c.Engine2Version,c.SigUpdateDate,c.PgmUpdateDate,c.SigsUpToDate FROM [dbo].[client] as c left join [dbo].[netgroup] as ng on ng.id = c.NetgroupId where ng.MachineName NOT LIKE  '%~::%' and ng.PlatformID = 2 AND ng.Node != 3";
        //V12 and above
        private const String CLIENT_INFO_UTC = "Select MachineName,LastAccessUtc,Engine1Version,Engine2Version,SigUpdateDate,PgmUpdateDate,SigsUpToDate FROM[dbo].[client] where MachineName NOT LIKE  '%~::%'";
        //V15 and above
        private const String CLIENT_NG_INFO_UTC = "Select ng.MachineName,ng.OSProductType,ng.Comment,c.LastAccessUtc,c.Engine1Version,c.Engine2Version,c.SigUpdateDate,c.PgmUpdateDate,c.SigsUpToDate FROM [dbo].[client] as c left join [dbo].[netgroup] as ng on ng.id = c.NetgroupId where ng.MachineName NOT LIKE  '%~::%' and ng.PlatformID = 2 AND ng.Node != 3";
        /// <summary>
        /// Lists every device identity joined to its netgroup row. The not-authorized section keeps
        /// only rows whose Node reads "2" and whose Enabled value prints as "False".
        /// </summary>
        private const string CLIENT_NG_UNAUTHORIZED = "Select ng.ID,ng.Node,ng.MachineName, di.Enabled FROM [dbo].[deviceidentity] as di left join [dbo].[netgroup] as ng on ng.id = di.NetgroupId";
        //V12 and above
        private const string VIRUS_DB_OR_CLIENT_DB_CORRUPT = "Select distinct r.FileName,r.MachineName,r.Date,r.State,r.Error,r.Sender,c.Engine1Date,c.Engine2Date from report as r,client as c  where c.MachineName like r.MachineName and r.Error = 17 or r.Error = 19";

        //V12 and above
        private const string GET_LATEST_DETECTION_FOR_CLIENTS = "SELECT ID,MachineName,Date,FileName,VirusName,Sender,State,QuarFile,Error,ArchiveName,UserName,ExtendedData,IsReportRead FROM  ( Select ID,MachineName,Date,FileName,VirusName,Sender,State,QuarFile,Error,ArchiveName,UserName,ExtendedData,IsReportRead,ROW_NUMBER() over(partition by MachineName order by Date desc ) as rn  from dbo.report where ParentReportID is null or ParentReportID = 0) as REPORT where  (Date > dateadd(month, -1, GETDATE()) )";
        //V12 and above
        private const String LICENSE_INFO = "Select Value0,Value1,Value2,Value3,Value8  FROM [dbo].[server] where Parameter = 'IUpLic'";
        //V12 and above
        private const String LASTUPDATE_INFO = "Select Value0,Value1,Value2,Value3,Value4  FROM [dbo].[server] where Parameter = 'IUpPerAVC'";

        /// <summary>
        /// Finds the netgroup node whose children are the self-activated machines. Only the ID of
        /// the first returned row is used.
        /// </summary>
        private const String FIND_SELF_ACTIVATED_NODE = "Select ID,MachineName,Node from [dbo].[netgroup] where Node = 11 and MachineName = 'SelfActivated'";
        /// <summary>
        /// The {0} placeholder is filled by String.Format with the integer ID read from
        /// FIND_SELF_ACTIVATED_NODE, so the composed WHERE clause only ever holds a number.
        /// </summary>
        private const String FIND_NOT_AUTHORIZED_CLIENTS = "Select ID,Node,MachineName,ParentID from [dbo].[netgroup] where ParentID = {0}";

        #endregion

        /// <summary>
        /// This is the human-readable report. getManagementServerHealth replaces it and writes the
        /// header. getAllInfoFromManagementServer appends one block per section, and the finished
        /// text is copied into result.Message at the very end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Maps an Active Directory computer name to true when that machine is a server. Name
        /// lookups are exact dictionary matches. A name missing from the map falls back to a live
        /// directory query for that single machine.
        /// </summary>
        Dictionary<string, bool> computers = new Dictionary<string, bool>();

        /// <summary>
        /// SetLastError = true keeps the Win32 error code of a failed logon, so
        /// Marshal.GetLastWin32Error can put it into the message and the credErr value.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]

        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// This is the entry point. treshSrv and treshClient are ages in days for servers and
        /// workstations, maxFailedClients is a percentage, and minLicenseDays set to -1 skips the
        /// license part. Data is collected only while result.State is still OK after the install
        /// and connection checks. A result that arrives in any other state therefore returns with
        /// just the header text and whatever error lines those checks added.
        /// </summary>
        public Result getManagementServerHealth(string username, string password, string domain, int maxFailedClients, bool ignoreVSSDetections, bool ignoreClientDetailed, int treshSrv, int treshClient, int minLicenseDays, bool useWindowsAuth, bool ignoreVirusPart, bool reportClientsNotAuth, bool ignoreReadReports, String ignoredEndpoints, IContainerLink link, Result result)
        {          
            // This starts out as a status-only measurement. The license section replaces it with a
            // COUNT measurement of allowed versus active clients when license rows exist.
            result.MeasurementValues =  new MeasurementValues(MeasurementUnit.STATUS);

            String sqlInstance = String.Empty;
            String dbServer = String.Empty;
            // A fresh builder on every call keeps text from an earlier run on the same instance
            // out of this report.
            oldMessage = new StringBuilder();

            oldMessage.AppendLine("GDATA Management Server Overview");
            oldMessage.AppendLine("------------------------------------");

            try
            {
                // An empty install path sends control to the not-installed branch. An exception
                // thrown while looking up the service lands in the catch below, which reports the
                // same notInstalled key with a slightly different message.
                if (findGDATAPath() != String.Empty)
                {              
                    // The database name taken from the config is what the connection test and the
                    // data collection receive. When nothing is found, that value stays empty and
                    // is still passed on as is.
                    sqlInstance = getSqlServerInstance();
                    if (sqlInstance != String.Empty)
                    {
                        DATABASE_NAME = sqlInstance;
                    }

                    dbServer = getSqlDatabaseServer();

                    // When neither config file names a server, the built-in local instance is
                    // used.
                    if (dbServer == String.Empty)
                    {
                        dbServer = DATABASE_SERVER;   
                    }

                    //check login
                    if (!isDBConnectionPossible(sqlInstance, dbServer, username, password, domain, useWindowsAuth))
                    {
                        // Setting Error here is what stops the data-collection block below from
                        // running, so a failed test connection yields only this line and the
                        // dbConFail value.
                        result.State = ResultState.Error;
                        result.addValue("dbConFail", new ResultValue(ResultState.Error));
                        oldMessage.AppendLine("No connection to the GDATA Database possible! Please check your entered credentials and make sure they can access the database of GDATA");
                    }

                }
                else
                {
                    result.State = ResultState.Error;
                    result.addValue("notInstalled", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("No GDATA Management server installation found. Please contact our support!");
                }
            }
            catch (Exception ex)
            {
                // Any failure while resolving the path or the config lands here and is reported as
                // a missing installation.
                log4.Error("GDataManagementSrvHealth, init path and stuff", ex);
                result.State = ResultState.Error;
                result.addValue("notInstalled", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("No GDATA Management server installation found (or necessary database information) . Please contact our support!");
            }

            //end check installation
            if (result.State == ResultState.OK)
            {
                try
                {
                    // Active Directory is loaded only on the first call of an instance. Later
                    // calls reuse the cached map, even if computers were added to the directory
                    // since.
                    if (computers.Count == 0)
                    {
                        ActiveDirectory.Instance.loadClientInfoFromAD();
                        computers = ActiveDirectory.Instance.ComputerList;
                    }

                    // No impersonation is needed when the server name equals this host
                    // (case-insensitive), when it contains ".\" as a local named instance does, or
                    // when SQL authentication is used. For example, "dbhost\inst" with Windows
                    // authentication on another machine takes the impersonation branch, while
                    // ".\inst" never does.
                    if (dbServer.ToLower() == Dns.GetHostName().ToLower() || dbServer.Contains(@".\") || !useWindowsAuth)
                    {
                        result = getAllInfoFromManagementServer(dbServer, sqlInstance, maxFailedClients, ignoreVSSDetections, ignoreClientDetailed, treshSrv, treshClient, minLicenseDays, username, password, useWindowsAuth, ignoreVirusPart, reportClientsNotAuth, ignoreReadReports, ignoredEndpoints, link, result);
                    }
                    else
                    {
                        SafeTokenHandle safeTokenHandle;
                        // An interactive logon of the given account produces a token.
                        // Impersonating that token makes the integrated-security connection to the
                        // remote SQL server run as that account instead of as the agent's service
                        // account.
                        bool returnValue = LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);

                        if (false == returnValue)
                        {
                            //Logon failed
                            result.State = ResultState.Error;
                            // The error code read here is the one the SetLastError import saved
                            // from the failed LogonUser call. Both reads feed the message and the
                            // lastWin32 value.
                            oldMessage.AppendLine("Login with given credentials failes with Code " + Marshal.GetLastWin32Error().ToString());
                            ResultValue val = new ResultValue(ResultState.Error);
                            val.addValue("lastWin32", Marshal.GetLastWin32Error().ToString());
                            result.addValue("credErr", val);
                        }
                        else
                        {
                            // Collection runs only inside the using block. Disposing the
                            // impersonation context when the block exits returns the thread to its
                            // original identity, even if collection throws.
                            using (WindowsImpersonationContext impersonatedUser = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()).Impersonate())
                            {
                                // Logon succeded.
                                result = getAllInfoFromManagementServer(dbServer, sqlInstance, maxFailedClients, ignoreVSSDetections, ignoreClientDetailed, treshSrv, treshClient, minLicenseDays, username, password, useWindowsAuth, ignoreVirusPart, reportClientsNotAuth, ignoreReadReports, ignoredEndpoints, link, result);
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    // An unexpected exception here is logged and sets the error state.
                    log4.Error("GDATA Management Server ex, unknown", ex);
                    // This catch handles anything thrown by the Active Directory load, the logon
                    // or the collection itself, so one unexpected error still produces a message
                    // and an Error state.
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--An error has occured during the access of the Management Server information!");
                }

            }

            // Every section writes only to oldMessage, so this single copy is what puts the full
            // report on the result.
            result.Message = this.oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Runs the report sections in a fixed order: server versions with local services,
        /// sub-servers, client signature age, virus detections, unauthorized clients, then
        /// licenses. Each section has its own try block, so a failing query drops only that
        /// section's output. Every section appends to oldMessage and adds keyed values to result.
        /// The database connection is closed at the end.
        /// </summary>
        private Result getAllInfoFromManagementServer(string dbServer, string sqlDB, int maxFailedClients, bool ignoreVSSDetections, bool showDetail, int treshSrv, int treshClient, int minLicenseDays, string username, string password, bool useWindowsAuth, bool ignoreVirusPart, bool reportClientsNotAuth, bool ignoreReadReports, string ignoredEndpointsRAW, IContainerLink link, Result result)
        {
            // The raw ignore list is parsed once up front. Each client name is later matched
            // against it with List.Contains, which is an exact, case-sensitive comparison.
            List<string> ignoredEndpoints = OCCRemoteListParser.parseRemoteList(ignoredEndpointsRAW);    

            DatabaseManager manager = null;
            MsSql dbInstance = null;

            try
            {
                if (useWindowsAuth)
                {
                    // With Windows authentication no user or password is passed and the last flag
                    // is set. This matches the local connection that isDBConnectionPossible
                    // builds, so the identity in effect is the thread's, which may be the
                    // impersonated one.
                    dbInstance = new MsSql(sqlDB, dbServer, 0, "", "", true);
                }
                else
                {
                    dbInstance = new MsSql(sqlDB, dbServer, 0, username, password, false);
                }

                manager = new DatabaseManager(dbInstance);
                manager.dbConnect();
            }
            catch (Exception ex)
            {
                // A connect failure is logged and marked with dbConFail. Execution still continues
                // to the IsConnected check below.
                log4.Error("GDATA Mangement Server all info, connect", ex);
                result.State = ResultState.Error;
                result.addValue("dbConFail", new ResultValue(ResultState.Error));
                oldMessage.AppendLine("No connection to the GDATA Database possible! Please check your entered credentials and make sure they can access the database of GDATA");
            }

            // All report sections depend on a live connection. When the connection failed, the
            // method returns the result with only the connection error added.
            if (manager.IsConnected)
            {

                // "none" is what the message and values show for any engine or client version
                // column that is null in every row.
                string version = String.Empty;
                DateTime lastUpdateMMS = DateTime.MinValue;
                String engineA = "none";
                String engineB = "none";
                String clientVersion = "none";


                try
                {
                    DataTable table = null;
                    bool usingUtc = false;
                    // The query that uses the LastAccess column is tried first. If it throws
                    // because that column does not exist, the same query is retried with
                    // LastAccessUtc, and usingUtc records which column the rows must be read from.
                    try
                    {
                        table = manager.sendSqlCommandV2(MANGEMENT_SERVER_INFO, false);
                    }catch(Exception)
                    {
                        log4.Debug("Could not perform standard query MANGEMENT_SERVER_INFO, using fallback MANGEMENT_SERVER_INFO_UTC");
                        table = manager.sendSqlCommandV2(MANGEMENT_SERVER_INFO_UTC, false);
                        usingUtc = true;
                    }
                    // Every row overwrites the same locals, so if more than one main server row
                    // exists, the values from the last row are the ones reported.
                    foreach (DataRow row in table.Rows)
                    {
                        version = row["ProgramVersion"].ToString();
                        if (!usingUtc)
                        {
                            // A null or non-DateTime LastAccess leaves lastUpdateMMS at
                            // DateTime.MinValue. That value always fails the age check below
                            // unless the IUpPerAVC row supplies a time.
                            try
                            {
                                lastUpdateMMS = (DateTime)row["LastAccess"];
                            }
                            catch (Exception ) { }
                        }
                        else
                        {
                            try
                            {
                                //V15 addition
                                lastUpdateMMS = (DateTime)row["LastAccessUtc"];
                            }
                            catch (Exception) { }
                        }

                        if (!row.IsNull("Engine1Version"))
                        {
                            engineA = row["Engine1Version"].ToString();
                        }

                        if (!row.IsNull("Engine2Version"))
                        {
                            engineB = row["Engine2Version"].ToString();
                        }

                        if (!row.IsNull("ProgramUpdateState"))
                        {
                            int ProgramUpdateState = Int32.Parse(row["ProgramUpdateState"].ToString());
                        }

                        if (!row.IsNull("ClientUpdateVersion"))
                        {
                            clientVersion = row["ClientUpdateVersion"].ToString();
                        }
                    }


                    // The IUpPerAVC row's Value4 is parsed as a 14-digit yyyyMMddHHmmss value with
                    // the invariant culture. When it parses, it replaces the time read from the
                    // mms table. A missing row or an unparsable value keeps the mms-table time and
                    // is logged only at debug level.
                    try
                    {
                        DataTable internalStuff = manager.sendSqlCommandV2(LASTUPDATE_INFO, false);
                        foreach (DataRow row in internalStuff.Rows)
                        {
                            DateTime trLUMMS = DateTime.ParseExact(row["Value4"].ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                            if (trLUMMS != DateTime.MinValue)
                            {
                                lastUpdateMMS = trLUMMS;
                            }
                        }
                    }
                    catch (Exception te)
                    {
                        log4.Debug("GDATA IUpd pars failed", te);
                    }

                    ResultValue innerResultUpdateValue = null;
                    bool warning = false;

                    oldMessage.AppendLine(" -Version: " + version);
                    // The last update must lie within treshSrv days of now. For example, with
                    // treshSrv = 3 and a last update four days ago, the ERROR line is written and
                    // warning is set, which turns the mMMSInfo value and result.State to Error
                    // further down.
                    if (lastUpdateMMS < DateTime.Now.AddDays(-treshSrv))
                    {
                        oldMessage.AppendLine(" - ERROR: Last update " + lastUpdateMMS.ToString() + " ( is older than " + treshSrv + " days )");
                        warning = true;
                    }
                    else
                    {

                        oldMessage.AppendLine(" - Last update: " + lastUpdateMMS.ToString());
                    }

                    oldMessage.AppendLine(" - Version Engine A: " + engineA);
                    oldMessage.AppendLine(" - Version Engine B: " + engineB);

                    // Both engine strings are parsed only so that a malformed version string shows
                    // up in the log. The parsed numbers are not stored, and a parse failure does
                    // not change the result.
                    try
                    {
                        //The Virus Database versions
                        parseMMSVersionFromString(engineA);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("GDATA Management Health funcs MMS parsing Engine 1", ex);
                    }

                    try
                    {
                        //The Virus Database versions
                        parseMMSVersionFromString(engineB);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("GDATA Management Health funcs MMS parsing Engine 2", ex);
                    }

                    try
                    {
                        // The online update check runs through the container link. Any exception
                        // it throws is logged and leaves the result untouched.
                        GDATA_OnlineInfo olInfo = new GDATA_OnlineInfo();
                        olInfo.checkForUpdates(link);
                    }catch(Exception ex)
                    {
                        log4.Error("GDATA onlineInfo call errpr", ex);
                    }

                    // warning comes only from the age check above. The parsed engine versions and
                    // the online check have no effect on this state.
                    if (warning)
                    {
                        result.State = ResultState.Error;
                        innerResultUpdateValue = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        innerResultUpdateValue = new ResultValue(ResultState.OK);
                    }

                    // The mMMSInfo value always carries all five fields, including "none"
                    // placeholders, whether its state is OK or Error.
                    innerResultUpdateValue.addValue("version", version);
                    innerResultUpdateValue.addValue("engineA", engineA);
                    innerResultUpdateValue.addValue("engineB", engineB);
                    innerResultUpdateValue.addValue("lastUpdate", lastUpdateMMS.ToString());
                    innerResultUpdateValue.addValue("clientVers", clientVersion);
                    result.addValue("mMMSInfo", innerResultUpdateValue);

                    // The service check lists automatic services matched by both display-name
                    // spellings, then narrows them again with a lower-case display-name test. Only
                    // services whose extended startup type is "automatic" are counted, and each
                    // counted service that is not running sets result.State to Error.
                    try
                    {
                        oldMessage.AppendLine("");
                        oldMessage.AppendLine("Service Health");
                        oldMessage.AppendLine("-----------------------------------------");

                        List<ResultValue> resultValuesServices = new List<ResultValue>();
                        int runningServices = 0;
                        List<string> parameter = new List<string>();
                        parameter.Add("g data");
                        parameter.Add("G Data");
                        List<ServiceController> gdataServices = Helpers.ServiceInfo.Services.getAutomaticServices(parameter, true);
                        foreach (ServiceController sc in gdataServices)
                        {
                            if (sc.DisplayName.ToLower().Contains("g data"))
                            {
                                if (sc.ServiceName == "GD_SetupService_CLI" || sc.ServiceName == "GD_SetupService_MMS")
                                {
                                    //this is a scheduled task and we do not have to check it
                                    continue;
                                }
                                ServiceControllerEx mysc = new ServiceControllerEx(sc.ServiceName);
                                // Services with any other startup type are left out of both the
                                // running count and the item list, so they cannot trigger the
                                // error overview.
                                if (mysc.StartupType.ToLower().Equals("automatic"))
                                {
                                    ResultValue innerResultValue = null;
                                    if (sc.Status != ServiceControllerStatus.Running)
                                    {
                                        innerResultValue = new ResultValue(ResultState.Error);
                                        result.State = ResultState.Error;
                                        oldMessage.AppendLine("--Service " + sc.DisplayName + " has a bad state: " + sc.Status.ToString());
                                    }
                                    else
                                    {
                                        runningServices++;
                                        innerResultValue = new ResultValue(ResultState.OK);
                                    }

                                    innerResultValue.addValue("svcName", sc.ServiceName);
                                    innerResultValue.addValue("dispName", sc.DisplayName);
                                    innerResultValue.addValue("svcState", sc.Status.ToString());
                                    resultValuesServices.Add(innerResultValue);
                                }
                            }
                            sc.Close();
                            sc.Dispose();
                        }

                        ResultValue svcOVVal = null;

                        // The overview is Error when fewer counted services run than were found.
                        // For example, 5 counted and 4 running gives Error with startCnt 4.
                        // result.State was already set to Error inside the loop for the stopped
                        // service.
                        if (runningServices != resultValuesServices.Count)
                        {
                            svcOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            svcOVVal = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine("All needed services are running!");
                        }
                        svcOVVal.addValue("startCnt", runningServices);
                        // Every per-service value is attached to the overview under the same items
                        // key, in the order the services were listed.
                        resultValuesServices.ForEach(delegate(ResultValue item)
                        {
                            svcOVVal.addValue("items", item);
                            return;
                        });

                        result.addValue("svcInfo", svcOVVal);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("GDATA Update Health, serviceInfo", ex);
                        oldMessage.AppendLine("No further information available");
                        result.State = ResultState.Error;
                        result.addValue("noSvcInfo", new ResultValue(ResultState.Error));
                    }

                }
                catch (Exception ex)
                {
                    // This catch covers the main server query and any failure outside the inner
                    // try blocks. It marks the result with noMMSInfo but lets the later sections
                    // still run.
                    log4.Error("GDATA Management Server info sql", ex);
                    result.addValue("noMMSInfo", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--An error has occured during the access of the Management Server information!");
                    result.State = ResultState.Error;
                }


                // The sub-server section uses the same fallback to LastAccessUtc as the main
                // server query. Failures here are swallowed without a log entry or state change,
                // so the section is simply missing from the report.
                try
                {
                    DataTable table = null;
                    bool usingUtc = false;
                    try
                    {
                        table = manager.sendSqlCommandV2(SUB_MANAGEMENT_SERVERS, false);
                    }
                    catch (Exception)
                    {
                        log4.Debug("Could not work with SUB_MANAGEMENT_SERVERS, trying SUB_MANAGEMENT_SERVERS_UTC");
                        table = manager.sendSqlCommandV2(SUB_MANAGEMENT_SERVERS_UTC, false);
                        usingUtc = true;
                    }

                    // The Sub-MMS header is written only when at least one sub-server row exists,
                    // so installs without sub-servers show no empty heading.
                    if (table.Rows.Count > 0)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Sub-MMS Information");
                    }

                    List<ResultValue> resultValuesServices = new List<ResultValue>();
                    int runningServices = 0;
                    foreach (DataRow row in table.Rows)
                    {
                        ResultValue resultTmp = null;
                        string Name = row["Name"].ToString();
                        DateTime LastAccessTime = DateTime.MinValue;
                        if (!usingUtc)
                        {
                            try
                            {
                                LastAccessTime = (DateTime)row["LastAccess"];
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            try
                            {
                                LastAccessTime = (DateTime)row["LastAccessUtc"];
                            }
                            catch (Exception) { }
                        }
                        oldMessage.AppendLine("--Name: " + Name);
                        // Sub-servers use a fixed 48-hour window, not treshSrv. A sub-server last
                        // seen 50 hours ago is an error, while one seen 47 hours ago counts toward
                        // succCnt. A missing time stays MinValue and always counts as an error.
                        if (LastAccessTime < DateTime.Now.AddHours(-48))
                        {
                            oldMessage.AppendLine(" - ERROR: Last update " + LastAccessTime.ToString() + " ( is older than 48 hours )");
                            resultTmp = new ResultValue(ResultState.Error);
                            result.State = ResultState.Error;
                        }
                        else
                        {
                            runningServices++;
                            resultTmp = new ResultValue(ResultState.OK);
                            oldMessage.AppendLine(" - Last update: " + LastAccessTime.ToString());
                        }
                        resultTmp.addValue("lastUpdate", LastAccessTime.ToString());
                        resultTmp.addValue("name", Name.ToString());
                        resultValuesServices.Add(resultTmp);
                    }

                    // The subMMSs overview is added only when there are sub-servers. Its state is
                    // Error as soon as any one of them is stale.
                    if (resultValuesServices.Count > 0)
                    {
                        ResultValue subMMSOVVal = null;
                        if (runningServices != resultValuesServices.Count)
                        {
                            result.State = ResultState.Error;
                            subMMSOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            subMMSOVVal = new ResultValue(ResultState.OK);
                        }
                        subMMSOVVal.addValue("succCnt", runningServices);
                        resultValuesServices.ForEach(delegate(ResultValue item)
                        {
                            subMMSOVVal.addValue("items", item);
                            return;
                        });
                        result.addValue("subMMSs", subMMSOVVal);
                    }
                }
                catch (Exception)
                {
                }
                //START:update
                string allClients = string.Empty;

               

                // This section finds servers and workstations whose signatures are older than
                // treshSrv or treshClient days. Servers fail on any stale machine. Workstations
                // fail only when the stale share exceeds maxFailedClients percent.
                try
                {
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Update Overview");
                    oldMessage.AppendLine("------------------------------------");
                    DataTable table = null;
                    bool usingUtc=false;
                    bool oldScheme = false;
                    // Four queries are tried in turn: netgroup join with LastAccess, client table
                    // with LastAccess, netgroup join with LastAccessUtc, and client table with
                    // LastAccessUtc. oldScheme marks the client-table forms, which lack
                    // OSProductType, so server detection must fall back to Active Directory.
                    try
                    {
                        table = manager.sendSqlCommandV2(CLIENT_NG_INFO, false);
                    }catch(Exception)
                    {
                        try
                        {
                            table = manager.sendSqlCommandV2(CLIENT_INFO, false);
                            oldScheme = true;
                        }catch(Exception)
                        {
                            log4.Debug("Trying UTC variants");
                            
                            try
                            {
                                //still working with netgroup, but using UTC time
                                table = manager.sendSqlCommandV2(CLIENT_NG_INFO_UTC, false);
                                usingUtc = true;
                            }
                            catch (Exception)
                            {
                                //need old school, utc too
                                table = manager.sendSqlCommandV2(CLIENT_INFO_UTC, false);
                                oldScheme = true;
                                usingUtc = true;
                            }
                        }                          
                    }
                    int cCount = table.Rows.Count;
                    GDATAClient tmpClient = null;

                    List<GDATAClient> clientsOutOfDate = new List<GDATAClient>();
                    List<GDATAClient> serverOutOfDate = new List<GDATAClient>();
                    List<GDATAClient> clients = new List<GDATAClient>();

                    foreach (DataRow row in table.Rows)
                    {
                        //update and license information
                        DateTime engineADate = DateTime.MinValue;
                        DateTime engineBDate = DateTime.MinValue;
                        string engineAString = String.Empty;
                        string engineBString = String.Empty;
                        DateTime lastAccess = DateTime.MinValue;
                        DateTime lastSuccessfullUpdate = DateTime.MinValue;
                        int ostype = -1;
                        string comment = string.Empty;
    
                        string name = row["MachineName"].ToString();
                        if (!row.IsNull("Engine1Version"))
                            engineAString = row["Engine1Version"].ToString();
                        if (!row.IsNull("Engine2Version"))
                            engineBString = row["Engine2Version"].ToString();
                        if (!row.IsNull("SigUpdateDate"))
                            engineADate = (DateTime)row["SigUpdateDate"];
                        if (!row.IsNull("PgmUpdateDate"))
                            engineBDate = (DateTime)row["PgmUpdateDate"];
                        if (!usingUtc)
                        {
                            if(!row.IsNull("LastAccess"))
                                lastAccess = (DateTime)row["LastAccess"];
                        }
                        else
                        {
                            if (!row.IsNull("LastAccessUtc"))
                                lastAccess = (DateTime)row["LastAccessUtc"];
                        }
                        if (!row.IsNull("SigsUpToDate"))
                            lastSuccessfullUpdate = (DateTime)row["SigsUpToDate"];
                        // The Columns.Contains checks let the same loop read the client-table
                        // queries, which have no OSProductType or Comment columns. For those rows
                        // ostype stays -1, meaning unknown, and comment stays empty.
                        if (table.Columns.Contains("OSProductType") && !row.IsNull("OSProductType"))
                            ostype = (int)row["OSProductType"];
                        if (table.Columns.Contains("Comment") && !row.IsNull("Comment"))
                            comment = row["Comment"].ToString();

                        tmpClient = new GDATAClient();
                        tmpClient.EngineA = engineAString;
                        tmpClient.EngineADate = engineADate;
                        tmpClient.EngineB = engineBString;
                        tmpClient.EngineBDate = engineBDate;
                        tmpClient.LastAccess = lastAccess;
                        tmpClient.LastSuccessfullUpdate = lastSuccessfullUpdate;
                        tmpClient.OsType = ostype;
                        tmpClient.Name = name;
                        tmpClient.Comment = comment;

                        // Duplicates are filtered through GDATAClient's own equality, since a new
                        // object is built for every row.
                        if (!clients.Contains(tmpClient))
                        {
                            clients.Add(tmpClient);
                        }

                        // Builds a comma-joined list of names. The trailing comma is removed after
                        // the loop, so "a,b," becomes "a,b".
                        allClients = allClients + name + ",";

                    }//for

                    try
                    {
                        if (allClients.EndsWith(","))
                        {
                            allClients = allClients.Substring(0, allClients.Length - 1);
                        }
                    }
                    catch (Exception e) { }

                    //end Update
                    int serverCount = 0;
                    // Counts every client not on the ignore list. Server and workstation totals
                    // are derived from this count, and ignored clients appear in neither.
                    int countWOSpecials = 0;
                    foreach (GDATAClient client in clients)
                    {
                        if (!ignoredEndpoints.Contains(client.Name))
                        {
                            countWOSpecials++;
                            // A client with usable engine strings is classified in this branch. A
                            // client with an empty engine string or " ()" goes to the else branch,
                            // which asks Active Directory directly. Both branches then apply the
                            // same age thresholds.
                            if (!client.EngineA.Equals(String.Empty) && !client.EngineB.Equals(String.Empty) && !client.EngineA.Equals(" ()") && !client.EngineB.Equals(" ()"))
                            {
                                try
                                {
                                    // parseVersionFromString takes the text after the first space.
                                    // For example, "AVA 25.1" yields 25.1, while "AVA" alone
                                    // throws. The continue on failure still leaves the client in
                                    // countWOSpecials but never classifies it, so it lowers
                                    // neither total and is never reported stale.
                                    parseVersionFromString(client.EngineA);
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("GDATA Update Health funcs Client parsing Engine 1", ex);
                                    continue;
                                }
                                try
                                {
                                    parseVersionFromString(client.EngineB);
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("GDATA Update Health funcs Client parsing Engine 2", ex);
                                    continue;
                                }


                                bool isServ = false;
                                // The OS product type from netgroup is used when the row has one:
                                // values 2 and 3 count as servers. Client-table rows, or rows with
                                // type -1, rely on the cached directory map first and a single
                                // directory query second.
                                if (oldScheme || client.OsType == -1)
                                {
                                    if (computers.ContainsKey(client.Name))
                                    {
                                        isServ = computers[client.Name];
                                    }
                                    else
                                    {
                                        isServ = ActiveDirectory.Instance.isComputerServerViaAD(client.Name);
                                    }
                                }
                                else
                                {
                                    log4.Debug("using new way--> " + client.Name + " type: " + client.OsType);
                                    //info available
                                    if (client.OsType == 2 || client.OsType == 3)
                                    {
                                        //is server
                                        isServ = true;
                                    }
                                }

                                if (isServ)
                                {
                                    serverCount++;
                                    // Servers are compared with treshSrv days and workstations
                                    // with treshClient days. A null SigsUpToDate leaves
                                    // LastSuccessfullUpdate at MinValue, so such a machine is
                                    // always counted as out of date.
                                    DateTime time = DateTime.Now.AddDays(-treshSrv);
                                    if (client.LastSuccessfullUpdate < time)
                                    {
                                        serverOutOfDate.Add(client);
                                    }
                                }
                                else
                                {
                                    DateTime time = DateTime.Now.AddDays(-treshClient);
                                    if (client.LastSuccessfullUpdate < time)
                                    {
                                        clientsOutOfDate.Add(client);
                                    }
                                }

                            }
                            else
                            {
                                DateTime timeCl = DateTime.Now.AddDays(-treshClient);
                                DateTime timeSrv = DateTime.Now.AddDays(-treshSrv);
                                bool isServ = false;
                                if (computers.ContainsKey(client.Name))
                                {
                                    isServ = computers[client.Name];
                                }
                                else
                                {
                                    isServ = ActiveDirectory.Instance.isComputerServerViaAD(client.Name);
                                }

                                if (isServ)
                                {
                                    serverCount++;
                                    if (client.LastSuccessfullUpdate < timeSrv)
                                    {
                                        serverOutOfDate.Add(client);
                                    }
                                }
                                else
                                {
                                    if (client.LastSuccessfullUpdate < timeCl)
                                    {
                                        clientsOutOfDate.Add(client);
                                    }
                                }
                            }//has version info?
                        }//not marked manually as ignored
                    }// checking of out of date systems


                    // Even one stale server turns the result to Error. Unlike workstations,
                    // servers have no percentage allowance.
                    if (serverOutOfDate.Count > 0)
                    {
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR: " + serverOutOfDate.Count.ToString() + " servers are out of date (  of " + serverCount.ToString() + " )");
                        foreach (GDATAClient serverOut in serverOutOfDate)
                        {
                            oldMessage.AppendLine(" - " + serverOut.Name + ", Last signature update:  " + serverOut.LastSuccessfullUpdate.ToString());

                            ResultValue val = new ResultValue(ResultState.Information);
                            val.addValue("name", serverOut.Name);
                            if (!string.IsNullOrEmpty(serverOut.Comment))
                            {
                                val.addValue("comm", serverOut.Comment);
                            }
                            val.addValue("lastUpdate", serverOut.LastSuccessfullUpdate.ToString());
                            result.addValue("oodSrvs", val);
                        }
                        ResultValue errVal = new ResultValue(ResultState.Error);
                        errVal.addValue("count", serverOutOfDate.Count);
                        errVal.addValue("total", serverCount);
                        result.addValue("oodSrvHeadErr", errVal);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK: All servers are up to date ( " + serverCount.ToString() + " servers )");
                        ResultValue errVal = new ResultValue(ResultState.OK);
                        errVal.addValue("total", serverCount);
                        result.addValue("oodSrvHeadOK", errVal);
                    }
                    // The workstation total is the non-ignored count minus the servers, raised to
                    // 1 when it is zero so the division below cannot fail. In that case the OK
                    // line reports 1 client.
                    int clientcount = countWOSpecials - serverCount;
                    if (clientcount == 0)
                    {
                        clientcount = 1;
                    }
                    oldMessage.AppendLine();
                    // For example, 20 non-ignored clients with 4 servers gives 16 workstations. If
                    // 3 are stale, 3/16*100 = 18.75, which Math.Round to one decimal (ties to
                    // even) turns into 18.8.
                    double percentage = System.Math.Round( (((double)clientsOutOfDate.Count / clientcount) * 100),1);

                    // The comparison is strict. A percentage equal to maxFailedClients, such as
                    // 10.0 against 10, takes the Information branch and leaves the state
                    // unchanged.
                    if (percentage > maxFailedClients)
                    {
                        result.State = ResultState.Error;

                        oldMessage.AppendLine("Error: " + clientsOutOfDate.Count.ToString() + " clients are out of date ( " + percentage.ToString() + "% , your tresshold was " + maxFailedClients + "% )");
                        foreach (GDATAClient client in clientsOutOfDate)
                        {
                            oldMessage.AppendLine(" - " + client.Name + ", Last signature update:  " + client.LastSuccessfullUpdate.ToString());


                            ResultValue val = new ResultValue(ResultState.Information);
                            val.addValue("name", client.Name);
                            if (!string.IsNullOrEmpty(client.Comment))
                            {
                                val.addValue("comm", client.Comment);
                            }
                            val.addValue("lastUpdate", client.LastSuccessfullUpdate.ToString());
                            result.addValue("oodClients", val);
                        }
                        ResultValue errVal = new ResultValue(ResultState.Error);
                        errVal.addValue("count", clientsOutOfDate.Count);
                        errVal.addValue("perc", percentage);
                        result.addValue("oodClHeadErr", errVal);
                    }
                    else
                    {
                        // Stale workstations under the limit are still listed, with Information
                        // values, so they are visible without failing the check.
                        if (clientsOutOfDate.Count == 0)
                        {
                            oldMessage.AppendLine("OK: All clients are up to date ( " + clientcount.ToString() + " clients )");
                            ResultValue infVal = new ResultValue(ResultState.OK);
                            infVal.addValue("total", clientcount);
                            result.addValue("oodCHeadOK", infVal);
                        }
                        else
                        {
                            oldMessage.AppendLine("OK: " + clientsOutOfDate.Count.ToString() + " clients are out of date ( " + percentage.ToString() + "% , thresshold: " + maxFailedClients + "% )");
                            ResultValue clHeadInf = new ResultValue(ResultState.Information);
                            clHeadInf.addValue("count", clientsOutOfDate.Count);
                            clHeadInf.addValue("perc", percentage);
                            result.addValue("oodClHeadInf", clHeadInf);
                            foreach (GDATAClient client in clientsOutOfDate)
                            {
                                oldMessage.AppendLine(" - " + client.Name + ", Last signature update:  " + client.LastSuccessfullUpdate.ToString());
                                ResultValue val = new ResultValue(ResultState.Information);
                                val.addValue("name", client.Name);
                                if (!string.IsNullOrEmpty(client.Comment))
                                {
                                    val.addValue("comm", client.Comment);
                                }
                                val.addValue("lastUpdate", client.LastSuccessfullUpdate.ToString());
                                result.addValue("oodClients", val);
                            }
                        }
                    }

              
                }
                catch (Exception ex)
                {
                    // Any failure in the query fallbacks or in the classification loop drops the
                    // rest of the update section and sets the state to Error.
                    log4.Error("GDATA Management Server update sql", ex);
                    result.addValue("noUpdateInfo", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--An error has occured during the access of the Management Server update information of the clients!");
                    result.State = ResultState.Error;
                }
                //END:update and license information

                //START:virus detections
                if (!ignoreVirusPart)
                {
                    // Only detections that are still open count. A detection counts when it is
                    // unsolved, comes from a relevant sender, is not a shadow-copy path (when
                    // ignoreVSSDetections is set), is at least 15 minutes old, and is not marked
                    // as read (when ignoreReadReports is set).
                    try
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Virus Overview");
                        oldMessage.AppendLine("------------------------------------");

                        // The query returns top-level reports, those with ParentReportID null or
                        // 0, dated within the last month according to the SQL server's clock.
                        DataTable table = manager.sendSqlCommandV2(GET_LATEST_DETECTION_FOR_CLIENTS, false);
                        IList<InfectedClient> clientsInfected = new List<InfectedClient>();
                        IList<InfectedClient> clientsInfectedWithError = new List<InfectedClient>();
                        foreach (DataRow row in table.Rows)
                        {
                            string name = row["MachineName"].ToString();
                            DateTime dateTime = DateTime.MinValue;
                            if (!row.IsNull("Date"))
                            {
                                dateTime = (DateTime)row["Date"];
                            }

                            string FileName = String.Empty;
                            if (!row.IsNull("FileName"))
                            {
                                FileName = row["FileName"].ToString();
                            }

                            string VirName = String.Empty;
                            if (!row.IsNull("VirusName"))
                            {
                                VirName = row["VirusName"].ToString();
                            }

                            // Null numeric columns become -1 before being cast to the enums. Such
                            // values match none of the listed cases in the helper switches and
                            // take their default branches.
                            int Sender = -1;
                            if (!row.IsNull("Sender"))
                            {
                                Sender = Int32.Parse(row["Sender"].ToString());
                            }

                            int State = -1;
                            if (!row.IsNull("State"))
                            {
                                State = Int32.Parse(row["State"].ToString());
                            }

                            int Error = -1;
                            if (!row.IsNull("Error"))
                            {
                                Error = Int32.Parse(row["Error"].ToString());
                            }

                            string archiveName = String.Empty;
                            if (!row.IsNull("ArchiveName"))
                            {
                                archiveName = row["ArchiveName"].ToString();
                            }

                            string userName = String.Empty;
                            if (!row.IsNull("UserName"))
                            {
                                userName = row["UserName"].ToString();
                            }


                            InfectedClient client = null;
                            ReportSender sender = (ReportSender)Sender;
                            ReportState state = (ReportState)State;
                            ReportError error = (ReportError)Error;

                            if (!isInfectionSolved(sender, state, error))
                            {
                                if (isSenderRelevant(sender))
                                {
                                    // The & evaluates both sides, which for two plain bools gives
                                    // the same outcome as &&. Detections inside a volume shadow
                                    // copy path are dropped only when ignoreVSSDetections is true.
                                    if (!(FileName.Contains(@"\Device\HarddiskVolumeShadowCopy") & ignoreVSSDetections))
                                    {
                                        // Reports newer than 15 minutes are skipped, giving the
                                        // client time to deal with a fresh detection. A null date
                                        // stays MinValue and always passes this check.
                                        if (dateTime <= DateTime.Now.AddMinutes(-15))
                                        {
                                            if (ignoreReadReports)
                                            {
                                                bool isReportRead = false;
                                                if (!row.IsNull("IsReportRead"))
                                                {
                                                    // Only an IsReportRead value of 1 marks a report as
                                                    // read. Null or other values keep it in the report.
                                                    if ((int)row["IsReportRead"] == 1)
                                                    {
                                                        isReportRead = true;
                                                    }
                                                }
                                                if (isReportRead)
                                                {
                                                    continue;
                                                }
                                            }

                                            client = new InfectedClient();
                                            client.Name = name;
                                            client.Sender = (ReportSender)Sender;
                                            client.State = (ReportState)State;
                                            client.Username = userName;
                                            client.FileName = FileName;
                                            client.ArchiveName = archiveName;
                                            client.Date = dateTime;
                                            client.VirusName = VirName;
                                            client.Error = (ReportError)Error;
                                            // Corrupt database or scanner errors, and reports
                                            // whose file name is an engine label, go to the
                                            // broken-client list instead of the infection list.
                                            // The age filter that follows applies only to this
                                            // branch.
                                            if (client.Error == ReportError.VirusDatabaseCorrupt || client.Error == ReportError.ScannerCorrupt || FileName == "Engine B" || FileName == "Engine A")
                                            {
                                                //errors in the last 24 hrs may come from a running AV-Database update
                                                if (client.Date < DateTime.Now.AddDays(-1))
                                                {
                                                    // Both lists rely on InfectedClient's own equality
                                                    // to drop repeats, since a new object is built for
                                                    // every report row.
                                                    if (!clientsInfectedWithError.Contains(client))
                                                    {
                                                        clientsInfectedWithError.Add(client);
                                                    }
                                                }
                                            }
                                            else
                                            {

                                                if (!clientsInfected.Contains(client))
                                                {
                                                    clientsInfected.Add(client);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        if (clientsInfected.Count == 0)
                        {
                            oldMessage.AppendLine("No infections found ( in the last month)");
                            result.addValue("noInfect", new ResultValue(ResultState.OK));
                        }
                        else
                        {
                            // Any open infection turns the result to Error, however many there
                            // are.
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("The following clients are infected: ");
                            int cou = 0;
                            foreach (InfectedClient client in clientsInfected)
                            {
                                // Only the first nine infections get message lines and infectInfo
                                // values. For example, with 12 infections, the last 3 still count
                                // toward the Error state but appear nowhere in the output.
                                if (cou < 9) //9 because up till 9
                                {
                                    ResultValue val = new ResultValue(ResultState.Error);
                                    oldMessage.AppendLine("--Name: " + client.Name);
                                    oldMessage.AppendLine("----Occured at " + client.Date.ToString());
                                    oldMessage.AppendLine("----Current state is " + client.State.ToString());
                                    if (client.Error != ReportError.None)
                                    {
                                        oldMessage.AppendLine("----Addition error is  " + client.Error.ToString());
                                        val.addValue("error", client.Error.ToString());
                                    }
                                    if (client.FileName != String.Empty)
                                    {
                                        // The value holds the shortened path for display, while
                                        // the message keeps the full path.
                                        val.addValue("file", shortenFilePath(client.FileName));
                                        oldMessage.AppendLine("----File: " + client.FileName);
                                    }
                                    if (client.ArchiveName != String.Empty)
                                    {
                                        val.addValue("archive", client.ArchiveName);
                                        oldMessage.AppendLine("----Archive: " + client.ArchiveName);
                                    }
                                    if (client.VirusName != String.Empty)
                                    {
                                        val.addValue("virus", client.VirusName);
                                        oldMessage.AppendLine("----Virus: " + client.VirusName);
                                    }
                                    oldMessage.AppendLine();
                                    val.addValue("name", client.Name);
                                    val.addValue("date", client.Date.ToString());
                                    val.addValue("sender", client.Sender.ToString());
                                    val.addValue("virState", client.State.ToString());
                                    result.addValue("infectInfo", val);
                                }

                                cou++;
                            }
                        }

                        // Broken engines or databases older than one day also turn the result to
                        // Error, and each machine is listed by name.
                        if (clientsInfectedWithError.Count > 0)
                        {
                            result.State = ResultState.Error;
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("The following clients have corrupt databases or broken scan engines: ");
                            foreach (InfectedClient client in clientsInfectedWithError)
                            {
                                oldMessage.AppendLine("--Name: " + client.Name);
                                ResultValue val = new ResultValue(ResultState.Error);
                                val.addValue("name", client.Name);
                                result.addValue("brokClients", val);
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        log4.Error("GDATA Management Server virus sql", ex);
                        result.addValue("noVirusInfo", new ResultValue(ResultState.Error));
                        oldMessage.AppendLine("--An error has occured during the access of the Management Server virus information of the clients!");
                        result.State = ResultState.Error;
                    }
                }//if ignore virus
                //END virus detections

                //Start not authorized clients
                try
                {
                    // Unauthorized machines are collected from two sources: netgroup children of
                    // the self-activated node with Node "2", and device identities with Node "2"
                    // whose Enabled value prints as "False". Whether they count as errors depends
                    // on reportClientsNotAuth.
                    oldMessage.AppendLine();
                    oldMessage.AppendLine("Not authorized clients");
                    oldMessage.AppendLine("------------------------------------");

                    DataTable autht = manager.sendSqlCommandV2(FIND_SELF_ACTIVATED_NODE, false);

                    List<string> notauthInfo = new List<string>();
                    //have to loop through theses if ParentID > 0 and node = 2 ;  Node 11 has MachineName = SelfActivated ; if access to n11 wasn't assigned to someone -->
                    //appears with Node = 10 in NetGroup
                    int sActivatedId = -1;
                    // Only the first row's ID is taken. sActivatedId stays -1 when no
                    // self-activated node exists, and the child lookup is then skipped.
                    if (autht.Rows.Count > 0)
                    {
                        foreach (DataRow row in autht.Rows)
                        {
                            sActivatedId = Int32.Parse(row["ID"].ToString());
                            break;
                        }
                    }

                    if (sActivatedId != -1)
                    {
                        foreach (DataRow row in manager.sendSqlCommandV2(String.Format(FIND_NOT_AUTHORIZED_CLIENTS, sActivatedId), false).Rows)
                        {
                            string mName = row["MachineName"].ToString();
                            String nodeType = "0";
                            // A missing Node column makes the read throw. The row then gets "-1",
                            // so it never matches "2" and is ignored.
                            try
                            {
                                nodeType = row["Node"].ToString();
                            }
                            catch
                            {
                                nodeType = "-1";
                            }
                            if (nodeType == "2")
                            {
                                if (!notauthInfo.Contains(mName))
                                {
                                    if (!string.IsNullOrEmpty(mName))
                                    {
                                        notauthInfo.Add(mName);
                                    }
                                }
                            }
                        }
                    }

                    //have to work with new netgroup stuff now
                    DataTable newTable = manager.sendSqlCommandV2(CLIENT_NG_UNAUTHORIZED, false);
                    int countOfAdditionalClients = newTable.Rows.Count;
                    log4.Debug(string.Format("Additional clients found via new method: {0}", countOfAdditionalClients));
                    List<string> newTableInfo = new List<string>();

                    foreach (DataRow row in newTable.Rows)
                    {
                        string mName = row["MachineName"].ToString();
                        String nodeType = "0";
                        try
                        {
                            nodeType = row["Node"].ToString();
                        }
                        catch
                        {
                            nodeType = "-1";
                        }
                        if (nodeType == "2")
                        {
                            if (!row.IsNull("Enabled"))
                            {
                                // The comparison is on the printed text, so it matches a boxed
                                // bool false, which prints as "False". Any other representation of
                                // a disabled device would not match.
                                if (row["Enabled"].ToString().Equals("False"))
                                {
                                    if (!newTableInfo.Contains(mName))
                                    {
                                        if (!string.IsNullOrEmpty(mName))
                                        {
                                            newTableInfo.Add(mName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Names are deduplicated only within each source. A machine found by both
                    // queries appears twice in the report.
                    notauthInfo.AddRange(newTableInfo);

                    if (notauthInfo.Count == 0)
                    {
                        result.addValue("noNotAuthCls", new ResultValue(ResultState.OK));
                        oldMessage.AppendLine("--OK: No unauthorized clients found!");
                    }
                    else
                    {
                        // reportClientsNotAuth decides whether found machines fail the check and
                        // are written as ERROR, or are listed as INFO with the state unchanged.
                        if (reportClientsNotAuth)
                        {
                            result.State = ResultState.Error;
                        }

                        foreach (string serverNotAuth in notauthInfo)
                        {
                            ResultValue notAuthVal = null;
                            if (reportClientsNotAuth)
                            {
                                notAuthVal = new ResultValue(ResultState.Error);
                                oldMessage.AppendLine("--ERROR: Found client " + serverNotAuth);
                            }
                            else
                            {
                                notAuthVal = new ResultValue(ResultState.Information);
                                oldMessage.AppendLine("--INFO: Found client " + serverNotAuth);
                            }
                            notAuthVal.addValue("name", serverNotAuth);
                            result.addValue("notAuthCls", notAuthVal);
                        }
                    }

                    
                }
                catch (Exception ex)
                {
                    // Failures in this section are logged only at debug level and do not change
                    // result.State.
                    log4.Debug("GDATA Management server, clients not auth", ex);
                }

                try
                {
                    // A minLicenseDays of -1 disables the whole license section, including the
                    // COUNT measurement it would set.
                    if (minLicenseDays != -1)
                    {
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("License Overview");
                        oldMessage.AppendLine("------------------------------------");

                        DataTable table = manager.sendSqlCommandV2(LICENSE_INFO, false);

                        if (table.Rows.Count == 0)
                        {
                            result.addValue("noLicenseInfo", new ResultValue(ResultState.Information));
                            oldMessage.AppendLine("---No license info found!");
                        }
                        else
                        {
                            foreach (DataRow row in table.Rows)
                            {
                                ResultValue licState = new ResultValue(ResultState.Information);
                                bool errInf = false;
                                // Value0 holds the allowed client count and Value1 the active
                                // count, and both must be integers or the section throws. An empty
                                // Value2 leaves the limit flag at 0.
                                int max = Int32.Parse(row["Value0"].ToString());
                                int current = Int32.Parse(row["Value1"].ToString());
                                int isViLicense = 0;

                                if (row["Value2"] != null && !string.IsNullOrEmpty(row["Value2"].ToString()))
                                {
                                    isViLicense = Int32.Parse(row["Value2"].ToString());
                                }

                                DateTime expire = DateTime.MinValue;
                                bool subLic = false;
                                // An empty Value3 marks a license without an expiry date, which is
                                // always OK. A non-empty value that fails the yyyyMMdd parse is
                                // logged and leaves expire at MinValue. That makes daysLeft a huge
                                // negative number, so the license is reported as expired.
                                try
                                {
                                    if (!string.IsNullOrEmpty(row["Value3"].ToString()))
                                    {
                                        expire = DateTime.ParseExact(row["Value3"].ToString(), "yyyyMMdd", null);
                                    }
                                    else
                                    {
                                        subLic = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log4.Error("GDATA Management Health license, date parse err", ex);
                                    log4.Debug("Parsed Date: " + row["Value3"].ToString());
                                }

                                // The cast truncates toward zero. For example, an expiry 10.7 days
                                // away gives 10, which is an error when minLicenseDays is 14. A
                                // past expiry gives a negative count.
                                int daysLeft = (int)(expire - DateTime.Now).TotalDays;
                                if (!subLic)
                                {
                                    if (daysLeft < minLicenseDays)
                                    {
                                        errInf = true;
                                        result.State = ResultState.Error;
                                        oldMessage.AppendLine("   --ERROR: License is only for " + daysLeft + " days valid.");
                                        // ToLocalTime treats the parsed value, which has no
                                        // DateTime kind, as UTC, so the displayed expiry is
                                        // shifted by the machine's offset from UTC.
                                        oldMessage.AppendLine("   -----------Expiry date: " + expire.ToLocalTime().ToString());
                                        licState.addValue("expState", ResultState.Error);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("   --OK: Licence is valid till " + expire.ToLocalTime().ToString());
                                        licState.addValue("expState", ResultState.OK);
                                    }
                                    licState.addValue("daysLeft", daysLeft);
                                    licState.addValue("expiryDate", expire.ToLocalTime().ToString());
                                }
                                else
                                {
                                    licState.addValue("isSubLic", 1);
                                    licState.addValue("expState", ResultState.OK);
                                }

                                licState.addValue("active", current);
                                licState.addValue("allowed", max);

                                // The limit counts as reached when the Value2 flag is 1 or when
                                // zero clients are allowed. Either case sets Error whatever the
                                // expiry state is.
                                if (isViLicense == 1 || max == 0)
                                {
                                    oldMessage.AppendLine("   --ERROR: Max clients that can be licensed is reached/exceeded");
                                    oldMessage.AppendLine("   ----------Active : " + current.ToString());
                                    oldMessage.AppendLine("   ----------Allowed: " + max.ToString());
                                    result.State = ResultState.Error;
                                    licState.addValue("cliLic", ResultState.Error);
                                    errInf = true;
                                }
                                else
                                {
                                    licState.addValue("cliLic", ResultState.OK);
                                }

                                if (errInf)
                                {
                                    licState.addValue("summaryState", ResultState.Error);
                                }
                                else
                                {
                                    licState.addValue("summaryState", ResultState.OK);
                                }

                                result.addValue("licInfo", licState);
                                // The measurement is replaced on every row, so with several
                                // license rows the reported allowed and active counts come from
                                // the last one.
                                result.MeasurementValues = new MeasurementValues(max, MeasurementUnit.COUNT);
                                result.MeasurementValues.setValue("Active managed clients", current);
                            }//foreach
                        }//else have rows
                    }// if minLicenseDays != -1

                }
                catch (Exception ex)
                {
                    log4.Error("GDATA Management Server license sql", ex);
                    result.addValue("noLicenseInfo", new ResultValue(ResultState.Error));
                    oldMessage.AppendLine("--An error has occured during the access of the Management Server license information of the clients!");
                    // Unlike the other sections, a license query failure adds noLicenseInfo but
                    // leaves result.State unchanged.
                    oldMessage.AppendLine("--This will not be reported as an error yet, as this feature is beta!");
                }

                try
                {
                    // The connection is closed only on this path. Any error while disconnecting is
                    // swallowed so the collected result is still returned.
                    if (manager != null)
                    {
                        manager.dbDisconnect();
                        manager = null;
                        dbInstance = null;
                    }
                }
                catch (Exception) { }
            }//if connection ok
            return result;
        }

        /// <summary>
        /// Shortens the given FilePath
        /// </summary>
        /// <param name="path">The path to the file/directory</param>
        /// <returns>The shortened path for display purposes</returns>
        public string shortenFilePath(string path)
        {
            // Paths longer than 78 characters keep their first and last 35 characters joined by
            // "(..)", so a 100-character path becomes 74 characters. Shorter paths are returned
            // unchanged.
            if (path.Length > 78)
            {
                int half2 = 35;
                String begin = path.Substring(0, half2);
                String end = path.Substring(path.Length - 35);
                path = begin + "(..)" + end;
            }
            return path;
        }

        /// <summary>
        /// Parses text of the form "sender=state|sender=state" into pairs cast to the enums. For
        /// example, "3=1|5=2" gives two pairs. A part without "=" throws IndexOutOfRangeException,
        /// and a non-numeric part throws FormatException.
        /// </summary>
        private IList<KeyValuePair<ReportSender, ReportState>> createStatusStringFromStateString(String state)
        {
            string[] statesStrings = null;

            IList<KeyValuePair<ReportSender, ReportState>> stateList = new List<KeyValuePair<ReportSender, ReportState>>();

            if (state.Contains("|"))
            {
                statesStrings = state.Split(new string[] { "|" }, StringSplitOptions.None);

            }
            else
            {
                statesStrings = new String[1];
                statesStrings[0] = state;
            }

            foreach (string stateString in statesStrings)
            {
                string[] senderAndState = stateString.Split(new string[] { "=" }, StringSplitOptions.None);
                ReportSender sender = (ReportSender)Int32.Parse(senderAndState[0]);
                ReportState currentState = (ReportState)Int32.Parse(senderAndState[1]);
                stateList.Add(new KeyValuePair<ReportSender, ReportState>(sender, currentState));
            }

            return stateList;
        }

        /// <summary>
        /// Uses the same "a=b|c=d" format as the method above, but reads each pair as a state and
        /// an error.
        /// </summary>
        private IList<KeyValuePair<ReportState, ReportError>> createStatusStringFromErrString(String state)
        {
            String[] statesStrings = null;
            IList<KeyValuePair<ReportState, ReportError>> stateList = new List<KeyValuePair<ReportState, ReportError>>();

            if (state.Contains("|"))
            {
                statesStrings = state.Split(new string[] { "|" }, StringSplitOptions.None);

            }
            else
            {
                statesStrings = new String[1];
                statesStrings[0] = state;
            }

            foreach (string stateString in statesStrings)
            {
                string[] senderAndState = stateString.Split(new string[] { "=" }, StringSplitOptions.None);
                ReportState currentState = (ReportState)Int32.Parse(senderAndState[0]);
                ReportError error = (ReportError)Int32.Parse(senderAndState[1]);
                stateList.Add(new KeyValuePair<ReportState, ReportError>(currentState, error));
            }

            return stateList;
        }

        /// <summary>
        /// The listed senders are ignored by the infection check. Any other value counts as
        /// relevant, including one that has no named enum member.
        /// </summary>
        private bool isSenderRelevant(ReportSender sender)
        {
            switch (sender)
            {
                case ReportSender.Unknown:
                case ReportSender.Information:
                case ReportSender.Web:
                case ReportSender.FirewallBlockApplication:
                case ReportSender.ApplicationCtrl:
                case ReportSender.DeviceCtrl:
                case ReportSender.WebContentCtrl:
                case ReportSender.BehaviorBlocker:
                case ReportSender.ExchangeBackground:
                case ReportSender.DeployRequest:
                case ReportSender.Undef:
                case ReportSender.MobileDeviceManagement:
                case ReportSender.ExchangeNotification:
                case ReportSender.KeyboardGuard:
                case ReportSender.ExchangeAntiSpam:
                case ReportSender.ExchangeInformation:
                case ReportSender.SlackProcess:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The listed states count as resolved. Outside them, only two pairs are treated as
        /// resolved: a web infection reported by BankGuard, and a plain virus state from Monitor
        /// with no error.
        /// </summary>
        private bool isInfectionSolved(ReportSender sender, ReportState state, ReportError error)
        {
            switch (state)
            {
                case ReportState.VirusCured:
                case ReportState.VirusDeleted:
                case ReportState.QMoved:
                case ReportState.QCopied:
                case ReportState.QMovingBack:
                case ReportState.QMovedBack:
                case ReportState.QCureMovingBack:
                case ReportState.QCureMovedBack:
                case ReportState.CureInProgress:
                case ReportState.QMoveInProgress:
                case ReportState.DeleteInProgress:
                case ReportState.FileNoLongerExists:
                case ReportState.MailGetInfected:
                case ReportState.MailTryToSend:
                case ReportState.MailGetInfectedCured:
                case ReportState.MailGetInfectedDeleted:
                case ReportState.ExploitPrevented:
                case ReportState.RansomwareBlocked:
                case ReportState.PUABlocked:
                case ReportState.MailVirusCured:
                case ReportState.MailVirusDeleted:
                case ReportState.VirusWillBeDeletedAtReboot:
                case ReportState.QWillBeDeletedAtReboot:
                case ReportState.VirusInMailDBQuarantined:
                case ReportState.VirusInMailDBMailDeleted:
                case ReportState.MailGetInfectedQMove:
                case ReportState.MailGetInfectedMailDeleted:
                    return true;
                default:
                    if (sender == ReportSender.BankGuard && state == ReportState.WebInfection)
                    {
                        return true;
                    }
                    if (state == ReportState.Virus && sender == ReportSender.Monitor && error == ReportError.None)
                    {
                        return true;
                    }

                    return false;
            }
        }

        /// <summary>
        /// Takes the text after the first underscore and parses it with the current culture. A
        /// string without an underscore throws, which the callers catch and log.
        /// </summary>
        private double parseMMSVersionFromString(String versionString)
        {
            return double.Parse(versionString.Split(new char[] { '_' })[1]);
        }

        /// <summary>
        /// Takes the text after the first space and parses it with the current culture. A string
        /// without a space throws, which makes the client loop skip that client.
        /// </summary>
        private double parseVersionFromString(String versionString)
        {
            return double.Parse(versionString.Split(new char[] { ' ' })[1]);
        }

        /// <summary>
        /// Searches the current domain for one computer whose CN equals the given name and
        /// classifies it by its OS name and version. Only the first hit is used. No hit, a missing
        /// property or a directory error gives false.
        /// </summary>
        private bool isComputerServerViaAD(String client)
        {
            try
            {
                using (DirectoryEntry de = new DirectoryEntry("LDAP://" + this.getMyDomain()))
                {
                    using (DirectorySearcher deSearch = new DirectorySearcher(de))
                    {
                        deSearch.Filter = "(&(objectCategory=computer)(CN=" + client + "))";
                        deSearch.PropertiesToLoad.Add("operatingsystem");
                        deSearch.PropertiesToLoad.Add("operatingsystemversion");

                        foreach (SearchResult scResult in deSearch.FindAll())
                        {
                            string osVersion = scResult.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                            return OSTools.isServer(scResult.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), osVersion);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("OS DETECT exc", ex);
            }

            return false;
        }

        /// <summary>
        /// Builds the name-to-server map for every computer object in the current domain. An entry
        /// whose name or OS properties cannot be read, or whose name is already present, is logged
        /// and skipped. A failure of the search itself returns whatever was collected so far.
        /// </summary>
        private Dictionary<string, bool> findClientInfoFromAD()
        {
            Dictionary<string, bool> computers = new Dictionary<string, bool>();
            try
            {
                using (DirectoryEntry de = new DirectoryEntry("LDAP://" + this.getMyDomain()))
                {
                    using (DirectorySearcher deSearch = new DirectorySearcher(de))
                    {
                        deSearch.Filter = "(objectClass=computer)";
                        deSearch.PropertiesToLoad.Add("operatingsystem");
                        deSearch.PropertiesToLoad.Add("operatingsystemversion");

                        foreach (SearchResult scResult in deSearch.FindAll())
                        {
                            try
                            {
                                string computerName = scResult.GetDirectoryEntry().Name;
                                // The entry's Name comes back as "CN=name", so the prefix is
                                // removed to match the plain machine names used elsewhere.
                                computerName = computerName.Replace("CN=", "");
                                string osVersion = scResult.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                                bool isServer = OSTools.isServer(scResult.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), osVersion);
                                computers.Add(computerName, isServer);
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("OS DETECT exc", ex);
                            }
                        }
                    }
                }
            }
            catch (Exception eb)
            {
            }
            return computers;
        }

        /// <summary>
        /// Reads the Domain property of the first Win32_ComputerSystem instance through WMI to
        /// build the LDAP path. If WMI gives no instance or cannot be read, this throws a
        /// ManagementException.
        /// </summary>
        private String getMyDomain()
        {
            ManagementObjectSearcher theSearcher = null;
            try
            {
                theSearcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem");
            }
            catch (Exception e)
            {
                throw new ManagementException(@"Konnte Domäne nicht auslesen.", e);
            }

            try
            {
                foreach (ManagementBaseObject _current in theSearcher.Get())
                {
                    ManagementObject current = (ManagementObject)_current;
                    return current["Domain"].ToString();
                }
            }
            catch (Exception e)
            {
                throw new ManagementException("Konnte Domäne nicht auslesen.", e);
            }

            throw new ManagementException(@"Konnte Domäne nicht auslesen.");
        }



        /// <summary>
        /// Mirrors the connection choice of the health check. Local servers and SQL authentication
        /// connect directly. A remote server with Windows authentication connects after LogonUser
        /// and impersonation, passing the credentials along with the integrated flag. Any
        /// exception, or a failed logon, returns false. An open test connection is always closed
        /// again.
        /// </summary>
        private bool isDBConnectionPossible(string sqlInstance, string dbServer, string username, string password, string domain,bool useWindowsAuth)
        {
            bool retVal = false;
            DatabaseManager manager = null;
            MsSql msDB = null;
            try
            {
                if (dbServer.ToLower() == Dns.GetHostName().ToLower() || dbServer.Contains(@".\") || !useWindowsAuth)
                {
                    //simply login for local clients
                    if (useWindowsAuth)
                    {
                        msDB = new MsSql(sqlInstance, dbServer, 0, "", "", true);
                    }
                    else
                    {
                        msDB = new MsSql(sqlInstance, dbServer, 0, username, password, false);
                    }
                    manager = new DatabaseManager(msDB);
                    retVal = manager.dbConnect();
                }
                else
                {
                    SafeTokenHandle safeTokenHandle;
                    bool returnValue = LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);

                    if (false == returnValue)
                    {
                        //Logon failed
                        retVal = false;
                    }
                    else
                    {
                        using (WindowsImpersonationContext impersonatedUser = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()).Impersonate())
                        {
                            // Logon succeded.
                            msDB = new MsSql(sqlInstance, dbServer, 0, username, password, true);
                            manager = new DatabaseManager(msDB);
                            retVal = manager.dbConnect();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("GDATAManagementSrvHealth, connection error to DB", ex);
                retVal = false;
            }
            finally
            {
                try
                {
                    if (manager.IsConnected)
                    {
                        manager.dbDisconnect();
                    }
                    manager = null;
                    msDB = null;
                }
                catch (Exception) { }
            }
            return retVal;
        }

        /// <summary>
        /// Looks up the database name in two config files of the install directory. In
        /// Gdmms.exe.config, it searches the applicationSettings sections for an element that
        /// carries an attribute with the value "DbDatabase" and takes its inner text, trimmed and
        /// lower-cased. If that yields nothing, it reads Config.xml, looking under the node named
        /// "Database" for a child with such an attribute, and takes that child's value attribute
        /// unchanged.
        /// </summary>
        private String getSqlServerInstance()
        {
            XmlDocument doc = new XmlDocument();

            string sqlDatabase = String.Empty;
            String gdPath = String.Empty;
            try
            {
                gdPath = this.findGDATAPath();
                doc.Load(Path.Combine(gdPath, "Gdmms.exe.config"));
            }
            catch (FileNotFoundException noE)
            {
            }

            // A missing or unloaded config leaves DocumentElement null. The resulting exception is
            // swallowed, so the method just moves on to Config.xml.
            try
            {
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.Name.Equals("applicationSettings"))
                    {
                        foreach (XmlNode subNode in node.ChildNodes)
                        {
                            if (subNode.HasChildNodes)
                            {
                                foreach (XmlNode subN in subNode.ChildNodes)
                                {
                                    if (subN.Attributes.Count > 0)
                                    {
                                        foreach (XmlAttribute attribute in subN.Attributes)
                                        {
                                            if (attribute.Value.Equals("DbDatabase"))
                                            {
                                                if (attribute.Value.Equals("DbDatabase"))
                                                {
                                                    sqlDatabase = attribute.OwnerElement.InnerText.ToLower().Trim();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            //new style
            if (sqlDatabase == string.Empty)
            {
                //start new attempt
                try
                {
                    doc.Load(Path.Combine(gdPath, "Config.xml"));
                    try
                    {
                        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                        {
                            if (node.Attributes["name"].Value.Equals("Database"))
                            {
                                foreach (XmlNode subN in node.ChildNodes)
                                {
                                    if (subN.Attributes.Count > 0)
                                    {
                                        foreach (XmlAttribute attribute in subN.Attributes)
                                        {
                                            if (attribute.Value.Equals("Database"))
                                            {
                                                if (attribute.Value.Equals("Database"))
                                                {
                                                    sqlDatabase = subN.Attributes["value"].Value.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                }
                //end new attempt
            }//end sqlDatabase == string.Empty

            return sqlDatabase;
        }

        /// <summary>
        /// Uses the same two-file lookup as getSqlServerInstance, but for the "DbServer" entry.
        /// Only the value from Gdmms.exe.config is lower-cased. The caller compares server names
        /// case-insensitively, so this makes no difference there.
        /// </summary>
        private String getSqlDatabaseServer()
        {
            String dbServer = String.Empty;

            XmlDocument doc = new XmlDocument();

            String gdPath = String.Empty;
            try
            {
                gdPath = this.findGDATAPath();
                doc.Load(Path.Combine(gdPath, "Gdmms.exe.config"));
            }
            catch (FileNotFoundException noE)
            {
            }
            try
            {
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.Name.Equals("applicationSettings"))
                    {
                        foreach (XmlNode subNode in node.ChildNodes)
                        {
                            if (subNode.HasChildNodes)
                            {
                                foreach (XmlNode subN in subNode.ChildNodes)
                                {
                                    if (subN.Attributes.Count > 0)
                                    {
                                        foreach (XmlAttribute attribute in subN.Attributes)
                                        {
                                            if (attribute.Value.Equals("DbServer"))
                                            {
                                                if (attribute.Value.Equals("DbServer"))
                                                {
                                                    dbServer = attribute.OwnerElement.InnerText.ToLower().Trim();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }

            if (String.IsNullOrEmpty(dbServer))
            {
                //start new attempt
                try
                {
                    doc.Load(Path.Combine(gdPath, "Config.xml"));
                    try
                    {
                        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                        {
                            if (node.Attributes["name"].Value.Equals("Database"))
                            {
                                foreach (XmlNode subN in node.ChildNodes)
                                {
                                    if (subN.Attributes.Count > 0)
                                    {
                                        foreach (XmlAttribute attribute in subN.Attributes)
                                        {
                                            if (attribute.Value.Equals("DbServer"))
                                            {
                                                if (attribute.Value.Equals("DbServer"))
                                                {
                                                    dbServer = subN.Attributes["value"].Value.ToString();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("SQL Server, detected by new, iex: " + dbServer, ex);
                    }
                }
                catch (Exception ox)
                {
                    log4.Debug("SQL Server, detected by new, oex: " + dbServer, ox);
                }
                //end new attempt
            }//end dbServer is empty
            return dbServer;
        }

        /// <summary>
        /// Returns the directory of the executable registered for the service named in service1. If
        /// the service is missing or its path cannot be read, the exception reaches the caller, and
        /// both public entry points report that as a missing installation.
        /// </summary>
        private String findGDATAPath()
        {
            RegistryKey key = null;
            String gdPath = String.Empty;
            try
            {
                string service1 = "Gdmms";
                ServiceController controller = new ServiceController(service1);
                if (controller != null)
                {
                    gdPath = Path.GetDirectoryName(ServiceControllerEx.getFullPathFromBinaryPath(new ServiceControllerEx(controller.ServiceName).PathName));
                }

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception) { }
            }

            return gdPath;
        }

        #region wormhole

        /// <summary>
        /// Resolves and tests the database the same way the health check does. It returns null when
        /// the install, config, connection or logon step fails, and otherwise returns the map built
        /// by the private overload.
        /// </summary>
        public Dictionary<string, string> getEndpoints(string username, string password, string domain, bool useWindowsAuth)
        {
            Dictionary<string, string> result = null;
            bool isOk = true;
            string sqlInstance = string.Empty;
            string dbServer = string.Empty;

            try
            {
                if (findGDATAPath() != String.Empty)
                {

                    sqlInstance = getSqlServerInstance();
                    if (sqlInstance != string.Empty)
                    {
                        DATABASE_NAME = sqlInstance;
                    }

                    dbServer = getSqlDatabaseServer();

                    if (dbServer == string.Empty)
                    {
                        dbServer = DATABASE_SERVER;
                    }

                    //check login

                    if (!isDBConnectionPossible(sqlInstance, dbServer, username, password, domain, useWindowsAuth))
                    {
                        isOk = false;
                        log4.Error("No connection to the GDATA Database possible! Please check your entered credentials and make sure they can access the database of GDATA");
                    }
                }
                else
                {
                    isOk = false;
                    log4.Error("No GDATA Management server installation found. Please contact our support!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("GDataManagementSrvHealth, init path and stuff", ex);
                isOk = false;
            }
            //end check installation
            if (isOk)
            {
                try
                {
                    // The same test as in the health check decides between a direct connection and
                    // impersonation.
                    if (dbServer.ToLower() == Dns.GetHostName().ToLower() || dbServer.Contains(@".\") || !useWindowsAuth)
                    {
                        result = getEndpoints(dbServer, sqlInstance, username, password, useWindowsAuth);
                    }
                    else
                    {
                        SafeTokenHandle safeTokenHandle;
                        bool returnValue = LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out safeTokenHandle);

                        if (false == returnValue)
                        {
                            //Logon failed
                            isOk = false;
                            log4.Error("Login with given credentials failes with Code " + Marshal.GetLastWin32Error().ToString());

                        }
                        else
                        {
                            using (WindowsImpersonationContext impersonatedUser = new WindowsIdentity(safeTokenHandle.DangerousGetHandle()).Impersonate())
                            {
                                // Logon succeded.
                                result = getEndpoints(dbServer, sqlInstance, username, password, useWindowsAuth);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("GDATA Management Server ex, unknown", ex);
                }

            }


            return result;
        }
        /// <summary>
        /// Maps each machine name to the date of its last signature update, formatted as
        /// "dd.MM.yyyy", or to an empty string when that date is null. The netgroup query is tried
        /// first and the client-table query second. Any failure, including a repeated machine name
        /// rejected by Dictionary.Add, ends the loop and returns the entries added so far.
        /// </summary>
        private Dictionary<string, string> getEndpoints(string dbServer, string sqlDB, string username, string password, bool useWindowsAuth)
        {
            Dictionary<string, string> inputValue = new Dictionary<string, string>();

            DatabaseManager manager = null;

            try
            {
                bool isSucc = true;
                MsSql dbInstance = null;
                try
                {
                    if (useWindowsAuth)
                    {
                        dbInstance = new MsSql(sqlDB, dbServer, 0, "", "", true);
                    }
                    else
                    {
                        dbInstance = new MsSql(sqlDB, dbServer, 0, username, password, false);
                    }

                    manager = new DatabaseManager(dbInstance);
                    manager.dbConnect();
                }
                catch (Exception ex)
                {
                    log4.Error("GDATA Mangement Server all info, connect", ex);
                    isSucc = false;
                }
                DataTable table = null;
                // isSucc combines the connection, query and table checks, so an empty map comes
                // back when any of them fails.
                isSucc &= manager.IsConnected;
                if (isSucc)
                {
                    try
                    {
                        table = manager.sendSqlCommandV2(CLIENT_NG_NAME, false);
                    }
                    catch
                    {
                        try
                        {
                            //fallback to old via Client Table, misses some virtual stuff, but still ok
                            table = manager.sendSqlCommandV2(CLIENT_NAME, false);
                        }catch
                        {
                            isSucc = false;
                        }
                    }
                }
                isSucc &= table != null;
                if (isSucc)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        string currentName = row["MachineName"].ToString();
                        string group = string.Empty;

                        if (!row.IsNull("SigsUpToDate"))
                        {
                            group = ((DateTime)row["SigsUpToDate"]).ToString("dd.MM.yyyy");
                        }
                        inputValue.Add(currentName, group);
                    }
                }
            }
            catch
            {

            }
            finally
            {
                try
                {
                    if (manager != null)
                    {
                        manager.dbDisconnect();
                        manager = null;
                    }
                }
                catch (Exception) { }
            }

            return inputValue;
        }
        #endregion

    }
}
