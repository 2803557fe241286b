/*
 * Builds the Misavia health result in two stages. The first stage confirms the host is a Misavia
 * system, then compares the warranty date and booked-service flag from the vendor's web data with
 * the configured limits; the warranty date is cached in the SensorDB for 72 hours. The second
 * stage runs only while the state is still OK: it has IPMIStatusFuncs read the sensors and copies
 * its JSON data into the result value by value. The shorter overloads fill in defaults and forward
 * to the full one. The detection flag, warranty date and vendor data are fields, so they persist
 * across calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Management;
using log4net;
using System.Runtime.ConstrainedExecution;
using System.Threading;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.ContainerLink;
using QuaneVex.Agent.Common.WMI;

using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.Network;
using QuaneVex.Agents.Helpers.Misavia;
using QuaneVex.Agents.IpmiStatusAgent;
using QuaneVex.Agents.Helpers.Sensor;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.IO.Compression;
using QuaneVex.DataTypes;


namespace QuaneVex.Agents.MisaviaIPMIAgent
{
    internal class MisaviaIPMIFuncs
    {
        /// <summary>
        /// Uses the agent's type, so entries from this class and from the agent share one logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MisaviaIPMIAgent));

        /// <summary>
        /// -1 means not yet checked, 1 means detected, 0 means not detected. It is set once per
        /// instance and not re-evaluated later.
        /// </summary>
        private int isMisaVia = -1;
        private DateTime warrantyDate = DateTime.MinValue;
        /// <summary>
        /// Vendor data reused between calls. Whether it is reloaded depends on its timestamp and
        /// warranty date.
        /// </summary>
        private MisaviaInformation blueData = new MisaviaInformation();

        /// <summary>
        /// Each shorter overload adds defaults and forwards to the next one. The defaults are 30
        /// warranty days, no ignored sensors, warnings not ignored, "noCheck", the cache file
        /// enabled and the "latest" tool.
        /// </summary>
        public Result getMisaViaIPMIHealth(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string serialNumber, bool useMisaviaService, IContainerLink link, Result result)
        {
            return getMisaViaIPMIHealth(ip, username, password, highDetail, measurmentType, drvType, serialNumber, useMisaviaService, 30, string.Empty, link, result);
        }
        public Result getMisaViaIPMIHealth(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string serialNumber, bool useMisaviaService, int warrantyMinDays, IContainerLink link, Result result)
        {
            return getMisaViaIPMIHealth(ip, username, password, highDetail, measurmentType, drvType, serialNumber, useMisaviaService, warrantyMinDays, string.Empty, link, result);
        }
        public Result getMisaViaIPMIHealth(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string serialNumber, bool useMisaviaService, int warrantyMinDays, string ignoreSensors, IContainerLink link, Result result)
        {
            return getMisaViaIPMIHealth(ip, username, password, highDetail, measurmentType, drvType, serialNumber, useMisaviaService, warrantyMinDays, ignoreSensors, false, "noCheck", false, "latest", link, result);
        }
        public Result getMisaViaIPMIHealth(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string serialNumber, bool useMisaviaService, int warrantyMinDays, string ignoreSensors, bool ignoreWarnings, string ipmiSelSev, bool noCacheFile, string ipmiTool, IContainerLink link, Result result)
        {
            // Passing no SensorDB turns off the 72-hour warranty cache, so the warranty is always
            // taken from the vendor data.
            return getMisaViaIPMIHealth(ip, username, password, highDetail, measurmentType, drvType, serialNumber, useMisaviaService, warrantyMinDays, ignoreSensors, ignoreWarnings, ipmiSelSev, noCacheFile, ipmiTool, link, null, result);
        }
        public Result getMisaViaIPMIHealth(string ip, string username, string password, bool highDetail, string measurmentType, string drvType, string serialNumber, bool useMisaviaService, int warrantyMinDays, string ignoreSensors, bool ignoreWarnings, string ipmiSelSev, bool noCacheFile, string ipmiTool, IContainerLink link, SensorDB db, Result result)
        {
            StringBuilder message = new StringBuilder();
            // A configured serial must be exactly seven digits. For example, "123456" or
            // "12345678" is discarded here.
            if (!checkSerialValidation(serialNumber))
            {
                log4.Debug("No valid serial entered");
                serialNumber = string.Empty;
            }

            message.AppendLine("Misavia Server Overview");
            message.AppendLine("------------------------------------");

            //Check, if this server is a misavia
            try
            {
                // Stays true unless the database holds a verification less than 72 hours old. When
                // true, the warranty date is taken from the vendor data and saved again.
                bool readLocal = true;

                try
                {
                    if (db != null)
                    {
                        string timestamp = db.readFromDB("lastSuccessfullVerification");

                        if (!string.IsNullOrEmpty(timestamp))
                        {
                            DateTime lastCheck = DateTime.Parse(timestamp);

                            // Example: a verification stored 50 hours ago reuses the stored
                            // WarrantyTime. One stored 80 hours ago leaves readLocal true, so
                            // fresh data is used.
                            if ((DateTime.Now - lastCheck).TotalHours < 72)
                            {
                                warrantyDate = DateTime.Parse(db.readFromDB("WarrantyTime"));

                                readLocal = false;
                            }
                        }
                    }
                }
                catch (Exception exc) {
                    // If the stored warranty fails to parse, readLocal is still true, because it
                    // is only cleared after both values are read.
                    log4.Debug("Blue-RAID - read data from database failed");
                }

                // A serial found on the machine overrides the configured one and does not go
                // through the seven-digit check.
                string serial = MisaviaInformation.getMisaviaSerialNumber();
                if (!string.IsNullOrEmpty(serial))
                {
                    serialNumber = serial;
                }

                try
                {
                    if (!string.IsNullOrEmpty(serialNumber))
                    {
                        if (blueData == null)
                        {
                            log4.Debug("Blue-IPMI - init misavia data");
                            blueData = new MisaviaInformation();
                            blueData.loadInformationFromWebInterface(link, serialNumber);
                        }
                        else if (blueData.Data.TimeStamp < DateTime.Now.AddHours(-72))
                        {
                            log4.Debug("Blue-IPMI - misavia data too old, re-init");
                            blueData.loadInformationFromWebInterface(link, serialNumber);
                        }
                    }


                    // When the warranty date still prints as the default 01.01.0001, the thread
                    // blocks for 20 seconds and loads once more. This adds to the run time of the
                    // whole check. Any load error is swallowed by the empty catch.
                    if (blueData.Data.WarrantyDate.ToShortDateString() == "01.01.0001")
                    {
                        Thread.Sleep(20000);
                        log4.Debug("Blue-RAID - reload when WarrantyDate is invalid");
                        blueData.loadInformationFromWebInterface(link, serialNumber);
                    }
                }
                catch (Exception exc) { }

                // The check runs only on the first call. Either the local check or a detection
                // through the vendor data is enough to count the host as a Misavia server.
                if (isMisaVia == -1)
                {
                    if (MisaviaInformation.isMisaViaServer() || blueData.Detected)
                    {
                        isMisaVia = 1;
                    }
                    else
                    {
                        isMisaVia = 0;
                    }
                }

                // Setting Error here means the IPMI stage further down is skipped.
                if (isMisaVia == 0)
                {
                    ResultValue rv = new ResultValue(ResultState.Error);
                    result.addValue("blueVerErr", rv);
                    result.State = ResultState.Error;
                    message.AppendLine("-No Misavia system detected!");
                }
                else if (blueData != null)
                {
                    if (blueData.Detected)
                    {
                        // Writes the cache only after a fresh read with a real warranty date.
                        // Storing the current time restarts the 72-hour window.
                        if (readLocal)
                        {
                            warrantyDate = blueData.Data.WarrantyDate;
                            log4.Debug("Warranty Date: " + warrantyDate.ToString());

                            try
                            {
                                if (db != null && warrantyDate.ToShortDateString() != "01.01.0001")
                                {
                                    db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());
                                    db.saveInDB("WarrantyTime", warrantyDate.ToString());
                                }
                            }
                            catch (Exception exc)
                            {
                                log4.Debug("Blue-RAID - wirte data in database failed");
                            }
                        }

                        // The warranty and booking checks need a serial. Without one, no
                        // misaviaSvcInfo value is added.
                        if (!string.IsNullOrEmpty(serialNumber))
                        {
                            ResultValue rv = new ResultValue(ResultState.Notice);
                            bool error = false;

                            try
                            {
                                message.AppendLine("--INFO: Serial number is " + serialNumber);

                                rv.addValue("serial", serialNumber);
                            }
                            catch (Exception exc) { }

                            // Rounded to one decimal place and negative once the warranty has
                            // passed. Example: 10.26 days remaining gives 10.3, which is below the
                            // default 30, so the state is Error.
                            double daysToWarrantyEnd = Math.Round((warrantyDate - DateTime.Now).TotalDays, 1);

                            // Zero or a negative minimum turns off the threshold. The warranty
                            // date is then only reported as a Notice.
                            if (warrantyMinDays > 0)
                            {
                                if (daysToWarrantyEnd < warrantyMinDays)
                                {
                                    error = true;
                                    rv.addValue("warrState", ResultState.Error);

                                    message.AppendLine("--ERROR: Warranty date expired on " + warrantyDate.ToString());
                                    result.State = ResultState.Error;
                                }
                                else
                                {
                                    rv.addValue("warrState", ResultState.OK);

                                    message.AppendLine("--OK: Warranty date expires on " + warrantyDate.ToString());
                                }

                                rv.addValue("warrDate", warrantyDate);
                            }
                            else
                            {
                                rv.addValue("warrState", ResultState.Notice);

                                message.AppendLine("--Info: Warranty date expires on " + warrantyDate.ToString());
                                rv.addValue("warrDate", warrantyDate);
                            }

                            // The configured flag must match the booking on the vendor side. A
                            // mismatch in either direction is an error, and the message states
                            // which side is booked.
                            if (blueData.Data.BookedService != useMisaviaService)
                            {
                                error = true;
                                rv.addValue("bookState", ResultState.Error);

                                message.AppendLine("--ERROR: Service mismatch!! Please match the Misavia service booked setting.");
                                result.State = ResultState.Error;

                                if (blueData.Data.BookedService)
                                {
                                    rv.addValue("isBooked", 1);
                                    message.AppendLine("------Service is booked on Misavia side.");
                                }
                                else
                                {
                                    message.AppendLine("------Service is not booked on Misavia side.");
                                    rv.addValue("isBooked", 0);
                                }
                            }
                            else
                            {
                                rv.addValue("bookState", ResultState.OK);

                                if (blueData.Data.BookedService)
                                {
                                    rv.addValue("isBooked", 1);
                                    message.AppendLine("--OK: Service booked!! ");
                                }
                                else
                                {
                                    message.AppendLine("--OK: Service not booked!! ");
                                    rv.addValue("isBooked", 0);
                                }
                            }

                            try
                            {
                                rv.addValue("timestamp", blueData.Data.TimeStamp.ToString());
                            }
                            catch (Exception exc) { }

                            // summaryState is Error when the warranty check or the booking check
                            // failed, otherwise OK.
                            if (!error)
                            {
                                rv.addValue("summaryState", ResultState.OK);
                            }
                            else {
                                rv.addValue("summaryState", ResultState.Error);
                            }
                            result.addValue("misaviaSvcInfo", rv);
                        }
                    }
                    else
                    {
                        // Reached when the host was detected locally but the vendor data did not
                        // recognise it. An empty value marks the missing serial information.
                        result.addValue("noValidSerialInfo", new ResultValue());
                    }
                }
                else if (useMisaviaService)
                {
                    // Reached only when the detection flag is not 0 and blueData is null, and only
                    // when the Misavia service is configured.
                    result.State = ResultState.Error;
                    result.addValue("serialErr", new ResultValue(ResultState.Error));
                    message.AppendLine("--ERROR: No serial number detected. Please enter the serial number manually.");
                }
            }
            catch (Exception exc)
        {
                // Any unexpected failure during verification sets Error, which also skips the IPMI
                // stage.
                log4.Error("Misavia wmi ident failed", exc);
              
                message.AppendLine("-Verification failed for Misavia system. Please contact support if this problem is not just temporarely.");
                result.State = ResultState.Error;
                result.addValue("unknownVeriErr", new ResultValue(ResultState.Error));
            }

            // IPMI data is gathered only when verification left the incoming state at OK.
            if (result.State == ResultState.OK)
            {
                //We are ok so far so get the ipmi data
                try
                {
                    //Load ipmi information
                    Result ipmiRes = new Result("", 1, "");
                    IPMIStatusFuncs ipmiFunc = new IPMIStatusFuncs();
                    // Critical001 is ignored on every system. Mini-Server models also ignore
                    // unavailable sensors.
                    ipmiFunc.ignoreCases = new List<IgnoreCases>() { IgnoreCases.Critical001 };

                    try
                    {
                        // Returns an empty string on failure, so Contains is false and only the
                        // default ignore case applies.
                        string csVersion = getMisaviaCSVersion();

                        if (csVersion.Contains("Mini-Server"))
                        {
                            ipmiFunc.ignoreCases.Add(IgnoreCases.SensorUnavailable);
                        }
                    }
                    catch (Exception exc) { }

                    ipmiRes = ipmiFunc.getIPMIResultsV2(ip, username, password, highDetail, measurmentType, drvType, ignoreSensors, ignoreWarnings, noCacheFile, false, ipmiSelSev, ipmiTool, ipmiRes);
                   
                    message.AppendLine();
                    message.AppendLine(ipmiRes.Message);

                    // Any non-OK IPMI state becomes the overall state.
                    if (ipmiRes.State != ResultState.OK)
                    {
                        result.State = ipmiRes.State;
                    }

                    // Replaces any measurement values the result already held.
                    result.MeasurementValues = ipmiRes.MeasurementValues;

                    //Now we need to extract the data out of the object and add it to the main result
                    //Get JObject
                    foreach (JProperty jp in ((JObject)ipmiRes.toJson()["data"]).Children())
                    {
                        foreach (JObject jo in (JArray)jp.Value)
                        {
                            //Create result
                            ResultValue res = new ResultValue((ResultState)Enum.Parse(typeof(ResultState), ((JValue)jo["state"]).Value.ToString()));

                            foreach (JProperty p in jo.Children())
                            {
                                if (p.Name != "state")
                                {
                                    // Scalar fields are stored as strings. Array fields add each
                                    // element object separately under the same name.
                                    if (p.Value.Type != JTokenType.Array)
                                    {
                                        JValue val = (JValue)p.Value;

                                        res.addValue(p.Name, val.Value.ToString());
                                    }
                                    else
                                    {
                                        foreach (JObject j in (JArray)p.Value)
                                        {
                                            res.addValue(p.Name, j);
                                        }
                                    }
                                }
                            }


                            //Add result
                            result.addValue(jp.Name, res);
                        }
                    }
                }
                catch (Exception exc) {
                    log4.Error("Misavia funcs, doStuff", exc);

                    result.Message = "Unknown error occured while gathering the ipmi health of your Misavia system!";
                    result.State = ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            // The text built up over both stages replaces whatever message the result held.
            result.Message = message.ToString();
            return result;
        }

        /// <summary>
        /// Returns the Version of the last row in Win32_ComputerSystemProduct. Any WMI failure, or
        /// a null Version, leaves what was read so far, possibly an empty string.
        /// </summary>
        private string getMisaviaCSVersion()
        {
            string version = string.Empty;

            try
            {
                WMI wmi = new WMI("cimv2");

                ManagementObjectCollection misaviaInfos = wmi.query("select * from Win32_ComputerSystemProduct");

                foreach (ManagementBaseObject misavia in misaviaInfos)
                {
                    version = misavia["Version"].ToString();

                    misavia.Dispose();
                }

                misaviaInfos.Dispose();
            }
            catch (Exception exc) { }

            return version;
        }

        /// <summary>
        /// True only for exactly seven digits. For example, "1234567" passes, while "123456A", null
        /// and "" fail.
        /// </summary>
        public bool checkSerialValidation(string input)
        {
            if (!string.IsNullOrEmpty(input))
            {
                return Regex.IsMatch(input, @"^\d{7}$");
            }
            else
            {
                return false;
            }
        }
    }
}
