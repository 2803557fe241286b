/*
 * Checks the health of selected Windows services and the SQL Server databases, backups and HTTPS
 * certificates they depend on, and writes the findings both as structured values on a Result and
 * as a text report. getTalraraApplicationHealth runs the checks in a fixed order. The service
 * check goes first: it finds automatic-start services whose names match the checkServiceList keys,
 * can restart stopped ones, and reads each matching service's JSON or XML config into configList.
 * The database size, backup, version and certificate checks then walk configList, so running them
 * without a service check first leaves them with the previous run's list or an empty one. Every
 * check appends to the shared oldMessage builder, which the top-level call resets and finally
 * copies into result.Message.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;
using QuaneVex.Agent.Common.Database;
using log4net;

using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.SelvaZa
{
    /// <summary>
    /// Holds per-run state in configList and oldMessage, which getServiceInformation and
    /// getTalraraApplicationHealth replace. Two checks running at once on one instance would
    /// therefore mix their entries and report text.
    /// </summary>
    public class TalraraApplicationFuncs
    {
        /// <summary>
        /// The logger is keyed to the SelvaZa type rather than to this class, so entries from here
        /// appear under that logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SelvaZa));
        /// <summary>
        /// Set in the backup check each time a UNC backup path is opened with explicit credentials;
        /// the shown code reads only its LastError afterwards.
        /// </summary>
        private NetworkShareAccesser netAccDir;

        /// <summary>
        /// Restart policy for one checkServiceList key. RestartService allows a stopped service to
        /// be started. RestartAll makes such a restart also trigger the second pass over
        /// cBSAppServer services. HasConfig makes a missing config file an error for that service.
        /// </summary>
        public class ServiceConfig
        {
            public bool RestartService { get; set; }
            public bool RestartAll { get; set; }
            public bool HasConfig { get; set; }
        }

        /// <summary>
        /// One entry per service whose config file was read. The Db fields drive the three database
        /// checks and the Communication fields drive the certificate check. The empty-string
        /// defaults keep the ToUpper calls in those checks from meeting null when a loader leaves a
        /// field unset.
        /// </summary>
        public class configInformation
        {
            public string SvcName { get; set; } = string.Empty;
            public string DbServerType { get; set; } = string.Empty;
            public string DbServerName { get; set; } = string.Empty;
            public string DbName { get; set; } = string.Empty;
            public bool DBUseWindowsAuthentication { get; set; }
            public string CommunicationProtocol { get; set; } = string.Empty;
            public string CommunicationPort { get; set; } = string.Empty;
        }

        /// <summary>
        /// Returns one row whose four columns getDbVersionInformation reads by index in exactly
        /// this order, so reordering the SELECT list changes which field gets which value.
        /// </summary>
        const string DB_VERSION_INFO = @"SELECT SERVERPROPERTY('ProductVersion') AS ProductVersion, SERVERPROPERTY('ProductLevel') AS ProductLevel, SERVERPROPERTY('Edition') AS Edition, SERVERPROPERTY('EngineEdition') AS EngineEdition;";

        /// <summary>
        /// For a named instance the result has the form machine\instance; getDbDetailInformation
        /// splits it on the backslash to find the Windows service name of the instance.
        /// </summary>
        const string DB_SERVERNAME = @"SELECT @@SERVERNAME AS FullServerName;";

        /// <summary>
        /// {0} is the database name, which is placed inside brackets after every ']' has been
        /// doubled. The ISNULL defaults keep the parse calls from meeting NULL: a missing backup
        /// date becomes 9999-12-31 and a missing error text becomes OK, which the backup check
        /// treats as no error. Columns are read by position 0 to 6.
        /// </summary>
        const string DB_BACKUP_INFO = @"SELECT [AutomaticBackup],ISNULL([LastSuccessfulBackup],'9999-12-31T00:00:00'),ISNULL([BackupLifetime],0),ISNULL([BackupLifetimeType],0),ISNULL([BackupOutputPath],0),ISNULL([LastBackupExecutionDuration],0), ISNULL([LastBackupExecutionError],'OK') FROM [{0}].[dbo].[ProgramSettings]";

        /// <summary>
        /// sys.master_files counts size in 8 KB pages, so SUM(size)*8 gives kilobytes: 12800 pages
        /// give 102400 KB. {1} selects the file type, 0 for data files and 1 for log files. {0} is
        /// placed inside a string literal, so callers double single quotes first.
        /// </summary>
        const string DB_SIZE_INFO = @"SELECT CAST(SUM(size)* 8. AS DECIMAL(38)) AS TotalSizeKB FROM sys.master_files mf INNER JOIN sys.databases db ON mf.database_id = db.database_id WHERE db.[name] = '{0}' AND mf.[type] = '{1}';";

        /// <summary>
        /// Keys are matched against installed service names by case-insensitive substring in either
        /// direction, so MSSQL matches both MSSQLSERVER and MSSQL$SQLEXPRESS. Because MSSQL has
        /// RestartService false, database engine services are reported but never started by this
        /// class.
        /// </summary>
        Dictionary<string, ServiceConfig> checkServiceList = new Dictionary<string, ServiceConfig>
        {
            { "cBSAppServer", new ServiceConfig{RestartService = true, RestartAll = false, HasConfig = true }},
            { "CodeMeter", new ServiceConfig{RestartService = true, RestartAll = true, HasConfig = true }},
            { "MSSQL", new ServiceConfig{RestartService = false, RestartAll = true, HasConfig = false }}
        };
        /// <summary>
        /// Rebuilt at the start of every getServiceInformation call, filled only through Add by the
        /// two config readers, and read by the database and certificate checks.
        /// </summary>
        List<configInformation> configList = new List<configInformation>();
        /// <summary>
        /// Text report shared by all checks; each check appends its own heading and lines.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();


        /// <summary>
        /// Runs each check in its own try block, so a check that throws adds a no...Info Error
        /// value and an error line, and the following checks still run. The service check must stay
        /// first because it fills configList. Nothing here sets the state back to Ok, so the Result
        /// keeps Error once any check has set it. With ignoreBackupCheck set, neither dbBackupInfo
        /// nor noDbBackupInfo is added.
        /// </summary>
        public Result getTalraraApplicationHealth(string ignoredServiceRAW, bool restartService, string dbUsername, string dbPassword, bool useWindowsAuthentication, GenericUnit maxDbSize, GenericUnit maxLogSize, int maxDaysWithoutBackup, string networkUsername, string networkPassword, string networkDomain, int minDaysCertValid, bool ignoreBackupCheck, bool ignoreOldBackupCheck, Result result)
        {
            // A fresh builder per run keeps the text of earlier runs out of this report; the
            // sub-checks only ever append.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("talrara Application Health Overview");
            oldMessage.AppendLine("-----------------------------------------------------");

            try
            {
                // Also resets and fills configList, which every later check in this method reads.
                result = getServiceInformation(ignoredServiceRAW, restartService, result);
            }
            catch (Exception ex)
            {
                log4.Error("talrara Application Health, getServiceInformation", ex);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--No service information found");
                result.addValue("noServiceInfo", new ResultValue(ResultState.Error));
            }
            try
            {
                result = getDbDetailInformation(maxDbSize, maxLogSize, dbUsername, dbPassword, useWindowsAuthentication, result);
            }
            catch (Exception ex)
            {
                log4.Error("talrara Application Health, getDbDetailInformation", ex);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--No db detail information found");
                result.addValue("noDbDetailInfo", new ResultValue(ResultState.Error));
            }
            try
            {
                // Skipping here leaves no backup section at all, rather than an empty or warning
                // section.
                if (!ignoreBackupCheck)
                {
                    result = getDbBackupInformation(dbUsername, dbPassword, useWindowsAuthentication, maxDaysWithoutBackup, networkUsername, networkPassword, networkDomain, ignoreOldBackupCheck, result);
                }
            }
            catch (Exception ex)
            {
                log4.Error("talrara Application Health, getDbBackupInformation", ex);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--No db backup information found");
                result.addValue("noDbBackupInfo", new ResultValue(ResultState.Error));
            }
            try
            {
                result = getDbVersionInformation(dbUsername, dbPassword, useWindowsAuthentication, result);
            }
            catch (Exception ex)
            {
                log4.Error("talrara Application Health, getDbVersionInformation", ex);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--No db version information found");
                result.addValue("noDbVersionInfo", new ResultValue(ResultState.Error));
            }
            try
            {
                result = getCertificateInformation(minDaysCertValid, result);
            }
            catch (Exception ex)
            {
                log4.Error("talrara Application Health, getCertificateInformation", ex);

                result.State = ResultState.Error;
                oldMessage.AppendLine("--No certificate information found");
                result.addValue("noCertInfo", new ResultValue(ResultState.Error));
            }

            // The report is copied only once, after all checks, so the lines added by the caught
            // exceptions above are included.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// For each installed service that matches a checkServiceList key and starts automatically:
        /// skips it into ignoreList if the caller listed it, reads its exe version and config, may
        /// restart it, then records one item. It ends with a services summary and, when a
        /// RestartAll service was restarted, a second start pass over cBSAppServer services.
        /// </summary>
        public Result getServiceInformation(string ignoredServicesRAW, bool restartService, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("Service Overview");
            oldMessage.AppendLine("-------------------------------------------");

            // Names in this list are compared with List.Contains, which means an exact,
            // case-sensitive match against ServiceName.
            List<string> lsITServices = OCCRemoteListParser.parseRemoteList(ignoredServicesRAW);
            // Cleared here so that config entries from an earlier run cannot be counted twice by
            // the checks that follow.
            configList = new List<configInformation>();

            int totalCnt = 0;
            int succCnt = 0;
            bool restartAll = false;
            List<ResultValue> serviceInfoResult = new List<ResultValue>();

            foreach (var service in ServiceController.GetServices())
            {
                // FirstOrDefault returns the first key in dictionary order that matches. For
                // example, a service named cBSAppServer2 contains the key cBSAppServer and is
                // assigned that key's policy.
                string foundKey = checkServiceList.Keys.FirstOrDefault(key =>
                    key.IndexOf(service.ServiceName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    service.ServiceName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                );

                if (string.IsNullOrEmpty(foundKey))
                    continue;

                string processFileName = string.Empty;
                bool configIsvalid = true;

                // Services for which isAutomatic returns false are dropped without any item,
                // warning or count.
                if (!new ServiceControllerEx(service.ServiceName).isAutomatic())
                    continue;

                // Ignored services are listed with Warning state. They are left out of totalCnt
                // and succCnt, and their config is never read, so no database or certificate check
                // sees them.
                if (lsITServices.Contains(service.ServiceName))
                {
                    var val = new ResultValue(ResultState.Warning);
                    val.addValue("svcName", service.ServiceName);
                    val.addValue("dispName", service.DisplayName);
                    val.addValue("svcState", service.Status.ToString());

                    result.addValue("ignoreList", val);
                    continue;
                }

                string version = "N/A";
                // An empty path leaves the version as N/A, skips the config read and keeps
                // configIsvalid true.
                string serviceExe = GetServiceExeFromRegistry(service.ServiceName);
                if (!string.IsNullOrEmpty(serviceExe))
                {
                    try
                    {
                        // A file without version resources can yield null here; a read error is
                        // only logged and the version stays N/A.
                        version = FileVersionInfo.GetVersionInfo(serviceExe).FileVersion;
                    }
                    catch (Exception ex)
                    {
                        log4.Error("--ERROR: Could not read version of exe '" + serviceExe + "'", ex);
                    }

                    // Config files are read only for names containing one of these three parts;
                    // for every other match configIsvalid stays true, so HasConfig never fails
                    // them.
                    if (service.ServiceName.Contains("cBSAppServer") || service.ServiceName.Contains("MACService") || service.ServiceName.Contains("CCService"))
                    {
                        // A successful read also adds this service's entry to configList as a side
                        // effect.
                        configIsvalid = CheckServiceConfig(service.ServiceName, serviceExe);
                    }
                }
                else
                    oldMessage.AppendLine("--ERROR: Exe Path from service " + service.ServiceName + " not found");

                ServiceConfig servConf = checkServiceList[foundKey];
                // All three conditions must hold: the service is not Running, its policy allows a
                // restart, and the caller allows restarts. For example, a stopped CodeMeter
                // service with restartService true is started and also sets restartAll.
                if (service.Status != ServiceControllerStatus.Running && servConf.RestartService && restartService)
                {
                    if (servConf.RestartAll)
						restartAll = true;

                    // Two attempts are made. Because restartNotRunningServices sleeps 30 seconds
                    // after every attempt but the last, a restart blocks for at least 30 seconds,
                    // and for up to about 90 seconds when both waits time out.
                    restartNotRunningServices(service.ServiceName, 2);
                    // Refresh makes the following Status reads query the service again, so the
                    // item reflects the state after the restart attempt rather than the state seen
                    // during enumeration.
                    service.Refresh();
                }

                ResultValue serviceInfoValue = null;
                // svcState is Error only for a service that is not running; a missing config is
                // shown through the item's own state and configFound, while svcState stays Ok.
                var serviceInfoState = ResultState.Ok;
                // The branches are checked in priority order: not running, then missing config
                // where the policy requires one, then OK.
                if (service.Status != ServiceControllerStatus.Running)
                {
                    serviceInfoValue = new ResultValue(ResultState.Error);
                    serviceInfoState = ResultState.Error;
                    oldMessage.AppendLine(string.Format("--ERROR: Service {0} ({1}) has state {2}", service.DisplayName, service.ServiceName, service.Status));
                }
                else if (!configIsvalid && servConf.HasConfig)
                {
                    // Reached only for a running service whose config could not be read and whose
                    // policy has HasConfig set.
                    serviceInfoValue = new ResultValue(ResultState.Error);
                    oldMessage.AppendLine("--ERROR: Config for Service " + service.DisplayName + " (" + service.ServiceName + ") not found!");
                }
                else
                {
                    serviceInfoValue = new ResultValue(ResultState.Ok);
                    oldMessage.AppendLine("--OK: Service " + service.DisplayName + " (" + service.ServiceName + ") is running!");
                    // Only services that are running and, where required, have a config count as
                    // successes.
                    succCnt++;
                }

                serviceInfoValue.addValue("svcName", service.ServiceName);
                serviceInfoValue.addValue("dispName", service.DisplayName);
                serviceInfoValue.addValue("version", version);
                serviceInfoValue.addValue("svcStateStr", service.Status.ToString());
                serviceInfoValue.addValue("svcState", serviceInfoState);
                // configFound is the text 1 or 0, reported for every item including those whose
                // policy has no config.
                serviceInfoValue.addValue("configFound", configIsvalid ? "1" : "0");

                serviceInfoResult.Add(serviceInfoValue);

                totalCnt++;
                // Releases the handle held by the controller returned from GetServices.
                service.Close();
            }

            // Per-service errors do not change result.State; only this comparison does. For
            // example, 3 checked services with 2 successes give succCnt 2 against totalCnt 3, so
            // the summary and result.State become Error.
            if (serviceInfoResult.Count > 0)
            {
                ResultValue svcOVVal = null;
                if (succCnt != totalCnt)
                {
                    result.State = ResultState.Error;
                    svcOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    svcOVVal = new ResultValue(ResultState.Ok);
                    oldMessage.AppendLine("---OK: All services are running");
                }

                svcOVVal.addValue("totalCnt", totalCnt);
                svcOVVal.addValue("succCnt", succCnt);
                serviceInfoResult.ForEach(item => { svcOVVal.addValue("items", item); });

                result.addValue("services", svcOVVal);
            }
            else
            {
                // Reached when nothing matched or when every match was manual start or ignored;
                // result.State is left as it was.
                oldMessage.AppendLine("---ERROR: No services found!");
                result.addValue("noServiceInfo", new ResultValue(ResultState.Error));
            }

            // Each automatic, non-ignored service whose name contains cBSAppServer gets one start
            // attempt. restartNotRunningServices starts only services that are not running, so
            // running ones are left as they are. A line with the ERROR prefix is written for each
            // of them regardless of the outcome.
            if (restartAll)
            {
                foreach (var service in ServiceController.GetServices())
                {
                    ServiceControllerEx servCtrl = new ServiceControllerEx(service.ServiceName);
                    if (service.ServiceName.Contains("cBSAppServer") && !lsITServices.Contains(service.ServiceName) && servCtrl.isAutomatic())
                    {
                        restartNotRunningServices(service.ServiceName, 1);
                        service.Refresh();
                        oldMessage.AppendLine(string.Format("--ERROR: Restart all services {0} ({1}) state after restart {2}", service.DisplayName, service.ServiceName, service.Status));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Tries appsettings.json first and the exe's .config file only if that fails, so at most
        /// one reader adds an entry to configList. A JSON file that exists but cannot be parsed
        /// also falls through to XML. Returns false only when both readers fail.
        /// </summary>
        public bool CheckServiceConfig(string serviceName, string exePathName)
        {
            bool isValid = true;
            if (!readConfigDataFromJson(serviceName, exePathName))
            {
                if (!readConfigDataFromXml(serviceName, exePathName))
                {
                    isValid = false;
                }
            }
            return isValid;
        }

        /// <summary>
        /// For each config entry of type MSSQL: connects, reads the server name to find the
        /// instance's Windows service and its status, then queries data and log file sizes in KB
        /// and compares them with the limits. A failed connection, an unknown type or any exception
        /// adds a noDbDetailInfo value and ends the whole loop with break, so later entries are not
        /// checked while earlier items are kept.
        /// </summary>
        public Result getDbDetailInformation(GenericUnit maxDbSize, GenericUnit maxLogSize, string dbUsername, string dbPassword, bool useWindowsAuthentication, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("DB Detail Overview");
            oldMessage.AppendLine("-------------------------------------------");

            int succCnt = 0;
            List<ResultValue> dbDetailInfoResult = new List<ResultValue>();

            foreach (configInformation config in configList)
            {
                // Stays Running for non-MSSQL entries; only the MSSQL branch overwrites it.
                ServiceControllerStatus serviceStatus = ServiceControllerStatus.Running;
                double dbSize = 0;
                double logSize = 0;
                string serviceStateStr = string.Empty;

                DatabaseManager dbManager = null;
                try
                {
                    // The type is compared case-insensitively; any other value leaves dbManager
                    // null, which leads to error type 2 below.
                    if (config.DbServerType.ToUpper() == "MSSQL")
                    {
                        // The credentials and authentication mode come from the method parameters;
                        // the entry's DBUseWindowsAuthentication field is not used here.
                        dbManager = new DatabaseManager(new MsSql(config.DbName, config.DbServerName, -1, dbUsername, dbPassword, useWindowsAuthentication));

                        string dbServerInstanzName = "";
                        if (dbManager != null)
                        {
                            if (dbManager.dbConnect())
                            {
                                var getSqlDbServerInstanz = DB_SERVERNAME;
                                using (DbDataReader dbInfo = dbManager.sendSqlCommand(getSqlDbServerInstanz))
                                {
                                    while (dbInfo.Read())
                                    {
                                        dbServerInstanzName = (dbInfo[0].ToString());
                                        break;
                                    }
                                }
                            }
                        }
                        // The connection is closed after the name lookup and opened again before
                        // the size queries below.
                        dbManager.dbDisconnect();

                        // Falls back to the configured server name when the connection failed or
                        // the query returned no row.
                        if (string.IsNullOrEmpty(dbServerInstanzName))
                        {
                            dbServerInstanzName = config.DbServerName;
                        }

                        // HOST\SQLEXPRESS splits into two parts and gives the service name
                        // MSSQL$SQLEXPRESS, while a plain HOST gives MSSQLSERVER, the default
                        // instance's service. The service is looked up on the local machine.
                        var dbServerInstanzArray = dbServerInstanzName.Split('\\');
                        var serviceNameSQLServerVal = string.Empty;
                        if (dbServerInstanzArray.Length > 1)
                        {
                            var instanzName = dbServerInstanzArray[1];
                            serviceNameSQLServerVal = @"MSSQL$" + instanzName;
                        }
                        else
                        {
                            serviceNameSQLServerVal = @"MSSQLSERVER";
                        }

                        try
                        {
                            // Reading Status throws for a service name that does not exist
                            // locally; the catch below then reports the instance as Stopped.
                            using (ServiceController service = new ServiceController(serviceNameSQLServerVal))
                            {
                                serviceStatus = service.Status;
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("--ERROR check service state failed", ex);
                            serviceStatus = ServiceControllerStatus.Stopped;
                        }
                    }

                    if (dbManager != null)
                    {
                        if (dbManager.dbConnect())
                        {
                            // Single quotes are doubled because the name goes into a string
                            // literal; the type argument 0 selects the data files.
                            var dbDbSql = string.Format(DB_SIZE_INFO, config.DbName.Replace("'", "''"), "0");

                            using (DbDataReader dbDbInfo = dbManager.sendSqlCommand(dbDbSql))
                            {
                                while (dbDbInfo.Read())
                                {
                                    // Only the first row is read. A database name with no matching
                                    // files makes SUM return NULL, its text is empty and
                                    // Double.Parse throws, which ends the loop with error type 3.
                                    dbSize = Double.Parse(dbDbInfo[0].ToString());
                                    break;
                                }
                            }

                            // Same query with type 1, which selects the log files.
                            dbDbSql = string.Format(DB_SIZE_INFO, config.DbName.Replace("'", "''"), "1");

                            using (DbDataReader dbLogInfo = dbManager.sendSqlCommand(dbDbSql))
                            {
                                while (dbLogInfo.Read())
                                {
                                    logSize = Double.Parse(dbLogInfo[0].ToString());
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Error type 1 marks a failed connection; this break also skips any
                            // entries that follow.
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("--ERROR Could not open connection to the database");

                            var im = new ResultValue(ResultState.Error);
                            im.addValue("errorType", "1");
                            result.addValue("noDbDetailInfo", im);
                            break;
                        }
                    }
                    else
                    {
                        // Error type 2 marks a DbServerType other than MSSQL.
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR unknown database type");

                        var im = new ResultValue(ResultState.Error);
                        im.addValue("errorType", "2");
                        result.addValue("noDbDetailInfo", im);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Error type 3 marks any exception thrown while connecting, querying or
                    // parsing.
                    log4.Error("--ERROR execute query failed", ex);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR execute query failed");

                    var im = new ResultValue(ResultState.Error);
                    im.addValue("errorType", "3");
                    result.addValue("noDbDetailInfo", im);
                    break;
                }
                finally
                {
                    // A finally block runs before break leaves the loop, so the manager is
                    // disposed on every path, including the error exits above.
                    if (dbManager != null)
                        dbManager.Dispose();
                }

                ResultValue svcDbInfoVal = new ResultValue(ResultState.Ok);
                ResultState dbSizeState = ResultState.Ok;
                ResultState logSizeState = ResultState.Ok;
                ResultState dbServiceState = ResultState.Ok;
                serviceStateStr = serviceStatus.ToString();
                // The casts drop any fraction of a kilobyte. Both sides of the comparisons below
                // are converted to bytes, so the limits may use any unit GenericUnit supports.
                GenericUnit dbSizeVal = new GenericUnit((long)dbSize, MeasurementUnit.KiloByte);
                GenericUnit logSizeVal = new GenericUnit((long)logSize, MeasurementUnit.KiloByte);

                // For example, a data size of 2097152 KB, which is 2 GB, against a 1 GB limit
                // fails. The item keeps the Ok state set above; the failure shows only in
                // dbSizeState, logSizeState or serviceState and in the missing succCnt increment.
                if (serviceStatus == ServiceControllerStatus.Running && dbSizeVal.getAsByte() <= maxDbSize.getAsByte() && logSizeVal.getAsByte() <= maxLogSize.getAsByte())
                {
                    svcDbInfoVal = new ResultValue(ResultState.Ok);
                    succCnt++;
                }
                else
                {
                    if (serviceStatus != ServiceControllerStatus.Running)
                        dbServiceState = ResultState.Error;
                    if (dbSizeVal.getAsByte() > maxDbSize.getAsByte())
                        dbSizeState = ResultState.Error;
                    if (logSizeVal.getAsByte() > maxLogSize.getAsByte())
                        logSizeState = ResultState.Error;
                }

                svcDbInfoVal.addValue("instanzName", config.DbServerName);
                svcDbInfoVal.addValue("instanzType", config.DbServerType);
                svcDbInfoVal.addValue("dbName", config.DbName);
                // Kilobytes divided by 1024 twice give gigabytes: 2621440 KB is reported as 2.5.
                svcDbInfoVal.addValue("dbSizeGB", Math.Round(((dbSize / 1024) / 1024), 2));
                svcDbInfoVal.addValue("dbSizeState", dbSizeState);
                svcDbInfoVal.addValue("logSizeGB", Math.Round(((logSize / 1024) / 1024), 2));
                svcDbInfoVal.addValue("logSizeState", logSizeState);
                svcDbInfoVal.addValue("serviceStateStr", serviceStateStr);
                svcDbInfoVal.addValue("serviceState", dbServiceState);

                dbDetailInfoResult.Add(svcDbInfoVal);
            }

            // The summary is Error, and result.State is set, when any processed entry failed a
            // size or service test.
            if (dbDetailInfoResult.Count > 0)
            {
                ResultValue dbInfoOVVal = null;
                if (succCnt != dbDetailInfoResult.Count())
                {
                    result.State = ResultState.Error;
                    dbInfoOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    dbInfoOVVal = new ResultValue(ResultState.Ok);
                    oldMessage.AppendLine("--OK: All services are running");
                }

                dbInfoOVVal.addValue("succCnt", succCnt);
                dbDetailInfoResult.ForEach(item => { dbInfoOVVal.addValue("items", item); });

                result.addValue("dbDetailInfo", dbInfoOVVal);
            }
            else
            {
                oldMessage.AppendLine("--ERROR: No database detail information found!");
                result.addValue("noDbDetailInfo", new ResultValue(ResultState.Error));
            }

            return result;
        }

        /// <summary>
        /// For each MSSQL config entry, reads the product version, level, edition and engine
        /// edition from the server. A failed connection, an unknown type or an exception ends the
        /// loop with break, as in the size check, with error types 1, 2 and 3.
        /// </summary>
        public Result getDbVersionInformation(string dbUsername, string dbPassword, bool useWindowsAuthentication, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("DB Version Overview");
            oldMessage.AppendLine("-------------------------------------------");

            int succCnt = 0;
            List<ResultValue> dbVersionInfoResult = new List<ResultValue>();

            foreach (configInformation config in configList)
            {
                string productVersion = string.Empty;
                string productLevel = string.Empty;
                string productEdition = string.Empty;
                string engineEdition = string.Empty;

                DatabaseManager dbManager = null;
                try
                {
                    if (config.DbServerType.ToUpper() == "MSSQL")
                    {
                        dbManager = new DatabaseManager(new MsSql(config.DbName, config.DbServerName, -1, dbUsername, dbPassword, useWindowsAuthentication));
                    }

                    if (dbManager != null)
                    {
                        if (dbManager.dbConnect())
                        {
                            using (DbDataReader dbInfo = dbManager.sendSqlCommand(DB_VERSION_INFO))
                            {
                                while (dbInfo.Read())
                                {
                                    productVersion = (dbInfo[0].ToString());
                                    productLevel = (dbInfo[1].ToString());
                                    productEdition = (dbInfo[2].ToString());
                                    engineEdition = (dbInfo[3].ToString());

                                    // Counts an entry as a success only when the query returned a
                                    // row; an empty result keeps the empty strings and the entry
                                    // counts as a failure.
                                    succCnt++;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("--ERROR Could not open connection to the database");

                            var im = new ResultValue(ResultState.Error);
                            im.addValue("errorType", "1");
                            result.addValue("noDbVersionInfo", im);
                            break;
                        }
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR unknown database type");

                        var im = new ResultValue(ResultState.Error);
                        im.addValue("errorType", "2");
                        result.addValue("noDbVersionInfo", im);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("--ERROR execute query failed", ex);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR execute query failed");

                    var im = new ResultValue(ResultState.Error);
                    im.addValue("errorType", "3");
                    result.addValue("noDbVersionInfo", im);
                    break;
                }
                finally
                {
                    if (dbManager != null)
                        dbManager.Dispose();
                }

                ResultValue svcDbInfoVal = null;
                    // Each item is Ok whatever was read, so failures show only through succCnt in
                    // the summary.
                    svcDbInfoVal = new ResultValue(ResultState.Ok);

                svcDbInfoVal.addValue("instanzName", config.DbServerName);
                svcDbInfoVal.addValue("instanzType", config.DbServerType);
                svcDbInfoVal.addValue("dbName", config.DbName);
                svcDbInfoVal.addValue("productVersion", productVersion);
                svcDbInfoVal.addValue("productLevel", productLevel);
                svcDbInfoVal.addValue("productEdition", productEdition);
                svcDbInfoVal.addValue("engineEdition", engineEdition);

                dbVersionInfoResult.Add(svcDbInfoVal);
            }

            if (dbVersionInfoResult.Count > 0)
            {
                ResultValue dbVersionOVVal = null;
                if (succCnt != dbVersionInfoResult.Count())
                {
                    result.State = ResultState.Error;
                    dbVersionOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    // When every entry succeeded, the summary gets Warning state and result.State
                    // is left unchanged.
                    dbVersionOVVal = new ResultValue(ResultState.Warning);
                    oldMessage.AppendLine("--OK: All services are running");
                }

                dbVersionOVVal.addValue("succCnt", succCnt);
                dbVersionInfoResult.ForEach(item => { dbVersionOVVal.addValue("items", item); });

                result.addValue("dbVersionInfo", dbVersionOVVal);
            }
            else
            {
                oldMessage.AppendLine("--ERROR: No database version information found!");
                result.addValue("noDbVersionInfo", new ResultValue(ResultState.Error));
            }


            return result;
        }

        /// <summary>
        /// For each MSSQL config entry, reads the backup settings from the database's
        /// ProgramSettings table, then checks backup age and expiry either from the stored date or
        /// by scanning the backup folder for files. Each entry gets an error code from 0 to 6. As
        /// in the other database checks, a failed connection, an unknown type or an exception ends
        /// the loop with break.
        /// </summary>
        public Result getDbBackupInformation(string dbUsername, string dbPassword, bool useWindowsAuthentication, int maxDaysWithoutBackup, string networkUsername, string networkPassword, string networkDomain, bool ignoreOldBackupCheck, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("DB Backup Overview");
            oldMessage.AppendLine("-------------------------------------------");

            int succCnt = 0;
            List<ResultValue> dbBackupInfoResult = new List<ResultValue>();

            foreach (configInformation config in configList)
            {
                bool automaticBackup = false;
                int backupLifetime = 0;
                int backupLifetimeType = 0;
                string backupOutputPath = string.Empty;
                TimeSpan backupExecutionDuration = new TimeSpan(0);
                string lastBackupExecutionError = string.Empty;
                // Used only when the query returns no row; when a row exists the ISNULL default
                // from the query replaces it.
                DateTime lastSuccessfulBackup = new DateTime(2099, 12, 31);


                DatabaseManager dbManager = null;
                try
                {
                    if (config.DbServerType.ToUpper() == "MSSQL")
                    {
                        dbManager = new DatabaseManager(new MsSql(config.DbName, config.DbServerName, -1, dbUsername, dbPassword, useWindowsAuthentication));
                    }

                    if (dbManager != null)
                    {
                        if (dbManager.dbConnect())
                        {
                            // The name goes inside brackets in the query, so every closing bracket
                            // is doubled to keep it part of the name.
                            string getSqlBackupInfo = string.Format(DB_BACKUP_INFO, config.DbName.Replace("]", "]]"));
                            using (DbDataReader dbInfo = dbManager.sendSqlCommand(getSqlBackupInfo))
                            {
                                while (dbInfo.Read())
                                {
                                    // The column's value text is True or False, which
                                    // Boolean.Parse accepts.
                                    automaticBackup = Boolean.Parse(dbInfo[0].ToString());
                                    // NULL comes back as 9999-12-31, written in the ISO form that
                                    // SQL Server and DateTime.Parse read the same way under any
                                    // language or culture; the comparison below relies on it.
                                    lastSuccessfulBackup = DateTime.Parse(dbInfo[1].ToString());
                                    backupLifetime = int.Parse(dbInfo[2].ToString());
                                    backupLifetimeType = int.Parse(dbInfo[3].ToString());
                                    backupOutputPath = (dbInfo[4].ToString());
                                    // The stored number is taken as ticks of 100 ns: 6000000000
                                    // ticks make a duration of 10 minutes.
                                    backupExecutionDuration = new TimeSpan(Int64.Parse(dbInfo[5].ToString()));
                                    lastBackupExecutionError = dbInfo[6].ToString();

                                    // Caps the error text at 200 characters before it goes into
                                    // the report and the result.
                                    if (lastBackupExecutionError.Length > 200)
									{
                                        lastBackupExecutionError = lastBackupExecutionError.Substring(0, 200);
                                    }

                                    try
                                    {
                                        // Only the first row is used; both the normal path and the
                                        // logging-failure path leave the loop.
                                        log4.Debug(string.Format("{0}-{1}|{2}|{3}|{4}|{5}|{6}|{7}", automaticBackup.ToString(), dbInfo[0].ToString(), lastSuccessfulBackup.ToString(), backupLifetime, backupLifetimeType, backupOutputPath, backupExecutionDuration, lastBackupExecutionError));
                                        break;
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("Error by logging", ex);
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Error type 1, 2 and 3 have the same meaning as in the size check,
                            // but are stored under noDbBackupInfo.
                            result.State = ResultState.Error;
                            oldMessage.AppendLine("--ERROR Could not open connection to the database");

                            var im = new ResultValue(ResultState.Error);
                            im.addValue("errorType", "1");
                            result.addValue("noDbBackupInfo", im);
                            break;
                        }
                    }
                    else
                    {
                        result.State = ResultState.Error;
                        oldMessage.AppendLine("--ERROR unknown database type");

                        var im = new ResultValue(ResultState.Error);
                        im.addValue("errorType", "2");
                        result.addValue("noDbBackupInfo", im);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("--ERROR execute query failed", ex);
                    result.State = ResultState.Error;
                    oldMessage.AppendLine("--ERROR execute query failed");

                    var im = new ResultValue(ResultState.Error);
                    im.addValue("errorType", "3");
                    result.addValue("noDbBackupInfo", im);
                    break;
                }
                finally
                {
                    if (dbManager != null)
                        dbManager.Dispose();
                }

                // Evaluation of the values read. LastWriteTime keeps DateTime.MaxValue as long as
                // no backup time has been seen.
                int countInvalidBackup = 0;
                bool backupNetworkDir = false;
                bool backupDirExists = true;
                bool snapshotBackupValid = false;
                DateTime LastWriteTime = DateTime.MaxValue;
                // A limit of 0 turns the freshness test off by counting the backup as fresh from
                // the start.
                if (maxDaysWithoutBackup == 0) // Check deactivated
                {
                    snapshotBackupValid = true;
                }

                // The backup is evaluated when there is an output path or a stored backup date;
                // otherwise the folder is treated as missing.
                if (!string.IsNullOrEmpty(backupOutputPath) || lastSuccessfulBackup != new DateTime(9999, 12, 31))
                {
                    DateTime lastBackupCreationValid = DateTime.Now;
                    // Backups written after this point count as fresh: with maxDaysWithoutBackup
                    // 3, anything newer than now minus 3 days passes.
                    DateTime maxDateCreationBackupValid = DateTime.Now.AddDays(-maxDaysWithoutBackup);
                    log4.Debug(string.Format("{0}|{1}|{2}|{3}|{4}", lastBackupCreationValid, backupLifetimeType, backupLifetime, maxDateCreationBackupValid, maxDaysWithoutBackup));

                    // Lifetime type 0 relies only on the stored date and scans no files, so
                    // countInvalidBackup stays 0 and the folder is not checked.
                    if (backupLifetimeType == 0)
                    {
                        LastWriteTime = lastSuccessfulBackup;
                        if (LastWriteTime > maxDateCreationBackupValid)
                        {
                            snapshotBackupValid = true;
                        }
                    }
                    else
                    {
                        // Types 1, 2 and 3 count the lifetime in days, weeks and months. Type 2
                        // with lifetime 2 makes files older than 14 days expire. Any other type
                        // leaves the cutoff at now, so every file found counts as expiring.
                        if (backupLifetimeType == 1)
                        {
                            lastBackupCreationValid = lastBackupCreationValid.AddDays(-backupLifetime);
                        }
                        else if (backupLifetimeType == 2)
                        {
                            lastBackupCreationValid = lastBackupCreationValid.AddDays(-(backupLifetime * 7));
                        }
                        else if (backupLifetimeType == 3)
                        {
                            lastBackupCreationValid = lastBackupCreationValid.AddMonths(-backupLifetime);
                        }

                        // For a database named Sales this matches files such as Sales_full.bak in
                        // the output folder.
                        var searchPattern = config.DbName + "_*.bak";

                        try
                        {
                            // The share is opened with explicit credentials only when user name,
                            // password and domain are all non-empty; otherwise the folder is
                            // accessed with the process's own identity.
                            if (NetworkShareAccesser.isUNCPath(backupOutputPath))
                            {
                                try
                                {
                                    if (networkUsername != string.Empty && networkPassword != string.Empty && networkDomain != string.Empty)
                                    {
                                        string computerName = NetworkShareAccesser.getComputerFromUNCPath(backupOutputPath);
                                        netAccDir = NetworkShareAccesser.Access(computerName, networkDomain, networkUsername, networkPassword);

                                        // Existence is tested only after the connection attempt;
                                        // if the folder is still missing, the connection's last
                                        // error decides which message is written.
                                        if (!Directory.Exists(backupOutputPath))
                                        {
                                            int lastError = netAccDir.LastError;

                                            // Codes 1219 and 85 produce no message. Other codes
                                            // are grouped into a credentials message, an
                                            // invalid-path message, or a general message that
                                            // includes the number. backupNetworkDir is set in
                                            // every case and later becomes error code 6.
                                            if (lastError != 1219 && lastError != 85)
                                            {
                                                switch (lastError)
                                                {
                                                    case 5:
                                                    case 1216:
                                                    case 1326:
                                                        oldMessage.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                                        break;
                                                    case 67:
                                                    case 1200:
                                                    case 1203:
                                                        oldMessage.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                                        break;
                                                    default:
                                                        oldMessage.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + lastError.ToString() + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                                        break;
                                                }
                                            }
                                            backupNetworkDir = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Failures while opening the share are only logged at debug
                                    // level; the existence test below still runs.
                                    log4.Debug("UNC Exception dir in DB Backup check: " + ex.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("UNC Recognition in DB Backup check: " + ex.ToString());
                        }

                        // Run for local and UNC paths alike. A missing folder later becomes error
                        // code 2 unless an earlier code applies.
                        if (!Directory.Exists(backupOutputPath))
                        {
                            backupDirExists = false;
                        }
                        else
                        {
                            // Only the top folder is searched. After the loop LastWriteTime holds
                            // the time of the last file enumerated, and it stays MaxValue only
                            // when no file matched. For example, with a 7-day lifetime, a 2-day
                            // limit and files aged 1, 5 and 9 days, the 9-day file is counted as
                            // expiring and the 1-day file makes the snapshot valid.
                            foreach (var file in Directory.EnumerateFiles(backupOutputPath, searchPattern, SearchOption.TopDirectoryOnly))
                            {
                                LastWriteTime = File.GetLastWriteTime(file);
                                log4.Debug(string.Format("{0} is > then {1} from file {2}", LastWriteTime, lastBackupCreationValid, file));
                                //Check for expiring backups
                                if (LastWriteTime < lastBackupCreationValid)
                                {
                                    countInvalidBackup++;
                                }
                                //Check for valid backup
                                if (LastWriteTime > maxDateCreationBackupValid)
                                {
                                    snapshotBackupValid = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a path or a stored date there is nothing to inspect, so the folder
                    // counts as missing.
                    backupDirExists = false;
                }


                ResultValue svcDbInfoVal = null;

                int errorCode = 0;
                // The first matching test sets the code: 1 no backup entry, 6 share not reachable,
                // 2 no file or no folder, 3 expiring files, 4 a stored execution error, 5 no
                // backup newer than the limit. For lifetime type 0, LastWriteTime was set from the
                // stored date, so code 2 is reached there only through a missing folder or path.
                if (automaticBackup)
                {
                    if (lastSuccessfulBackup == DateTime.MaxValue)
                    {
                        errorCode = 1;
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " no backup entry found!");
                    }
                    else if (backupNetworkDir)
                    {
                        errorCode = 6;
                    }
                    else if (LastWriteTime == DateTime.MaxValue)
                    {
                        errorCode = 2;
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " no backup file found!");
                    }
                    else if (!backupDirExists)
                    {
                        errorCode = 2;
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " no backup file found!");
                    }
                    else if (countInvalidBackup > 0 && automaticBackup && !ignoreOldBackupCheck)
                    {
                        // Passing ignoreOldBackupCheck lets expiring files through to the later
                        // tests instead of reporting them.
                        errorCode = 3;
                        oldMessage.AppendLine(string.Format("---ERROR: {0}, {1} backups are expiring", config.SvcName, countInvalidBackup));
                    }
                    else if (lastBackupExecutionError.ToUpper() != "OK")
                    {
                        // The comparison ignores case; a NULL error text was already turned into
                        // OK by the query.
                        errorCode = 4;
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " backup creation failed!");
                    }
                    else if (!snapshotBackupValid)
                    {
                        errorCode = 5;
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " no valid backup exists!");
                    }
                    else
                    {
                        svcDbInfoVal = new ResultValue(ResultState.Ok);
                        oldMessage.AppendLine("---OK: " + config.SvcName + " backup is valid");
                        succCnt++;
                    }
                }
                else
                {
                    // Databases without automatic backup are counted as successes with Warning
                    // state, and their file results are not reported.
                    svcDbInfoVal = new ResultValue(ResultState.Warning);
                    oldMessage.AppendLine("---OK: " + config.SvcName + " backup is valid");
                    succCnt++;
                }

                // Any error code sets result.State to Error. Code 3 marks only the backup count as
                // failing, every other code marks the last backup, and code 4 also attaches the
                // truncated error text.
                if (errorCode > 0)
                {
                    result.State = ResultState.Error;
                    svcDbInfoVal = new ResultValue(ResultState.Error);
                    if (errorCode == 3)
                    {
                        svcDbInfoVal.addValue("lastBackupState", ResultState.Ok);
                        svcDbInfoVal.addValue("backupCntState", ResultState.Error);
                    }
                    else
                    {
                        svcDbInfoVal.addValue("lastBackupState", ResultState.Error);
                        svcDbInfoVal.addValue("backupCntState", ResultState.Ok);
                        if (errorCode == 4)
                        {
                            var newVal = new ResultValue(ResultState.Error);
                            newVal.addValue("backupExecutionError", lastBackupExecutionError);
                            svcDbInfoVal.addValue("backupInfo", newVal);
                        }
                    }
                }
                else
                {
                    svcDbInfoVal.addValue("lastBackupState", ResultState.Ok);
                    svcDbInfoVal.addValue("backupCntState", ResultState.Ok);
                }

                svcDbInfoVal.addValue("instanzName", config.DbServerName);
                svcDbInfoVal.addValue("instanzType", config.DbServerType);
                svcDbInfoVal.addValue("dbName", config.DbName);
                // Gives N/A only when the date equals DateTime.MaxValue; any other date, including
                // the query default, is shown as text.
                svcDbInfoVal.addValue("creationBackupFile", lastSuccessfulBackup == DateTime.MaxValue ? "N/A" : lastSuccessfulBackup.ToString());
                svcDbInfoVal.addValue("backupError", errorCode);
                // hh is the hours part from 0 to 23, so a duration of 25 hours 30 minutes is shown
                // as 01:30.
                svcDbInfoVal.addValue("backupExecutionDuration", backupExecutionDuration.ToString(@"hh\:mm"));
                svcDbInfoVal.addValue("automaticBackup", automaticBackup ? "1" : "0");
                // Zero expiring files are shown as N/A rather than 0.
                svcDbInfoVal.addValue("countInvalidBackup", countInvalidBackup > 0 ? countInvalidBackup.ToString() : "N/A");

                dbBackupInfoResult.Add(svcDbInfoVal);
            }

            // Code 0 cases and databases without automatic backup count as successes; any other
            // mix makes the summary and result.State Error.
            if (dbBackupInfoResult.Count > 0)
            {
                ResultValue backupOVVal = null;
                if (succCnt != dbBackupInfoResult.Count())
                {
                    result.State = ResultState.Error;
                    backupOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    backupOVVal = new ResultValue(ResultState.Ok);
                    oldMessage.AppendLine("--OK: All backups are valid");
                }

                backupOVVal.addValue("succCnt", succCnt);
                dbBackupInfoResult.ForEach(item => { backupOVVal.addValue("items", item); });

                result.addValue("dbBackupInfo", backupOVVal);
            }
            else
            {
                oldMessage.AppendLine("--ERROR: No database backup information found!");
                result.addValue("noDbBackupInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        public Result getCertificateInformation(int minDaysCertValid, Result result)
        {
            oldMessage.AppendLine();
            oldMessage.AppendLine("Certificate Overview");
            oldMessage.AppendLine("-------------------------------------------");

            int succCnt = 0;
            List<ResultValue> certInfoResult = new List<ResultValue>();

            try
            {
                foreach (configInformation config in configList)
                {
                    // The JSON reader stores TCP for any Urls value not starting with https, while
                    // the XML reader stores the raw setting; either way, TCP entries have no
                    // certificate to check.
                    if (config.CommunicationProtocol.ToUpper() == "TCP")
                        continue;

                    string shellOutput = string.Empty;
                    string certHash = string.Empty;

                    int portNumber;
                    string shellCommand = "http show sslcert ipport=0.0.0.0:" + (int.TryParse(config.CommunicationPort, out portNumber) ? portNumber.ToString() : string.Empty);
                    log4.Debug(shellCommand);
                    using (Process firewallProcess = new Process())
                    {
                        firewallProcess.StartInfo = new ProcessStartInfo()
                        {
                            FileName = "netsh",
                            Arguments = shellCommand,
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            StandardOutputEncoding = Encoding.UTF8
                        };
                        // Reading all output before WaitForExit keeps netsh from blocking on a
                        // full output pipe while this process waits for it to exit.
                        firewallProcess.Start();
                        shellOutput = firewallProcess.StandardOutput.ReadToEnd();
                        firewallProcess.WaitForExit();
                    }

                    log4.Debug("shellOutput: " + shellOutput);

                    if (!string.IsNullOrEmpty(shellOutput))
                    {
                        // The English label is tried first, then the German label; the captured
                        // group is the hexadecimal thumbprint.
                        Match hashMatch1 = Regex.Match(shellOutput, @"Certificate Hash\s+:\s+([0-9a-fA-F]+)");
                        log4.Debug("hashMatch1: " + hashMatch1.ToString());
                        if (hashMatch1.Success)
                        {
                            certHash = hashMatch1.Groups[1].Value;
                        }
                        else
                        {
                            hashMatch1 = Regex.Match(shellOutput, @"Zertifikathash\s+:\s+([0-9a-fA-F]+)");
                            log4.Debug("hashMatch2: " + hashMatch1.ToString());

                            if (hashMatch1.Success)
                            {
                                certHash = hashMatch1.Groups[1].Value;
                            }
                            else
                            {
                                oldMessage.AppendLine("--ERROR: No hash in certificate information found!");
                            }
                        }
                    }
                    else
                    {
                        oldMessage.AppendLine("--ERROR: No certificate information found!");
                    }

                    log4.Debug("certHash: " + certHash);


                    DateTime dateExpiry = DateTime.MinValue;
                    // Only the local machine's personal store is searched; the array allows more
                    // stores to be added to the loop.
                    X509Store store1 = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                    X509Store[] stores = new X509Store[] { store1 };
                    foreach (X509Store store in stores)
                    {
                        try
                        {
                            store.Open(OpenFlags.ReadOnly);
                            // validOnly is false, so expired or untrusted certificates are still
                            // found. If nothing matches, dateExpiry stays MinValue.
                            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, certHash, false);
                            if (certs.Count > 0)
                            {
                                dateExpiry = certs[0].NotAfter;
                                store.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            oldMessage.AppendLine(string.Format("ERROR: Error occurred by open the stores {0}: {1}", store.Location, ex.Message));
                        }
                    }

                    log4.Debug(string.Format("dateExpiry: {0}", dateExpiry));
                    double certDaysLeft = -1; // -1 Abgelaufen
                    if (dateExpiry != DateTime.MinValue)
                    {
                        // Math.Round rounds halves to the even number, so 12.5 days left becomes
                        // 12 and 29.5 becomes 30.
                        certDaysLeft = Math.Round((dateExpiry - DateTime.Now).TotalDays, 0);
                    }

                    ResultValue infoValue = new ResultValue(ResultState.Ok);
                    // With minDaysCertValid 30, a certificate with 12 days left fails. A missing
                    // certificate has -1 days and fails whenever the minimum is 0 or more.
                    if (certDaysLeft < minDaysCertValid)
                    {
                        result.State = ResultState.Error;
                        infoValue = new ResultValue(ResultState.Error);
                        oldMessage.AppendLine("---ERROR: " + config.SvcName + " certificate is expiring");
                    }
                    else
                    {
                        oldMessage.AppendLine("---OK: " + config.SvcName + " certificate is valid");
                        succCnt++;
                    }

                    infoValue.addValue("certName", config.SvcName);
                    infoValue.addValue("certDateExpiry", dateExpiry);
                    // certDaysLeft is the text -1 when no certificate was found and a number when
                    // days remain; an already expired certificate gets no certDaysLeft at all.
                    if (dateExpiry == DateTime.MinValue)
                    {
                        infoValue.addValue("certDaysLeft", "-1");
                    }
                    else if (certDaysLeft >= 0)
                    {
                        infoValue.addValue("certDaysLeft", certDaysLeft);
                    }
                    certInfoResult.Add(infoValue);
                }
            }
            catch { }

            // Items collected before an exception are still summarized here.
            if (certInfoResult.Count > 0)
            {
                ResultValue certOVVal = null;
                if (succCnt != certInfoResult.Count())
                {
                    result.State = ResultState.Error;
                    certOVVal = new ResultValue(ResultState.Error);
                }
                else
                {
                    certOVVal = new ResultValue(ResultState.Ok);
                    oldMessage.AppendLine("--OK: All certificate are valid");
                }

                certOVVal.addValue("succCnt", succCnt);
                certInfoResult.ForEach(item => { certOVVal.addValue("items", item); });

                result.addValue("certInfo", certOVVal);
            }
            else
            {
                oldMessage.AppendLine("--ERROR: No certificate information found!");
                // Reached when configList is empty, when all entries are TCP, or when the first
                // entry threw. This adds only a Warning and leaves result.State unchanged.
                result.addValue("noCertInfo", new ResultValue(ResultState.Warning));
            }

            return result;
        }

        /// <summary>
        /// Each attempt starts the service only if it is neither Running nor StartPending, then
        /// waits up to 30 seconds for Running. A 30-second pause follows every attempt except the
        /// last. Exceptions, including a wait timeout, are logged and the next attempt runs without
        /// that pause. With two attempts and a prompt start, the second attempt finds the service
        /// running and does nothing.
        /// </summary>
        private void restartNotRunningServices(string serviceName, int retryCount)
        {
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(30000);
                    using (ServiceController service = new ServiceController(serviceName))
                    {
                        if (!service.Status.Equals(ServiceControllerStatus.Running))
                        {
                            if (!service.Status.Equals(ServiceControllerStatus.StartPending))
                            {
                                service.Start();
                                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            }
                        }
                    }
                    if (i < retryCount - 1)
                    {
                        Thread.Sleep(30000);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("--ERROR: An error occurred while trying to start service '" + serviceName + "'", ex);
                }
            }
        }

        /// <summary>
        /// Reads the service's ImagePath from the registry. A quoted value is cut at its closing
        /// quote, so "C:\App\svc.exe" -run gives C:\App\svc.exe. An unquoted value is returned
        /// whole, arguments included. A missing key gives an empty string, and any exception is
        /// logged and also gives an empty string.
        /// </summary>
        private static string GetServiceExeFromRegistry(string serviceName)
        {
            try
            {
                string serviceExecutable = string.Empty;
                string serviceRegistryName = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(serviceRegistryName))
                {
                    if (key != null)
                    {
                        serviceExecutable = key.GetValue("ImagePath") as string;
                        if (!string.IsNullOrEmpty(serviceExecutable) && serviceExecutable.Contains('"'))
                        {
                            serviceExecutable = serviceExecutable.Substring(0, serviceExecutable.IndexOf('"', 1)).Trim('"');
                        }
                    }
                }
                return serviceExecutable;
            }
            catch (Exception ex)
            {
                log4.Error("--ERROR: An error occurred while trying to find the exe from service '" + serviceName + "'", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads appsettings.json from the exe's folder and adds one config entry on success. A
        /// missing Database or Communication section leaves the defaults and still adds an entry. A
        /// section that lacks one of the read keys makes ToString run on null, which throws, so the
        /// method returns false and CheckServiceConfig tries the XML file.
        /// </summary>
        private bool readConfigDataFromJson(string serviceName, string exePathName)
        {
            try
            {
                string DatabaseDbServerType = string.Empty;
                string DatabaseDbServerName = string.Empty;
                string DatabaseDbName = string.Empty;
                bool DatabaseUseWindowsAuthentication = true;
                string CommunicationProtocol = string.Empty;
                string CommunicationPort = string.Empty;

                string pathConfigFile = Path.Combine(Path.GetDirectoryName(exePathName), "appsettings.json");

                if (!File.Exists(pathConfigFile))
                {
                    return false;
                }

                var jsonMainObj = JObject.Parse(File.ReadAllText(pathConfigFile));

                var DatabaseEntries = jsonMainObj["Database"] as JObject;

                if (DatabaseEntries != null)
                {
                    DatabaseDbServerType = (DatabaseEntries["DbServerType"]).ToString();
                    DatabaseDbServerName = (DatabaseEntries["DbServerName"]).ToString();
                    DatabaseDbName = (DatabaseEntries["DbName"]).ToString();
                    // Boolean.Parse accepts true or false in any case; any other value throws and
                    // makes the whole read fail.
                    DatabaseUseWindowsAuthentication = Boolean.Parse((DatabaseEntries["DbServerUseWindowsAuthentication"]).ToString());
                }

                var CommunicationProtocolEntries = jsonMainObj["Communication"] as JObject;

                if (CommunicationProtocolEntries != null)
                {
                    CommunicationProtocol = (CommunicationProtocolEntries["Urls"]).ToString();
                    // An empty Urls value rejects the whole file, even though the database
                    // settings were already read.
                    if (CommunicationProtocol == null || String.IsNullOrEmpty(CommunicationProtocol))
                    {
                        log4.Error("--WARNING: No 'CommunicationProtocol' section found in configuration for service '" + serviceName + "'");
                        return false;
                    }

                    CommunicationPort = new Uri(CommunicationProtocol).Port.ToString();
                    if (CommunicationPort == null || String.IsNullOrEmpty(CommunicationPort))
                    {
                        log4.Error("--WARNING: No 'CommunicationPort' found in configuration for service '" + serviceName + "'");
                        return false;
                    }

                    // Only the scheme is kept: https becomes HttpSec and anything else becomes
                    // TCP, which the certificate check skips.
                    if (CommunicationProtocol.ToLower().StartsWith("https"))
                    {
                        CommunicationProtocol = "HttpSec";
                    }
                    else
                    {
                        CommunicationProtocol = "TCP";
                    }
                }

                Add(serviceName, DatabaseDbServerType, DatabaseDbServerName, DatabaseDbName, DatabaseUseWindowsAuthentication, CommunicationProtocol, CommunicationPort);
                return true;
            }
            catch (Exception ex)
            {
                log4.Error("--ERROR: An error occurred while trying to read the JSON config file '" + exePathName + "' ", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the exe's .config file, for example svc.exe.config, and adds one config entry on
        /// success. The appSettings add elements are scanned twice, first for the database keys and
        /// then for the communication keys. A missing configuration element, or an add element
        /// without a key or value attribute, throws, and the method returns false.
        /// </summary>
        private bool readConfigDataFromXml(string serviceName, string exePathName)
        {
            try
            {
                string DatabaseDbServerType = string.Empty;
                string DatabaseDbServerName = string.Empty;
                string DatabaseDbName = string.Empty;
                bool DatabaseUseWindowsAuthentication = true;
                string CommunicationProtocol = string.Empty;
                string CommunicationPort = string.Empty;

                string pathConfigFile = exePathName + ".config";

                if (!File.Exists(pathConfigFile))
                {
                    return false;
                }

                XDocument xDoc = XDocument.Load(pathConfigFile);
                // Element returns null for a missing name, so a file without a configuration root
                // throws on the second call and is caught below.
                XElement root = xDoc.Element("configuration").Element("appSettings");
                if (root != null)
                {
                    foreach (XElement addElement in root.Elements("add"))
                    {
                        string addElementKey = addElement.Attribute("key").Value;
                        if (addElementKey != null && !string.IsNullOrEmpty(addElementKey))
                        {
                            string addElementValue = addElement.Attribute("value").Value;

                            if (addElementKey == "DbServerType")
                            {
                                DatabaseDbServerType = addElementValue;
                            }
                            else if (addElementKey == "DbServerName")
                            {
                                DatabaseDbServerName = addElementValue;
                            }
                            else if (addElementKey == "DbName")
                            {
                                DatabaseDbName = addElementValue;
                            }
                            else if (addElementKey == "DbServerUseWindowsAuthentication")
                            {
                                // Boolean.Parse accepts true or false in any case; any other value
                                // throws and makes the whole read fail.
                                DatabaseUseWindowsAuthentication = Boolean.Parse(addElementValue);
                            }
                        }
                    }
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: No database information found!");
                    return false;
                }

                // The same appSettings element is looked up again, so this null branch can only be
                // reached when the first one was not.
                root = xDoc.Element("configuration").Element("appSettings");
                if (root != null)
                {
                    foreach (XElement addElement in root.Elements("add"))
                    {
                        string addElementKey = addElement.Attribute("key").Value;
                        if (addElementKey != null && !string.IsNullOrEmpty(addElementKey))
                        {
                            string addElementValue = addElement.Attribute("value").Value;
                            if (addElementKey == "CommunicationProtocol")
                            {
                                CommunicationProtocol = addElementValue;
                            }
                            else if (addElementKey == "CommunicationPort")
                            {
                                // The port is kept as text; the certificate check parses it and
                                // leaves it off the netsh command when it is not a number.
                                CommunicationPort = addElementValue;
                            }
                        }
                    }
                }
                else
                {
                    oldMessage.AppendLine("--ERROR: No communication information found!");
                    return false;
                }

                // The protocol is stored as written in the file, unlike the JSON reader, which
                // maps it to HttpSec or TCP.
                Add(serviceName, DatabaseDbServerType, DatabaseDbServerName, DatabaseDbName, DatabaseUseWindowsAuthentication, CommunicationProtocol, CommunicationPort);
                return true;
            }
            catch (Exception ex)
            {
                log4.Error("--ERROR: An error occurred while trying to read the JSON config file '" + exePathName + "' ", ex);
                return false;
            }
        }

        /// <summary>
        /// Appends a new entry without checking for duplicates, so a service read twice within one
        /// run appears twice in every later check. The entry is logged at error level before it is
        /// added.
        /// </summary>
        public void Add(string serviceName, string DatabaseDbServerType, string DatabaseDbServerName, string DatabaseDbName, bool DatabaseUseWindowsAuthentication, string CommunicationProtocol, string CommunicationPort)
        {
            configInformation newConfig = new configInformation();
            newConfig.SvcName = serviceName;
            newConfig.DbServerType = DatabaseDbServerType;
            newConfig.DbServerName = DatabaseDbServerName;
            newConfig.DbName = DatabaseDbName;
            newConfig.DBUseWindowsAuthentication = DatabaseUseWindowsAuthentication;
            newConfig.CommunicationProtocol = CommunicationProtocol;
            newConfig.CommunicationPort = CommunicationPort;

            try
            {
                log4.Error(serviceName + "|" + DatabaseDbServerType + "|" + DatabaseDbServerName + "|" + DatabaseDbName + "|" + DatabaseUseWindowsAuthentication.ToString() + "|" + CommunicationProtocol + "|" + CommunicationPort);
            }
            catch (Exception ex)
            {
                log4.Error("Error by logging", ex);
            }

            configList.Add(newConfig);
        }

        /// <summary>
        /// Uses the same key matching and automatic-start filter as getServiceInformation, but
        /// ignores the ignore list and changes nothing. Returns service name mapped to display name
        /// with status, for example CodeMeter mapped to its display name followed by (Running).
        /// </summary>
        public Dictionary<string, string> getServiceList()
        {
            Dictionary<string, string> serviceList = new Dictionary<string, string>();

            foreach (ServiceController service in ServiceController.GetServices())
            {
                string foundKey = checkServiceList.Keys.FirstOrDefault(key =>
                    key.IndexOf(service.ServiceName, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    service.ServiceName.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0
                );

                if (string.IsNullOrEmpty(foundKey))
                    continue;

                if (!new ServiceControllerEx(service.ServiceName).isAutomatic())
                    continue;

                string valueName = string.Empty;
                try
                {
                    valueName = service.ServiceName;
                }
                catch
                {
                    valueName = "N/A";
                }

                string valueDisplay = string.Empty;
                try
                {
                    valueDisplay = service.DisplayName + " (" + service.Status.ToString() + ")";
                }
                catch
                {
                    valueDisplay = "N/A";
                }

                service.Close();

                if (!serviceList.ContainsKey(valueName))
                {
                    serviceList.Add(valueName, valueDisplay);
                }
            }
            return serviceList;
        }
    }
}
