/*
 * Agent entry point: it validates parameters, chooses install or check-only mode, passes the
 * thresholds to the helper and appends a summary value that mirrors the final state. Install mode
 * is on when the isInstall parameter is non-empty, and licenseID is then required as well.
 * getConfigurations offers one configuration when the vendor build or the generic product is
 * detected.
 */
using System;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;

namespace QuaneVex.Agents.SecurePointAVHealthAgent
{
    [AgentAttribute("SecurePointAVHealthAgent", "B3B6756F-D29D-42D3-ABCA-AE5B68626A55", true, Author = "Alex Example", Version = "6.0.0.0", CreateDate = "12.12.2019", Category = "Network")]
    public class SecurePointAVHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SecurePointAVHealthAgent));
        private SecurePointAVFuncs funcs = new SecurePointAVFuncs();
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            bool isInstall = false;
            try
            {
                // Any non-empty value switches on install mode, including text such as "false"; an
                // exception here leaves check-only mode.
                if (!isParameterEmpty("isInstall"))
                {
                    isInstall = true;
                }
            }
            catch (Exception) { }

            if (isInstall)
            {
                if (no_args_install())
                {
                    // A configuration error returns at once, without the summary value or a
                    // message.
                    result.State = ResultState.ConfigError;
                    return result;
                }
            }
            else
            {
                if (no_args())
                {
                    result.State = ResultState.ConfigError;
                    return result;
                }
            }

            try
            {
                // Both parameters are required by the checks above, and int.TryParse writes 0 on
                // failure, so these defaults are overwritten. A non-numeric maxDays becomes 0,
                // which makes any update older than zero days an error.
                int maxDays = 4;
                int minDaysBeforeLicenseExpiration = 30;
                if (!isParameterEmpty("maxDays"))
                {
                    int.TryParse(Parameter["maxDays"], out maxDays);
                }

                if (!isParameterEmpty("minDaysBeforeLicenseExpires"))
                {
                    int.TryParse(Parameter["minDaysBeforeLicenseExpires"], out minDaysBeforeLicenseExpiration);
                }

                string licenseId = string.Empty;
                if (isInstall)
                {
                    // Guaranteed non-empty by no_args_install; in check-only mode the empty ID
                    // keeps the helper from installing.
                    licenseId = Parameter["licenseID"];
                }

                result = funcs.getSecurePointAVInfo(maxDays, minDaysBeforeLicenseExpiration, licenseId, result);
            }
            catch (Exception ex)
            {
                log4.Error("Securepoint AV exec", ex);
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Securepoint AV check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added after every path that reaches here, including the exception path.
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("RSM: " + result.ToString());
            return result;
        }

        private bool no_args_install()
        {
            return (isParameterEmpty("maxDays")
                    || isParameterEmpty("minDaysBeforeLicenseExpires")
                    || isAnyParameterEmpty(new[] { "licenseID" }));
        }

        private bool no_args()
        {
            return (isParameterEmpty("maxDays")
                    || isParameterEmpty("minDaysBeforeLicenseExpires"));
        }

        public override System.Collections.Generic.List<AgentConfiguration> getConfigurations()
        {
            System.Collections.Generic.List<AgentConfiguration> avConfigurations = new System.Collections.Generic.List<AgentConfiguration>();

            AgentConfiguration configuration = null;

            // The vendor check comes first; the generic install check runs only when it fails and
            // produces a configuration with an empty agent type.
            if (funcs.isSPInstalled())
            {
                configuration = new AgentConfiguration(AgentType, "Securepoint AV Health", 60);
            }
            else if (funcs.isInstalled())
            {
                configuration = new AgentConfiguration("", "Ikarus AV Health", 60);
            }

            if (configuration != null)
            {
                avConfigurations.Add(configuration);
            }

            return avConfigurations;
        }
    }
}
