/*
 * Reports the health of a system recovery product as a monitoring agent. execute turns the
 * optional maxDaysWithoutBackup parameter into a day count and passes it, with a new Result, to
 * SystemRecoveryFunctions. A value of -1 means no age limit. The helper fills in the states,
 * values and report text. getConfigurations offers one configuration only when the product's event
 * source or registry key is found. Both methods catch their own exceptions, log them and still
 * return a value.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using QuaneVex.Agent;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.SymantecSystemRecoveryAgent
{  /// <summary>
    ///  Agent to fetch data from a windows eventlog 
    /// </summary>
    /// 
    [Agent("SymantecSystemRecoveryAgent", "5CA53ADA-6E7C-4e84-83F9-F33A1D42FBA8", false,
        Author = "Sam Sample", Version = "1.0.511.0", CreateDate = "16.04.2012", Category = "Operating System")]
    public class SymantecSystemRecoveryAgent : Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Logs under the SystemRecoveryFunctions type, so entries from this class and from the
        /// helper share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SystemRecoveryFunctions));

        /// <summary>
        /// The helper keeps no per-call instance state, so this single instance serves every
        /// execute call.
        /// </summary>
        private SystemRecoveryFunctions func = new SystemRecoveryFunctions();
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                // -1 is the sentinel the helper tests for to skip the age check. It stays -1 when
                // the parameter is empty.
                double maxDaysWithoutARecovery = -1;
                if (!isParameterEmpty("maxDaysWithoutBackup"))
                {
                    string maxDaysAsString = Parameter["maxDaysWithoutBackup"];
                    // Commas become dots before parsing with the invariant culture, so "1,5" and
                    // "1.5" read as one and a half days whatever the current culture.
                    if (maxDaysAsString.Contains(","))
                    {
                        maxDaysAsString = maxDaysAsString.Replace(",", ".");
                    }
                    // An unparsable entry stays -1 (disabled).
                    if (!double.TryParse(maxDaysAsString, NumberStyles.Float, CultureInfo.InvariantCulture, out maxDaysWithoutARecovery))
                        maxDaysWithoutARecovery = -1;

                }
                // The helper changes the Result it receives and returns that same object, so this
                // assignment keeps the object created above.
                result = func.getSymantecSystemResult(maxDaysWithoutARecovery, result);

            }
            catch (Exception ex)
            {
                // Reached only by exceptions the helper does not catch itself. The result built so
                // far is kept and marked Error.
                log4.Error("SymantecSystemRecoveryAgent, init funcs", ex);
                result.State = ResultState.Error;
                result.Message = "Could not init our Symantec System Recovery check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // Added after the try/catch so the summary reflects the final state from either path,
            // for example Error when the event source is missing.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// Function for configuration and defines which configurations are available to the user
        /// </summary>
        /// <returns>Returns a list of available configurations</returns>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            RegistryKey localMachine = null;
            RegistryKey checkKey = null;



            try
            {
                // CHECKING EVENTLOG BECAUSE MAYBE ITS INVISIBLE AFTER DEINSTALLATION
                if (EventLog.SourceExists("Symantec System Recovery") || EventLog.SourceExists("Backup Exec System Recovery"))
                {
                    AgentConfiguration config = new AgentConfiguration(this.AgentType, "Symantec System Health", 30);
                    configurations.Add(config);
                }
                else
                {
                    localMachine = Registry.LocalMachine;
                    // On a 64-bit machine the key is looked for under Wow6432Node, the 32-bit view
                    // of the software hive.
                    if (Utilities.OSTools.getArchitecture() == 64)
                    {
                        //HKLM/SOFTWARE/Wow6432Node/Symantec/Symantec System Recovery
                        checkKey = localMachine.OpenSubKey("Software\\Wow6432Node\\Symantec\\Symantec System Recovery");
                    }

                    else
                    {
                        //HKLM/SOFTWARE/Symantec/Symantec System Recovery
                        checkKey = localMachine.OpenSubKey("Software\\Symantec\\Symantec System Recovery");
                    }

                    // OpenSubKey returns null for a missing key, which leaves the list empty.
                    if (checkKey != null)
                    {
                        AgentConfiguration config = new AgentConfiguration(this.AgentType, "Symantec System Health", 30);
                        configurations.Add(config);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception is logged and whatever was added so far, usually nothing, is
                // returned. An empty list means no configuration is offered.
                log4.Error("Symantec System Recovery, isInstallable", ex);
            }
            finally
            {
                // Errors while closing are swallowed so that cleanup cannot replace the list being
                // returned.
                try
                {
                    if (localMachine != null)
                    {

                        localMachine.Close();
                    }
                    if (checkKey != null)
                    {
                        checkKey.Close();
                    }
                }
                catch (Exception) { }
            }
            return configurations;
        }

    }
}
