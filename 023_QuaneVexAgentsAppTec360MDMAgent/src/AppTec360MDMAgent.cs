/*
 * Checks the APNS certificate expiry of an AppTec360 MDM server as a monitoring agent. execute
 * reads the server domain, the path of a PEM key file, an auth token and an optional day threshold
 * from the agent parameters. It passes them to AppTec360MDMFuncs.getAppTec360MDMStatus, which
 * fills in the Result. It then adds a summary value carrying the final state. If a required
 * parameter is missing, the run ends early with Error_InvalidArguments.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Reflection;


namespace QuaneVex.Agents.AppTec360MDMAgent
{
    [Agent("AppTec360MDMAgent", "F8854B3A-039E-4FB0-96B3-28FEC128B031", true,
           Author = "Max Mustermann", Version = "1.0", CreateDate = "04.04.2025", Category = "Network")]
    public class AppTec360MDMAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private AppTec360MDMFuncs funcs = new AppTec360MDMFuncs();

        public override Result execute()
        {
            Result ret = new Result("main", 100, Guid);

            // This returns before the summary step, so this result carries no summary value.
            if (no_arguments())
            {
                ret.State = ResultState.Error_InvalidArguments;

                return ret;
            }

            try
            {
                //options
                string domainURL = string.Empty;
                string privateKey = string.Empty;
                string apiAuthToken = string.Empty;
                // This default applies when minLicenseDays is absent. If the value is present but
                // not numeric, Int32.TryParse writes 0 here, so the threshold check never fires
                // because the day count it is compared with is never negative.
                int minLicenseDays = 30;

                // Each read is wrapped on its own so a failure leaves that option at its default.
                // The three string options are already known to be non-empty at this point.
                try { if (!isParameterEmpty("domainUrl")) { domainURL = Parameter["domainUrl"]; } } catch (Exception) { }
                try { if (!isParameterEmpty("privateKey")) { privateKey = Parameter["privateKey"]; } } catch (Exception) { }
                try { if (!isParameterEmpty("apiAuthToken")) { apiAuthToken = Parameter["apiAuthToken"]; } } catch (Exception) { }
                try { if (!isParameterEmpty("minLicenseDays")) { Int32.TryParse(Parameter["minLicenseDays"], out minLicenseDays); } } catch (Exception) { }

                // The returned Result is the same object that was passed in, now holding state,
                // message and values.
                ret = funcs.getAppTec360MDMStatus(domainURL, privateKey, apiAuthToken, minLicenseDays, ret);
            }
            catch (Exception ex)
            {
                log4.Error("AppTec 360 MDM action", ex);
                // This catches only errors raised outside getAppTec360MDMStatus, because that
                // method catches its own exceptions.
                ret.State = ResultState.Critical;
                ret.Message = "--ERROR: An unknown error has occured during the initialisation of our AppTec 360 MDM check!";

                ret.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            // This runs on both the normal and the exception path, so the summary always mirrors
            // whatever state the run ended with.
            ResultValue summery = new ResultValue(ret.State);
            ret.addValue("summary", summery);

            return ret;
        }

        private bool no_arguments()
        {
            // Returns true when any one of the three required parameters is empty. minLicenseDays
            // is optional and not checked.
            return (isParameterEmpty("domainUrl") || isParameterEmpty("privateKey") || isParameterEmpty("apiAuthToken"));
        }

        public override RemoteData getRemoteData(string information)
        {
            // Returns an empty RemoteData whatever information is requested.
            return new RemoteData();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> configurations = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                // Only one configuration is offered. If creating it throws, the exception is
                // swallowed and an empty list is returned.
                QuaneVex.Agent.AgentConfiguration configQuick = new QuaneVex.Agent.AgentConfiguration(AgentType, "AppTec360 MDM Status Agent", 120);
                configurations.Add(configQuick);
            }
            catch (Exception) { }

            return configurations;
        }
    }
}
