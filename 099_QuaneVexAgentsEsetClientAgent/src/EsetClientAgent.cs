/*
 * Runs the client health check as an agent. execute reads the optional daysServer and
 * enableLicenseCheck parameters, passes them with a new Result to the shared EsetClientFunctions
 * instance, and records the final State as a summary value. getConfigurations offers the check
 * only when an installation is detected.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.EsetClientAgent
{
    using log4net;
    using Microsoft.Win32;

    /// <summary>
    /// Agent metadata attribute. The class plugs into the agent framework by overriding execute and
    /// getConfigurations from GenericAgent.
    /// </summary>
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("EsetClientAgent", "3D0C83E8-0216-4c25-B9D0-6E1BA8113990", true, Author = "Jane Doe", Version = "1.0", CreateDate = "17.04.2013", Category = "OperatingSystem")]
    public class EsetClientAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EsetClientAgent));
        /// <summary>
        /// EsetClientFunctions has only a constant and a static field, so this one instance carries
        /// no state between calls.
        /// </summary>
        EsetClientFunctions funcs = new EsetClientFunctions();

        /// <summary>
        /// execution
        /// </summary>
        /// <returns>result</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                int daysServer = 2;
                #region parameter
                try
                {
                    if (!isParameterEmpty("daysServer"))
                    {
                        // On a non-numeric value TryParse writes 0, not the default of 2, so a bad
                        // daysServer makes any update older than the current moment count as
                        // stale.
                        Int32.TryParse(this.Parameter["daysServer"], out daysServer);
                    }
                }
                catch (Exception) { }
                bool enableLicenseCheck = false;
                try
                {
                    if (!isParameterEmpty("enableLicenseCheck"))
                    {
                        // On failure Boolean.TryParse writes false, which matches the default, so
                        // only a parseable true enables the license check.
                        Boolean.TryParse(this.Parameter["enableLicenseCheck"], out enableLicenseCheck);
                    }
                }
                catch (Exception) { }
                #endregion

                // Returns the same Result it was given, with State, Message and values filled in.
                result = funcs.getEsetClientHealth(daysServer, enableLicenseCheck, result);
            }
            catch (Exception ex)
            {
                log4.Error("Eset Client funcs , exec", ex);
                result.Message = "Unknown error occured while initializing our Eset Client check!";
                result.State = ResultState.UNKNOWN;
                result.addValue("unknownInitErr", new ResultValue(ResultState.UNKNOWN));
            }
            
            // Added on both the normal and the exception path, so summary mirrors the final State,
            // including UNKNOWN after an escaped exception.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        /// <summary>
        /// get configurations
        /// </summary>
        /// <returns>list of config</returns>
        public override List<global::QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<global::QuaneVex.Agent.AgentConfiguration> list = new List<global::QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // An exception during detection leaves the list empty, so the check is simply not
                // offered.
                if (funcs.isEsetInstalled())
                {
                    global::QuaneVex.Agent.AgentConfiguration configuration = new global::QuaneVex.Agent.AgentConfiguration(AgentType, "Eset Client Health", 20);
                    list.Add(configuration);
                }
            }
            catch (Exception) { }

            return list;
        }
    }
}
