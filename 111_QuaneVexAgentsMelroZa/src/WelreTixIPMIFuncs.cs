/*
 * Checks that the local machine's reported manufacturer or model matches a fixed set of vendor
 * words. When it does, runs the IPMI sensor and event-log check and copies its data into the
 * caller's Result. The hardware identity comes from a WMI query of Win32_ComputerSystem.
 * getWelreTixIPMIInfo caches the yes/no answer in an instance field, while isServerWelreTixuter
 * repeats the query on each call. The two shorter overloads only supply defaults to the full one,
 * and the full one always replaces result.Message with the text report it builds.
 */
using System;
using System.Text;
using QuaneVex.Agents.IpmiStatusAgent;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.WMI;
using System.Management;
using Newtonsoft.Json.Linq;


namespace QuaneVex.Agents.MelroZa
{
    class WelreTixIPMIFuncs
    {
        // values: -1=not detected yet, 0=no, 1=yes
        private int isWelreTixuter = -1;
        /// <summary>
        /// Uses the agent type's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MelroZa));


        public Result getWelreTixIPMIInfo(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, Result result)
        {
            // Adds an empty ignored-sensor list and defers to the next overload.
            return getWelreTixIPMIInfo(ip, username, password, highDetail, measurmentType, drvType, string.Empty, result);
        }

        public Result getWelreTixIPMIInfo(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string ignoredSensors, Result result)
        {
            // Fills ignoreWarnings false, SEL severity "noCheck", noCacheFile false and tool
            // version "latest".
            return getWelreTixIPMIInfo(ip, username, password, highDetail, measurmentType, drvType, ignoredSensors, false, "noCheck", false, "latest", result);
        }

        public Result getWelreTixIPMIInfo(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string ignoredSensors, bool ignoreWarnings, string ipmiSelRev, bool noCacheFile, string ipmiTool, Result result)
        {

            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Extra Computer IPMI Overview");
            builder.AppendLine("------------------------------------");

            // Ich detecte nochmal, ob es sich echt um extra Computer handelt, weil sonst
            // Unsinnige Sensoren kommen können. 
            try
            {
                // Detection runs only while the flag is still -1. An exception skips setting the
                // flag, so the next call tries again; a clean yes or no is kept for the life of
                // this instance.
                if (isWelreTixuter == -1)
                {
                    //Auto detection of Name
                    string[] systemInfo = detectSystemInfo();

                    if (systemInfo.Length > 1)
                    {
                        string manufacturor = systemInfo[0];
                        // The manufacturer is not null-guarded: if the WMI read left it null,
                        // ToLower throws and the catch below marks a verification error.
                        string model = systemInfo[1] ?? string.Empty;

                        // Matching is a case-insensitive substring test on either field, so any
                        // manufacturer or model containing one of the listed words counts as a
                        // match.
                        if (manufacturor.ToLower().Contains("welretixuter") || model.ToLower().Contains("welretixuter") || manufacturor.ToLower().Contains("extra computer gmbh") || model.ToLower().Contains("extra computer gmbh") || manufacturor.ToLower().Contains("extra") || model.ToLower().Contains("extra") || manufacturor.ToLower().Contains("zenmevel") || model.ToLower().Contains("zenmevel"))
                        {
                            isWelreTixuter = 1;
                        }
                        else
                        {
                            isWelreTixuter = 0;
                        }
                    }
                }

                // A negative answer, fresh or cached, adds extraVerErr and sets Error, which skips
                // the IPMI query below.
                if (isWelreTixuter == 0)
                {
                    ResultValue value = new ResultValue(ResultState.Error);
                    result.addValue("extraVerErr", value);
                    result.State = ResultState.Error;
                    builder.AppendLine("-No Extra Computer system detected!");
                }
            }
            catch (Exception e)
            {
                log4.Error("WelreTix wmi ident failed", e);
                builder.AppendLine("-Verification failed for Extra Computer system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Error;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Error));
            }


            // State Check
            if (result.State == ResultState.Good)
            {
                // The IPMI query runs only while the state is still Good, so a failed or negative
                // hardware check above skips it.
                try
                {
                    Result ipmiResult = new Result("", 1, "");
                    // Queried into a separate Result so the states can be merged: only a non-Good
                    // IPMI state overwrites the caller's state.
                    ipmiResult = new IPMIStatusFuncs().getIPMIResultsV2(ip, username, password, highDetail, measurmentType, drvType, ignoredSensors, ignoreWarnings, noCacheFile, false, ipmiSelRev, ipmiTool, ipmiResult);

                    builder.AppendLine();
                    builder.AppendLine(ipmiResult.Message);

                    if (ipmiResult.State != ResultState.Good)
                    {
                        result.State = ipmiResult.State;
                    }

                    #region Copy values to new result

                    // Measurement values are assigned directly, while the named values are rebuilt
                    // one by one from the JSON form of the IPMI result.
                    result.MeasurementValues = ipmiResult.MeasurementValues;
                    // data must be an object whose properties each hold an array of objects. For
                    // example, {"fan1":[{"state":"Good","rpm":"3000"}]} becomes a value named fan1
                    // with state Good and entry rpm "3000". Any other shape fails a cast and ends
                    // in the catch.
                    foreach (JProperty prop in ((JObject)ipmiResult.toJson()["data"]).Children())
                    {
                        foreach (JObject obj in (JArray)prop.Value)
                        {
                            // Enum.Parse accepts either the state's name or its number; an unknown
                            // name throws.
                            ResultValue re = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)obj["state"]).Value.ToString()));
                            foreach (JProperty p in obj.Children())
                            {
                                if (p.Name != "state")
                                {
                                    if (p.Value.Type != JTokenType.Array)
                                    {
                                        JValue value = (JValue)p.Value;
                                        // A JSON null here has no Value, so ToString throws and
                                        // the catch below takes over.
                                        re.addValue(p.Name, value.Value.ToString());
                                    }
                                    else
                                    {
                                        foreach (JObject inner in (JArray)p.Value)
                                        {
                                            // Each array element is added under the same name, so
                                            // one name can repeat within a value.
                                            re.addValue(p.Name, inner);
                                        }
                                    }
                                }
                            }
                            result.addValue(prop.Name, re);
                        }
                    }

                    #endregion
                }
                catch (Exception e)
                {
                    // Values copied before the failure stay in the result alongside the
                    // unknownErr2 entry.
                    log4.Error("Extra Computer funcs, doStuff", e);
                    result.Message = "Unknown error occured while gathering the ipmi health of your Extra Computer system!";
                    result.State = ResultState.Error;
                    result.addValue("unknownErr2", new ResultValue(ResultState.Error));
                }
            }

            // The message always ends up as the built report, replacing any text assigned to
            // result.Message above.
            result.Message = builder.ToString();

            return result;
        }

        public bool isServerWelreTixuter()
        {
            // Stays false when detection throws or finds no match; errors are swallowed, so
            // callers simply get false.
            bool isECS = false;

            try
            {
                //Auto detection of Name
                string[] systemInfo = detectSystemInfo();

                if (systemInfo.Length > 1)
                {
                    string manufacturor = systemInfo[0];
                    string model = systemInfo[1] ?? string.Empty;

                    if (manufacturor.ToLower().Contains("welretixuter") || model.ToLower().Contains("welretixuter") || manufacturor.ToLower().Contains("extra computer gmbh") || model.ToLower().Contains("extra computer gmbh") || manufacturor.ToLower().Contains("extra") || model.ToLower().Contains("extra") || manufacturor.ToLower().Contains("zenmevel") || model.ToLower().Contains("zenmevel"))
                    {
                        isECS = true;
                    }
                    else
                    {
                        isECS = false;
                    }
                }
            }
            catch (Exception)
            {
            }

            return isECS;
        }

        private string[] detectSystemInfo()
        {
            // Both slots start null and stay null if the query fails or returns no rows.
            string[] systemInfo = new string[2];
            try
            {
                WMI wmi = new WMI("cimv2");
                ManagementObjectCollection result = wmi.query("select * from Win32_ComputerSystem");
                // If several rows come back, the last one's values are kept.
                foreach (ManagementBaseObject obj in result)
                {
                    // A missing property makes ToString throw; the catch logs it and returns
                    // whatever was filled so far.
                    systemInfo[0] = obj["Manufacturer"].ToString();
                    systemInfo[1] = obj["Model"].ToString();

                    obj.Dispose();
                }
                result.Dispose();
            }
            catch (Exception e)
            {
                log4.Error("Extra Computer Info auto detect Name", e);
            }
            return systemInfo;
        }
    }
}
