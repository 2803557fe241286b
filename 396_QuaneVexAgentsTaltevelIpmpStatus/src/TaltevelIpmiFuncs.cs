/*
 * Runs the generic IPMI status check and copies its outcome into the agent's result: the state,
 * the measurement values, a message under a fixed header, and one result value per entry in the
 * JSON data section. The shorter overload supplies the same defaults the agent uses for the extra
 * options.
 */
using System;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agents.IpmiStatusAgent;
using Newtonsoft.Json.Linq;
using System.Text;

namespace QuaneVex.Agents.TaltevelIpmpStatusAgent
{
    class TaltevelIpmiFuncs
    {
        private IPMIStatusFuncs funcs = new IPMIStatusFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(IxmeTec));

        private TaltevelInformation info;

        public Result getTaltevelIpmiInfo(String serial, int minLicenseLeft, string ip, string username, string password, bool highDetail, string measurmentType, string drvType,
            string ignoredSensors, IContainerLink link, Result result)
        {
            return getTaltevelIpmiInfo(serial, minLicenseLeft, ip, username, password, highDetail, measurmentType, drvType, ignoredSensors, false, "noCheck", false, "latest", link, result);
        }

        /// <summary>
        /// Works on a separate Result returned by the IPMI helper, then rebuilds that result's
        /// values inside result from its JSON form.
        /// </summary>
        public Result getTaltevelIpmiInfo(String serial, int minLicenseLeft, string ip, string username, string password, bool highDetail, string measurmentType, string drvType,
            string ignoredSensors, bool ignoreWarnings,string ipmiSelSev, bool noCacheFile, string ipmiTool, IContainerLink link, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Taltevel IPMI Overview");
            sb.AppendLine("------------------------------------");

            try
            {
                Result ipmiResult = new Result("", 1, "");
                ipmiResult = funcs.getIPMIResultsV2(ip, username, password, highDetail, measurmentType, drvType, ignoredSensors,ignoreWarnings,noCacheFile,false,ipmiSelSev,ipmiTool,ipmiResult);
                sb.AppendLine();
                sb.AppendLine(ipmiResult.Message);

                // A Timeout from the IPMI check leaves the incoming state unchanged; any other
                // state replaces it.
                if (ipmiResult.State != ResultState.Timeout) result.State = ipmiResult.State;

                // Takes the helper's measurement values object as it is rather than merging it
                // into existing values.
                result.MeasurementValues = ipmiResult.MeasurementValues;

                JObject resultMessage = ipmiResult.toJson();

                // Expects data to be an object whose properties each hold an array of value
                // objects with a state field; for example, data {psu:[{state:Error,reading:0}]}
                // adds a psu value in state Error with reading "0".
                foreach (JProperty dataContent in ((JObject)resultMessage["data"]).Children())
                {
                    foreach (JObject resultValue in (JArray)dataContent.Value)
                    {
                        // Enum.Parse accepts the state as an enum name or a number; an unknown
                        // name throws and sends the whole call to the catch.
                        ResultValue partialResult = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)resultValue["state"]).Value.ToString()));

                        foreach (JProperty jsonProp in resultValue.Children())
                        {
                            if (jsonProp.Name == "state")
                                continue;

                            // Scalars are stored as text, and a JSON null makes Value null, so
                            // ToString throws into the catch; for an array, each contained object
                            // is added under the same name.
                            if (jsonProp.Value.Type != JTokenType.Array)
                            {
                                JValue val = (JValue)jsonProp.Value;
                                partialResult.addValue(jsonProp.Name, val.Value.ToString());
                            }
                            else
                            {
                                foreach (JObject attr in (JArray)jsonProp.Value)
                                {
                                    partialResult.addValue(jsonProp.Name, attr);
                                }
                            }
                        }
                        result.addValue(dataContent.Name, partialResult);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Taltevel IPMI funcs, doStuff", ex);
                result.Message = "Unknown error occured while gathering the ipmi health of your taltevel system!";
                result.State = ResultState.Error;
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // Runs on both paths, so the final message is the header plus any IPMI message
            // appended before a failure, and it replaces the text set in the catch.
            result.Message = sb.ToString();

            return result;
        }
    }
}
