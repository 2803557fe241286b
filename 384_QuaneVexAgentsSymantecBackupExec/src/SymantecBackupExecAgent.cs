/*
 * Runs a monitoring check on a Symantec Backup Exec database and answers configuration requests
 * for it. execute turns the agent's string parameters into typed values with defaults, then passes
 * them with a prepared Result to SymantecBackupFuncs.getSymantecBackupResult, which produces the
 * outcome. getRemoteData handles three kinds of request: "resetDuration" stamps a static time in
 * SymantecBackupFuncs, "jobs" finds the database server (from parameters or through
 * getDBServerConfig) and lists recent jobs, and any other request lists local SQL Server
 * instances. getConfigurations proposes one default configuration when the Backup Exec database
 * registry key is present. The funcs helper is shared by execute and getRemoteData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Management;
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.SymantecBackupExecAgent;
using QuaneVex.DataTypes.Agents;
using File = System.IO.File;
using QuaneVex.Agent.Common;

namespace QuaneVex.Agents.SymantecBackupExecAgent
{
    [Agent("SymantecBackupExecAgent", "91AA93CB-3BE4-4235-BCAD-CE5B68D391BE", true, Author = "Jane Doe", Version = "1.0.0.367", CreateDate = "24.06.2010", Category = "Database")]
    public class SymantecBackupExecAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SymantecBackupExecAgent));

        /// <summary>
        /// One helper instance per agent object does the database work for both execute and the
        /// jobs request.
        /// </summary>
        SymantecBackupFuncs funcs = new SymantecBackupFuncs();
        /// <summary>
        /// Any exception while reading parameters or inside the helper is caught and turned into an
        /// Error result carrying the unknownInitErr value; the summary value is added in both cases
        /// and reflects the final state.
        /// </summary>
        public override Result execute()
        {
            // If the helper call succeeds, its returned Result replaces this one; if anything
            // throws first, this initial Result is the one that gets marked as an error.
            Result result = new Result("main", 100, base.Guid);
            try
            {
                // Boolean.Parse throws on any text other than true or false, which sends the whole
                // run to the outer catch as an error.
                bool useWindowsAuthentication = Boolean.Parse(Parameter["UseWindowsAuthentication"]); 


                Dictionary<String, String> databaseProperties = new Dictionary<String, String>();

                String username = String.Empty;
                String password = String.Empty;
                bool pauseError_backups = true;
                string ignoreCases = string.Empty;
                string selectedJobs = string.Empty;


                // isLocal is only added together with usedDatabase; when usedDatabase is empty the
                // dictionary is passed on empty.
                if (!this.isParameterEmpty("usedDatabase"))
                {
                    databaseProperties.Add("usedDatabase", Parameter["usedDatabase"]);
                    if (this.isParameterEmpty("isLocal"))
                        databaseProperties.Add("isLocal", "");
                    else
                    {
                        log4.Debug("isLocalRAWSett = " + Parameter["isLocal"]);
                        databaseProperties.Add("isLocal", Parameter["isLocal"]);
                    }
                }

                double maxDaysWithoutABackup = -1;
                if (!this.isParameterEmpty("maxDaysWithoutABackup"))
                {
                    // Only read here when the parameter is non-empty; otherwise the -1 default is
                    // kept.
                    String maxrawSetting = Parameter["maxDaysWithoutABackup"];
                    // Commas are turned into dots so a value such as "1,5" or "1.5" parses as 1.5
                    // under any culture.
                    if (maxrawSetting.Contains(","))
                        maxrawSetting = maxrawSetting.Replace(",", ".");
                    // TryParse uses the invariant culture; an unreadable value stays at -1.
                    if (!Double.TryParse(maxrawSetting, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutABackup))
                        maxDaysWithoutABackup = -1;
                }
                else
                    maxDaysWithoutABackup = -1;


                int skippedFilesTreshold = 0;
                // int.TryParse writes 0 when the text does not parse, which matches the default
                // used for an empty parameter.
                if (!this.isParameterEmpty("skippedFiles"))
                    int.TryParse(Parameter["skippedFiles"], out skippedFilesTreshold);
                else
                    skippedFilesTreshold = 0;

                // GRANULARSTARTFILES is always ignored: it is either appended to the user's list
                // after the "|,|" separator or used alone, so "A|,|B" becomes
                // "A|,|B|,|GRANULARSTARTFILES".
                if (!this.isParameterEmpty("ignoreCases"))
                {
                    try
                    {
                        ignoreCases = Parameter["ignoreCases"];
                        ignoreCases = ignoreCases + "|,|GRANULARSTARTFILES";
                    }
                    catch (Exception ex)
                    {

                    }
                }
                else
                    ignoreCases = "GRANULARSTARTFILES";

                if (!this.isParameterEmpty("selectedJobs"))
                {
                    selectedJobs = Parameter["selectedJobs"];
                }
				// The job selection mode defaults to "positive" when jobMode is not set.
				string selectedJobMode = "positive";
                
                try
                {
					if (!this.isParameterEmpty("jobMode"))
					{
						selectedJobMode = Parameter["jobMode"];
					}
				}
                catch (Exception ex)
                {
                }
                if (!this.isParameterEmpty("username"))
                    username = Parameter["username"];
                if (!this.isParameterEmpty("password"))
                    password = Parameter["password"];

                int percent = 100;
                // A value that does not parse sets percent to 0 rather than leaving the default of
                // 100, because TryParse writes 0 on failure.
                if (!this.isParameterEmpty("percent"))
                    int.TryParse(Parameter["percent"], out percent);

                // Likewise, a value that does not parse sets the flag to false and overrides its
                // default of true.
                if (!this.isParameterEmpty("pauseError"))
                    bool.TryParse(Parameter["pauseError"], out pauseError_backups);

                // The duration option defaults to "toolong" when durOpt is not set.
                string durationTimeOptText = "toolong";
                try
                {
                    if (!this.isParameterEmpty("durOpt"))
                    {
                        durationTimeOptText = Parameter["durOpt"];
                    }
                }
                catch (Exception ex)
                {
                }
                // The arguments are positional and must keep this order to match the helper's
                // parameter list.
                result = funcs.getSymantecBackupResult(databaseProperties, useWindowsAuthentication, username, password, maxDaysWithoutABackup, pauseError_backups, ignoreCases,
                      skippedFilesTreshold, percent, selectedJobs, selectedJobMode, durationTimeOptText, result);

            }
            catch (Exception ex)
            {
                log4.Error("Symantec Backup Exec new execute method", ex);
                result.Message = "An unknown error has occured during the initialisation of our Symantec Backup Exec!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            result.addValue("summary",new ResultValue(result.State));
            log4.Debug("result: "+result);
            return result;
        }

        #region Helping methods

       
        /// <summary>
        /// Builds the SQL Server address of the Backup Exec database from the first BEDatabase
        /// registry key it finds, trying the Symantec key, then the VERITAS keys, each plainly and
        /// under Wow6432Node. It returns an empty string when no key exists or when any step fails.
        /// </summary>
        private string getDBServerConfig()
        {
            RegistryKey misKey = null;
            RegistryKey rkeyLocalMachine = null;
            try
            {
                rkeyLocalMachine = Registry.LocalMachine;
                misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\Symantec\\Backup Exec For Windows\\BEDatabase", false);
                
                
                if (misKey == null)
                    misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\Symantec\\Backup Exec For Windows\\BEDatabase", false);


                if (misKey == null)
                    misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\VERITAS\\Backup Exec For Windows\\BEDatabase", false);


                if (misKey == null)
                    misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\Backup Exec For Windows\\BEDatabase", false);


                if (misKey == null)
                    misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\VERITAS\\BEDatabase", false);


                if (misKey == null)
                    misKey = rkeyLocalMachine.OpenSubKey("SOFTWARE\\Wow6432Node\\VERITAS\\BEDatabase", false);


                if (misKey == null)
                    return string.Empty;

                string serverName=string.Empty;
                try
                {
                    serverName = misKey.GetValue("Server Database Server Name",
                        string.Empty).ToString();
                }
                catch(Exception ex){}
                // If the key has no instance value at all, the instance falls back to BKUPEXEC; a
                // value that is present but empty keeps the instance empty.
                string serverInstanceName = string.Empty;
                if (new List<string>(misKey.GetValueNames()).Contains("Server Database Instance Name"))
                { 
                try
                {
                    serverInstanceName = misKey.GetValue("Server Database Instance Name",
                        "").ToString();
                }
                catch (Exception ex) { }
                }
                else
                    serverInstanceName = "BKUPEXEC";

                // Worked cases: server "DB1" with instance "BKUPEXEC" gives "DB1\BKUPEXEC"; an
                // empty server with that instance gives "<host>\BKUPEXEC"; "DB1" with an empty
                // instance gives "DB1"; if both are empty, the result is the bare host name.
                if (serverName == string.Empty && serverInstanceName == string.Empty)
                {
                    serverName = Dns.GetHostName();
                    log4.Debug("Symantec, both Empty.. so use default: "+serverName);
                }
                else if (serverInstanceName!=string.Empty)
                {
                    if (serverName == string.Empty)
                        serverName = Dns.GetHostName();
                    serverName = serverName + "\\" + serverInstanceName;
                }
                                                    
                return serverName;
            }
            catch (Exception ex)
            {
                log4.Error("Symantec Backup Exec, config detection failed", ex);
                return string.Empty;
            }
            finally
            {
                // Errors from closing the keys are swallowed so that they cannot replace the value
                // already returned.
                try
                {
                    if (rkeyLocalMachine != null)
                        rkeyLocalMachine.Close();
                    if (misKey != null)
                        misKey.Close();
                }
                catch (Exception ex)
                {
                }
            }
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Returns true only when both UseWindowsAuthentication and percent have values.
        /// </summary>
        public bool no_arguments()
        {
            return !isParameterEmpty("UseWindowsAuthentication") && !isParameterEmpty("percent");
        }

        /// <summary>
        /// Dispatches on the request text; for unknown text, or after a swallowed exception, it
        /// returns the data filled so far, which may be empty.
        /// </summary>
        public override RemoteData getRemoteData(String information)
        {
            RemoteData exchangeData = new RemoteData();
            RegistryKey rkey = null;
            try
            {
                if (information.Equals("resetDuration"))
                {

                    // The time is stored in a static field, so it is shared by every agent
                    // instance in the process.
                    SymantecBackupFuncs.resetTimeDuration = DateTime.Now;
                    return exchangeData;
                }
                if (information.Equals("jobs"))
                {
                    string server = string.Empty;
                    bool useWindowsAuth = false;
                    string instance=string.Empty;
                    bool isLocal=true;
                    try
                    {



                        useWindowsAuth = Boolean.Parse(Parameter["UseWindowsAuthentication"]);

                        // When both usedDatabase and isLocal are set, the server is built from
                        // them; otherwise it is taken from the registry through getDBServerConfig.
                        if (!this.isParameterEmpty("usedDatabase")
                            && !this.isParameterEmpty("isLocal"))
                        {
                            if (this.isParameterEmpty("usedDatabase"))
                                instance = "BKUPEXEC";
                            else
                                instance = this.Parameter["usedDatabase"];
                            if (this.isParameterEmpty("isLocal"))
                                isLocal = true;
                            else
                                isLocal = Boolean.Parse(this.Parameter["isLocal"]);

                            // A database name equal to this machine's host name is used directly
                            // as the server name.
                            if (instance == Dns.GetHostName())
                                isLocal = false;
                            // A local instance is addressed as host\instance, so host SRV with
                            // instance BKUPEXEC gives "SRV\BKUPEXEC".
                            if (isLocal)
                                server = Dns.GetHostName() + "\\" + instance;
                            else
                                server = instance;
                        }
                        else
                            server = getDBServerConfig();

                        string userName = string.Empty;
                        string password = string.Empty;
                        // With SQL authentication and missing credentials, the error is recorded
                        // and the lookup continues with an empty user name and password.
                        if (!useWindowsAuth)
                        {
                            if (this.isParameterEmpty("username") || this.isParameterEmpty("password"))
                            {
                                exchangeData.setError("Please enter your sql credentials!");
                            }
                            else
                            {
                                userName = Parameter["username"];
                                password = Parameter["password"];
                            }
                        }
                        List<JobExtended> jobs = funcs.getJobOverview(server, userName, password, useWindowsAuth, -1);
                        if (jobs.Count == 0)
                        {
                            exchangeData.setError("No jobs found!");
                            return exchangeData;
                        }

                        foreach (JobExtended job in jobs)
                        {
                            try
                            {
                                // Jobs whose last result is 0 and whose next due date is more than
                                // two days in the past are left out; if reading these fields
                                // throws, the job stays in the list.
                                if (job.LastResult == 0 && job.LastNextDueDate < DateTime.Now.AddDays(-2))
                                    continue;

                            }
                            catch (Exception ex) { }
                            // Each listed job maps its name to its last run time as text.
                            exchangeData.addValue(job.Name, job.LastRunTime.ToString());
                        }
                        return exchangeData;

                    }
                    catch (Exception ex)
                    {
                        log4.Error("Symantec Jobs", ex);
                        exchangeData.setError("Failure while reading jobs");
                        return exchangeData;
                    }
                }

                // Any other request lists local SQL Server instances, first from the
                // InstalledInstances registry value, then from the WMI ComputerManagement10
                // namespace, and finally from the older ComputerManagement namespace.
                rkey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
                List<string> instanceNames = new List<string>();
                if (rkey != null)
                {
                    // If InstalledInstances is missing, GetValue returns null and the List
                    // constructor throws, so the empty outer catch returns the data without
                    // instances.
                    instanceNames = new List<string>((string[])rkey.GetValue("InstalledInstances"));
                }
                else
                {
                    try
                    {
                        foreach (ManagementObject instance in new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement10").query(
                                                        "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                        {
                            // Service names such as MSSQL$SQLEXPRESS are reduced to the instance
                            // name SQLEXPRESS.
                            instanceNames.Add(instance.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            foreach (ManagementObject instance in new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement").query(
                                                            "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                            {
                                instanceNames.Add(instance.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                            }
                        }
                        catch (Exception ex2)
                        {
                            // Both WMI errors are logged together; the request then returns with
                            // the error set and no instances.
                            log4.Error(ex2.Message + " ||||" + ex.Message);
                            exchangeData.setError("Failed to receive database instances");
                        }
                    }
                }

                // Instances are numbered from 0, and the counter is incremented once more before
                // the host name is added: with two instances they get "0" and "1" and the host
                // gets "3".
                if (instanceNames.Count > 0)
                {
                    int entry = 0;
                    foreach (string instance in instanceNames)
                    {
                        exchangeData.addValue(instance, entry.ToString());
                        entry++;
                    }
                    entry++;
                    exchangeData.addValue(Dns.GetHostName(), entry.ToString());
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                try
                {
                    if (rkey != null)
                        rkey.Close();
                }
                catch (Exception ex) { }
            }
            return exchangeData;
        }

        #endregion

        /// <summary>
        /// Offers one default configuration (database BKUPEXEC, percent 80, Windows authentication)
        /// only when the Symantec BEDatabase key exists at its non-Wow6432Node path; otherwise, or
        /// on any error, the list is empty.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            
            RegistryKey rkeyLocalMachine = null;
            RegistryKey sumKey = null;
            try
            {
                rkeyLocalMachine = Registry.LocalMachine;
                OSInformation osInfo = new OSInformation();
                String osversion = osInfo.getOSVersionString(false);


                sumKey = rkeyLocalMachine.OpenSubKey(@"SOFTWARE\Symantec\Backup Exec For Windows\BEDatabase");

                if (sumKey != null)
                {
                    AgentConfiguration localConfig = new AgentConfiguration(this.AgentType, "Symantec Backup Exec", 5);
                    localConfig.addSetting("usedDatabase", "BKUPEXEC");
                    localConfig.addSetting("percent", "80");
                    localConfig.addSetting("UseWindowsAuthentication", "true");
                    configurations.Add(localConfig);

                }

            }
            catch (Exception ex)
            {
                log4.Error("Symantec Backup Exec isInstallable", ex);
            }
            finally
            {
                // Errors from closing the keys are swallowed so that the list already built is
                // still returned.
                try
                {
                    if (rkeyLocalMachine != null)
                    {
                        rkeyLocalMachine.Close();
                        rkeyLocalMachine = null;
                    }

                    if (sumKey != null)
                    {
                        sumKey.Close();
                        sumKey = null;
                    }

                }
                catch (Exception ex) { }

            }

            return configurations;


        }
    }
}
