/*
 * Runs a tape health check as a monitoring agent and answers two discovery questions about the
 * local host. execute reads thresholds and connection settings from Parameter, applies defaults
 * for the optional ones, and passes everything with its Result to a TapeHealthFuncs instance.
 * Afterwards it tags the returned Result with a summary value carrying the final state.
 * getRemoteData lists the local SQL Server instance names, reading the registry first and falling
 * back to two WMI namespaces. getConfigurations proposes a ready-made configuration only when the
 * backup database registry key exists on the local machine.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Management;

namespace QuaneVex.Agents.TapeHealthAgent
{
    /// <summary>
    /// This agent retrieves several information about the health of tape devices which are used. As well as for the operational expense (usage).
    /// </summary>
    [Agent("TapeHealthAgent", "32D3D4B2-1153-4d97-B8B3-0FE0BE92F028", false, Author = "Alex Sample", Version = "6.0.2.0", CreateDate = "13.01.2012", Category = "Network")]
    public class TapeHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TapeHealthAgent));
        /// <summary>
        /// The helper has only constant and static fields, so one instance serves every execute
        /// call.
        /// </summary>
        private TapeHealthFuncs funcs = new TapeHealthFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Created up front so the NotConfigured return, the error path and the normal path all
            // hand back the same object.
            Result result = new Result("main", 101, Guid);
            // If any required parameter is empty, the method returns NotConfigured right away,
            // without touching the database and without adding the summary value.
            if (no_arguments())
            {
                result.State = ResultState.NotConfigured;
                return result;
            }
            // The soft error limits default to -1, which TapeHealthFuncs treats as "skip this
            // comparison". maxDaysSinceLastCleaning uses -1 the same way, so the drive check
            // relies on the drive's own cleaning flag instead of a day count.
            int readSoftErrorCount = -1;
            int writeSoftErrorCount = -1;
            int maxPowerInUse = 300;
            bool isLocalMachine = true;
            string usedDatabase = "BKUPEXEC";
            string pass = string.Empty;
            string user = string.Empty;
            bool useWindowsAuthentication = true;
            int maxDaysSinceLastCleaning = -1;
            try
            {
                // int.Parse throws on a non-numeric value, and the outer catch then reports
                // Critical with unknownInitErr instead of running the check.
                int readHardErrorCount = int.Parse(Parameter["readHardErrorCount"]);
                int writeHardErrorCount = int.Parse(Parameter["writeHardErrorCount"]);
                int totalMounts = int.Parse(Parameter["totalMounts"]);
                if (!isParameterEmpty("maxPowerInUse"))
                    maxPowerInUse = int.Parse(Parameter["maxPowerInUse"]);
                if (!isParameterEmpty("maxDaysSinceLastCleaning"))
                    maxDaysSinceLastCleaning = int.Parse(Parameter["maxDaysSinceLastCleaning"]);
                if (!isParameterEmpty("usedDatabase"))
                {
                    usedDatabase = Parameter["usedDatabase"];
                }
                if (!isParameterEmpty("isLocal"))
                {
                    // bool.Parse accepts only "true" or "false" in any letter case and throws on
                    // anything else, which ends in the outer catch.
                    isLocalMachine = bool.Parse(Parameter["isLocal"]);
                }
                if (!isParameterEmpty("UseWindowsAuthentication"))
                {
                    // TryParse sets false when the text cannot be read. For example, "yes"
                    // switches to SQL login, which then requires both user and pass.
                    bool.TryParse(Parameter["UseWindowsAuthentication"], out useWindowsAuthentication);
                }
                if (!isParameterEmpty("user"))
                {
                    user = Parameter["user"];
                }
                if (!isParameterEmpty("pass"))
                {
                    pass = Parameter["pass"];
                }
                // This inner try keeps the soft limits optional: a bad value is swallowed and its
                // limit stays -1. A failure on readSoftErrorCount also skips parsing
                // writeSoftErrorCount, leaving that limit at -1 as well.
                try
                {
                    if (!isParameterEmpty("readSoftErrorCount"))
                        readSoftErrorCount = int.Parse(Parameter["readSoftErrorCount"]);
                    if (!isParameterEmpty("writeSoftErrorCount"))
                        writeSoftErrorCount = int.Parse(Parameter["writeSoftErrorCount"]);
                }
                catch (Exception) { }
                // The same Result goes in and comes back with its state, values, measurements and
                // message filled in.
                result = funcs.getTapeHealth(usedDatabase,useWindowsAuthentication, user, pass, isLocalMachine, readHardErrorCount, writeHardErrorCount, readSoftErrorCount, writeSoftErrorCount, totalMounts, maxPowerInUse, maxDaysSinceLastCleaning, result);
            }
            catch (Exception ex)
            {
                log4.Error("Tape funcs, init process", ex);
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "An unknown error has occured during the initialisation of our tape health check";

            }
            // Added on both the success path and the exception path, so every configured run
            // carries a summary with the final state.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("summary" + result);
            return result;
        }

        /// <summary>
        /// Checks if minimum arguments to execute the agent are delivered.
        /// </summary>
        /// <returns>True if the minimum arguments are not there so the default arguments will be loaded.</returns>
        public bool no_arguments()
        {
            // Each of these six parameters must be non-empty. Missing any one of them makes
            // execute return NotConfigured.
            if (isParameterEmpty("readHardErrorCount") || isParameterEmpty("writeHardErrorCount") || isParameterEmpty("usedDatabase") || isParameterEmpty("UseWindowsAuthentication") || isParameterEmpty("totalMounts") || isParameterEmpty("maxPowerInUse"))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the local SQL Server instance names as value keys with empty values, or an error
        /// text when none can be found or loaded.
        /// </summary>
        public override QuaneVex.DataTypes.Agents.RemoteData getRemoteData(string information)
        {
            QuaneVex.DataTypes.Agents.RemoteData result = new QuaneVex.DataTypes.Agents.RemoteData();
            RegistryKey baseRegistryKeyREAD = null;
            try
            {
                baseRegistryKeyREAD = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                List<string> instances = new List<string>();
                bool stopDoing = false;
                bool regError = false;
                if (baseRegistryKeyREAD != null)
                {
                    // InstalledInstances is read as a multi-string. A missing value gives null and
                    // leads to the WMI fallback, while a value of another type throws in the cast
                    // and ends in the outer catch.
                    var sqlServerInstances = (string[])(baseRegistryKeyREAD.GetValue("InstalledInstances"));
                    if (sqlServerInstances == null)
                    {
                        regError = true;
                    }
                    else
                    {
                        instances = new List<string>(sqlServerInstances);
                    }
                }
                else
                {
                    regError = true;
                }
                if (regError)
                {
                    // The ComputerManagement10 namespace is tried first and the older
                    // ComputerManagement namespace only if that throws. Only when both fail is the
                    // load marked as failed, and both messages are logged.
                    try
                    {
                        WMI wmi = new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement10");
                        var query = wmi.query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'");
                        foreach (ManagementObject item in query)
                        {
                            // The prefix is stripped from service names, so MSSQL$SQLEXPRESS
                            // becomes SQLEXPRESS, while a name without the prefix is kept
                            // unchanged.
                            instances.Add(item.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            WMI wmi = new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement");
                            var query = wmi.query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'");
                            foreach (ManagementObject item in query)
                            {
                                instances.Add(item.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                            }
                        }
                        catch (Exception exception)
                        {
                            log4.Error(exception.Message + " ||||" + ex.Message);
                            result.setError("Could not load instances");
                            // stopDoing keeps the "No instances found" text from replacing the
                            // load error set just above.
                            stopDoing = true; ;
                        }
                    }
                }
                if (stopDoing == false)
                {
                    if (instances.Count > 0)
                    {
                        foreach (string item in instances)
                        {
                            // Each instance becomes a key with an empty value. The early return
                            // still runs the finally block that closes the registry key.
                            result.addValue(item, "");
                        }
                        return result;
                    }
                    else
                    {
                        result.setError("No instances found");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("TapeHealth remoteData", ex);
                result.setError("Unknown error occured while reading sql instances");
            }
            finally
            {
                try
                {
                    if (baseRegistryKeyREAD != null)
                        baseRegistryKeyREAD.Close();
                }
                catch (Exception) { }
            }
            return result;
        }

        /// <summary>
        /// Yields one configuration with the default database name and Windows authentication when
        /// the backup database key can be opened, and an empty list otherwise. Exceptions are
        /// logged and also end with an empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> result = new List<AgentConfiguration>();
            RegistryKey baseKey = null;
            RegistryKey baseRegistryKeyREAD = null;
            try
            {
                baseKey = Registry.LocalMachine;
                OSInformation osInfo = new OSInformation();
                string os = osInfo.getOSVersionString(false);
                baseRegistryKeyREAD = baseKey.OpenSubKey(@"SOFTWARE\Symantec\Backup Exec For Windows\BEDatabase", false);
                if (baseRegistryKeyREAD != null)
                {
                    var ac = new AgentConfiguration(base.AgentType, "Tape Health over SymantecBackupExec", 5);
                    ac.addSetting("usedDatabase", "BKUPEXEC");
                    ac.addSetting("UseWindowsAuthentication", "true");
                    result.Add(ac);
                }
            }
            catch (Exception ex)
            {
                log4.Error("TapeHealthAgent isInstallable", ex);
            }
            finally
            {
                try
                {
                    if (baseKey != null)
                        baseKey.Close();
                    if (baseRegistryKeyREAD != null)
                        baseRegistryKeyREAD.Close();
                }
                catch (Exception) { }
            }
            return result;
        }
    }
}
