/*
 * Reads check settings from the agent's parameters, passes them with the target address to the
 * helper in funcs, and returns the Result that the helper builds. execute first requires ip and
 * onlyAlarmSensors and returns INVALID_CONF at once if either is empty. Optional thresholds start
 * at -1 and the desired input counts at 0. Any exception thrown while reading the parameters or
 * running the helper turns the result CRITICAL. Both normal and failed runs end by adding a
 * "summary" value that copies the final state.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.KentixMultiLanHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("KentixMultiLanHealthAgent", "68D0AFC4-9DF4-4777-B816-093E74BCC3BB", true, Author = "Jane Doe", Version = "1.0", CreateDate = "02.08.2012", Category = "Network")]
    public class KentixMultiLanHealthAgent : GenericAgent
    {
        /// <summary>
        /// One logger shared by all instances; only the catch in execute writes to it.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(KentixMultiLanHealthAgent));
        /// <summary>
        /// Helper that runs the actual check and fills in the Result; each agent instance gets its
        /// own.
        /// </summary>
        private KentixHealthFuncs funcs = new KentixHealthFuncs();

        public override Result execute()
        {
            // When the configuration is invalid, this object is returned as it is, with no
            // "summary" value.
            Result result = new Result("main", 100, base.Guid);
            if (this.no_arguments())
            {
                result.State = ResultState.INVALID_CONF;
                return result;
            }
            else
            {
                try
                {
                    // -1 marks a threshold that was not given, and it is passed to the helper
                    // unchanged.
                    int minTemp = -1;
                    int maxTemp = -1;
                    int minHum = -1;
                    int maxHum = -1;
                    int dewPoint = -1;
                    int co = -1;
                    int motion = -1;
                    int numIn1 = 0;
                    int numIn2 = 0;
                    // Both keys were already checked by no_arguments, so they are read without
                    // further tests.
                    string IP = base.Parameter["ip"];
                    string onlyAlarmSensors = base.Parameter["onlyAlarmSensors"];
                    // This default stays when the parameter is empty or when looking it up throws.
                    string community = "public";
                    try
                    {
                        if (!base.isParameterEmpty("community"))
                        {
                            community = base.Parameter["community"];
                        }
                    }
                    catch (Exception ex)
                    {
                        // Do nothing since you could still use the deaftul as a valid community string
                    }
                    
                    // int.TryParse writes 0 when parsing fails, so a minTemp of "abc" gives 0
                    // here, not -1.
                    if (!base.isParameterEmpty("minTemp"))
                    {
                        int.TryParse(base.Parameter["minTemp"], out minTemp);
                    }
                    if (!base.isParameterEmpty("maxTemp"))
                    {
                        int.TryParse(base.Parameter["maxTemp"], out maxTemp);
                    }
                    if (!base.isParameterEmpty("minHum"))
                    {
                        int.TryParse(base.Parameter["minHum"], out minHum);
                    }
                    if (!base.isParameterEmpty("maxHum"))
                    {
                        int.TryParse(base.Parameter["maxHum"], out maxHum);
                    }
                    if (!base.isParameterEmpty("dewPoint"))
                    {
                        int.TryParse(base.Parameter["dewPoint"], out dewPoint);
                    }
                    if (!base.isParameterEmpty("CO"))
                    {
                        int.TryParse(base.Parameter["CO"], out co);
                    }
                    if (!base.isParameterEmpty("Motion"))
                    {
                        int.TryParse(base.Parameter["Motion"], out motion);
                    }
                    // An exception here is swallowed, and values already parsed are kept: if
                    // desiredIn1 parses as 2 and the desiredIn2 lookup throws, numIn1 stays 2 and
                    // numIn2 stays 0.
                    try
                    {
                        if (!base.isParameterEmpty("desiredIn1"))
                        {
                            int.TryParse(base.Parameter["desiredIn1"], out numIn1);
                        }
                        if (!base.isParameterEmpty("desiredIn2"))
                        {
                            int.TryParse(base.Parameter["desiredIn2"], out numIn2);
                        }
                    }
                    catch
                    {
                        // Just proceed if the parameter isnt spezified 
                    }

                    // The helper's return value replaces result, and the argument order must match
                    // the helper's parameter list.
                    result = funcs.getKentixHealthInformation(IP,community, onlyAlarmSensors, minTemp, maxTemp, minHum, maxHum, dewPoint, co, motion, numIn1, numIn2, result);
                }
                catch (Exception exception)
                {
                    KentixMultiLanHealthAgent.log4.Error("Kentix MultiLan Health, execute. ", exception);
                    result.Message = "An unknown error occured during the initalization of our Kentix MultiLan check.";
                    result.State = ResultState.CRITICAL;
                    // Adds a separate value so the failure shows among the result values as well
                    // as in State.
                    result.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
                }
                // Added after success or failure alike, so it reflects whatever state the helper
                // or the catch left.
                result.addValue("summary", new ResultValue(result.State));
                return result;
            }
        }
        private bool no_arguments()
        {
            // True if either required parameter is empty.
            return base.isParameterEmpty("ip") || base.isParameterEmpty("onlyAlarmSensors");
        }

        public override string getList(string information)
        {
            // Listing is not supported; every call throws.
            throw new NotImplementedException();
        }
    }
}
