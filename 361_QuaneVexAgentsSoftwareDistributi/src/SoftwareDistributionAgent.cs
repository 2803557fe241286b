using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using System;
using QuaneVex.DataTypes.Agents;
using log4net;
using System.Diagnostics;
using Microsoft.Win32.TaskScheduler;
using SimpleImpersonation;

namespace QuaneVex.Agents.SoftwareDistributionAgent
{
    [QuaneVex.DataTypes.Agents.Agent("SoftwareDistributionAgent", "21A5C851-F47A-44A0-9063-7C1ED2175CEE", true, Author = "Alex Miller", Version = "1.0", CreateDate = "08.05.2024", Category = "Operating System")]
    public class SoftwareDistributionAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SoftwareDistributionAgent));
        private Helpers.Sensor.SensorDB db;
        private SoftwareDistributionFuncs funcs = new SoftwareDistributionFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            try
            {
                db = new Helpers.Sensor.SensorDB(GetType().Name, Guid);
                if (no_arguments())
                {
                    result.State = ResultState.Informational;
                    return result;
                }

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("username")) { username = Parameter["username"]; }
                if (!isParameterEmpty("password")) { password = Parameter["password"]; }
                if (!isParameterEmpty("domain")) { domain = Parameter["domain"]; }
                string winGetSoftwareDistribution = string.Empty;
                if (!isParameterEmpty("install")) { winGetSoftwareDistribution = "install " + Parameter["install"]; }
                if (!isParameterEmpty("uninstall")) { winGetSoftwareDistribution = "uninstall " + Parameter["uninstall"]; }
                if (!isParameterEmpty("upgrade")) { winGetSoftwareDistribution = "upgrade " + Parameter["upgrade"]; }

                bool checkForUpdate = false;
                bool updateWinGetMode = true;
                if (!isParameterEmpty("updateWinGet"))
                {
                    updateWinGetMode = false;
                    checkForUpdate = bool.Parse(Parameter["updateWinGet"]);
                }
                int alertOutDatedWinGetInDays = 7;
                if (!isParameterEmpty("alertOutDatedWinGetInDays"))
                {
                    alertOutDatedWinGetInDays = int.Parse(Parameter["alertOutDatedWinGetInDays"]);
                }
                if (updateWinGetMode)
                {
                    result = funcs.getSoftwareDistributionResults(username, password, domain, winGetSoftwareDistribution, result);
                }
                else
                {
                    result = funcs.getSoftwareDistrubtionStatus(checkForUpdate, alertOutDatedWinGetInDays, db, Interval, result);
                }
            }

            catch (ImpersonationException e) // worth a specific error message for better readability
            {
                log4.Debug("ManagedDeploy impersoError", e);
                result.State = ResultState.Error;
                result.Message = "--Error: The given windows credentials were not valid (please make sure that they are correct and in a valid format like DOMAIN\\username! Also try to simply remove the username,password data, as most installations work by default without authentication data!";
                result.addValue("authErr", new ResultValue(ResultState.Error));
            }
            catch (Exception ex)
            {
                log4.Error("ManagedDeploy , execute", ex);
                result.Message = "Error: initalisation of software distribution agent!";
                var stateResult = new ResultValue(ResultState.Error);
                result.State = ResultState.Error;
                result.addValue("unknownerror", stateResult);
            }
            var summaryResult = new ResultValue(result.State);
            result.addValue("summary", summaryResult);
            log4.Debug("RSM: " + result.ToString());
            return result;
        }
        /// <summary>
        /// if hasCmd is set and no argument defined then nothing to do 
        /// </summary>
        /// <returns></returns>
        public bool no_arguments()
        {
            return !isParameterEmpty("hasCmd") && (isParameterEmpty("install") && isParameterEmpty("uninstall") && isParameterEmpty("upgrade"));
        }
    }
}
