/*
 * Decides whether the host is a recognised vendor system and, only if that check leaves the result
 * Ok, merges a hardware health report into the same Result. Recognition takes one of three paths:
 * it reuses a verification and warranty date cached in the SensorDB for up to 72 hours, looks the
 * serial up through TerraInfo over the container link, or, when there is no serial, matches the
 * WMI manufacturer and model strings. A known warranty date is then checked against a day
 * threshold. The health Result from IntelServerHealthFuncs is flattened from its JSON form into
 * the caller's Result. The last serial, TerraInfo and warranty date live on the instance, so
 * reusing one object across runs keeps them between calls.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agents.Helpers.Terra;
using QuaneVex.Agents.IntelServerHealthAgent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.DataTypes.Agents;
using System;
using System.Management;
using System.Text;
using System.Threading;
using System.Linq;

namespace QuaneVex.Agents.TerraServerStatusAgent
{
    class TerraServerFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so these entries share the agent's logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerraServerStatusAgent));
        /// <summary>
        /// One health checker is reused for every call; its output is merged only when verification
        /// leaves the state Ok.
        /// </summary>
        IntelServerHealthFuncs funcs = new IntelServerHealthFuncs();
        public const String TERRA_MODEL = "TERRA_SERVER";
        public const String MANUFACTURER = "Wortmann_AG";
        public const String TERRA_MODEL2 = "TERRA_PC";

        /// <summary>
        /// MinValue means no warranty date is known, and the warranty block is skipped in that
        /// case.
        /// </summary>
        private DateTime warrantyDate = DateTime.MinValue;
        /// <summary>
        /// Compared with the incoming serial to decide whether the held TerraInfo can be retried or
        /// must be rebuilt.
        /// </summary>
        private String lastKnownSerial = String.Empty;
        /// <summary>
        /// The lookup result is kept between calls; it stays null until a serial has been looked
        /// up.
        /// </summary>
        private TerraInfo info;

        /// <summary>
        /// First checks if sever is a terra server, if then ServerHealth will be executed
        /// </summary>
        public Result getTerraServerInformation(bool ignoreTemp, bool ignoreChassis, bool ignoreMem, bool ignorePower, bool ignoreProc, String serial, Int32 compareWarranty, IContainerLink link, SensorDB db, Result result)
        {
            // All report text gathers here and is written to result.Message at the very end.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("Terra Intel Server Overview");
            builder.AppendLine("------------------------------------");
            try
            {
                log4.Debug("serial: " + serial);
                bool identified = false;
                bool directVerify = true;
                try
                {
                    if (db != null)
                    {
                        // A stored verification younger than 72 hours skips the lookup: one stored
                        // 50 hours ago counts as identified, one stored 80 hours ago forces direct
                        // verification. If parsing throws before the flags are set, directVerify
                        // stays true.
                        string lKV = db.readFromDB("lastSuccessfullVerification");
                        if (!string.IsNullOrEmpty(lKV))
                        {
                            DateTime time = DateTime.Parse(lKV);
                            if ((DateTime.Now - time).TotalHours < 72)
                            {
                                identified = true;
                                directVerify = false;
                                warrantyDate = DateTime.Parse(db.readFromDB("WarrantyTime"));
                            }
                        }
                    }
                }catch(Exception ex)
                {

                }
                if (directVerify)
                {
                    if (!String.IsNullOrEmpty(serial))
                    {
                        // A new serial, or no lookup yet, builds a fresh TerraInfo. The same
                        // serial with an earlier failed lookup is retried after a 10 second pause
                        // that blocks the calling thread.
                        if (info == null || lastKnownSerial != serial)
                        {
                            info = new TerraInfo();
                            info.detectInfos(link, serial);
                        }
                        else if (!info.Detected)
                        {
                            Thread.Sleep(10000);
                            info.detectInfos(link, serial);
                        }
                        if (info.Detected) { identified = true; }
                        // The warranty date is copied even when detection failed, so it is
                        // whatever TerraInfo holds.
                        warrantyDate = info.WarrantyDate;
                        log4.Debug("Warranty Date: " + warrantyDate.ToString());
                        lastKnownSerial = serial;
                    }
                    else
                    {
                        // With no serial, WMI is used instead; a match is a case-insensitive
                        // substring test on either manufacturer or model. detectSystemInfo returns
                        // two entries, which are null if the query failed.
                        String[] system = detectSystemInfo();
                        if (system.Length > 1)
                        {
                            String manufactur = system[0];
                            String model = system[1];
                            if ((manufactur != null && manufactur.ToLower().Contains("wortmann")) || (model != null && model.ToLower().Contains("terra")))
                            {
                                identified = true;
                            }
                        }

                    }

                    try
                    {
                        // Only a positive identification is cached, so failures are rechecked on
                        // every run. Cache hits skip this block, so the 72-hour window counts from
                        // the last direct verification.
                        if (db != null && identified)
                        {
                            db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
                            db.saveInDB("WarrantyTime", warrantyDate.ToString());
                        }
                    }
                    catch(Exception ex)
                    {

                    }
                }

                // An unidentified system makes the result Critical and adds a terraVerErr value
                // carrying the lookup URL.
                if (!identified)
                {
                    ResultValue val = new ResultValue(ResultState.Critical);
                    // info is only assigned on the serial path, so with an empty serial a fresh
                    // TerraInfo is used to build the URL.
                    val.addValue("serial", (info ?? new TerraInfo()).getURL(serial));
                    result.addValue("terraVerErr", val);

                    result.State = ResultState.Critical;
                    builder.AppendLine("No Wortmann/Terra system detected!");
                    if (String.IsNullOrEmpty(serial))
                    {
                        builder.AppendLine("--You can also add a serial number to this sensor so we can detect the system by its number!");
                    }
                    else
                    {
                        builder.AppendLine("--Please re-check your serial number! ( " + info.getURL(serial) + " )");
                    }
                }
                else
                {
                    builder.AppendLine("--Verified!");
                    if (warrantyDate != DateTime.MinValue)
                    {
                        ResultValue val = new ResultValue(ResultState.Info);
                        // A threshold of -1 turns off the comparison and reports Info. Otherwise
                        // the remaining days, rounded to one decimal, are compared: with a
                        // threshold of 30, a date 20.4 days away is Critical and one 45 days away
                        // is Ok.
                        if (compareWarranty != -1)
                        {
                            if (Math.Round((warrantyDate - DateTime.Now).TotalDays,1) < compareWarranty)
                            {
                                val = new ResultValue(ResultState.Critical);
                                builder.Append("--ERROR: Warranty date expired on " + warrantyDate.ToString());
                                result.State = ResultState.Critical;
                            }
                            else
                            {
                                val = new ResultValue(ResultState.Ok);
                                builder.Append("--OK: Warranty date expires on " + warrantyDate.ToString());
                            }
                        }
                        else
                        {
                            builder.Append("--INFO: Warranty date expires on " + warrantyDate.ToString());
                        }
                        builder.AppendLine();
                        val .addValue("warranty", warrantyDate.ToLocalTime().ToString());
                        result.addValue("warrantyInfo", val);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception during verification marks the result Critical, which also skips
                // the health step below.
                log4.Error("Terra Recog failed", e);
                builder.AppendLine("--Verification failed for Wortmann/Terra system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Critical;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Critical));
            }

            // The health check runs only while the state is still Ok; a Result that arrives in
            // another state skips it too.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    // A separate Result gathers the health data so it can be merged piece by
                    // piece; only a non-Ok health state overrides the outer state.
                    Result r = new Result("", 1, "");
                    r = funcs.getServerHealthInfoV2(ignoreChassis, ignorePower, ignoreTemp, ignoreMem, ignoreProc, r);
                    builder.AppendLine();
                    builder.AppendLine(r.Message);
                    if (r.State != ResultState.Ok)
                    {
                        result.State = r.State;
                    }

                    // Each property of "data" holds an array of objects. Each object becomes one
                    // ResultValue whose "state" is parsed into ResultState. Scalar fields are
                    // added as strings, and array fields are added element by element under the
                    // same name. Any other shape throws a cast exception that lands in the catch
                    // below.
                    JToken json = r.toJson()["data"];
                    foreach (JProperty property in ((JObject)json).Children())
                    {
                        
                        foreach (JObject part in ((JArray)property.Value))
                        {
                            ResultValue val = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)part["state"]).Value.ToString()));
                            foreach (JProperty inner in ((JToken)part).Children())
                            {
                                if (inner.Name != "state")
                                {
                                    if (inner.Value.Type != JTokenType.Array)
                                    {
                                        JValue value = (JValue)inner.Value;
                                        val.addValue(inner.Name, value.Value.ToString());
                                    }
                                    else
                                    {
                                        foreach(JObject obj in ((JArray)inner.Value))
                                        {
                                            val.addValue(inner.Name, obj);
                                        }
                                    }
                                }
                            }
                            result.addValue(property.Name, val);
                        }
                    }
                }catch(Exception e)
                {
                    log4.Error("Terra Server funcs, doStuff", e);
                    result.Message = "Unknown error occured while gathering the server health of your Terra system!";
                    result.State = ResultState.Critical;
                    result.addValue("unknownErr2", new ResultValue(ResultState.Critical));
                }
            }

            result.Message = builder.ToString();
            return result;
        }

        /// <summary>
        /// Queries Win32_ComputerSystem and returns the manufacturer at index 0 and the model at
        /// index 1. With several instances the last one wins; on failure the error is logged and
        /// both entries stay null.
        /// </summary>
        private String[] detectSystemInfo()
        {
            String[] info = new String[2];
            try
            {
                WMI instance = new WMI("cimv2");
                ManagementObjectCollection WMIcollection = instance.query("select * from Win32_ComputerSystem");
                foreach (ManagementBaseObject WMIobject in WMIcollection)
                {
                    info[0] = WMIobject["Manufacturer"].ToString();
                    info[1] = WMIobject["Model"].ToString();
                    WMIobject.Dispose();
                }
                WMIcollection.Dispose();
            }
            catch (Exception ex)
            {
                log4.Error("Terra Info auto detect Name", ex);
            }
            return info;
        }
    }
}
