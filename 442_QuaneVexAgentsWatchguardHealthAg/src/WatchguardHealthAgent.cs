/*
 * Entry point for the agent framework: execute reads the agent's string parameters, fills in
 * defaults and passes them to WatchguardFuncs.getWatchguardInfo, which fills in the Result. A
 * missing ip, or missing SNMPv3 credentials when isV3 is true, returns a Result in state Unknown
 * without contacting the device; otherwise a summary value that mirrors the final state is added
 * before returning.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using log4net;

namespace QuaneVex.Agents.WatchguardHealthAgent
{
    [Agent("WatchguardHealthAgent", "B3752304-7E88-4A82-ADB9-904E504A87BF", true, Author = "Jane Doe", Version = "1.0", CreateDate = "07.10.2014", Category = "Network")]
    public class WatchguardHealthAgent : GenericAgent
    {
        /// <summary>
        /// One WatchguardFuncs instance per agent, reused on every execute call.
        /// </summary>
        WatchguardFuncs funcs = new WatchguardFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WatchguardHealthAgent));

        public override Result execute()
        {
            Result result = new Result("main", 102, Guid);

            // Without an ip the result is returned as Unknown, and no summary value is added.
            if (noArguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                // Defaults: community "public", maxCPU 90, and -1 for ipSecAvail and
                // maxDaysPatternAge so those checks are skipped unless set; snmpVers stays 2
                // unless isV3 parses as true.
                string ip = string.Empty;
                string community = "public";
                int maxCPU = 90;
                int ipSecAvail = -1;
                string snmpUser = string.Empty;
                string authentication = string.Empty;
                string authPhrase = string.Empty;
                string encryption = string.Empty;
                string privPhrase = string.Empty;
                bool isV3 = false;
                int snmpVers = 2;

                if (!isParameterEmpty("ip"))
                {
                    ip = Parameter["ip"];
                }
              
                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }
                if (!isParameterEmpty("maxCPU"))
                {
                    // Int32.TryParse writes 0 when parsing fails, so a non-numeric maxCPU replaces
                    // 90 with 0, and a non-numeric ipSecAvailable or maxDaysPatternAge replaces -1
                    // with 0, which turns those checks on.
                    Int32.TryParse(Parameter["maxCPU"], out maxCPU);
                }
                if (!isParameterEmpty("ipSecAvailable"))
                {
                    Int32.TryParse(Parameter["ipSecAvailable"], out ipSecAvail);
                }

                int maxDaysPatternAge = -1;

                try
                {
                    if (!isParameterEmpty("maxDaysPatternAge"))
                    {
                        Int32.TryParse(Parameter["maxDaysPatternAge"], out maxDaysPatternAge);
                    }
                }catch(Exception)
                { }

                bool alertCluster = false;
                try
                {
                    if (!isParameterEmpty("alertCluster"))
                    {
                        // bool.TryParse accepts "true" or "false" in any case; anything else
                        // leaves alertCluster false.
                        bool.TryParse(Parameter["alertCluster"], out alertCluster);
                    }
                }
                catch (Exception)
                { }

                try
                {
                    if (!isParameterEmpty("isV3"))
                    {
                       bool.TryParse(Parameter["isV3"], out isV3);
                        if (isV3)
                        {
                            snmpVers = 3;
                        }
                    }
                }
                catch (Exception)
                { 
                }

                if (isV3)
                {
                    // In v3 mode all five credential parameters must be present, or the result is
                    // returned as Unknown.
                    if (no_argumentsV3())
                    {
                        result.State = ResultState.Unknown;
                        return result;
                    }
                    snmpUser = Parameter["snmpUser"];
                    authentication = Parameter["authentication"];
                    authPhrase = Parameter["authPhrase"];
                    encryption = Parameter["encryption"];
                    privPhrase = Parameter["privPhrase"];
                }


                result = funcs.getWatchguardInfo(ip, community,
                maxCPU, ipSecAvail, maxDaysPatternAge, isV3, snmpUser, authentication, authPhrase, encryption, privPhrase, snmpVers, alertCluster,result);



            }
            catch (Exception ex)
            {

                // Reached only by exceptions that escape parameter handling or getWatchguardInfo's
                // own catch; the message is replaced, not appended.
                log4.Error("Watchguard Health Agent execute", ex);
                result.State = ResultState.CriticalError;
                result.Message = "Watchguard health initalisation failed";
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalError));
            }
            // The summary copies whatever state the result ends with, including CriticalError set
            // inside getWatchguardInfo.
            ResultValue summary = new ResultValue(result.State);

            result.addValue("summary", summary);
            log4.Debug("result " + result.ToString());


            return result;
        }

        private bool noArguments()
        {
            return isParameterEmpty("ip");
        }

        /// <summary>
        /// True when any v3 credential parameter is empty; execute checks it only after isV3 has
        /// parsed as true.
        /// </summary>
        public bool no_argumentsV3()
        {
            return isParameterEmpty("snmpUser") || isParameterEmpty("authentication") || isParameterEmpty("authPhrase") || isParameterEmpty("encryption") || isParameterEmpty("privPhrase");
        }



    }
}
