/*
 * Runs a periodic Active Directory security check. execute reads optional thresholds and a
 * protected-directory list from its parameters and passes them to ADSecurityFuncs together with a
 * new SensorDB. ADSecurityFuncs then fills the Result. getRemoteData deletes the alerts that
 * ADSecurityFuncs caches in that database and restarts the agent, so the next run queries alerts
 * afresh. getConfigurations offers the agent only on a domain controller.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agent.Common.DetectFunctions;
using System.DirectoryServices;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{
    [Agent("ADSecurityCheckAgent", "56A57325-7CC1-4491-AF4A-319DACB86F87",
  true, Author = "Alex Example", Version = "1.0", CreateDate = "03.09.2024", Category = "Security")]
    public class ADSecurityCheckAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ADSecurityCheckAgent));
        /// <summary>
        /// Replaced by a new instance on every execute and getRemoteData call. The same instance is
        /// handed to funcs, which keeps it for caching alerts.
        /// </summary>
        private SensorDB db = null;
        private ADSecurityFuncs funcs = new ADSecurityFuncs();

        public override Result execute()
        {
            var result = new Result("main", 101, Guid);
            if (no_arguments())
            {
                result.State = ResultState.Error;
                return result;
            }

            try
            {
                db = new SensorDB(GetType().Name, Guid);
                string protectedDirsRAW = string.Empty;
                if (!isParameterEmpty("protectedDirs"))
                    protectedDirsRAW = Parameter["protectedDirs"];

                // These defaults apply when the matching parameter is empty. The parameter keys
                // below are spelled as written and must match exactly.
                int brutForceTresh = 50;
                int kerberoastTresh = 35;
                int kerberoastAttackTresh = 35;
                int networkShareAdminTresh = 20;

                // int.Parse throws on a non-numeric value such as "abc". The catch below then
                // makes the whole run Critical with unknownInitErr, and the default is not used.
                if (!isParameterEmpty("treshBrutforce"))
                    brutForceTresh = int.Parse(Parameter["treshBrutforce"]);
                if (!isParameterEmpty("treshKerbRoasting"))
                    kerberoastTresh = int.Parse(Parameter["treshKerbRoasting"]);
                if (!isParameterEmpty("treshKerbAttack"))
                    kerberoastAttackTresh = int.Parse(Parameter["treshKerbAttack"]);
                if (!isParameterEmpty("tresNetworkShare"))
                    networkShareAdminTresh = int.Parse(Parameter["tresNetworkShare"]);

                result = funcs.getADSecurityInfo(protectedDirsRAW, brutForceTresh, networkShareAdminTresh, kerberoastTresh, kerberoastAttackTresh, Interval, db, result);
            }
            catch (Exception e)
            {
                result.State = ResultState.Critical;
                log4.Error("AD Security check  failure", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.Message = "--An unknown error occured during the initialisation of our AD Security check";
            }

            // Added after both the success and failure paths, so the summary always carries the
            // final state, including Critical set by the catch or by any alert.
            result.addValue("summary", new ResultValue(result.State)); //show Summary
            
            return result;
        }




        public bool no_arguments()
        {
            return false;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                db = new SensorDB(GetType().Name, Guid);
                // Deleting the cached "alerts" entry makes the next getADSecurityInfo call query
                // the alert manager. Errors are swallowed, and an empty RemoteData is returned
                // either way.
                funcs.resetAlerts(db);
                restart(Interval);
            }
            catch (Exception)
            {
            }
            return remoteData;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                // If this check throws, the error is logged at debug level and an empty list is
                // returned, so the agent is not offered.
                if (DetectFunctions.isDomainController())
                {
                    AgentConfiguration configuration = new AgentConfiguration(AgentType, "AD Security Check ", 5);
                    configurations.Add(configuration);
                }
            }
            catch (Exception e)
            {
                log4.Debug("AD Security, isInstallble", e);
            }

            return configurations;
        }

    }
}
