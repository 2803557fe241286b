/*
 * Checks that the host is a Wortmann/Terra machine, either by a serial-number lookup or by the WMI
 * manufacturer and model. It then reports the warranty date against a day threshold and merges
 * per-sensor IPMI health read through IPMIStatusFuncs into one agent result. execute collects user
 * parameters with defaults and hands them to TerraIpmiFuncs.getTerraIpmiInfo. That object keeps
 * its detection state in fields between runs and also caches a successful verification in a
 * SensorDB, reusing it while it is less than 72 hours old. getRemoteData reads the sensors
 * directly with no Terra check, and getConfigurations proposes a configuration only on a matching
 * server.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVex.Agents.TerraIpmiAgent
{
    using Agent.Common.WMI;
    using Agents.Helpers.Terra;
    using Agents.Helpers.Windows;
    using System.Management;
    using System.Threading;

    [QuaneVex.DataTypes.Agents.Agent("TerraIpmiAgent", "EA6B3B64-A5D8-42AC-8376-A59783C2BE0D", true, Author = "Jordan Miller", Version = "1.0.511.0", CreateDate = "11.09.2014", Category = "Operating System")]
    public class TerraIpmiAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraIpmiAgent));
        /// <summary>
        /// One helper per agent instance, so its cached detection info, warranty date and last
        /// serial carry over between execute calls on the same instance.
        /// </summary>
        private TerraIpmiFuncs funcs = new TerraIpmiFuncs();

        /// <summary>
        /// Standard execute method, used to get health information or to test the configuration
        /// The argument dictionary consists of user parameters from the configuration and default parameters with informations about the container
        /// If the server is a terra/wortmann server we use the IPMI agent to retrieve the health data
        /// </summary>
        /// <returns>standard result object</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // This object is passed into getTerraIpmiInfo and normally replaced by its return
            // value; if anything throws before that, this same object receives the error values in
            // the catch below.
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 101, Guid);
            try
            {
                // The store is keyed by the agent type name and this instance's Guid;
                // getTerraIpmiInfo reads and writes the cached verification entries through it.
                SensorDB addDB4Sensor = new SensorDB(GetType().Name, Guid);

                // ip is the only required parameter; returning here skips the "summary" value that
                // every other path adds.
                if (no_args()) // did not get one of the required arguments
                {
                    result.State = ResultState.missingArgs;
                    return result;
                }

                string ip = Parameter["ip"];
                // Defaults: empty credentials, low detail, no SEL severity check and an "unknown"
                // measurement type, each overridden only when its parameter is non-empty.
                string username = "";
                string password = "";
                bool highDetail = false;
                string ipmiSelSev = "noCheck";
                string measurmentType = "unknown";
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
                if (!isParameterEmpty("measurementType"))
                {
                    measurmentType = Parameter["measurementType"];
                }
                if (!isParameterEmpty("highDetail"))
                {
                    // bool.TryParse writes false on unparsable text, so a value such as "yes"
                    // leaves highDetail false.
                    bool.TryParse(Parameter["highDetail"], out highDetail);
                }

                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }

                string serialnumber = string.Empty;
                try
                {
                    if (!isParameterEmpty("serial"))
                    {
                        serialnumber = Parameter["serial"];

                    }
                }
                catch (Exception) { }

                // Default threshold of 30 days; -1 turns the warranty comparison off downstream.
                // On unparsable text, Int32.TryParse writes 0, not 30, so "abc" raises an error
                // only once the warranty date itself has passed.
                int compareWarranty = 30;
                try
                {
                    if (!isParameterEmpty("warrantyDate"))
                    {
                        Int32.TryParse(Parameter["warrantyDate"], out compareWarranty);

                    }
                }
                catch (Exception) { }

                // Each optional parameter below is read in its own try with an empty catch, so a
                // failure on one keeps that parameter's default and does not stop the others from
                // being read.
                string ignoreSensors = string.Empty;
                try
                {
                    if (!isParameterEmpty("ignoreSensors"))
                    {
                        ignoreSensors = Parameter["ignoreSensors"];
                    }
                }
                catch { }

                bool ignoreWarnings = false;
                try
                {
                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch { }

                try
                {
                    if (!isParameterEmpty("ipmiSelSev"))
                    {
                        ipmiSelSev = Parameter["ipmiSelSev"];
                    }
                }
                catch { }

                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = Parameter["ipmiTool"];
                    }
                }
                catch { }

                bool noCacheFile = false;
                try
                {
                    if (!isParameterEmpty("noCacheFile"))
                    {
                        bool.TryParse(Parameter["noCacheFile"], out noCacheFile);
                    }
                }
                catch { }

                // ContainerLink is used downstream for the serial-number lookup, and addDB4Sensor
                // is used for the 72-hour verification cache; the returned result replaces the
                // local one.
                result = funcs.getTerraIpmiInfo(ip, username, password, highDetail, measurmentType, drvType, ignoreSensors, serialnumber, compareWarranty, ignoreWarnings, ipmiSelSev, noCacheFile, ipmiTool, ContainerLink, addDB4Sensor, result);
            }
            catch (Exception e)
            {
                log4.Error("Terra Ipmi execute", e);
                // Reached only for failures outside getTerraIpmiInfo's own handlers, such as
                // reading the ip parameter; the state is forced to error and flagged with
                // "unknownInitErr".
                result.Message = "Unknown error occured while gathering information via ipmi on your terra/wortmann system!";
                result.State = ResultState.error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // The summary mirrors whatever final state the result ended with, error or not.
            var rv = new QuaneVex.DataTypes.Agents.ResultValue(result.State);

            result.addValue("summary", rv);

            return result;

        }

        /// <summary>
        /// Gets simple health information from the server's IPMI sensors
        /// </summary>
        /// <param name="information">information about requested health data</param>
        /// <returns></returns>
        public override RemoteData getRemoteData(string information)
        {
            // Unlike execute, this path does no Terra verification and no warranty check; it only
            // lists sensor readings.
            RemoteData result = new RemoteData();
            Dictionary<string, IPMISensor> IpmiSensorsData = new Dictionary<string, IPMISensor>();
            try
            {
                string ip = string.Empty;
                string username = string.Empty;
                string password = string.Empty;
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("ip"))
                {
                    ip = Parameter["ip"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }

                string drvType = "auto";
                if (!isParameterEmpty("drvType"))
                {
                    drvType = Parameter["drvType"];
                }


                string ipmiTool = "latest";
                try
                {
                    if (!isParameterEmpty("ipmiTool"))
                    {
                        ipmiTool = Parameter["ipmiTool"];
                    }
                }
                catch { }


                try
                {
                    // A fresh IPMIStatusFuncs is used here, so the ignore cases set on the agent's
                    // helper do not apply. An empty dictionary is reported as IPMI not supported
                    // or not enabled.
                    IpmiSensorsData = new IPMIStatusFuncs().getSensorDict(ip, username, password, drvType, ipmiTool);
                    if (IpmiSensorsData.Count == 0)
                    {
                        result.setError("No sensor data found. Please make sure that IPMI is supported and activated");
                    }
                    else
                    {
                        foreach (KeyValuePair<string, IPMISensor> entry in IpmiSensorsData)
                        {
                            // With a reading, the entry is the detailed status and the value
                            // joined by ", ", e.g. status "ok" with value "45 C" becomes "ok, 45
                            // C"; without a reading, only the status is stored.
                            if (!String.IsNullOrEmpty(entry.Value.SensorValue))
                            {
                                result.addValue(entry.Key, entry.Value.DetailedStatus.Value + ", " + entry.Value.SensorValue);
                            }
                            else
                            {
                                result.addValue(entry.Key, entry.Value.DetailedStatus.Value);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The inner catch covers the IPMI read; the outer one below covers the
                    // parameter reading.
                    log4.Error("TerraIPMI, getIPMI call", e);
                    result.setError("Could not read results from ipmi tool (sensor test), Please contact support under support@support-desk.example");
                }
            }
            catch (Exception e)
            {
                log4.Error("TerraIPMI Agent RemoteData error second Part", e);
                result.setError("An error has occured while reading the requested information");
            }

            return result;
        }


        /// <summary>
        /// Returns either an empty list or exactly one suggested configuration. Both names are
        /// taken from the first element of the manufacturer info, so the test is whether that
        /// element contains "wortmann" or "terra", and the host must also be a server OS. Any
        /// exception yields the empty list.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> result = new List<QuaneVex.Agent.AgentConfiguration>();
            try
            {
                string[] systemInfo = SystemInfo.detectSystemManufacturer();
                if (systemInfo.Length > 1)
                {
                    string manuName = systemInfo[0];
                    string modelName = systemInfo[0];
                    if (manuName.ToLower().Contains("wortmann") || modelName.ToLower().Contains("terra"))
                    {
                        if (OsInformation.Instance.IsServer)
                        {
                            AgentConfiguration agentConfiguration = new AgentConfiguration(AgentType, "Terra Server Health via IPMI", 15);
                            result.Add(agentConfiguration);
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return result;
        }

        /// <summary>
        /// True when the ip parameter is empty, which is the only condition that makes execute stop
        /// early.
        /// </summary>
        private bool no_args()
        {
            return isParameterEmpty("ip");
        }
    }

    /// <summary>
    /// Holds the state that makes repeated runs cheap. The detected TerraInfo, the warranty date
    /// and the serial used for detection live in fields, so a later call on the same instance can
    /// skip the online lookup or retry it.
    /// </summary>
    internal class TerraIpmiFuncs
    {
        public const string TERRA_MODEL = "TERRA_SERVER";
        public const string TERRA_MODEL2 = "TERRA_PC";
        public const string MANUFACTURER = "Wortmann_AG";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraIpmiAgent));
        private IPMIStatusFuncs funcs = new IPMIStatusFuncs();
        /// <summary>
        /// MinValue means no warranty date is known, and the warranty section of the report is then
        /// skipped.
        /// </summary>
        private DateTime warrantyDate = DateTime.MinValue;
        /// <summary>
        /// Set to null whenever the cache is unusable; null or a changed serial makes the next
        /// verification create a new TerraInfo and run detectInfos.
        /// </summary>
        private TerraInfo info = new TerraInfo();
        /// <summary>
        /// Compared with the incoming serial so that a changed serial forces a new detection
        /// instead of reusing info.
        /// </summary>
        private string lastKnownSerial = String.Empty;

        public QuaneVex.DataTypes.Agents.Result getTerraIpmiInfo(string ip, string username,
            string password, bool highDetail, string measurmentType, string drvType, string ignoredSensors, string serial, int compareWarranty,
            IContainerLink link, QuaneVex.DataTypes.Agents.Result result)
        {
            // Convenience overload: no SEL check, cache file allowed, the "latest" tool and a null
            // SensorDB, so nothing is read from or saved to the cache.
            return getTerraIpmiInfo(ip, username,
                                    password, highDetail, measurmentType, drvType, ignoredSensors, serial, compareWarranty,
                                     false, "noCheck", false, "latest", link, null, result);
        }
        /// <summary>
        /// Runs in three stages: verify the system (from cache or fresh), add the warranty value,
        /// then read IPMI sensors and copy them into result. The text in output becomes
        /// result.Message at the end, replacing any message set earlier.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getTerraIpmiInfo(string ip, string username,
    string password, bool highDetail, string measurmentType, string drvType, string ignoredSensors, string serial, int compareWarranty, bool ignoreWarnings, string ipmiSelSev,
    bool noCacheFile, string ipmiTool, IContainerLink link, SensorDB db, QuaneVex.DataTypes.Agents.Result result)
        {
            var output = new StringBuilder();

            output.AppendLine("Terra IPMI Overview");
            output.AppendLine("------------------------------------");


            bool hasWarningsOrErrors = false;
            try
            {
                bool isOk = false;

                #region Check if Wortmann or Terra System
                // doVerification starts true and is cleared only when a stored verification
                // younger than 72 hours, with a model name and an isASUS entry, can be restored.
                bool doVerification = true;
                try
                {
                    if (db != null)
                    {
                        string lastVeriRaw = db.readFromDB("lastSuccessfullVerification");
                        log4.Debug("lastVeriRAW:" + lastVeriRaw);
                        if (!string.IsNullOrEmpty(lastVeriRaw))
                        {
                            DateTime lastTime = DateTime.Parse(lastVeriRaw);
                            double hoursAgo = (DateTime.Now - lastTime).TotalHours;
                            log4.Debug("hoursAgo:" + hoursAgo.ToString());
                            // Example: a stored timestamp 50 hours old reuses the cached warranty,
                            // model and ASUS flag; one 80 hours old falls through to a fresh
                            // verification.
                            if (hoursAgo < 72)
                            {
                                isOk = true;
                                doVerification = false;
                                // The dates are stored with DateTime.ToString and parsed back with
                                // DateTime.Parse, both in the current culture; a parse failure
                                // lands in the outer catch, which forces verification.
                                warrantyDate = DateTime.Parse(db.readFromDB("WarrantyTime"));
                                info.Detected = true;
                                string modelName = db.readFromDB("ModelName");
                                if (!string.IsNullOrEmpty(modelName))
                                {
                                    info.ModelName = modelName;
                                }
                                //Temporarly:
                                string isASUSServerstr = db.readFromDB("isASUS");
                                if (!string.IsNullOrEmpty(isASUSServerstr))
                                {
                                    info.IsASSUServer = bool.Parse(isASUSServerstr);
                                }
                                //End Temporarly
                            }
                        }
                    }
                    // Without a model name, even a fresh cache is discarded and detection runs
                    // again.
                    if (string.IsNullOrEmpty(info.ModelName))
                    {
                        doVerification = true;
                        info = null;
                    }
                    try
                    {
                        // A stored verification without an isASUS entry is also treated as
                        // incomplete and forces detection.
                        string lastModelName = db.readFromDB("isASUS");
                        if (string.IsNullOrEmpty(lastModelName))
                        {
                            doVerification = true;
                            info = null;
                            log4.Debug("isASUS Server null, doVer");
                        }
                    }
                    catch (Exception e)
                    {

                    }
                }
                catch (Exception e)
                {
                    // Any failure while restoring the cache falls back to full verification with a
                    // fresh TerraInfo.
                    log4.Debug("Terra verification, setting doVerification on true, ", e);
                    doVerification = true;
                    info = null;
                }
                if (doVerification)
                {

                    if (!string.IsNullOrEmpty(serial))
                    {
                        // A new TerraInfo is created when none is held or the serial changed. The
                        // same serial with a failed earlier detection waits 10 seconds and retries
                        // on the existing object. The same serial with a successful detection
                        // reuses info without a lookup.
                        if (info == null || lastKnownSerial != serial)
                        {
                            info = new TerraInfo();
                            info.detectInfos(link, serial);
                        }
                        else if (!info.Detected) // if no info could be gathered, retry after 10 seconds
                        {
                            Thread.Sleep(10000);
                            info.detectInfos(link, serial);

                        }
                        if (info.Detected)
                        {
                            isOk = true;
                        }
                        // Copied even when detection failed, so the warranty check below sees
                        // whatever date TerraInfo holds in that case.
                        warrantyDate = info.WarrantyDate;
                        log4.Debug("Warranty Date: " + warrantyDate.ToString());
                        log4.Debug("IsASUS: " + info.IsASSUServer.ToString());
                        lastKnownSerial = serial;
                    }
                    else
                    {
                        // Without a serial, the WMI manufacturer and model decide; warrantyDate is
                        // not updated on this path.
                        string[] systemInfo = detectSystemInfo();
                        if (systemInfo.Length > 1)
                        {
                            string manuName = systemInfo[0];
                            string modelName = systemInfo[1];
                            // Matching ignores case: a manufacturer of "WORTMANN AG" lowercases to
                            // "wortmann ag" and passes, as does any model containing "terra".
                            if (manuName.ToLower().Contains("wortmann") || modelName.ToLower().Contains("terra"))
                            {
                                isOk = true;
                            }
                        }
                    }
                    try
                    {
                        // Only a successful verification is cached. The four keys written here are
                        // exactly those the restore block reads next time, and write failures are
                        // ignored so they cannot fail the check.
                        if (db != null & isOk)
                        {
                            db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
                            db.saveInDB("WarrantyTime", warrantyDate.ToString());
                            if (!string.IsNullOrEmpty(info.ModelName))
                            {
                                db.saveInDB("ModelName", info.ModelName.ToString());
                            }
                            db.saveInDB("isASUS", info.IsASSUServer.ToString());
                        }
                    }
                    catch (Exception)
                    {

                    }

                }
                #endregion print results
                // A failed verification marks the result as an error with "terraVerErr", which
                // also keeps the IPMI stage below from running.
                if (!isOk)
                {
                    var errorV = new ResultValue(ResultState.error);
                    result.addValue("terraVerErr", errorV);
                    result.State = ResultState.error;
                    output.AppendLine("No Wortmann/Terra system detected!");
                    if (string.IsNullOrEmpty(serial))
                    {
                        output.AppendLine("--You can also add a serial number to this sensor so we can detect the system by its number!");
                    }
                    else
                    {
                        // Shows the lookup URL built from the given serial so the user can check
                        // the number.
                        output.AppendLine("--Please re-check your serial number! ( " + info.getURL(serial) + " )");
                    }
                }
                else
                {
                    output.AppendLine("--Verified!");
                    // The warranty value is added only when a date is known.
                    if (warrantyDate != DateTime.MinValue)
                    {
                        var warrantyV = new ResultValue(ResultState.info);
                        if (compareWarranty != -1)
                        {
                            // Days left are rounded to one decimal and compared with the
                            // threshold: 20.4 days left against 30 gives an error, while 45 days
                            // left gives ok. A date already in the past yields a negative count,
                            // which is always below a non-negative threshold.
                            if (Math.Round((warrantyDate - DateTime.Now).TotalDays, 1) < compareWarranty)
                            {
                                hasWarningsOrErrors = true;
                                warrantyV = new ResultValue(ResultState.error);
                                output.Append("--ERROR: Warranty date expired on " + warrantyDate.ToString());
                                result.State = ResultState.error;
                            }
                            else
                            {
                                warrantyV = new ResultValue(ResultState.ok);

                                output.Append("--OK: Warranty date expires on " + warrantyDate.ToString());
                            }
                        }
                        else
                        {
                            // With compareWarranty at -1, the date is only reported, and the value
                            // keeps its info state.
                            output.Append("--INFO: Warranty date expires on " + warrantyDate.ToString());
                        }
                        output.AppendLine();
                        try
                        {
                            // The short date has its own try, so a formatting failure only omits
                            // "warrantyShort" while "warranty" is still added.
                            warrantyV.addValue("warrantyShort", warrantyDate.ToLocalTime().ToShortDateString());
                        }
                        catch (Exception) { }
                        warrantyV.addValue("warranty", warrantyDate.ToLocalTime().ToString());
                        result.addValue("warrantyInfo", warrantyV);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Terra API failed", e);
                output.AppendLine("-Verification failed for Wortmann/Terra system. Please contact support if this problem is not just temporarely.");

                // An unexpected verification failure marks the error with "unknownVeriErr" and,
                // through the state check below, skips the sensor read.
                result.State = ResultState.error;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.error));
            }


            // Sensors are read while the state is still ok, or when the only error so far is an
            // expired warranty, because hasWarningsOrErrors is set only by the warranty check.
            if (result.State == ResultState.ok || hasWarningsOrErrors)
            {
                try
                {
                    if (info != null)
                    {
                        log4.Debug("Info is not null");
                        log4.Debug("Model: " + info.ModelName);
                        log4.Debug("Verifiered: " + info.Detected.ToString());
                        log4.Debug("isASUS: " + info.IsASSUServer.ToString());
                        // Mini-server models replace the helper's ignore list with a single rule
                        // for missing memory sensors; the ASUS rule below is then added to that
                        // same list.
                        if (info.isMiniServerG2() || info.isMiniServerG1() || info.isMiniServerG3() || info.ModelName.ToLower().Contains("miniserver g4") ||
                             info.ModelName.ToLower().Contains("3030 g4"))
                        {
                            this.funcs.ignoreCases = new List<IgnoreCases>() { IgnoreCases.MiniServerMissingMemorySensors };
                        }
                        if (info.IsASSUServer)
                        {
                            log4.Debug("added ignore case fore ASUS Server");
                            // The list is created here when the mini-server rule did not already
                            // set it.
                            if (this.funcs.ignoreCases == null)
                            {
                                this.funcs.ignoreCases = new List<IgnoreCases>();
                            }
                            this.funcs.ignoreCases.Add(IgnoreCases.SoftwareCheckNotSupportForEmbeddedAndProp);
                        }
                    }
                    QuaneVex.DataTypes.Agents.Result ipmiResult = new QuaneVex.DataTypes.Agents.Result("", 1, "");
                    ipmiResult = funcs.getIPMIResultsV2(ip, username,
                   password, highDetail, measurmentType, drvType, ignoredSensors, ignoreWarnings, noCacheFile, false, ipmiSelSev, ipmiTool, ipmiResult);
                    output.AppendLine();
                    output.AppendLine(ipmiResult.Message);

                    // A non-ok IPMI state overrides the overall state; an ok IPMI state leaves an
                    // earlier warranty error in place.
                    if (ipmiResult.State != ResultState.ok)
                    {
                        result.State = ipmiResult.State;
                    }


                    // Measurement values are taken over wholesale from the IPMI result and replace
                    // any already on result.
                    result.MeasurementValues = ipmiResult.MeasurementValues;

                    // Copies the IPMI result into result through its JSON form. "data" maps each
                    // sensor class name to an array of sensor objects. Each sensor's "state" is
                    // parsed back by enum name, scalar properties are added as strings, and each
                    // object inside an array property is added under that property's name.
                    JObject jsonIpmiResult = ipmiResult.toJson();
                    JObject jObjectData = (JObject)jsonIpmiResult["data"];

                    foreach (JProperty sensorClassObj in jObjectData.Children())
                    {
                        foreach (JObject sensorObject in (JArray)sensorClassObj.Value)
                        {

                            ResultValue rsensor = new ResultValue((ResultState)System.Enum.Parse(typeof(ResultState), ((JValue)sensorObject["state"]).Value.ToString()));
                            foreach (var item in sensorObject.Children())
                            {
                                JProperty prop = (JProperty)item;
                                if (prop.Name != "state")
                                {
                                    if (prop.Value.Type != JTokenType.Array)
                                    {
                                        JValue sVal = (JValue)prop.Value;
                                        rsensor.addValue(prop.Name, sVal.Value.ToString());
                                    }
                                    else
                                    {
                                        foreach (JObject dataObj in prop.Value)
                                        {
                                            rsensor.addValue(prop.Name, dataObj);
                                        }
                                    }

                                }
                            }
                            // Sensors are added under their class name, so several sensors of one
                            // class share the same key.
                            result.addValue(sensorClassObj.Name, rsensor);
                        }
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Terra IPMI funcs, doStuff", e);
                    // A failure in the IPMI stage sets this message, but it is overwritten by the
                    // overview text at the end; only the error state and "unknownErr2" survive.
                    result.Message = "Unknown error occured while gathering the ipmi health of your terra/wortmann system!";
                    result.State = ResultState.error;
                    result.addValue("unknownErr2", new ResultValue(ResultState.error));
                }
            }

            // The overview text, including the IPMI message appended above, becomes the final
            // message on every path.
            result.Message = output.ToString();

            return result;
        }
        /// <summary>
        /// Always returns a two-element array, so the caller's length check passes. When the WMI
        /// query returns several rows the last row wins, and when the query fails both elements
        /// stay null.
        /// </summary>
        private string[] detectSystemInfo()
        {
            string[] result = new string[2];
            try
            {
                ManagementObjectCollection search2 = new QuaneVex.Agent.Common.WMI.WMI("cimv2").query("select * from Win32_ComputerSystem");

                foreach (ManagementBaseObject item in search2)
                {
                    result[0] = (item["Manufacturer"]).ToString();
                    result[1] = (item["Model"]).ToString();
                    item.Dispose();
                }
                search2.Dispose();
            }
            catch (Exception e)
            {
                log4.Error("Terra Info auto detect Name", e);
            }

            return result;
        }
    }
}
