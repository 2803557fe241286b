/*
 * Agent that reads its configured parameters, fills in defaults, and passes them all to
 * ManagedESETFuncs.checkManagedESETInfo, which produces the Result; execute then adds a summary
 * value unless it failed early. getRemoteData serves on-demand requests against an installed
 * product: "license" reruns activation, "usb" lists blocked devices, and a JSON object string
 * turns real-time protection off for a time and then schedules a restart. The SensorDB field is
 * created in execute and in the temporary-deactivation path, and the same field is passed to the
 * funcs calls. A monitoringOnly run needs no activation key and turns the network-scan check off
 * by default.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using System.Security.Cryptography;

namespace QuaneVex.Agents.ManagedESETAgent
{
    [QuaneVex.DataTypes.Agents.Agent("ManagedESETAgent", "56E5A518-AFFD-4FA4-99F9-6CFB92EF38CD", true, Author = "Alex Example", Version = "6.0.1.0", CreateDate = "29.12.2017", Category = "Operating System")]
    public class ManagedESETAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedESETAgent));

        /// <summary>
        /// Stays null until execute or a temporary deactivation creates it. A "license" request on
        /// a fresh instance therefore passes null to forceActivation.
        /// </summary>
        private Helpers.Sensor.SensorDB db = null;
        /// <summary>
        /// A single instance is shared by execute and getRemoteData.
        /// </summary>
        private ManagedESETFuncs funcs = new ManagedESETFuncs();

        public override Result execute()
        {
            Result result = new Result("main", 101, Guid);

            #region parameter check

            bool monitoringOnly = false;
            try
            {
                // Any non-empty value turns monitoring mode on, including "false". An exception
                // during the lookup is swallowed and leaves it off.
                if (!isParameterEmpty("monitoringOnly"))
                {
                    monitoringOnly = true;
                }
                log4.Debug("monitoringOnly: " + monitoringOnly);
            }
            catch (Exception) { }

            if (monitoringOnly)
            {
                // In monitoring mode only the three guard flags are required. Failing here returns
                // without a summary value and without creating the database.
                if (no_arguments_era())
                {
                    result.State = ResultState.Failed;
                    return result;
                }
            }
            else
            {
                // Full mode also requires activationKey; see no_arguments.
                if (no_arguments())
                {
                    result.State = ResultState.Failed;
                    return result;
                }
            }
                
            #endregion

            try
            {
                db = new Helpers.Sensor.SensorDB(GetType().Name, Guid);

                #region values grabbing
                //mandatory
                bool mailGuardEnabled = true;
                bool webGuardEnabled = true;
                // Only defaults. The three guard flags are overwritten below, where TryParse can
                // also leave them false.
                bool deviceGuardEnabled = false;           
                bool guardNetworkScanEnabled = true;
                bool idsEnabled = true;
                bool autoUpdate = false;

                //skip invalid checks for era
                if (monitoringOnly)
                {
                    // Only the default changes; an explicit guardNetworkScanEnabled parameter
                    // further down still overrides it.
                    guardNetworkScanEnabled = false;
                }

                bool silentMode = false;

                //optional
                bool.TryParse(Parameter["mailGuardEnabled"], out mailGuardEnabled);
                // bool.TryParse sets its out value to false when parsing fails, so a value such as
                // "yes" turns the guard off instead of keeping the default true.
                bool.TryParse(Parameter["webGuardEnabled"], out webGuardEnabled);
                bool.TryParse(Parameter["deviceGuardEnabled"], out deviceGuardEnabled);

                string scanStartTime = String.Empty;
                string scanOnDays = String.Empty;
                string whitelistedFiles = String.Empty;
                string whitelistedUrls = String.Empty;
                string whitelistedProcs = String.Empty;
                string whitelistedUsbDevices = string.Empty;
                bool blockAllUsbDevices = false;
                string activationKey = String.Empty;
                string username = String.Empty;
                string password = String.Empty;
                int maxDaysForUpdate = 0; // Max days to scan for update
                bool ignoreRebootRequired = true;
                string proxyUrl = String.Empty;
                int proxyPort = 0;

                if (!isParameterEmpty("activationKey"))
                {
                    activationKey = Parameter["activationKey"];
                }
                if (!isParameterEmpty("scanStartTime"))
                {
                    scanStartTime = Parameter["scanStartTime"];
                }
                if (!isParameterEmpty("scanOnDays"))
                {
                    scanOnDays = Parameter["scanOnDays"];
                }
                if (!isParameterEmpty("whitelistedFiles"))
                {
                    whitelistedFiles = Parameter["whitelistedFiles"];
                }
                if (!isParameterEmpty("whitelistedUrls"))
                {
                    whitelistedUrls = Parameter["whitelistedUrls"];
                }
                try
                {
                    if (!isParameterEmpty("whitelistedProcs"))
                    {
                        whitelistedProcs = Parameter["whitelistedProcs"];
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    if (!isParameterEmpty("whitelistedUsbDevices"))
                    {
                        whitelistedUsbDevices = Parameter["whitelistedUsbDevices"];
                    }

                    if (!isParameterEmpty("blockAllUSB"))
                    {
                        // The value is parsed only when present. A non-boolean value leaves
                        // blocking off.
                        bool.TryParse(Parameter["blockAllUSB"], out blockAllUsbDevices);
                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    if (!isParameterEmpty("businessUser"))
                    {
                        username = Parameter["businessUser"];
                    }
                    if (!isParameterEmpty("businessPW"))
                    {
                        password = Parameter["businessPW"];
                    }
                }
                catch (Exception ex)
                {
                }

                //set default value
                maxDaysForUpdate = 2;
                try
                {
                    if (!isParameterEmpty("maxDaysForUpdate"))
                    {
                        // int.TryParse writes 0 on failure, so a non-numeric value gives 0 rather
                        // than the default 2.
                        int.TryParse(Parameter["maxDaysForUpdate"], out maxDaysForUpdate);
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    if (!isParameterEmpty("ignoreRebootRequired"))
                    {
                        // An unparseable value gives false, replacing the default true.
                        bool.TryParse(Parameter["ignoreRebootRequired"], out ignoreRebootRequired);
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    if (!isParameterEmpty("guardNetworkScanEnabled"))
                    {
                        // Like the other flags, an unparseable value gives false.
                        bool.TryParse(Parameter["guardNetworkScanEnabled"], out guardNetworkScanEnabled);
                    }
                }
                catch (Exception ex)
                {
                }
                
                try
                {
                    if (!isParameterEmpty("idsEnabled"))
                    {
                        bool.TryParse(Parameter["idsEnabled"], out idsEnabled);
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    if (!isParameterEmpty("autoUpdate"))
                    {
                        bool.TryParse(Parameter["autoUpdate"], out autoUpdate);
                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    if (!isParameterEmpty("silentMode"))
                    {
                        bool.TryParse(Parameter["silentMode"], out silentMode);
                    }
                }
                catch (Exception ex)
                {
                }

                ProxyConfig proxyData = null;
                try
                {
                    // Proxy settings come from the container link. If parsing fails, the error is
                    // logged and proxyData stays null when passed on.
                    proxyData = ProxyConfig.fromJsonString(ContainerLink.getProxyData());
                }
                catch (Exception ex)
                {
                    log4.Debug("Error parsing proxy data", ex);
                }

                if (!isParameterEmpty("proxyUrl"))
                {
                    proxyUrl = Parameter["proxyUrl"];
                }
                if (!isParameterEmpty("proxyPort")) {
                    // Unlike most parameters, this int.Parse runs outside a local try, so a value
                    // such as "80a" reaches the outer catch and the whole run reports Error.
                    proxyPort = int.Parse(Parameter["proxyPort"]);
                }

                int daysHandledAlert = 0;
                try
                {
                    if (!isParameterEmpty("daysHandledAlert"))
                    {
                        // A non-numeric value throws here, is swallowed, and leaves 0.
                        daysHandledAlert = int.Parse(Parameter["daysHandledAlert"]);
                    }
                }
                catch (Exception ex)
                {
                }
                
                // Used when no clientProduct parameter is given.
                string clientProduct = "endpointAV";
                try
                {
                    if (!isParameterEmpty("clientProduct"))
                    {
                        clientProduct = Parameter["clientProduct"];
                    }
                }
                catch (Exception ex)
                {
                }

                //check then proceed with main execution
                result = funcs.checkManagedESETInfo(activationKey, username, password,
                                                      mailGuardEnabled, webGuardEnabled, deviceGuardEnabled, guardNetworkScanEnabled,
                                                      idsEnabled, autoUpdate, scanStartTime, scanOnDays, whitelistedFiles,
                                                      whitelistedUrls, whitelistedProcs, blockAllUsbDevices, whitelistedUsbDevices,
                                                      maxDaysForUpdate, ignoreRebootRequired, silentMode, proxyData, monitoringOnly,
                                                      clientProduct, db, ContainerLink, daysHandledAlert, proxyUrl, proxyPort,
                                                      result);
                #endregion

            }
            catch(Exception e)
            {
                // Any exception from parameter reading or from checkManagedESETInfo lands here.
                // The result is marked Error and tagged unknownInitErr; if the check itself threw,
                // the initial result is kept.
                log4.Debug("ManagedESET, execute", e);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of the ManagedESET check";
            }

            // The summary mirrors the final state and is added only on paths past the early
            // parameter checks.
            result.addValue("summary", new ResultValue(result.State));

            log4.Debug("RSM: " + result.ToString());

            return result;
        }

        /// <summary>
        /// Handles a single named request and returns either values or an error text. Exceptions
        /// are caught and their message is returned as the error.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rdata = new RemoteData();

            try
            {
                log4.Debug("Sending remote information ESET: " + information);

                // Every request, including unknown ones, is refused when the product is not
                // installed.
                if (!funcs.isEsetInstalled())
                {
                    rdata.setError("Product not found!");
                    return rdata;
                }

                switch (information)
                {
                    case "license":
                        #region activate license
                        // Uses the full-mode parameter check, so the activation key is required
                        // even for a monitoring-only configuration.
                        if (no_arguments())
                        {
                            rdata.setError("Please fill out license information first");
                            return rdata;
                        }
                        string activationKey = string.Empty;
                        string username = string.Empty;
                        string password = string.Empty;
                        if (!isParameterEmpty("activationKey"))
                        {
                            activationKey = Parameter["activationKey"];
                        }
                        try
                        {
                            if (!isParameterEmpty("businessUser"))
                            {
                                username = Parameter["businessUser"];
                            }
                            if (!isParameterEmpty("businessPW"))
                            {
                                password = Parameter["businessPW"];
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                        funcs.forceActivation(activationKey, username, password, db);
                        #endregion
                        break;

                    case "usb":
                        #region unblock usb device
                        Dictionary<string, string> usbDict = funcs.getBlockedDevices();
                        // An empty device list is reported as an error rather than as an empty
                        // response.
                        if (usbDict.Count == 0)
                        {
                            rdata.setError("No blocked devices found!");
                            return rdata;
                        }
                        foreach (KeyValuePair<string, string> kvp in usbDict)
                        {
                            // Each blocked device is returned as a key/value pair exactly as funcs
                            // supplied it.
                            rdata.addValue(kvp.Key, kvp.Value);
                        }
                        #endregion
                        break;

                    default:
                        #region temp deact
                        log4.Debug("called default, information: " + information);

                        // Strings not wrapped in braces are only logged, and an empty RemoteData
                        // is returned.
                        if (information.StartsWith("{") && information.EndsWith("}")) //For object
                        {
                            JObject scheduleJson = JObject.Parse(information);

                            // Joins the "value" and "unit" fields with a bar; for example, 30 and
                            // a unit string U give "30|U". A missing field makes the cast throw,
                            // which reaches the outer catch.
                            string gu = ((JValue)scheduleJson["value"]).Value.ToString() + "|" + ((JValue)scheduleJson["unit"]).Value.ToString();

                            log4.Debug("guString:" + gu);
                            // A fresh database handle is created for each deactivation request and
                            // replaces the field.
                            db = new Helpers.Sensor.SensorDB(GetType().Name, Guid);
                            GenericTime gtime = new GenericTime(gu);
                            funcs.deactivateRealTimeProtection(gtime, db);
                            log4.Debug("finished temp deact");
                            // The restart runs in the background and its exceptions are discarded,
                            // so the response returns without waiting for it.
                            Task.Run(() =>
                            {
                                try
                                {
                                    restart(Interval);
                                }
                                catch (Exception ex)
                                {
                                }
                            });
                        }

                        #endregion
                        break;
                }
            }
            catch (Exception e)
            {
                log4.Debug("RemoteData exception",e);
                rdata.setError(e.Message);
                return rdata;
            }

            return rdata;

        }
        #region helper
        /// <summary>
        /// True when any of the four parameters needed for a full run is empty.
        /// </summary>
        public bool no_arguments()
        {
            return isParameterEmpty("activationKey") || isParameterEmpty("mailGuardEnabled") || isParameterEmpty("webGuardEnabled") || isParameterEmpty("deviceGuardEnabled");
        }

        /// <summary>
        /// Same as no_arguments but without activationKey, for monitoring-only runs.
        /// </summary>
        public bool no_arguments_era()
        {
            return isParameterEmpty("mailGuardEnabled") || isParameterEmpty("webGuardEnabled") || isParameterEmpty("deviceGuardEnabled");
        }
        #endregion
    }

}
