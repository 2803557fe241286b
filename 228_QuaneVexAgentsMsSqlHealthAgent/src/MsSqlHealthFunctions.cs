/*
 * Runs a health check of a Microsoft SQL Server instance and lists its jobs and databases,
 * reaching SQL Server Management Objects (SMO) mostly through reflection over four cached
 * assemblies. getMsSqlHealthV2 connects once, then checks in turn the Windows services with their
 * RAM use and AlwaysOn state, the SQL Agent jobs, and each database's status, log size, data size,
 * free space and backups. Each section adds ResultValue items to the caller's Result, and any
 * failed check raises Result.State to Critical. The human-readable report is built in one
 * StringBuilder and becomes Result.Message at the end. getJobsV2 and getDatabasesV2 repeat the
 * same connection setup to return plain name lists, and all three public methods fill the assembly
 * fields on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Sql;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.MsSqlHealthAgent
{
    class MsSqlHealthFunctions
    {
        /// <summary>
        /// One logger for the class, registered under the MsSqlHealthAgent type rather than this
        /// class, so these messages appear under the agent's logger name.
        /// </summary>
        static readonly log4net.ILog log4 = log4net.LogManager.GetLogger (typeof (MsSqlHealthAgent));
        /// <summary>
        /// Lists the physical path of every data file on the instance whose name ends in .mdf, read
        /// from master.sys.master_files across all databases.
        /// </summary>
        const string                 DB_FILES           =
            "SELECT physical_name FROM master.sys.master_files where physical_name like '%.mdf'";

        /// <summary>
        /// Same query as DB_FILES but for transaction log files ending in .ldf.
        /// </summary>
        const string LOG_FILES = "SELECT physical_name FROM master.sys.master_files where physical_name like '%.ldf'";

        /// <summary>
        /// SERVERPROPERTY('IsHadrEnabled') returns one row, which the caller parses as 1 when
        /// Always On availability groups are enabled on the instance.
        /// </summary>
        const string ALWAYS_ON_ACTIV = "SELECT SERVERPROPERTY('IsHadrEnabled')";

        //only on leading AG side
        const string ALWAYS_ON_STATE =
            "SELECT d.name AS [DatabaseName], drs.synchronization_state_desc, drs.synchronization_state_desc FROM sys.dm_hadr_database_replica_states drs LEFT JOIN sys.databases AS d ON drs.database_id = d.database_id WHERE drs.is_primary_replica = 1;";

        /// <summary>
        /// Returns one row with the SQL Server process's physical memory in use, in kilobytes; the
        /// caller reads only the first row.
        /// </summary>
        const string MEMORY_IN_USE = "SELECT physical_memory_in_use_kb FROM sys.dm_os_process_memory";

        /// <summary>
        /// SMO assembly handles, filled lazily by each public method from a type known at compile
        /// time; the Type lookups by name below resolve against these, so they must be set before
        /// any reflection call.
        /// </summary>
        Assembly sqlConnInf;
        Assembly sqlSdkSfc;
        Assembly sqlSMO;
        Assembly sqlEnum;


		
        /// <summary>
        /// Fills the passed-in Result and returns that same object; it does nothing except build
        /// the header when result.State is not Ok on entry. maxSizeLogFilesRAW selects the log
        /// check mode, and usedInstances with instanceMode pick which databases are checked. A
        /// threshold of -1 turns off the backup and free-space checks, and maxDaysWithoutAJob must
        /// be above 0 for the job check to run. maxRamUsageDatabase is a percent of physical RAM,
        /// and 0 or less turns the RAM check off.
        /// </summary>
        public Result
            getMsSqlHealthV2(string server, string username, string password, bool useWindowsAuth, List<string> usedInstances, GenericUnit maxSizeDatabase, string maxSizeLogFilesRAW, double maxDaysWithoutABackup, double maxDaysWithoutAJob, string ignoredJobs, double minFreeSpace, bool checkAlwaysOnState, string instanceMode, int maxRamUsageDatabase, Result result)
        {
	        // Report text that is collected across every section and copied into result.Message
	        // just before returning, even when initialisation fails.
	        var sb = new StringBuilder ();
            sb.AppendLine ("MS SQL Health Overview");
            sb.AppendLine ("-----------------------------");
            var tempOut                   = string.Empty;
            // Log threshold modes: a value of -1 here means the fixed-size threshold in
            // maxLogUsedSize applies, otherwise this holds the allowed percentage of each log
            // file's maximum size.
            int maxLogUsedSizeInPercent   = -1;
            GenericUnit maxLogUsedSize    = null;
            var isAdmin                   = false;
            ResultValue adminStatus       = null;
            var isExpress                 = false;
            ResultValue  editionStatus     = null;


            try
            {
	            // A value containing "%" is read as a percentage taken from the text before the
	            // first "|", so "80|%" yields 80; any other text is handed to GenericUnit as a
	            // fixed size. Parse errors, including a null argument or a missing "|", are
	            // swallowed and leave both fields at their defaults.
	            if (maxSizeLogFilesRAW.Contains("%"))
	            {
		            //percent
		            maxLogUsedSizeInPercent = int.Parse(maxSizeLogFilesRAW.Substring(0,
			            maxSizeLogFilesRAW.IndexOf("|")));
	            }
	            else
	            {
		            //fix size
		            maxLogUsedSize = new GenericUnit(maxSizeLogFilesRAW);
	            }
            }
            catch (Exception)
            {
            }
            try
	        {
                // Sizes are later stored under per-database keys, so a measurement container in
                // gigabytes is created when the caller did not supply one.
                if (result.MeasurementValues == null)
	                result.MeasurementValues = new MeasurementValues(MeasurementUnit.Gigabyte);

                // Loading each assembly through a typeof reference makes sure the SMO assemblies
                // are loaded and gives the handles that the string-based GetType calls below
                // depend on.
                if (sqlConnInf == null)
                    sqlConnInf = typeof(Microsoft.SqlServer.Management.Common.SqlConnectionInfo).Assembly;

                if (sqlSdkSfc == null)
                    sqlSdkSfc = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.SqlRequest).Assembly;
                
                if (sqlSMO == null)
                    sqlSMO = typeof(Microsoft.SqlServer.Management.Smo.Server).Assembly;
                
                if (sqlEnum == null)
                    sqlEnum = typeof(Microsoft.SqlServer.Management.Smo.DatabaseStatus).Assembly;

                // The whole check runs only when the incoming state is Ok. For example, a Result
                // passed in as Critical comes back with just the two header lines as its message
                // and no connection attempt.
                var initState = result.State;
                if (initState == ResultState.Ok)
                {
                    var serverType = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");
                    object[] classProperties = null;
                    object serverObj = null;
                    object serverConnection = null;

                    // Windows authentication path: the Server is built from the server name alone,
                    // and then its ConnectionContext is set to use either the process identity or
                    // an impersonated account.
                    if (useWindowsAuth)
                    {
                        classProperties = new object[] { server };
                        serverObj = Activator.CreateInstance(serverType, classProperties);
                        serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);

                        // With no username or no password, the connection uses the identity the
                        // process runs under (LoginSecure); otherwise it connects as the given
                        // Windows user.
                        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                        {
	                        serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, true, null);
						}
						else
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(username) && username.Contains(@"\"))
                                {
                                    var structure = username.Split(new string[] { @"\" }, StringSplitOptions.None);
                                    username = structure[1] + "@" + structure[0];
                                }
                            }
                            catch (Exception)
                            {
                                //NOTHING
                            }
                            serverConnection.GetType().GetProperty("ConnectAsUser").SetValue(serverConnection, true, null);

                            serverConnection.GetType().GetProperty("ConnectAsUserName")
                                .SetValue(serverConnection, username, null);
                            serverConnection.GetType().GetProperty("ConnectAsUserPassword")
                                .SetValue(serverConnection, password, null);
                        }
                    }
                    else
                    {
                        // SQL authentication path: a ServerConnection is built with server, login
                        // and password, wrapped in a Server, and LoginSecure is set to false so
                        // the SQL login is used.
                        classProperties = new object[] { server, username, password };
                        var connectionObj = Activator.CreateInstance(sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection"), classProperties);
                        classProperties = new object[] { connectionObj };
                        serverObj = Activator.CreateInstance(serverType, classProperties);
                        serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);
                        serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, false, null);
                    }
		            
		            try
		            {
			            // A failed Connect is recorded as connectFail and Critical but does not
			            // stop the method; the IsOpen check below decides whether the service
			            // section runs, while the job and database sections still try to run
			            // afterwards.
			            serverObj.GetType().GetProperty("ConnectionContext").GetValue (serverObj, null).GetType ().GetMethod ("Connect").Invoke (serverConnection, null);
                    }
		            catch(Exception ex)
		            {
			            log4.Error("MsSql Health funcs connect", ex);
			            result.State = ResultState.Critical;
                        sb.AppendLine("Could not establish connection with the given instance and server/username/password combination");
			            result.addValue ("connectFail", new ResultValue (ResultState.Critical));
                    }

		            try
		            {
			            try
			            {
				            // IsOpen is read back from the same ConnectionContext, so a connection
				            // that failed above leaves connected false and skips the service
				            // checks.
				            var connected = (bool) serverObj.GetType ().GetProperty ("ConnectionContext").GetValue (serverObj, null).GetType ().GetProperty ("IsOpen").GetValue (serverConnection, null);
				            try
				            {
					            // Both helpers need the concrete SMO types, so the reflected
					            // objects are cast here. If either call throws, the flags stay
					            // false and the status objects stay null, which the job section
					            // replaces with NoValue entries.
					            adminStatus = getAdminStaus((ServerConnection) serverConnection, (Server) serverObj);
					            isAdmin     = adminStatus.State == ResultState.Ok;

					            editionStatus = getEditionStatus((Server) serverObj);
					            // getEditionStatus returns Ok for editions whose name does not
					            // contain "express", so this flag is true exactly in that case,
					            // and that Ok result is what allows the job scan.
					            isExpress     = editionStatus.State == ResultState.Ok;
				            }
				            catch {
                    
                            }

				            if (connected)
				            {
					            try
					            {

						            //services
						            int    serviceCntMax    = 0;
						            var    svcExecution     = new List<ResultValue>();
						            var    svcDbs           = new List<ResultValue>();
						            // SMO reports an empty instance name for the default instance,
						            // which is what decides whether "$name" is added to the
						            // service names below.
						            var    instName         = (string) serverObj.GetType ().GetProperty ("InstanceName").GetValue (serverObj, null);
						            String serviceNameDB    = "MSSQL";
						            String serviceNameDB_BI = "MSSQLSERVER";
						            String serviceNameAgent    = "SQLAgent";
						            String serviceNameAgent_BI = "SQLSERVERAGENT";

						            // For a named instance such as "SALES" the candidates become
						            // MSSQL$SALES and SQLAgent$SALES, with MSSQLSERVER$SALES and
						            // SQLSERVERAGENT$SALES as the fallback pair.
						            if (instName.Trim() != String.Empty)
						            {
							            serviceNameDB      += "$" + instName;
							            serviceNameDB_BI   += "$" + instName;
							            serviceNameAgent   += "$" + instName;
							            serviceNameAgent_BI += "$" + instName;
						            }

						           
                                    
                                    var dbServicename    = String.Empty;
                                    var agentServiceName = String.Empty;

						            // Probes for the agent service by reading its Status, which
						            // throws when no service of that name exists. On success the
						            // short names are used for both services; on any exception
						            // both switch to the MSSQLSERVER / SQLSERVERAGENT form.
						            try
						            {
							            ServiceController svcTester = new System.ServiceProcess.ServiceController (serviceNameAgent);
							            var               a         = svcTester.Status;
							            var               test      = a.ToString ();
							            dbServicename    = serviceNameDB;
							            agentServiceName = serviceNameAgent;
						            }
						            catch (Exception    ex)
						            {
							            dbServicename    = serviceNameDB_BI;
							            agentServiceName = serviceNameAgent_BI;
						            }

						            // Stays true only while no service problem has been found; it
						            // decides whether the "all services are running" line is
						            // written.
						            var isSvcOK = true;
						            log4.Debug ("MSSQL::ServiceName " + dbServicename);
						            log4.Debug ("MSSQL::AgentName " + agentServiceName);
						            var service = new ServiceControllerEx (dbServicename);

						            ResultValue svcOVVal    = null;
						            ResultValue svcAgentVal = null;
						            ResultValue svcDBVal    = null;

						            // Only a database engine service that isAutomatic reports as
						            // automatic start is evaluated; otherwise no service entry,
						            // RAM figure or AlwaysOn entry is produced for it.
						            if (service != null && service.isAutomatic ())
						            {
							            var     svcAlwaysOnState = false;
							            var     svcOnErrState    = false;
							            var     dbManager        = new DatabaseManager ();
							            double  dbUsedMemory     = 0;

							            // Memory and AlwaysOn figures come from a separate
							            // connection through DatabaseManager rather than SMO. Any
							            // failure here is logged only when it has an inner
							            // exception, and the values then keep their defaults: 0
							            // memory and AlwaysOn inactive.
							            try
							            {
								            dbManager = new DatabaseManager (
									            new MsSql ("", server, -1, username, password, useWindowsAuth));
								            dbManager.dbConnect ();

								            using (var dr = dbManager.sendSqlCommand (MEMORY_IN_USE, false))
								            {
									            // Only the first row is read; with no rows,
									            // dbUsedMemory stays 0 and the RAM check cannot
									            // fail.
									            while (dr.Read ())
									            {
										            dbUsedMemory = double.Parse (dr[0].ToString ());
										            break;
									            }
								            }

								            if (checkAlwaysOnState)
								            {

                                                //Avalibility group active?

                                                using (var dr = dbManager.sendSqlCommand (ALWAYS_ON_ACTIV, false))
									            {
										            while (dr.Read ())
										            {
											            try
											            {
												            // Only the exact value 1 marks AlwaysOn as active;
												            // NULL or any other text fails the parse and is
												            // logged as an error state, leaving it inactive.
												            svcAlwaysOnState = int.Parse (dr[0].ToString ()) == 1;
												            log4.Debug ("SQLAlwaysOn for " + server + " -  " + (svcAlwaysOnState ? "1" : "0"));

												            break;
											            }
											            catch
											            {
												            log4.Debug ("SQLAlwaysOn for " + server + " -  ERROR ActiveState");
												            break;
											            }
										            }
									            }

									            //Availibility group state
									            using (var dr = dbManager.sendSqlCommand (ALWAYS_ON_STATE, false))
									            {
										            // One ResultValue per primary-replica database. Any
										            // state text other than SYNCHRONIZED, compared
										            // case-insensitively, including an empty one shown
										            // as N/A, marks that database Critical and sets
										            // svcOnErrState for the whole service.
										            while (dr.Read ())
										            {
											            try
											            {
												            var    stateInfo = "";
												            string dbName    = "";
												            dbName = dr[0].ToString ();
												            stateInfo = dr[1].ToString ();
												            if (stateInfo == "")
													            stateInfo = "N/A";

												            if (stateInfo.ToUpper () != "SYNCHRONIZED")
												            {
													            svcOnErrState = true;
													            svcDBVal = new ResultValue (ResultState.Critical);
                                                            }
												            else
												            {
													            svcDBVal = new ResultValue (ResultState.Ok);
                                                            }
												            svcDBVal.addValue ("dbName", dbName);
												            svcDBVal.addValue ("alwaysOnStateInfo", stateInfo);

												            log4.Debug ("SQLAlwaysOn for " + server + " -  synchronization_state_desc is " +
												                        stateInfo + " for DB " + dbName);
												            svcDbs.Add (svcDBVal);
											            }
											            catch
											            {
												            log4.Debug ("SQLAlwaysOn - ERROR StateInfo");
											            }
										            }
									            }
								            }
							            }
							            catch (Exception ex1)
							            {
								            // Exceptions without an inner exception are dropped
								            // without logging here.
								            if (ex1.InnerException != null)
								            {
									            log4.Error ("SQL,determine memory usage or always on state failed", ex1.InnerException);
								            }
							            }
							            finally
							            {
								            try
								            {
									            // The separate connection is always closed, and
									            // errors while closing are ignored so they cannot
									            // hide the results already gathered.
									            dbManager.dbDisconnect ();
								            }
								            catch
								            {
								            }
							            }

							            // The KB figure is kept as a GenericUnit for the byte
							            // comparison, while dbUsedMemory is turned into GB for
							            // display: for example 8388608 KB / 1024 / 1024 = 8.0 GB.
							            var usedMemory   = new GenericUnit ((long) dbUsedMemory, MeasurementUnit.Kilobyte);
							            dbUsedMemory = dbUsedMemory / 1024 / 1024;
							            dbUsedMemory = Math.Round(dbUsedMemory, 1);

							            var totalMemory = new GenericUnit ((long) SystemInfo.getCurrentRamUsageInfo ().TotalPhysicalMemory, MeasurementUnit.Byte);
							            long maxRamForDatabaseService = 0;
							            // The RAM limit is that percentage of total physical
							            // memory in bytes, rounded to whole bytes. For example 16
							            // GiB (17179869184 bytes) at 50 gives 8589934592 bytes.
							            if (maxRamUsageDatabase > 0)
							            {
								            maxRamForDatabaseService = (long) Math.Round (totalMemory.getAsByte () * (maxRamUsageDatabase / 100d), 0);
							            }

							            var           svcRamError  = false;
							            var           isSvcERR     = false;

							            // Only the first matching case applies, in this order:
							            // service not running, RAM above the limit, then an
							            // AlwaysOn problem. A service that is not running is
							            // therefore never also reported for RAM or AlwaysOn.
							            if (service.Status != ServiceControllerStatus.Running)
							            {
								            svcOVVal        = new ResultValue (ResultState.Critical);
								            result.State    = ResultState.Critical;
								            isSvcERR        = true;
								            isSvcOK         = false;
								            sb.AppendLine ("--Error: Service " + service.DisplayName + " has state " + service.Status.ToString ());
							            }
							            else if (usedMemory.getAsByte () > maxRamForDatabaseService && maxRamUsageDatabase > 0)
							            {
								            svcOVVal        = new ResultValue (ResultState.Critical);
								            result.State    = ResultState.Critical;
								            isSvcOK         = false;
								            svcRamError     = true;
								            sb.AppendLine ("--Error: Service ram usage (" + service.ServiceName + ") is too big:  " +
								                           dbUsedMemory.ToString () + " GB (your threshhold was " + maxRamUsageDatabase.ToString () +
								                           " % )");
							            }
							            else if ((checkAlwaysOnState && !svcAlwaysOnState) || svcOnErrState)
							            {
								            svcOVVal        = new ResultValue (ResultState.Ok);
								            result.State    = ResultState.Critical;
								            isSvcOK         = false;
								            sb.AppendLine ("--Error: Service " + service.DisplayName + " AlwasOnState is " +
								                           svcAlwaysOnState.ToString ());
							            }
							            else
							            {
								            svcOVVal = new ResultValue (ResultState.Ok);
								            // Counts healthy services; the summary compares it
								            // with the number of evaluated services to decide its
								            // own state.
								            serviceCntMax++;
							            }

							            svcOVVal.addValue ("ramUsageSQLServerGB", dbUsedMemory);
							            svcOVVal.addValue ("ramUsageSystemGB", totalMemory.getAsGByte ().ToString ());
							            svcOVVal.addValue ("ramUsageState", svcRamError ? ResultState.Critical : ResultState.Ok);
							            svcOVVal.addValue ("svcName", service.ServiceName);
							            svcOVVal.addValue ("svcState", isSvcERR ? ResultState.Critical : ResultState.Ok);
							            svcOVVal.addValue ("dispName", service.DisplayName);
							            svcOVVal.addValue ("svcStateString", service.Status.ToString ());
							            // alwaysOnState is Ok only when the check is enabled,
							            // availability groups are active and every primary
							            // database is synchronized; NoValue means the check was
							            // turned off.
							            if (checkAlwaysOnState)
							            {
								            if (svcAlwaysOnState && !svcOnErrState)
								            {
									            svcOVVal.addValue ("alwaysOnState", (ResultState) ResultState.Ok);
								            }
								            else
								            {
									            svcOVVal.addValue ("alwaysOnState", (ResultState) ResultState.Critical);
								            }
							            }
							            else
							            {
								            svcOVVal.addValue ("alwaysOnState", (ResultState) ResultState.NoValue);
							            }

							            svcOVVal.addValue ("alwaysOnActiv", (svcAlwaysOnState ? "1" : "0"));
							            svcExecution.Add (svcOVVal);
						            }
						            var agentService = new ServiceControllerEx (agentServiceName);
						            // The agent service is judged only on whether it is running;
						            // RAM and AlwaysOn do not apply to it, so it always reports
						            // alwaysOnState NoValue.
						            if (agentService != null && agentService.isAutomatic ())
						            {
							            if (agentService.Status != ServiceControllerStatus.Running)
							            {
								            svcAgentVal     = new ResultValue (ResultState.Critical);
								            result.State    = ResultState.Critical;
								            isSvcOK         = false;
								            sb.AppendLine ("--Error: Service " + agentService.DisplayName + " has state " + agentService.Status.ToString ());
							            }
							            else
							            {
								            svcAgentVal = new ResultValue (ResultState.Ok);
								            serviceCntMax++;
							            }

							            svcAgentVal.addValue ("svcName", agentService.ServiceName);
							            svcAgentVal.addValue ("dispName", agentService.DisplayName);
							            svcAgentVal.addValue ("svcState", agentService.Status.ToString ());
							            svcAgentVal.addValue ("alwaysOnState", (ResultState) ResultState.NoValue);
							            svcAgentVal.addValue ("alwaysOnActiv", "1");
							            svcExecution.Add (svcAgentVal);
						            }

						            if (isSvcOK)
									{
										sb.AppendLine ("--OK All services are running!");
									}
						            // The service summary is added only when at least one
						            // automatic service was evaluated. It holds startCnt, every
						            // service item under "items" and the AlwaysOn database entries
						            // under "databases".
						            if (svcExecution.Count > 0)
						            {
							            ResultValue svcOVValFinished = null;
							            if (serviceCntMax != svcExecution.Count)
							            {
								            result.State    = ResultState.Critical;
								            svcOVValFinished = new ResultValue (ResultState.Critical);
							            }
							            else
							            {
								            svcOVValFinished = new ResultValue (ResultState.Ok);
							            }

							            svcOVValFinished.addValue ("startCnt", serviceCntMax);
							            svcExecution.ForEach ((item) => svcOVValFinished.addValue ("items", item));
							            svcDbs.ForEach ((item) => svcOVValFinished.addValue ("databases", item));
							            result.addValue ("svcStatusInfo", svcOVValFinished);
                                    }
					            }
					            catch (Exception ex)
					            {
						            log4.Error ("MsSQL Health service Check failed", ex);
						            // Access problems are recognised by English or German message
						            // text in the inner exception; other service errors are only
						            // logged and add no entry to the result.
						            if (ex.InnerException != null)
						            {
							            if (ex.InnerException.Message.Contains ("Access is denied") ||
							                ex.InnerException.Message.Contains ("Zugriff wurde verweigert") ||
							                ex.InnerException.Message.ToString ().Contains ("Fehler bei der Anmeldung"))
							            {
								            sb.AppendLine ("System reported access denied when trying to access database server information");
								            sb.AppendLine (
									            "Please use a user account that provides sufficent rights, like the sa user. Another option is to restart the quanevex sensorhub service with dom-admin credentials");
								            result.addValue ("noAccess", new ResultValue (ResultState.Critical));
								            result.State = ResultState.Critical;
							            }
						            }
					            }
				            }

                            // The job section runs whenever the threshold is positive, even if the
                            // connection did not open; reading jobs then fails and is handled by
                            // the catch below.
                            if (maxDaysWithoutAJob > 0)
				            {
					            try
					            {
                                    if (!isExpress)
                                    {
	                                    // When the edition flag is false, the edition result (or
	                                    // NoValue if it could not be read) is added as badEdition,
	                                    // and the sysadmin check is not reported.
	                                    result.addValue("badEdition", editionStatus ?? new ResultValue(ResultState.NoValue));
	                                    sb.AppendLine("--Information: insufficient edition (express)");
                                    }
                                    else
                                    {
		                                sb.AppendLine("--OK: sufficient edition");
		                                if (!isAdmin)
		                                {
			                                result.addValue("noAdmin", adminStatus ?? new ResultValue(ResultState.NoValue));
			                                sb.AppendLine("--ERROR: not sysadmin");
		                                }
		                                else
		                                {
			                                sb.AppendLine("--OK: is sysadmin");
		                                }
                                    }
						            // Jobs are read only when both the sysadmin result and the
						            // edition result were Ok.
						            if (isAdmin && isExpress)
						            {
							            var sqlAgent = serverObj.GetType ().GetProperty ("JobServer").GetValue (serverObj, null);
							            var jobType  = sqlSMO.GetType ("Microsoft.SqlServer.Management.Smo.Agent.Job");
							            var jobs     = getSMOCollectionFromType (sqlAgent, jobType, "Jobs");
							            // i counts scheduled, non-ignored jobs that last ran
							            // within 24 hours, and ii counts those among them whose
							            // last outcome parses to the same CompletionResult value
							            // as "Succeeded".
							            var i        = 0;
							            var ii       = 0;
							            var jobEx    = new StringBuilder ();
							            var lastTime = DateTime.MinValue;
							            var jobCnt   = 0;
                                        sb.AppendLine();

                                        sb.AppendLine("Job Overview");
                                        sb.AppendLine("------------------------------");
							            
							            var jobExecution = new List<ResultValue>();

							            foreach (var job in jobs)
							            {
								            var enabled     = (bool) job.GetType ().GetProperty ("IsEnabled").GetValue (job, null);
								            var hasSchedule = (bool) job.GetType ().GetProperty ("HasSchedule").GetValue (job, null);
								            var job_name    = job.GetType ().GetProperty ("Name").GetValue (job, null).ToString ();

								            if (enabled && hasSchedule)
								            {
									            // ignoredJobs is tested with string Contains, so a
									            // job is skipped when its name occurs anywhere in
									            // that text, for example "Backup" inside "Nightly
									            // Backup,Cleanup".
									            if (ignoredJobs == string.Empty || !ignoredJobs.Contains (job_name))
									            {
										            log4.Debug ("in schedule and not ignored: " + job_name);
										            jobCnt++;
										            var timeLastrun = (DateTime) job.GetType ().GetProperty ("LastRunDate").GetValue (job, null);
										            var lastResult  = job.GetType ().GetProperty ("LastRunOutcome").GetValue (job, null);
										            var state       = job.GetType ().GetProperty ("State").GetValue (job, null).ToString ();

										            // lastTime ends up as the latest LastRunDate among
										            // all counted jobs, whether or not they ran in the
										            // last 24 hours; it drives the "job too old" check.
										            if (lastTime == DateTime.MinValue)
										            {
											            lastTime = timeLastrun;
										            }
										            else
										            {
											            if (timeLastrun > lastTime)

											            {
												            lastTime = timeLastrun;
											            }
										            }

										            var time   = timeLastrun;
										            var resultType = sqlEnum.GetType ("Microsoft.SqlServer.Management.Smo.Agent.CompletionResult");
										            // Only runs newer than one day before now are listed
										            // and counted; older runs influence only lastTime.
										            if (time > DateTime.Now.AddDays (-1))
										            {
											            i++;
											            ResultValue jobExecutionVal = null;
											            log4.Debug ("Enum value represanting success:" +
											                        Enum.Parse (resultType, "Succeeded ", true).ToString ());
											            log4.Debug ("Enum value of the actual job:" +
											                        Enum.Parse (resultType, lastResult.ToString (), true)?.ToString ());
											            // Both sides go through Enum.Parse on the
											            // CompletionResult type, so the comparison is
											            // between enum values rather than display strings;
											            // any other outcome is a failure that always goes
											            // into the list.
											            if (!Enum.Parse (resultType, lastResult.ToString (), true).Equals (Enum.Parse (resultType, "Succeeded ", true)))
											            {
												            jobExecutionVal = new ResultValue (ResultState.Critical);
												            result.State    = ResultState.Critical;
												            jobEx.AppendLine ("--Error: Job " + job_name + " has a bad state: " + lastResult.ToString () + " at " + timeLastrun.ToString ());
											            }
											            else
											            {
                                                            ii++;
												            
												            jobExecutionVal = new ResultValue (ResultState.Ok);
												            //show max 15 jobs
												            if (i > 15)
												            {
													            continue;
												            }
											            }

											            jobExecutionVal.addValue("name", job_name);
											            jobExecutionVal.addValue("lastrunResult", lastResult.ToString());
    										            jobExecutionVal.addValue("lastrunDate", timeLastrun.ToString());

											            jobExecution.Add (jobExecutionVal);
                                                    }
									            }
								            }
							            }
                                        
							            sb.AppendLine (i.ToString () + " jobs ran in the last 24 hours");
							            
                                        var jobsRanInLast24Hours = new ResultValue(ResultState.NoValue);
							            jobsRanInLast24Hours.addValue ("count", i);

							            result.addValue ("jobsran24", jobsRanInLast24Hours);

							            if (jobEx.ToString () != string.Empty)
							            {
								            sb.AppendLine (" ");
								            sb.AppendLine (jobEx.ToString ());
							            }

							            if (jobExecution.Count > 0)
							            {
								            ResultValue jobOVVal = null;
								            // Any failed run in the last 24 hours leaves ii below
								            // i and makes the job summary Critical; the summary is
								            // added only when at least one item was listed.
								            if (ii != i)
								            {
									            result.State = ResultState.Critical;
									            jobOVVal     = new ResultValue (ResultState.Critical);
								            }
								            else
								            {
									            jobOVVal = new ResultValue (ResultState.Ok);
								            }

								            jobOVVal.addValue ("succCnt", ii);
                                            jobExecution.ForEach((item) => jobOVVal.addValue("items", item));
								            result.addValue ("jobInfo", jobOVVal);
							            }

							            if (jobCnt > 0 && lastTime != DateTime.MinValue && maxDaysWithoutAJob != -1)
							            {
								            // Compares whole elapsed days with fractions. For
								            // example, a last run 3.5 days ago against a limit of
								            // 3 sets Critical and adds a jobtooOld entry with that
								            // date.
								            if ((DateTime.Now - lastTime).TotalDays > maxDaysWithoutAJob)
								            {
									            result.State = ResultState.Critical;
									            sb.AppendLine ("--Error: Last job runtime is too old, on " + lastTime.ToString ());
									            var jobRunTime = new ResultValue (ResultState.Critical);
									            jobRunTime.addValue ("date", lastTime.ToString ());

									            result.addValue ("jobtooOld", jobRunTime);
								            }
							            }
						            }
					            }
					            catch (Exception ex)
					            {
						            // ExecutionFailureException is looked up by name in the
						            // connection-info assembly and compared by exact type with the
						            // inner exception. A permission message gives permJobDenied,
						            // and any other message gives jobStatErr.
						            var execType    = sqlConnInf.GetType ("Microsoft.SqlServer.Management.Common.ExecutionFailureException");
						            var serverType2 = sqlConnInf.GetType ("Microsoft.SqlServer.Management.Smo.UnsupportedFeatureException");

						            if (ex.InnerException != null)
						            {
							            if (ex.InnerException.GetType () == execType)
							            {
								            result.State = ResultState.Critical;
								            if (ex.InnerException.Message.ToString ().Contains ("permission was denied") || ex.InnerException.Message.ToString ().Contains ("Fehler bei der Anmeldung"))
								            {
									            result.addValue ("permJobDenied", new ResultValue (ResultState.Critical));
									            sb.AppendLine (
										            "Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
								            }
								            else
								            {
									            result.addValue ("jobStatErr", new ResultValue (ResultState.Critical));
									            sb.AppendLine ("Could not read job status information");
								            }
							            }

							            if (ex.InnerException.GetType ().Name == "System.Exception")
							            {
								            result.State = ResultState.Critical;
								            if (ex.Message.ToString ().Contains ("permission was denied") || ex.Message.ToString ().Contains ("Fehler bei der Anmeldung"))

								            {
									            result.addValue ("permJobDenied", new ResultValue (ResultState.Critical));
									            sb.AppendLine ("Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
								            }
								            else
								            {
									            result.addValue ("jobStatErr", new ResultValue (ResultState.Critical));
									            sb.AppendLine ("Could not read job status information");
								            }
							            }
						            }
						            else
						            {
							            log4.Error ("MS SQL, job exception", ex);
						            }
					            }
				            }
				            else
				            {
					            log4.Debug("This dude is a SQL Express - or checking for jobs is disabled");
				            }

				            // Separate buffers for database-size errors (lrcnt), log-size errors
				            // (tmp) and backup lines (bupcnt); they are added to the report after
				            // all databases are processed, in that order.
				            var tmp     = new StringBuilder ();
				            var lrcnt   = new StringBuilder ();
				            var bupcnt  = new StringBuilder ();

				            try
				            {
					            var dbWrong    = false;
					            var dbType     = sqlSMO.GetType ("Microsoft.SqlServer.Management.Smo.Database");

					            // Works on a copied array of the Databases collection from
					            // getSMOCollectionFromType, so the loop walks a fixed snapshot of
					            // that moment.
					            var dbs = getSMOCollectionFromType (serverObj, dbType, "Databases");

					            sb.AppendLine();
					            sb.AppendLine("Database Overview");
					            sb.AppendLine("------------------------------");
                                
					            var dbExecution = new List<ResultValue>();
					            var szExecution = new List<ResultValue>();
					            var bkExecution = new List<ResultValue>();

					            int       szCntMax = 0;
					            int       dbCntMax = 0;
					            int       bkCntMax = 0;

					            foreach (var db in dbs)
					            {
						            try
						            {
							            
							            var dbName = (string) db.GetType ().GetProperty ("Name").GetValue (db, null);
							            var status = db.GetType ().GetProperty ("Status").GetValue (db, null).ToString ();

							            // Outside "positive" mode, usedInstances is an exclusion
							            // list and listed databases are skipped. In "positive"
							            // mode it is an inclusion list, and an empty list includes
							            // every database.
							            if (instanceMode != "positive" && usedInstances.Contains (dbName))
							            {
								            log4.Debug("Ignoring " + dbName);
								            continue;
							            }

							            var szConstr  = false;
							            var szLogErr  = false;
							            var szDbErr   = false;

							            if (usedInstances.Contains (dbName) ||
							                (usedInstances.Count == 0 && instanceMode == "positive") ||
							                instanceMode != "positive")
							            {
								            ResultValue svcVal = null;
							                // -1 marks a figure as not measured. The later checks
							                // test for it, so a database without size data gets
							                // N/A or NoValue instead of a false alarm.
							                var         dbPerc = -1.0;
							                var         dbFree = -1.0;
							                var         dbCurr = -1.0;
							                var         dbSize = -1.0;
                                            //Backup 
                                            if (maxDaysWithoutABackup != -1)
								            {
									            //try to get infos about backup
									            try
									            {
										            var bkVal = new ResultValue();
										            var lastbuDate = (DateTime) db.GetType().GetProperty("LastBackupDate").GetValue(db, null);
										            var bulogDate = (DateTime) db.GetType().GetProperty("LastLogBackupDate").GetValue(db, null);
										            var recMethod = db.GetType().GetProperty("RecoveryModel").GetValue(db, null).ToString();

										            var backupValOk = true;

										            //check full db backup date
									            
										            if (BackupDate.backupValidForTimeSpan(lastbuDate, maxDaysWithoutABackup))
										            {
											            //up to date
											            bkVal.addValue("bkupDateState", (ResultState)ResultState.Ok);
											            bupcnt.AppendLine("--OK: DB " + dbName + " last backup is from " + lastbuDate.ToString());
										            }
										            else
										            {
											            //too old
											            result.State = ResultState.Critical;
											            bkVal.addValue("bkupDateState", (ResultState)ResultState.Critical);
											            bupcnt.AppendLine("--Error: DB " + dbName + " last backup is from " + lastbuDate.ToString());
											            backupValOk = false;
										            }
										            //check change log date if logging mode != simple
										            if (recMethod != "Simple")
										            {
											            //not in simple model

											            if (BackupDate.backupValidForTimeSpan(bulogDate, maxDaysWithoutABackup))

											            {
												            //up to date
												            bkVal.addValue("bkupLogDateState", (ResultState)ResultState.Ok);
												            bupcnt.AppendLine("--OK: DB " + dbName + " last log backup is from " + bulogDate.ToString());
											            }
											            else
											            {
												            result.State = ResultState.Critical;
												            bkVal.addValue("bkupLogDateState", (ResultState)ResultState.Critical);
												            bupcnt.AppendLine("--Error: DB " + dbName + " last log backup is from " + bulogDate.ToString());
												            backupValOk = false;
											            }
											            bkVal.addValue("bkupLogDate", bulogDate.ToString());
										            }
										            else
										            {
											            bkVal.addValue("bkupLogDateState", (ResultState)ResultState.Ok);
											            bupcnt.AppendLine("--OK: DB " + dbName + " dont have a last log backup");
											            bkVal.addValue("bkupLogDate", "N/A");
										            }

										            // bkCntMax counts databases whose full and, where
										            // needed, log backup are both within the limit; the
										            // backup summary compares it with the number of
										            // entries.
										            if (backupValOk)
										            {
											            bkCntMax++;
										            }

										            bkVal.addValue("name", dbName);
										            bkVal.addValue("bkupDate", lastbuDate.ToString());

										            bkExecution.Add(bkVal);
									            }
									            catch (Exception ex)
									            {
										            log4.Debug("MS SQL backup date error", ex);
									            }
								            }
                                            // Offline databases skip the log and size checks, so
                                            // their size and free-space figures stay at -1, while
                                            // the status check below still runs.
                                            if (!status.ToString ().ToLower ().Contains ("offline"))
							                {
								                var logType    = sqlSMO.GetType ("Microsoft.SqlServer.Management.Smo.LogFile");

								                try
								                {
									                var dbLogs = getSMOCollectionFromType (db, logType, "LogFiles");

									                foreach (var dbLog in dbLogs)
									                {
										                // SMO reports log file Size in kilobytes as a
										                // double. It is cut to a long KB value, then turned
										                // into GB with one decimal, for example 2097152 KB =
										                // 2.0 GB.
										                var gu_size = new GenericUnit((long) (double) dbLog.GetType().GetProperty("Size").GetValue(dbLog, null), MeasurementUnit.Kilobyte);

										                var size = gu_size.getAsByte() / 1024d / 1024d / 1024d;
										                size = Math.Round(size, 1);

										                ResultValue szVal = null;
										                var dbLogName  = dbLog.GetType().GetProperty("Name").GetValue(dbLog, null).ToString();
										                var dbFileName = dbLog.GetType().GetProperty("FileName").GetValue(dbLog, null).ToString();

										                // Fixed-size mode compares the raw log size in bytes
										                // with maxLogUsedSize; the rounded GB figure is used
										                // only for display.
										                if (maxLogUsedSizeInPercent == -1)
										                {
											                if (gu_size.getAsByte() > maxLogUsedSize.getAsByte())
											                {
												                szVal = new ResultValue (ResultState.Critical);
												                szLogErr = true;
                                                                tmp.AppendLine("--Error: Logfile size of file " + dbLogName + " is too big:  " + size.ToString() + " Gbytes (your threshhold was " + maxLogUsedSize.getAsCustom(maxLogUsedSize.Unit) + maxLogUsedSize.UnitAsString + " )");
											                }
											                else
											                {
												                szVal = new ResultValue (ResultState.Ok);
												                szCntMax ++;
											                }
										                }
										                else
										                {
											                try
											                {
                                                                // Percent mode needs the log file's MaxSize in KB,
                                                                // where -1 stands for unlimited growth and is
                                                                // reported as an error because no percentage can be
                                                                // formed.
                                                                long maxSizePossible = long.Parse (dbLog.GetType().GetProperty("MaxSize").GetValue(dbLog, null).ToString());
												                if (maxSizePossible == -1)
												                {
													                szVal     = new ResultValue (ResultState.Critical);
													                szLogErr  = true;
													                szVal.addValue ("unlimTreshError", 1);
													                tmp.AppendLine ("--Error: Logfile size of file " + dbLogName + " is :  " + size.ToString () + " Gbytes but threshold is set to unlimited");
												                }
												                else
												                {
													                var fSize       = (new GenericUnit (maxSizePossible, MeasurementUnit.Kilobyte)).getAsByte () / 1024d / 1024d / 1024d;
													                // The already rounded GB size is divided by the
													                // maximum. For example 1.5 GB of a 2 GB maximum
													                // gives 75.0 %, which against a threshold of 80 is
													                // Ok.
													                double realPerc = Math.Round (size / fSize * 100, 1);

													                if (realPerc > maxLogUsedSizeInPercent)
													                {
														                szVal    = new ResultValue (ResultState.Critical);
														                szLogErr = true;

														                tmp.AppendLine ("--Error: Logfile size of file " + dbLogName + " is too big:  " + size.ToString () + " Gbytes!");
														                tmp.AppendLine ("-------Max size is: " + fSize.ToString () + "GB");
														                tmp.AppendLine ("-------Current usage is : " + realPerc.ToString () + "%");
													                }
													                else
													                {
														                szVal = new ResultValue (ResultState.Ok);
														                szCntMax ++;
													                }

													                szVal.addValue ("percUsed", realPerc);
													                szVal.addValue ("maxSize", fSize);
												                }
											                }
											                catch
											                {
											                }
										                }

										                szVal.addValue ("name", dbLogName);
										                szVal.addValue ("file", Path.GetFileName (dbFileName));
										                szVal.addValue ("sizeGB", size);
										                szExecution.Add (szVal);
										                // Stores the log size per database under a key built
										                // from the database name, so every log file of one
										                // database is written to the same key.
										                result.MeasurementValues.setValue (dbName + "|LogSize GB ", size);
									                }
								                }
								                catch (Exception ex)
								                {
									                // Errors while reading log files are taken as a sign
									                // of an Express edition and only logged, so the
									                // database simply gets no log entries.
									                log4.Debug ("Looks like this dude is an express");
								                }

								                var gotvalue = true;
								                double dbsize = 0;

								                try
								                {
									                // DataSpaceUsage, IndexSpaceUsage and SpaceAvailable
									                // are read as KB and turned into MB with one
									                // decimal. dbsize is their sum in MB, for example
									                // 512 + 256 + 256 = 1024 MB.
									                var dataspace  = Math.Round ((double) db.GetType ().GetProperty ("DataSpaceUsage").GetValue (db, null) / 1024, 1);
									                var indexspace = (double) db.GetType ().GetProperty ("IndexSpaceUsage").GetValue (db, null);
									                indexspace = Math.Round (indexspace / 1024, 1);
									                var space = (double) db.GetType ().GetProperty ("SpaceAvailable").GetValue (db, null);
									                space = Math.Round (space / 1024, 1);
									                dbsize      = dataspace + indexspace + space;
								                }
								                catch
								                {
									                log4.Debug ("Values not available. Server probably SQL EXPRESS");
									                gotvalue = false;
								                }

								                if (gotvalue)
								                {
									                try
									                {
										                // Runs in the database's own context.
										                // sys.database_files size counts 8 KB pages, so
										                // dividing by 128.0 gives MB, and FILEPROPERTY
										                // SpaceUsed gives the used pages from which free MB
										                // is derived.
										                var results_ = (DataSet) db.GetType ().GetMethod ("ExecuteWithResults", new[] {typeof (string)}).Invoke (db, new object[] {"SELECT DB_NAME() AS DbName,   name AS FileName,   size/128.0 AS CurrentSizeMB,    size/128.0 - CAST(FILEPROPERTY(name, 'SpaceUsed') AS INT)/128.0 AS FreeSpaceMB   FROM sys.database_files"});

										                // Only the first returned file row is used. The free
										                // percentage is free/current rounded to two places,
										                // times 100: for example 150 MB free of 1000 MB
										                // gives 0.15 and so 15.
										                foreach (DataRow row in results_.Tables[0].Rows)
										                {
											                dbCurr     = double.Parse (row[2].ToString ());
											                
											                dbFree     = double.Parse (row[3].ToString ());
											                dbPerc     = (Math.Round (dbFree / dbCurr, 2)) * 100;
											                dbFree     = Math.Round (dbFree, 2);
											                dbCurr     = Math.Round (dbCurr, 2);
											                break;
										                }
									                }
									                catch (Exception exx)
									                {
										                if (exx.InnerException != null)
										                {
											                log4.Error ("SQL,determine free Space percentage failed", exx.InnerException);
										                }
									                }
									                // The MB total is truncated to whole MB, then turned
									                // into GB with one decimal for display. The
									                // comparison with maxSizeDatabase uses the byte
									                // value, so 1024 MB shows as 1.0 GB.
									                var gu_dbSize = new GenericUnit ((long) dbsize, MeasurementUnit.Megabyte);
									                dbSize        = gu_dbSize.getAsByte () / 1024d / 1024d / 1024d;

									                dbSize        = Math.Round (dbSize, 1);

									                if (gu_dbSize.getAsByte() > maxSizeDatabase.getAsByte())
									                {
										                szDbErr     = true;
										                lrcnt.AppendLine("--Error: Database size of file " + dbName + " is too big:  " + dbSize.ToString() + " Gbytes (your threshhold was " + maxSizeDatabase.getAsCustom(maxSizeDatabase.Unit) + maxSizeDatabase.UnitAsString + " )");
									                }

								                }


                                            }


                                            var gotError = false;
                                            var statusType = sqlEnum.GetType("Microsoft.SqlServer.Management.Smo.DatabaseStatus");
                                            // DatabaseStatus is a flags enum, so the status string
                                            // can list several names, for example "Normal,
                                            // AutoClosed". Any status lacking both Normal and
                                            // Restoring, such as Offline, counts as an error.
                                            if (!status.ToString().Contains(Enum.Parse(statusType, "Normal").ToString()) && !status.ToString().Contains(Enum.Parse(statusType, "Restoring").ToString()))
							                {
								                gotError = true;
								                dbWrong = true;
								                sb.AppendLine("--Error: Database " + dbName + " has a bad status: " + status);
							                }

							                // Free space below minFreeSpace percent makes a database
							                // Critical here.
							                if (dbPerc != -1 && minFreeSpace != -1 && dbPerc < minFreeSpace)
							                {
								                szConstr = true;
							                }
							                // Any size, free-space, log or status problem makes
							                // this database's entry Critical and raises the
							                // overall result to Critical.
							                if (szDbErr || szConstr || szLogErr || dbWrong)

							                {
								                result.State = ResultState.Critical;
								                svcVal       = new ResultValue (ResultState.Critical);
							                }
							                else
							                {
								                svcVal = new ResultValue (ResultState.Ok);
							                }

							                svcVal.addValue ("dbName", dbName);
							                svcVal.addValue ("dbStatusVal", status.ToString ());

							                if (gotError)
							                {
								                svcVal.addValue ("dbStatus", ResultState.Critical);
							                }
							                else
							                {
								                svcVal.addValue ("dbStatus", ResultState.Ok);
							                }

							                if (szDbErr)
							                {
								                svcVal.addValue ("sizeStatus", ResultState.Critical);
							                }
							                else
							                {
								                svcVal.addValue ("sizeStatus", ResultState.Ok);
							                }

							                if (szLogErr)
							                {
								                svcVal.addValue ("logStatus", ResultState.Critical);
							                }
							                else
							                {
								                svcVal.addValue ("logStatus", ResultState.Ok);
							                }

							                if (dbPerc != -1 && minFreeSpace != -1)
							                {
								                if (szConstr)
								                {
									                svcVal.addValue ("freeSpaceStatus", ResultState.Critical);
								                }
								                else
								                {
									                svcVal.addValue ("freeSpaceStatus", ResultState.Ok);
								                }

								                svcVal.addValue ("freeSpacePerc", dbPerc);
								                svcVal.addValue ("freeSpaceMB", dbFree);
								                svcVal.addValue ("curSizeMB", dbCurr);
							                }
							                else
							                {
								                svcVal.addValue ("freeSpaceStatus", ResultState.NoValue);
							                }

							                if (dbSize >= 0)
							                {
								                svcVal.addValue ("sizeGB", dbSize.ToString ());
								                try
								                {
									                // The measurement stores the size in bytes again,
									                // rebuilt from the rounded GB value, so 1.0 GB is
									                // stored as 1073741824.
									                result.MeasurementValues.setValue (dbName + "|Size ", (dbSize * 1024 * 1024 * 1024));
                                                }
								                catch (Exception ex)
								                {
									                //already added -> both dbs with the exact same name
                                                }
							                }
							                else
							                {
								                svcVal.addValue ("sizeGB", "N/A");
							                }

							                // dbCntMax counts databases without any problem; the
							                // database summary turns Critical when it is lower
							                // than the number of entries.
							                if (!szDbErr && !szConstr && !szLogErr && !gotError)
							                {
								                dbCntMax++;
							                }

							                dbExecution.Add (svcVal);
						                }
						            }
                                    catch (Exception ex)
						            {
							            if (ex.InnerException != null)
							            {
								            log4.Debug ("MS SQL new reading database ex", ex);
								            // A database acting as a mirror cannot be read and is
								            // skipped, recognised by German or English text. Any
								            // other inner exception is rethrown to the catch of
								            // the whole database section, which stops the loop;
								            // errors without an inner exception only skip this
								            // database.
								            if (ex.InnerException.Message.Contains ("Sie dient als Spiegeldatenbank") || ex.InnerException.Message.Contains ("It is acting as a mirror database"))
								            {
									            continue;
								            }
								            else 
								            {
									            throw ex;
								            }
							            }
							            else
							            {
								            log4.Debug("MS SQL new reading database Reflection Exception: ", ex);
							            }
						            }
					            }

					            // dbWrong is set by any database with a bad status; when none had
					            // one, the line written depends on whether a database selection
					            // was given.
					            if (dbWrong)
					            {
						            result.State = ResultState.Critical;
					            }
					            else if (usedInstances.Count > 0)
					            {
						            sb.AppendLine ("--OK: Selected databases are working normal");
					            }
					            else {
						            sb.AppendLine ("--OK: All databases are working normal");
					            }

					            if (!lrcnt.ToString ().Equals (string.Empty))
					            {
						            result.State = ResultState.Critical;
						            sb.AppendLine (lrcnt.ToString ());
					            }
					            else
					            {
						            sb.AppendLine ("--OK: Size of Databases are within the given thresholds!");
					            }

					            if (!tmp.ToString ().Equals (string.Empty))
					            {
						            result.State = ResultState.Critical;
						            sb.AppendLine (tmp.ToString ());
					            }
					            else
					            {
						            sb.AppendLine ("--OK: Size of Logfiles are within the given thresholds!");
					            }

					            if (maxDaysWithoutABackup != -1)
					            {
						            sb.AppendLine (bupcnt.ToString ());
					            }

					            ResultValue dbOVVal = null;
					            // Every processed database gets one entry, so the summary is Ok
					            // only when all were free of problems; the same rule applies to
					            // the log and backup summaries below.
					            if (dbCntMax != dbExecution.Count)
					            {
						            result.State = ResultState.Critical;
						            dbOVVal      = new ResultValue (ResultState.Critical);
					            }
					            else
					            {
						            dbOVVal = new ResultValue (ResultState.Ok);
					            }

					            dbOVVal.addValue ("succCnt", dbCntMax);
					            dbExecution.ForEach ((item) => dbOVVal.addValue ("items", item));
					            result.addValue ("dbStatusInfo", dbOVVal);

					            ResultValue logOVVal = null;
					            if (szCntMax != szExecution.Count)
					            {
						            result.State = ResultState.Critical;
						            logOVVal     = new ResultValue (ResultState.Critical);
					            }
					            else
					            {
						            logOVVal = new ResultValue (ResultState.Ok);
					            }

					            logOVVal.addValue ("succCnt", szCntMax);
					            szExecution.ForEach ((item) => logOVVal.addValue ("items", item));
					            result.addValue ("logSizeInfo", logOVVal);

					            // The backup summary is added only when at least one database
					            // produced a backup entry, so turning the check off with -1 leaves
					            // no backupInfo at all.
					            if (bkExecution.Count > 0)
					            {
						            ResultValue backupOVVal = null;
						            if (bkCntMax != bkExecution.Count)
						            {
							            result.State = ResultState.Critical;
							            backupOVVal  = new ResultValue (ResultState.Critical);
						            }
						            else
						            {
							            backupOVVal = new ResultValue (ResultState.Ok);
						            }

						            backupOVVal.addValue ("succCnt", bkCntMax);
                                    bkExecution.ForEach ((item) => backupOVVal.addValue ("items", item));
							            result.addValue ("backupInfo", backupOVVal);
					            }
				            }
				            catch (Exception ex)
				            {
					            log4.Debug ("MS SQL Exception: " + ex.Message, ex);
					            // Same classification as in the job section, but a non-permission
					            // failure is reported as missing log or database size information.
					            var execType    = sqlConnInf.GetType ("Microsoft.SqlServer.Management.Common.ExecutionFailureException");
					            var serverType2 = sqlConnInf.GetType ("Microsoft.SqlServer.Management.Smo.UnsupportedFeatureException");

					            if (ex.InnerException != null)
					            {
						            log4.Debug ("MS SQL inner exception: " + ex.Message, ex);
						            if (ex.InnerException.GetType () == execType)
						            {
							            result.State = ResultState.Critical;
							            if (ex.InnerException.Message.ToString ().Contains ("permission was denied") || ex.InnerException.Message.ToString ().Contains ("Fehler bei der Anmeldung"))
							            {
								            result.addValue ("permJobDenied", new ResultValue (ResultState.Critical));
								            sb.AppendLine (
									            "Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
							            }
							            else
							            {
								            result.addValue ("jobStatErr", new ResultValue (ResultState.Critical));
								            sb.AppendLine ("Could not read log/Db size information");
							            }
						            }

						            if (ex.InnerException.GetType ().Name == "System.Exception")
						            {
							            result.State = ResultState.Critical;
							            if (ex.Message.ToString ().Contains ("permission was denied") || ex.Message.ToString ().Contains ("Fehler bei der Anmeldung"))
							            {
								            result.addValue ("permJobDenied", new ResultValue (ResultState.Critical));
								            sb.AppendLine (
									            "Access denied while trying to read job status. Please use this sensor with the sa user or start the Sensorhub service as an domain administrator!");
							            }
							            else
							            {
								            result.addValue ("jobStatErr", new ResultValue (ResultState.Critical));
								            sb.AppendLine ("Could not read log/Db size information");
							            }
						            }
					            }
					            else
					            {
						            log4.Debug ("MS SQL outer reflection exception", ex);
					            }
				            }

				            // Rebuilds the report without leading or trailing whitespace, removing
				            // blank lines left by the empty buffers and AppendLine calls.
				            sb = new StringBuilder (sb.ToString().Trim());
			            }
			            catch (Exception ex)
			            {
				            // Catches failures of the whole checking block, such as a failed admin
				            // or database read, and reports the message text under unknownErr.
				            log4.Error("MsSql Health funcs reading database file sizes", ex);
				            result.State = ResultState.Critical;
                            sb.AppendLine ("An unknown error occured during the execution of our MS SQL Health check");
				            var exInf = new ResultValue (ResultState.Critical);

				            exInf.addValue ("msg", ex.Message);
				            result.addValue ("unknownErr", exInf);

			            }
		            }
		            finally
		            {
                        // Disconnect
			            try
			            {
                            // Disconnects through the ConnectionContext whenever a Server object
                            // was created, whether or not the checks succeeded; errors while
                            // disconnecting are ignored.
                            if (serverObj != null)
				            {
					            serverObj.GetType ().GetProperty ("ConnectionContext").GetValue (serverObj, null).GetType ().GetMethod ("Disconnect").Invoke (serverConnection, null);
				            }
			            }
			            catch (Exception ex)
			            {
			            }
		            }
	            }
	        }
	        catch (Exception ex)
	        {
		        // Reached for failures before or while setting up the connection, such as creating
		        // the SMO objects; the Result is marked Critical with the exception message under
		        // unknownInitErr.
		        log4.Error("MS SQL Health Check action", ex);
		        result.Message = "An unknown error occured during the initialisation of our MS SQL Health Check!";
		        var exInf = new ResultValue (ResultState.Critical);

		        exInf.addValue ("msg", ex.Message);
		        result.addValue("unknownInitErr", exInf);
		        result.State = ResultState.Critical;
	        }
            // The collected report replaces any message set earlier, including the one from the
            // initialisation catch.
            result.Message = sb.ToString();

            return result;
        }

        /// <summary>Determines, whether the user is a sysadmin for SQL server</summary>
        public ResultValue getAdminStaus(ServerConnection serverConnection, Server serverObj)
        {
	        // Returns Ok only for a login that is a member of the sysadmin server role, with the
	        // checked user name added as "user"; every failed lookup counts as not admin.
	        var          isAdmin = false;
	        string       usr;
	        LoginCollection logins = serverObj.Logins;

            // For integrated security under the process's own identity, there is no login name to
            // look up, so the current Windows user is matched against the logins by SID.
            if (serverConnection.LoginSecure && !serverConnection.ConnectAsUser)
            {
                var currentLogin = System.Security.Principal.WindowsIdentity.GetCurrent();

                usr = currentLogin.Name;
                log4.Debug("SID: " + currentLogin.User.ToString());

                foreach (Login login in logins)
                {
                    // Only byte arrays within the size limits of SecurityIdentifier are turned
                    // into SIDs; anything that still fails to convert is logged and that login is
                    // skipped.
                    if (System.Security.Principal.SecurityIdentifier.MinBinaryLength <= login.Sid.Length && login.Sid.Length <= System.Security.Principal.SecurityIdentifier.MaxBinaryLength)
                    {
	                    try
	                    {
		                    System.Security.Principal.SecurityIdentifier sId = new System.Security.Principal.SecurityIdentifier (login.Sid, 0);
		                    // Only a login whose SID equals the process user's SID counts; the
		                    // loop stops at the first such login that is in sysadmin.
		                    if (currentLogin.User.Equals (sId) && login.IsMember ("sysadmin"))
		                    {
			                    isAdmin = true;
			                    log4.Debug (currentLogin.Name + " has sysadmin rights");
			                    break;
		                    }
	                    }
	                    catch(Exception ex)
	                    {
		                    log4.Error(ex);
	                    }

                    }
                }

                if (!isAdmin)
                {
                    log4.Debug(currentLogin.Name + " doesn't have sysadmin rights");
                }
            }
            else
            {
                // With impersonation the name actually used for the connection (TrueLogin) is
                // checked, otherwise the SQL login name. A name not found among the logins ends in
                // the catch, leaving the user as not admin.
                usr = serverConnection.ConnectAsUser ? serverConnection.TrueLogin : serverConnection.Login;
                try
                {
                    Login login = logins[usr];

                    if (login.IsMember("sysadmin"))
                    {
                        isAdmin = true;
                        log4.Debug(usr + " has sysadmin rights");
                    }
                    else
                        log4.Debug(usr + " doesn't have sysadmin rights");
                }
                catch (Exception ex)
                {
                    log4.Error(ex);
                }
            }

            log4.Debug(string.Format("Admin: {0}", isAdmin));
            ResultValue adminStatus;
            if (isAdmin)
            {
                adminStatus = new ResultValue(ResultState.Ok);
            }
            else
            {
                adminStatus = new ResultValue(ResultState.Critical);
            }
            adminStatus.addValue("user", usr);
            return adminStatus;
        }

        /// <summary>Read if the running SQL server instance is an express instance</summary>
        public ResultValue getEditionStatus(Server serverObj)
        {

            var edition = serverObj.Edition;
            log4.Debug(edition);

            ResultValue editionStatus;
            // The test ignores case, so any edition name containing "express" is Critical and all
            // others are Ok; the edition text is attached as "edition".
            if (!edition.ToLower().Contains("express"))
            {
                editionStatus = new ResultValue(ResultState.Ok);
            }
            else
            {
                editionStatus = new ResultValue(ResultState.Critical);
            }

            editionStatus.addValue("edition", edition);
            return editionStatus;
        }

        /// <summary>Returns a list of all found jobs</summary>
        public Dictionary<string, string> getJobsV2(string server, string username, string password, bool useWindowsAuth)
        {
            // Maps job name to last run date text. The connection setup repeats that of
            // getMsSqlHealthV2, but a failed connect is thrown to the caller here instead of being
            // written into a result.
            Dictionary<string, string> d = new Dictionary<string, string>();
            string tempOut = string.Empty;

            if (sqlConnInf == null)
                sqlConnInf = typeof(Microsoft.SqlServer.Management.Common.SqlConnectionInfo).Assembly;

            if (sqlSdkSfc == null)
                sqlSdkSfc = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.SqlRequest).Assembly;
            
            if (sqlSMO == null)
                sqlSMO = typeof(Microsoft.SqlServer.Management.Smo.Server).Assembly;
            
            if (sqlEnum == null)
                sqlEnum = typeof(Microsoft.SqlServer.Management.Smo.DatabaseStatus).Assembly;

            var serverType = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");

            object[] classProperties = null;
            object serverObj = null;
            object serverConnection = null;

            if (useWindowsAuth)
            {
                classProperties = new object[] { server};
                serverObj = Activator.CreateInstance(serverType, classProperties);
                serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);
                
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, true, null);
                }
                else
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(username) && username.Contains(@"\"))
                        {
                            var structure = username.Split(new string[] { @"\" }, StringSplitOptions.None);
                            username = structure[1] + "@" + structure[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        //NOTHING
                    }

                    serverConnection.GetType().GetProperty("ConnectAsUser").SetValue(serverConnection, true, null);

                    serverConnection.GetType().GetProperty("ConnectAsUserName").SetValue(serverConnection, username, null);
                    serverConnection.GetType().GetProperty("ConnectAsUserPassword").SetValue(serverConnection, password, null);
                }
            }
            else
            {
                classProperties = new object[] { server, username, password};
                var connectionObj = Activator.CreateInstance(sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection"), classProperties);
                classProperties = new object[] { connectionObj };
                serverObj = Activator.CreateInstance(serverType, classProperties);
                serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);
                serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, false, null);
            }

            try
            {
                // A failed Connect becomes a generic exception with a fixed message, and the cause
                // is logged only when an inner exception exists.
                serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null).GetType().GetMethod("Connect").Invoke(serverConnection, null);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    log4.Error("MsSql Health funcs connect list", ex.InnerException);
                }
                throw new Exception("Could not establish connection with the given instance and username/password combination");
            }
            {
	            var connected = (bool) serverObj.GetType ().GetProperty ("ConnectionContext").GetValue (serverObj, null).GetType ().GetProperty ("IsOpen").GetValue (serverConnection, null);

	            if (connected)
	            {
		            try
		            {
			            var isAdmin  = getAdminStaus((ServerConnection) serverConnection, (Server) serverObj).State == ResultState.Ok;
			            var isExpress = getEditionStatus((Server) serverObj).State == ResultState.Ok;

			            // Jobs are listed only under the same conditions as in the health check, a
			            // sysadmin login and an Ok edition result; otherwise the dictionary comes
			            // back empty.
			            if (isAdmin && isExpress)
			            {
				            var sqlAgent = serverObj.GetType ().GetProperty ("JobServer").GetValue (serverObj, null);
				            var jobType  = sqlSMO.GetType ("Microsoft.SqlServer.Management.Smo.Agent.Job");
				            var jobs     = getSMOCollectionFromType (sqlAgent, jobType, "Jobs");

				            foreach (var job in jobs)
				            {
					            var                enabled = (bool) job.GetType ().GetProperty ("IsEnabled").GetValue (job, null);
					            var                hasSchedule = (bool) job.GetType ().GetProperty ("HasSchedule").GetValue (job, null);
					            var                job_name    = job.GetType ().GetProperty ("Name").GetValue (job, null).ToString ();
					            if (enabled && hasSchedule)
					            {
						            var timeLastrun = (DateTime) job.GetType ().GetProperty ("LastRunDate").GetValue (job, null);

						            //Date compare
						            if (!d.ContainsKey (job_name))
						            {
							            d.Add (job_name, timeLastrun.ToString ());
						            }
					            }
				            }
			            }
		            }
		            catch (Exception ex)
		            {
			            if (ex.InnerException != null)

			            {
				            log4.Error ("MsSql Health funcs job list", ex.InnerException);
			            }

			            // Any failure while reading jobs, including a failed admin or edition
			            // check, reaches the caller as one generic exception.
			            throw new Exception ("Job Information not available");
		            }
	            }
            }

            return d;
        }

        /// <summary>Returns a list of all found databases</summary>
        public Dictionary<string, string> getDatabasesV2(string server, string username, string password, bool useWindowsAuth)
        {
            // Maps database name to its SMO status text. The connection setup and connect error
            // handling match getJobsV2.
            Dictionary<string, string> d = new Dictionary<string, string>();
            Dictionary<string, string> tmp = new Dictionary<string, string>();
            string tempOut = string.Empty;

			if (sqlConnInf == null)
                sqlConnInf = typeof(Microsoft.SqlServer.Management.Common.SqlConnectionInfo).Assembly;
            
            if (sqlSdkSfc == null)
                sqlSdkSfc = typeof(Microsoft.SqlServer.Management.Sdk.Sfc.SqlRequest).Assembly;
            
            if (sqlSMO == null)
                sqlSMO = typeof(Microsoft.SqlServer.Management.Smo.Server).Assembly;
            
            if (sqlEnum == null)
                sqlEnum = typeof(Microsoft.SqlServer.Management.Smo.DatabaseStatus).Assembly;

            var serverType = sqlSMO.GetType("Microsoft.SqlServer.Management.Smo.Server");

            object[] classProperties = null;
            object serverObj = null;
            object serverConnection = null;

            if (useWindowsAuth)
            {
                classProperties = new object[] { server};
                serverObj = Activator.CreateInstance(serverType, classProperties);
                serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);
                
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, true, null);
                }
                else
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(username) && username.Contains(@"\"))
                        {
                            var structure = username.Split(new string[] { @"\" }, StringSplitOptions.None);
                            username = structure[1] + "@" + structure[0];
                        }
                    }
                    catch (Exception ex)
                    {
                        //NOTHING
                    }

                    serverConnection.GetType().GetProperty("ConnectAsUser").SetValue(serverConnection, true, null);

                    serverConnection.GetType().GetProperty("ConnectAsUserName").SetValue(serverConnection, username, null);
                    serverConnection.GetType().GetProperty("ConnectAsUserPassword").SetValue(serverConnection, password, null);
                }
            }
            else
            {
                classProperties = new object[] { server, username, password};
                var connectionObj = Activator.CreateInstance(sqlConnInf.GetType("Microsoft.SqlServer.Management.Common.ServerConnection"), classProperties);
                classProperties = new object[] { connectionObj };
                serverObj = Activator.CreateInstance(serverType, classProperties);
                serverConnection = serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null);
                serverConnection.GetType().GetProperty("LoginSecure").SetValue(serverConnection, false, null);
            }

            try
            {
                serverObj.GetType().GetProperty("ConnectionContext").GetValue(serverObj, null).GetType().GetMethod("Connect").Invoke(serverConnection, null);
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    log4.Error("MsSql Health funcs connect list", ex.InnerException);
                }

                throw new Exception("Could not establish connection with the given instance and username/password combination");
            }
            {
	            var connected = (bool) serverObj.GetType ().GetProperty ("ConnectionContext").GetValue (serverObj, null).GetType ().GetProperty ("IsOpen").GetValue (serverConnection, null);

	            try
	            {
		            if (connected)
		            {
			            var dbType = sqlSMO.GetType ("Microsoft.SqlServer.Management.Smo.Database");
			            var dbs    = getSMOCollectionFromType (serverObj, dbType, "Databases");

			            foreach (var db in dbs)
			            {
				            try
				            {
					            var dbName = (string) db.GetType ().GetProperty ("Name").GetValue (db, null);
					            var status = db.GetType ().GetProperty ("Status").GetValue (db, null).ToString ();

					            // Dictionary.Add throws on a repeated name. That exception, like
					            // any non-mirror error, is rethrown, ends the loop in the outer
					            // catch and returns the names collected up to then.
					            d.Add (dbName, status.ToString ());
				            }
				            catch (Exception ex)
				            {
					            // Mirror databases are skipped here whether the mirror message
					            // sits in the inner exception or in the exception itself.
					            if ((ex.InnerException ?? ex).Message.Contains ("Sie dient als Spiegeldatenbank") || (ex.InnerException ?? ex).Message.Contains ("It is acting as a mirror database"))
					            {
						            continue;
					            }
					            else { throw ex; }
				            }
			            }
		            }
	            }
	            catch (Exception ex)
	            {
		            log4.Error("MsSql Health getAsList reading db", ex);

	            }


            }
            return d;
        }

        /// <summary>Retruns a collection of sql objects(Databases, Jobs...)</summary>
        IEnumerable getSMOCollectionFromType(object baseObj, Type collType, String property)
        {
            // Reads the named collection property, for example "Databases" or "Jobs", then its
            // Count. A typed array of exactly that length is created, and the collection's CopyTo
            // fills it from index 0.
            var so   = baseObj.GetType ().GetProperty (property).GetValue (baseObj, null);
            var cnt   = (int) so.GetType ().GetProperty ("Count").GetValue (so, null);
            var items = Activator.CreateInstance (collType.MakeArrayType (), new object[] { cnt });
            so.GetType ().GetMethod ("CopyTo").Invoke (so, new object[] { items, 0 });
            log4.Debug("Collection count for " + property + " : " + cnt.ToString());
            // The returned array is a snapshot, so callers can enumerate it without touching the
            // live SMO collection. collType must be the element type that CopyTo accepts for that
            // collection.
            return (IEnumerable)items;
        }

        /// <summary>Check for any class that might be related to SMO</summary>
        private String detectSMO()
        {
            // Returns an empty string and logs that value.
            string smoExists = string.Empty;

            log4.Debug("Detected SMO version: " + smoExists);
            return smoExists;
        }
    }
}
