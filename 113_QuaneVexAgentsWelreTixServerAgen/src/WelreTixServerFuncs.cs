/*
 * Decides whether the local machine belongs to the monitored vendor and, if so, turns SNMP sensor
 * readings into entries on the agent's Result. Vendor detection reads Manufacturer and Model from
 * WMI's Win32_ComputerSystem and looks for any of several lowercase substrings in either field.
 * getWelreTixuterServerInfo caches that answer in an instance field. isServerWelreTixuter always
 * re-queries. The health readings come from the imported health helper as a Result, whose JSON
 * "data" section is copied entry by entry into the caller's Result.
 */
using log4net;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.SuperMicroHealthAgent;
using System;
using System.Management;
using System.Text;
using QuaneVex.DataTypes.Agents;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.WelreTixServerAgent
{
    internal class WelreTixServerFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WelreTixServerAgent));
        /// <summary>
        /// Tri-state cache: -1 means not yet detected, 1 means a match, 0 means no match. If
        /// detection throws, it stays -1 and is retried on the next call.
        /// </summary>
        private int isWelreTixuter = -1;

        /// <summary>
        /// Gets the diffrent Extra Computer Sensors and their current values over snmp OID detection
        /// and returns a formated summary from alle Extra Computer system objects.
        /// </summary>
        /// <param name="result">the result the Agent should use to build a result state containing this function check information</param>
        /// <returns>a formated summary from alle Extra Computer system objects</returns>
        public Result getWelreTixuterServerInfo(string monitoredObjsRaw, Result result)
        {
            StringBuilder summary = new StringBuilder();
            summary.AppendLine("Extra Computer Server Overview");
            summary.AppendLine("------------------------------------");

            try
            {
                // Only the first successful detection queries WMI. Later calls reuse the cached 0
                // or 1.
                if (isWelreTixuter == -1)
                {
                    string[] infos = detectSystemInfo();
                    if (infos.Length > 1)
                    {
                        string manufacturer = infos[0];
                        string name = infos[1];

                        log4.Debug("manu:" + manufacturer.ToLower());
                        log4.Debug("model:" + name.ToLower());

                        // Both fields are lowercased and tested for the same substrings. For
                        // example, a model string containing "exone" in any letter case sets the
                        // cache to 1 even if the manufacturer text matches nothing.
                        if (manufacturer.ToLower().Contains("welretixuter") || name.ToLower().Contains("welretixuter") ||
                            manufacturer.ToLower().Contains("extra computer gmbh") || name.ToLower().Contains("extra computer gmbh") ||
                            manufacturer.ToLower().Contains("extra") || name.ToLower().Contains("extra") ||
                            manufacturer.ToLower().Contains("exone") || name.ToLower().Contains("exone"))
                        {
                            isWelreTixuter = 1;
                        }
                        else
                        {
                            isWelreTixuter = 0;
                        }
                    }

                }

                // A non-matching machine gets the extraVerErr value and Unknown state, which also
                // stops the SNMP pass below.
                if (isWelreTixuter == 0)
                {
                    ResultValue entry = new ResultValue(ResultState.Unknown);
                    result.addValue("extraVerErr", entry);
                    result.State = ResultState.Unknown;

                    summary.AppendLine("-No Extra Computer system detected!");
                }
            }
            catch (Exception ex)
            {
                log4.Error("WelreTix wmi ident failed", ex);

                summary.AppendLine("-Verification failed for Extra Computer system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Unknown;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Unknown));
            }

            // The SNMP pass runs only while nothing above has moved the state away from Ok.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    Result summ = new Result("", 1, "");
                    // Queries the local host with the "public" community, applying the caller's
                    // monitored-object selection.
                    summ = new SuperMicroHealthFuncs().getSuperMicroHealth("127.0.0.1", "public", monitoredObjsRaw, summ);
                    
                    summary.AppendLine();
                    summary.AppendLine(summ.Message);
                    

                    // The helper's state replaces the caller's only when it is not Ok, so a
                    // healthy reading leaves the existing state untouched.
                    if (summ.State != ResultState.Ok)
                    {
                        result.State = summ.State;
                    }

                    //data
                    JObject data = (JObject)summ.toJson()["data"];
                    // Each property of "data" holds an array of objects, and each object becomes
                    // one ResultValue under the property's name. For example,
                    // {"fan1":[{"state":"Ok","rpm":"3000"}]} adds "fan1" with state Ok and an
                    // "rpm" value of "3000".
                    foreach (JProperty item in data.Children())
                    {
                        foreach (JObject valueItem in (JArray)item.Value)
                        {
                            // The "state" text is parsed by name into ResultState, so it must
                            // match an enum member name. Otherwise Enum.Parse throws and the catch
                            // below marks the result Unknown.
                            ResultValue entry = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)valueItem["state"]).Value.ToString()));
                            foreach (JProperty innerItem in valueItem.Children())
                            {
                                if (innerItem.Name != "state")
                                {
                                    if (innerItem.Value.Type != JTokenType.Array)
                                    {
                                        JValue innerValue = (JValue)innerItem.Value;
                                        entry.addValue(innerItem.Name, innerValue.Value.ToString());
                                    }
                                    else
                                    {
                                        // An array field is added once per element under the same
                                        // name, so the entry carries one value per element.
                                        foreach (JObject arrItem in (JArray)innerItem.Value)
                                        {
                                            entry.addValue(innerItem.Name, arrItem);
                                        }
                                    }
                                }
                            }

                            result.addValue(item.Name, entry);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Extra Computer Server funcs, doStuff", ex);

                    result.Message = "Unknown error occured while gathering the server health of your Extra Computer system!";
                    result.State = ResultState.Unknown;
                    result.addValue("unknownErr2", new ResultValue(ResultState.Unknown));
                }
            }
            // The summary text becomes the final message on every path, replacing any message set
            // earlier in this method.
            result.Message = summary.ToString();
            return result;
        }

        /// <summary>
        /// Checks if the current machine ist a Extra Computer Computer system
        /// </summary>
        /// <returns>bool value if Extra Computer (true) or not Extra Computer (false)</returns>
        public bool isServerWelreTixuter()
        {
            // Has no cache of its own and swallows every exception, so a failed WMI query simply
            // reports false.
            bool isSuper = false;
            try
            {
                string[] infos = detectSystemInfo();
                if (infos.Length > 1)
                {
                    string manufacturer = infos[0];
                    string name = infos[1];
                    if (manufacturer.ToLower().Contains("welretixuter") || name.ToLower().Contains("welretixuter") ||
                        manufacturer.ToLower().Contains("extra computer gmbh") || name.ToLower().Contains("extra computer gmbh") ||
                        manufacturer.ToLower().Contains("extra") || name.ToLower().Contains("extra") ||
                        manufacturer.ToLower().Contains("exone") || name.ToLower().Contains("exone"))
                    {
                        isSuper = true;
                    }
                    else
                    {
                        isSuper = false;
                    }
                }
            }
            catch (Exception)
            {
            }
            return isSuper;
        }

        /// <summary>
        /// Detects via wmi the system infos.
        /// </summary>
        /// <returns>the detected manufacturer and model</returns>
        private string[] detectSystemInfo()
        {
            // Always two slots, manufacturer then model. When the query yields several rows, the
            // last row wins; when it yields none, both stay null.
            string[] info = new string[2];
            try
            {
                ManagementObjectCollection result = new WMI("cimv2").query("select * from Win32_ComputerSystem");
                foreach (ManagementBaseObject obj in result)
                {
                    info[0] = obj["Manufacturer"].ToString();
                    info[1] = obj["Model"].ToString();
                    
                    obj.Dispose();

                }
                result.Dispose();
                
            }
            catch (Exception ex)
            {
                WelreTixServerFuncs.log4.Error("Terra Info auto detect Name", ex);
            }

            return info;
        }
    }
}
