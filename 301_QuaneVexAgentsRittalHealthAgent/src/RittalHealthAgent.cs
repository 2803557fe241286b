/*
 * Reads the agent parameters for an SNMP health check of a Rittal device and passes them to
 * RittalHealthFuncs.getRittalInformation, which fills in and returns the Result. Without an "ip"
 * parameter the device is not queried and the state is set to Unknown. Any exception becomes a
 * Critical result flagged "unknownInitErr".
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.RittalHealthAgent
{
    [Agent("RittalHealthAgent", "18DF8ECD-DBA3-453D-9E63-508E03F5480F", true, Author = "Jane Doe", Version = "1.0", CreateDate = "17.03.2020", Category = "Network")]
    public class RittalHealthAgent : GenericAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(RittalHealthAgent));

        RittalHealthFuncs funcs = new RittalHealthFuncs();
        public override Result execute()
        {
            // getRittalInformation only queries the device while this result's State is still OK,
            // so the state it starts with decides whether the checks run.
            Result result = new Result("main", 100, this.Guid);
            try
            {
                if (noArgs())
                {
                    result.State = ResultState.Unknown;
                }
                else
                {
                    //implement args..
                    string ip = string.Empty;
                    if (!isParameterEmpty("ip"))
                    {
                        ip = Parameter["ip"];
                    }


                    // The community falls back to "public" when the parameter is empty or reading
                    // it throws.
                    string final_community = "public";
                    try
                    {
                        if (!isParameterEmpty("community"))
                        {
                            final_community = Parameter["community"];
                        }
                    }
                    catch (Exception e_ex)
                    {
                        final_community = "public"; //set a default value
                    }

                    //waren any errors?
                    bool ignore_warnings = false;
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        // If the text can't be parsed, TryParse sets ignore_warnings to false. For
                        // example, "yes" gives false.
                        bool.TryParse(Parameter["ignoreWarnings"], out ignore_warnings);
                    }

                    //ignore nulltemp.. - sometimes, we just got a 0 temp, that doesnt count as alert..

                    bool ignore_null_temp = true; //default, just ignore those,..
                    if (!isParameterEmpty("ignoreNullTemp"))
                    {
                        // Unparsable text here also gives false, which overrides the true default.
                        // For example, "1" turns null-temperature ignoring off.
                        bool.TryParse(Parameter["ignoreNullTemp"], out ignore_null_temp);
                    }

                    result = funcs.getRittalInformation(ip, final_community, ignore_warnings, ignore_null_temp, result);
                }
            }
            catch (Exception exc)
            {
                log4.Error("Rittal Health Device execute", exc);
                result.Message = "Unknown error occured while initalizing our Rittal Health check!";
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // This runs after both the normal path and the catch, so "summary" always mirrors the
            // final state, including Critical from an exception.
            ResultValue finalResult = new ResultValue(result.State);
            result.addValue("summary", finalResult);

            log4.Debug("Rittal Result Raw: " + result.ToString());
            return result;
        }


        private bool noArgs()
        {
            // Only "ip" is required, because the community and both flags have defaults in
            // execute.
            return isParameterEmpty("ip"); //i need an ip param for my snmp walk..
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            return new List<AgentConfiguration>();
        }

    }
}
