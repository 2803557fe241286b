/*
 * Turns local hardware health into the agent's result. getTaltevelServerInformation writes a fixed
 * header and, only when the incoming result is already OK, asks IntelServerHealthFuncs for health
 * data using the five ignore flags. It copies a non-OK health state over and reshapes the JSON
 * "data" section of the health result into ResultValues on the caller's result. The caller's
 * object is modified and returned.
 */
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.IntelServerHealthAgent;
using System;
using System.Text;
using Newtonsoft.Json.Linq;
using log4net;

namespace QuaneVex.Agents.SyleDor
{
    class TaltevelServerFuncs
    {
        /// <summary>
        /// Logs under the SyleDor logger name, so these entries appear with the agent's own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SyleDor));

        private QuaneVex.Agents.IntelServerHealthAgent.IntelServerHealthFuncs funcs = new IntelServerHealthFuncs();

        private const string TALTEVEL_REQ = @"http://www.partnershop.example/_php/webservices/status_server.php?sn={0}&timestamp={1}&cwnsel={2}";

        private const string SHARED_KEY = "YOUR_SHARED_KEY";

        private TaltevelInformation info;

        public Result getTaltevelServerInformation( string serial, int minLicense, bool ignoreTemp, bool ignoreChassis, bool ignoreMem, bool ignorePower, bool ignoreProc, IContainerLink link, Result result )
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine( "Taltevel Intel Server Overview" );
            sb.AppendLine( "------------------------------------" );

            // Any state but OK skips the health check, leaving only the header as the message.
            if ( result.State == ResultState.OK )
            {
                sb.AppendLine( "--Verified!" );
                try
                {
                    Result taltevelResult = new Result("", 1, "");
                    taltevelResult = funcs.getServerHealthInfoV2( ignoreChassis, ignorePower, ignoreTemp, ignoreMem, ignoreProc, taltevelResult);

                    sb.AppendLine();
                    sb.AppendLine(taltevelResult.Message);

                    // Only a non-OK state is copied, so an OK health check keeps the caller's
                    // state.
                    if (taltevelResult.State != ResultState.OK)
                    {
                        result.State = taltevelResult.State;
                    }

                    // Expects "data" to map each name to an array of objects, each holding a
                    // "state" that Enum.Parse matches by name, e.g. "FATAL"; any other shape
                    // throws into the catch.
                    foreach (JProperty pair in taltevelResult.toJson()["data"].Children())
                    {
                        foreach (JObject val in (JArray)pair.Value)
                        {
                            ResultValue newVal = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)val["state"]).Value.ToString()));

                            foreach (JProperty innerValues in val.Children())
                            {
                                if (innerValues.Name != "state")
                                {
                                    // Scalar properties are copied as strings; array properties
                                    // add one entry per object under the same name.
                                    if (innerValues.Value.Type != JTokenType.Array)
                                    {
                                        JValue aVal = (JValue)innerValues.Value;

                                        newVal.addValue(innerValues.Name, aVal.Value.ToString());
                                    }
                                    else
                                    {
                                        foreach (JObject innerObj in (JArray)innerValues.Value)
                                        {
                                            newVal.addValue(innerValues.Name, innerObj);
                                        }
                                    }
                                }
                            }
                            // Each array element adds its own value under the group name, so one
                            // name can be added several times.
                            result.addValue(pair.Name, newVal);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Marks the run FATAL with the "unknownErr2" marker; the message set here is
                    // replaced below.
                    log4.Error("Taltevel Server funcs, doStuff", ex);

                    result.Message = "Unknown error occured while gathering the server health of your taltevel system!";
                    result.State = ResultState.FATAL;
                    result.addValue("unknownErr2", new ResultValue(ResultState.FATAL));
                }

                

            }

            // Runs on every path, including after the catch, so the returned Message is always the
            // built text.
            result.Message = sb.ToString();
            return result;
        }
    }
}
