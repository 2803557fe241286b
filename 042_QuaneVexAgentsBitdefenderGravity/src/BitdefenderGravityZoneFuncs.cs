/*
 * Runs a health check of an endpoint-security installation and its cloud console, filling a
 * caller-supplied Result with structured values and a plain-text summary. It first inspects the
 * local automatic-start services whose names match a product pattern. Only when the Result is
 * still Ok after that does it query the console's JSON-RPC API for licence data, the network
 * inventory, per-endpoint details and scan tasks. Every remote call goes through one generic
 * helper that builds a JSON-RPC 2.0 POST with Basic authentication and parses the JSON reply. Each
 * section appends its heading and lines to a shared StringBuilder and may set Result.State to
 * Error; no section ever sets it back to Ok.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agents.Helpers.ServiceInfo;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.BitdefenderGravityZoneAgent
{
    /// <summary>
    /// The only state kept between calls is allClientList, which getBitdefenderGravityData rebuilds
    /// on each call. The public fetch methods can also be used on their own; they return the raw
    /// JSON reply.
    /// </summary>
    public class BitdefenderGravityZoneFuncs
    {
        /// <summary>
        /// Static logger registered under the agent class's type rather than this one, so its
        /// output appears under the agent's logger name.
        /// </summary>
        static readonly ILog log4 = LogManager.GetLogger(typeof(BitdefenderGravityZoneAgent));

        /// <summary>
        /// Endpoints parsed from the network inventory during the current check. They are sorted by
        /// name before per-endpoint details are fetched.
        /// </summary>
        private List<Endpoint> allClientList;

        /// <summary>
        /// List of service patterns that must be checked for automatic startup and running status
        /// </summary>
        private List<string> PRODUCTPATTERN = new List<string>() { "Bitdefender" };

        /// <summary>
        /// Runs the whole check and returns the same Result it was given, with Message replaced by
        /// the summary text. maxFailedClients is a percentage threshold for endpoints in a bad
        /// state. daysLicenseExpiration is a warning window in days, and -1 turns the licence
        /// section off. The incoming result.State matters: the remote sections run only if it is
        /// still Ok once the service check is done.
        /// </summary>
        public Result getBitdefenderGravityData(string apiKey, int daysServer, int daysClient, int maxFailedClients, int daysLicenseExpiration, string domain, Result result)
        {
            // Reset here so endpoints from an earlier call on the same instance are not reported
            // again.
            allClientList = new List<Endpoint>();
            StringBuilder message = new StringBuilder();
            message.AppendLine("Bitdefender Gravity Zone Summary");
            message.AppendLine("------------------------------------");
            message.AppendLine();

            // Outer guard. A throw from any remote fetch made outside the section-level try blocks
            // (licence, inventory or scan tasks) lands in the final catch, which records
            // unknownInitErr and skips every later section.
            try
            {
                // Services matching PRODUCTPATTERN. The list may be empty, which is handled below
                // as a skipped check rather than a failure.
                List<ServiceController> serviceList = Services.getAutomaticServices(PRODUCTPATTERN, true);
                message.AppendLine("");
                message.AppendLine("Service Health");
                message.AppendLine("---------------------------");
                try
                {
                    //Skip service check if no service found
                    if (serviceList.Count == 0)
                    {
                        // An empty service list is recorded as noSvcInfo with state Success and
                        // leaves result.State untouched, so the remote sections still run.
                        message.AppendLine("--Info: Service check skipped (no services found).");
                        log4.Debug("Info: No Services found.");
                        result.addValue("noSvcInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success));
                    }
                    else
                    {
                        // svcResultItem is reassigned for each service. Each item carries its
                        // status text, service name and display name.
                        ResultValue svcResultItem = null;
                        List<ResultValue> itemList = new List<ResultValue>();
                        int counter = 0;
                        foreach (ServiceController serviceItem in serviceList)
                        {
                            // Any status other than Running (stopped, paused or pending) counts as
                            // an error and sets the overall state to Error. That also disables
                            // every later section through the Ok check further down.
                            if (serviceItem.Status == ServiceControllerStatus.Running)
                            {
                                svcResultItem = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                message.AppendLine($"--OK: Service {serviceItem.DisplayName} running.");
                                counter++;
                            }
                            else
                            {
                                svcResultItem = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                                message.AppendLine($"--Error: Service {serviceItem.DisplayName} not running.");
                                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            }

                            svcResultItem.addValue("svcState", serviceItem.Status.ToString());
                            svcResultItem.addValue("svcName", serviceItem.ServiceName);
                            svcResultItem.addValue("dispName", serviceItem.DisplayName);

                            itemList.Add(svcResultItem);
                            // Each controller is closed and disposed once its values are copied
                            // out. After this loop only serviceList.Count is read.
                            serviceItem.Close();
                            serviceItem.Dispose();
                        }

                        ResultValue svcItems = null;
                        // The summary item is Ok only if every service was running. For example, 2
                        // of 3 running gives counter 2 and an Error item with succCnt 2 and
                        // startCnt 3.
                        if (counter == serviceList.Count)
                        {
                            svcItems = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);

                        }
                        else
                        {
                            svcItems = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                        }
                        // Each per-service item is added under the same key, items, one call per
                        // service, in the order the helper returned them.
                        itemList.ForEach(item => svcItems.addValue("items", item));
                        svcItems.addValue("succCnt", counter);
                        svcItems.addValue("startCnt", serviceList.Count);
                        result.addValue("svcInfo", svcItems);
                    }
                }
                catch (Exception ex1)
                {
                    // A failure while reading services records noSvcInfo as Error, but this catch
                    // does not change result.State. An exception here therefore does not by itself
                    // stop the licence and endpoint sections.
                    log4.Debug("Bitdefender Gravity Zone, serviceInfo", ex1);
                    message.AppendLine("--Error: No further information available");
                    result.addValue("noSvcInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                }

                // Gate for all remote sections: they run only when result.State is still Ok here.
                // If a service is not running, or the Result arrived in another state, the message
                // ends after Service Health.
                if (result.State == QuaneVex.DataTypes.Agents.ResultState.Ok)
                {
                    // A value of -1 disables the licence section. Any other value is used as the
                    // warning window in days; with 0, only an expiry at most 0 days away is
                    // reported, and that falls into the expired branch anyway.
                    if (daysLicenseExpiration != -1)
                    {
                        // probFlag records that some licence field could not be read, so the raw
                        // reply is logged once after all fields have been tried.
                        bool probFlag = false;
                        message.AppendLine();
                        message.AppendLine("License Overview");
                        message.AppendLine("------------------------------------");
                        // Not wrapped by the try below: a failed request or an unparsable reply
                        // throws from here straight to the outer catch.
                        var licData = getLicenceData(domain, apiKey);

                        // Defaults used when a field is missing or unparsable: the counts fall
                        // back to 0, the expiry to DateTime.MinValue and the type to Unknown.
                        int maxClients = 0;
                        int usedClients = 0;
                        int reservedClients = 0;
                        string expiryDate = string.Empty;
                        DateTime expiryDateRaw = DateTime.MinValue;
                        string licenseTypeString = string.Empty;
                        var licenseType = LicenseType.Unknown;
                        if (licData != null)
                        {
                            try
                            {
                                // expiryDate and subscriptionType are read without a local catch.
                                // If either is missing, the Value access throws to the catch at
                                // the end of the licence block, which reports noLicenseInfo.
                                expiryDate = (((JValue)licData["result"]["expiryDate"]).Value).ToString();
                                // "unknown" stays only if the usedSlots field itself cannot be
                                // read; if only int.Parse fails, the string holds the raw text.
                                var usedLicStr = "unknown";
                                try
                                {
                                    usedLicStr = ((JValue)licData["result"]["usedSlots"]).Value.ToString();
                                    usedClients = int.Parse(usedLicStr);
                                }
                                catch
                                {
                                    log4.Debug("Could not read usedLicStr! (null) ");
                                    usedClients = 0;
                                    probFlag = true;
                                }

                                // reservedSlots follows the same pattern: "unlimited" stays when
                                // the field is absent, and the raw text is kept when only the
                                // integer parse fails.
                                var resLicStr = "unlimited";
                                try
                                {
                                    resLicStr = ((JValue)licData["result"]["reservedSlots"]).Value.ToString();
                                    reservedClients = int.Parse(resLicStr);
                                }
                                catch (Exception)
                                {
                                    log4.Debug("Could not read resLicStr! (null) ");
                                    reservedClients = 0;
                                    probFlag = true;
                                }

                                // This difference decides the branch below. A missing or JSON-null
                                // totalSlots leaves maxLicStr as "unlimited" and selects the
                                // unlimited branch. A non-numeric value leaves maxClients at 0 and
                                // selects the limited branch.
                                var maxLicStr = "unlimited";
                                try
                                {
                                    maxLicStr = ((JValue)licData["result"]["totalSlots"]).Value.ToString();
                                    maxClients = int.Parse(maxLicStr);
                                }
                                catch (Exception)
                                {
                                    log4.Debug("Could not read maxLicStr! (null) ");
                                    maxClients = 0;
                                    probFlag = true;
                                }

                                licenseTypeString = (((JValue)licData["result"]["subscriptionType"]).Value).ToString();
                                try
                                {
                                    // The number is cast straight to LicenseType. A non-numeric
                                    // string falls back to Unknown. A number with no matching
                                    // member is kept as that number and prints as digits.
                                    licenseType = (LicenseType)int.Parse(licenseTypeString);
                                }
                                catch
                                {
                                    probFlag = true;
                                    log4.Debug("Licencetype unknown: RAW: " + licenseTypeString);
                                    licenseType = LicenseType.Unknown;
                                }

                                try
                                {
                                    // DateTime.Parse uses the current culture. On failure
                                    // expiryDateRaw stays DateTime.MinValue, which makes the
                                    // difference below hugely negative, so the licence is reported
                                    // as expired.
                                    expiryDateRaw = DateTime.Parse(expiryDate);
                                }
                                catch (Exception ex)
                                {
                                    probFlag = true;
                                    log4.Debug("Could not parse expiryDateRaw: " + expiryDate, ex);
                                    expiryDateRaw = DateTime.MinValue;
                                }

                                if (probFlag)
                                {
                                    log4.Debug("Something went wrong in reading licence date. Raw: ");
                                    log4.Debug(licData.ToString());
                                }

                                // TimeSpan.Days truncates toward zero, so partial days are
                                // dropped. For example, an expiry 36 hours away gives 1, and one
                                // 12 hours away gives 0, which already counts as expired.
                                var diff = expiryDateRaw - DateTime.Now;
                                var diffDays = diff.Days;
                                var resultValue = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                // With daysLicenseExpiration 30: 0 or fewer days is expired and 1
                                // to 30 days is an expiry warning. Both are Error and both set the
                                // overall state to Error. 31 or more days is Ok.
                                if (diffDays <= 0)
                                {
                                    resultValue = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                                    // Math.Abs turns the negative day count of an expired licence
                                    // into a positive number of days since expiry.
                                    message.AppendLine($"--ERROR: License expired since " + Math.Abs(diffDays) + " days (was " + expiryDateRaw.ToString() + ")");
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                }
                                else if (diffDays <= daysLicenseExpiration)
                                {
                                    resultValue = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                                    message.AppendLine($"--ERROR: License expires in " + Math.Abs(diffDays) + " days (on " + expiryDateRaw.ToString() + ")");
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                }
                                else
                                {
                                    resultValue = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                    message.AppendLine($"--OK: License expires in " + Math.Abs(diffDays) + " days (on " + expiryDateRaw.ToString() + ")");
                                }

                                // licValid keeps the parsed DateTime, which is MinValue if parsing
                                // failed.
                                resultValue.addValue("licValid", expiryDateRaw);
                                resultValue.addValue("licDaysLeft", diffDays);
                                resultValue.addValue("licType", licenseType.ToString());
                                //Condition that licenses are limited
                                if (!maxLicStr.Equals("unlimited"))
                                {
                                    // A used count equal to the limit is still Ok; only a strictly
                                    // higher count, for example 51 used of 50, reports Error and
                                    // sets the overall state to Error. Reserved slots are shown
                                    // but are not part of this comparison.
                                    if (usedClients > maxClients)
                                    {
                                        message.AppendLine("--ERROR: Max clients that can be licensed is reached/exceeded ");
                                        resultValue.addValue("maxLicState", QuaneVex.DataTypes.Agents.ResultState.Error);
                                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                    }
                                    else
                                    {
                                        message.AppendLine("--OK: Max clients that can be licensed is not reached/exceeded ");
                                        resultValue.addValue("maxLicState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                    }

                                    // The limited branch reports the parsed integers, so a field
                                    // that failed to parse shows as 0 here.
                                    message.AppendLine($"----------Active   :" + usedClients.ToString());
                                    message.AppendLine($"----------Reserved :" + reservedClients.ToString());
                                    message.AppendLine($"----------Allowed  :" + maxClients.ToString());

                                    resultValue.addValue("active", usedClients);
                                    resultValue.addValue("reserved", reservedClients);
                                    resultValue.addValue("allowed", maxClients);
                                }
                                else
                                {
                                    // The unlimited branch reports the raw strings instead. Each
                                    // value may be a number, "unknown" or "unlimited", depending
                                    // on which reads succeeded.
                                    message.AppendLine("--OK: unlimited licenses");
                                    message.AppendLine($"----------Active   :" + usedLicStr);
                                    message.AppendLine($"----------Reserved :" + resLicStr);
                                    message.AppendLine($"----------Allowed  :" + maxLicStr);
                                    resultValue.addValue("maxLicState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                    resultValue.addValue("active", usedLicStr);
                                    resultValue.addValue("reserved", resLicStr);
                                    resultValue.addValue("allowed", maxLicStr);
                                }

                                result.addValue("licInfo", resultValue);
                            }
                            catch (Exception ex)
                            {
                                // Reached mainly when expiryDate or subscriptionType cannot be
                                // read. It records noLicenseInfo and sets the state to Error.
                                log4.Error("Bitdefender GravityZone license, reading error", ex);
                                if (!string.IsNullOrEmpty(licData.ToString())) { log4.Debug("RAW licence output: " + licData.ToString()); }
                                message.AppendLine($"--An error has occured during the access of the Bitdefender GravityZone license information");
                                result.addValue("noLicenseInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            }
                        }
                        else
                        {
                            // A null licence reply is reported exactly like a reading error.
                            log4.Error("Bitdefender GravityZone license information, response null!");
                            message.AppendLine($"--An error has occured during the access of the Bitdefender GravityZone license information");
                            result.addValue("noLicenseInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        }
                    }


                    //Get endpoint's list
                    var endpointList = getNetworkInventoryList(domain, apiKey);

                    // The inventory was fetched just above, outside this try. A failed request
                    // therefore reaches the outer catch instead and also skips the scan-task
                    // section. Within this try, if any inventory item lacks id, name, isManaged or
                    // machineType, the throw goes to the catch below and abandons the whole
                    // endpoint section.
                    try
                    {
                        message.AppendLine();
                        message.AppendLine("Endpoint Overview");
                        message.AppendLine("------------------------------------");
                        if (endpointList != null)
                        {
                            log4.Debug("LOG Raw Result for NetworkInventory: " + endpointList.ToString());
                            // Null-conditional lookups let a reply without result or items be
                            // reported as noEndpointInfo instead of throwing.
                            JToken items = endpointList["result"]?["items"];
                            if (items == null)
                            {
                                log4.Error("Invalid response structure: result or items is null or response does not contain result/items");
                                result.addValue("noEndpointInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            }
                            else
                            {
                                // Re-parsing the token as an array throws if items is not a JSON
                                // array; the catch below turns that into noEndpointInfo.
                                JArray endpoints = JArray.Parse(items.ToString());
                                foreach (var endpoint in endpoints)
                                {
                                    string id = (((JValue)endpoint["id"]).Value.ToString());
                                    string name = (((JValue)endpoint["name"]).Value.ToString());
                                    // label, operatingSystemVersion and ip are optional: when one
                                    // is missing, the empty catch keeps the default text.
                                    string label = "No Label";
                                    try
                                    {
                                        label = (((JValue)endpoint["details"]["label"]).Value.ToString());
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // isManaged and machineType are required and parsed strictly.
                                    // bool.Parse accepts only true/false text, so any other value
                                    // ends the section through the catch.
                                    bool isManaged = bool.Parse(((JValue)endpoint["details"]["isManaged"]).Value.ToString());
                                    int machineType = int.Parse(((JValue)endpoint["details"]["machineType"]).Value.ToString());
                                    string os = "not available";
                                    try
                                    {
                                        os = (((JValue)endpoint["details"]["operatingSystemVersion"]).Value.ToString());
                                    }
                                    catch (Exception) { }

                                    string isp = "not available";
                                    try
                                    {
                                        isp = (((JValue)endpoint["details"]["ip"]).Value.ToString());
                                    }
                                    catch (Exception) { }

                                    // The Endpoint is built from inventory data only; the detail
                                    // fields are filled in later, and only for managed endpoints.
                                    var end = new Endpoint(id, name, label, isManaged, isp, os, machineType);
                                    allClientList.Add(end);

                                }
                            }
                        }
                        else
                        {
                            log4.Error("NetworkInventory response does not contain result/items");
                            result.addValue("noEndpointInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        }

                        // Per-endpoint work starts here. Unmanaged endpoints get a short Success
                        // item; each managed one triggers its own detail request.
                        if (allClientList.Count > 0)
                        {
                            int failedCnt = 0;
                            ResultValue itemResult = null;
                            List<ResultValue> itemList = new List<ResultValue>();
                            List<ResultValue> unManagedItemList = new List<ResultValue>();
                            // Sorting by name with culture-aware string.Compare fixes the order in
                            // which details are requested and items are added.
                            allClientList.Sort((x, y) => string.Compare(x.name, y.name));
                            foreach (var endpoint in allClientList)
                            {
                                if (endpoint.isManaged)
                                {
                                    //Get Endpoint's details
                                    JObject endpointDetails = null;
                                    try
                                    {
                                        // Each managed endpoint costs one detail request plus the
                                        // helper's 125 ms pause, so runtime grows with their
                                        // number. Any throw in this try skips the endpoint
                                        // entirely, whether from the request or from a missing
                                        // engineVersion, lastUpdate, primaryEngine, licensed or
                                        // boolean flag. Such an endpoint is logged, appears in
                                        // neither list, and still counts in allClientList.Count
                                        // below.
                                        endpointDetails = getEndpointsDetail(domain, apiKey, endpoint.id);
                                        endpoint.engineVers = (((JValue)endpointDetails["result"]["agent"]["engineVersion"]).Value.ToString());
                                        endpoint.lastUpdate = DateTime.Parse(((JValue)endpointDetails["result"]["agent"]["lastUpdate"]).Value.ToString());
                                        string primaryEngineString = (((JValue)endpointDetails["result"]["agent"]["primaryEngine"]).Value.ToString());
                                        // fallbackEngine is read with null-conditional access, so
                                        // a missing value gives null. int.Parse(null) then throws,
                                        // and the catch below records Unknown.
                                        string fallbackEngineString = ((JToken)endpointDetails["result"]?["agent"]?["fallbackEngine"])?.Value<string>();
                                        string licencedString = (((JValue)endpointDetails["result"]["agent"]["licensed"]).Value.ToString());

                                        try
                                        {
                                            // The numeric text is cast to EngineType. A
                                            // non-numeric string is logged and falls back to
                                            // Unknown, while an out-of-range number is kept as is.
                                            endpoint.primaryEngine = (EngineType)int.Parse(primaryEngineString);
                                        }
                                        catch
                                        {
                                            log4.Error("Parsing Error: EngineType RAW: " + primaryEngineString);
                                            endpoint.primaryEngine = EngineType.Unknown;
                                        }

                                        try
                                        {
                                            endpoint.fallbackEngine = (EngineType)int.Parse(fallbackEngineString);
                                        }
                                        catch
                                        {
                                            log4.Error("Parsing Error: Fallback EngineType RAW: " + fallbackEngineString);
                                            endpoint.fallbackEngine = EngineType.Unknown;
                                        }

                                        try
                                        {
                                            // The licensed value follows the same cast-or-Unknown
                                            // pattern as the engine types.
                                            endpoint.licenceState = (LicenceState)int.Parse(licencedString);
                                        }
                                        catch
                                        {
                                            log4.Error("Parsing Error: LicenceState RAW: " + licencedString);
                                            endpoint.licenceState = LicenceState.Unknown;
                                        }

                                        endpoint.isOutdated = bool.Parse(((JValue)endpointDetails["result"]["agent"]["productOutdated"]).Value.ToString());
                                        endpoint.isUpdateDisabled = bool.Parse(((JValue)endpointDetails["result"]["agent"]["productUpdateDisabled"]).Value.ToString());
                                        endpoint.isSignatureOutdated = bool.Parse(((JValue)endpointDetails["result"]["agent"]["signatureOutdated"]).Value.ToString());
                                        endpoint.detection = bool.Parse(((JValue)endpointDetails["result"]["malwareStatus"]["detection"]).Value.ToString());
                                        endpoint.infected = bool.Parse(((JValue)endpointDetails["result"]["malwareStatus"]["infected"]).Value.ToString());

                                        // Detection, infection, an outdated product or outdated
                                        // signatures each mark the endpoint bad and count towards
                                        // failedCnt. isUpdateDisabled is reported but is not part
                                        // of this test.
                                        if (endpoint.detection || endpoint.infected || endpoint.isOutdated || endpoint.isSignatureOutdated)
                                        {
                                            endpoint.hasBadState = true;
                                            failedCnt = failedCnt + 1;
                                            itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                                        }
                                        else
                                        {
                                            endpoint.hasBadState = false;
                                            itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }

                                        itemResult.addValue("name", endpoint.name);
                                        itemResult.addValue("ip", endpoint.ip);
                                        itemResult.addValue("machineType", endpoint.machineType);
                                        itemResult.addValue("engineVers", endpoint.engineVers);
                                        itemResult.addValue("lastUpdate", endpoint.lastUpdate);
                                        itemResult.addValue("licenceState", endpoint.licenceState.ToString());
                                        itemResult.addValue("isOutdated", endpoint.isOutdated.ToString());
                                        itemResult.addValue("isUpdateDisabled", endpoint.isUpdateDisabled.ToString());
                                        itemResult.addValue("isSignatureOutdated", endpoint.isSignatureOutdated.ToString());
                                        itemResult.addValue("detection", endpoint.detection.ToString());
                                        itemResult.addValue("infected", endpoint.infected.ToString());
                                        // Only outdated, infected and detection set the overall
                                        // state to Error. An outdated signature alone makes the
                                        // item Error and counts as failed, without changing
                                        // result.State.
                                        if (endpoint.isOutdated)
                                        {
                                            itemResult.addValue("isOutdatedState", QuaneVex.DataTypes.Agents.ResultState.Error);
                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                        }
                                        else
                                        {
                                            itemResult.addValue("isOutdatedState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }

                                        if (endpoint.infected)
                                        {
                                            itemResult.addValue("infectedState", QuaneVex.DataTypes.Agents.ResultState.Error);
                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                        }
                                        else
                                        {
                                            itemResult.addValue("infectedState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }

                                        if (endpoint.detection)
                                        {
                                            itemResult.addValue("detectionState", QuaneVex.DataTypes.Agents.ResultState.Error);
                                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                        }
                                        else
                                        {
                                            itemResult.addValue("detectionState", QuaneVex.DataTypes.Agents.ResultState.Ok);
                                        }

                                        itemList.Add(itemResult);
                                        // continue skips the short unmanaged-item code below,
                                        // which would otherwise add this managed item to
                                        // unManagedItemList as well.
                                        continue;

                                    }
                                    catch (Exception epex)
                                    {
                                        log4.Debug("Endpoint " + endpoint.id + " has no data: " + endpointDetails?.ToString(), epex);
                                        continue;
                                    }
                                }
                                else
                                {
                                    // Unmanaged endpoints get a Success item with only name, ip
                                    // and machineType, and never count as failed.
                                    itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                                }
                                itemResult.addValue("name", endpoint.name);
                                itemResult.addValue("ip", endpoint.ip);
                                itemResult.addValue("machineType", endpoint.machineType);
                                unManagedItemList.Add(itemResult);
                            }

                            ResultValue endpointItems = null;
                            // failedPerc is a percentage of all inventoried endpoints, including
                            // unmanaged and skipped ones. For example, 3 failed of 40 gives 7.5,
                            // which is Ok with maxFailedClients 10. 4 of 40 gives exactly 10.0,
                            // which is not below 10, so the summary item is Error.
                            var failedPerc = (failedCnt * 100.0 / allClientList.Count);
                            // The summary item's state is reported but does not change
                            // result.State; that was already set to Error per endpoint where
                            // applicable.
                            if (failedPerc < maxFailedClients)
                            {
                                endpointItems = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);

                            }
                            else
                            {
                                endpointItems = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                            }

                            if (itemList.Count > 0)
                            {
                                itemList.ForEach(item => endpointItems.addValue("items", item));
                                endpointItems.addValue("failedPerc", failedPerc.ToString("0.00"));
                                endpointItems.addValue("failedCnt", failedCnt);
                                // startCnt is the total minus failed, so it includes unmanaged
                                // endpoints and managed ones whose details could not be read.
                                endpointItems.addValue("startCnt", allClientList.Count - failedCnt);
                                result.addValue("endpointItems", endpointItems);
                            }
                            else
                            {
                                // No managed endpoint produced an item, either because all are
                                // unmanaged or because every detail request failed. This is
                                // reported as missing endpoint data with an Error state, though
                                // the unmanaged list is still added below.
                                result.addValue("noEndpointInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                            }

                            if (unManagedItemList.Count > 0)
                            {
                                ResultValue unmanagedEndpointItems = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                                unManagedItemList.ForEach(item => unmanagedEndpointItems.addValue("items", item));
                                result.addValue("unmanagedEndpointItems", unmanagedEndpointItems);
                            }
                        }
                        else
                        {
                            // Also reached after the null-reply and missing-items paths, which
                            // have already added the same noEndpointInfo key, and for an empty
                            // items array.
                            result.addValue("noEndpointInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                            result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        }
                    }
                    catch (Exception)
                    {
                        // Logs the whole inventory reply for diagnosis. Endpoints already added to
                        // allClientList stay there but are not reported.
                        log4.Debug("Error! Raw-Result for Endpoints: " + endpointList.ToString());
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        result.addValue("noEndpointInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                    }
                    // Fetched outside the try below, so a request failure goes to the outer catch.
                    // The section heading is appended only after the request succeeds.
                    var scanTask = getScanTasks(domain, apiKey);
                    message.AppendLine();
                    message.AppendLine("Scantask Overview");
                    message.AppendLine("------------------------------------");
                    try
                    {
                        // A reply without result or items throws here and is reported as
                        // noScantaskInfo with an Error state.
                        JArray scanTasks = JArray.Parse(scanTask["result"]["items"].ToString());
                        ResultValue itemResult = null;
                        List<ResultValue> itemList = new List<ResultValue>();
                        foreach (var task in scanTasks)
                        {
                            var id = (((JValue)task["id"]).Value.ToString());
                            var name = (((JValue)task["name"]).Value.ToString());
                            var statusString = (((JValue)task["status"]).Value.ToString());
                            var status = ScantaskState.Unknown;

                            try
                            {
                                // A numeric status that maps to ScantaskState.Unknown marks the
                                // task Error and sets the overall state to Error. A non-numeric
                                // status only marks the item Error and leaves result.State as it
                                // was.
                                status = (ScantaskState)int.Parse(statusString);
                                if (status == ScantaskState.Unknown)
                                {
                                    itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                                    result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                                }
                                else
                                {
                                    itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Ok);
                                }
                            }
                            catch
                            {
                                log4.Error("Can not read Scantask State! Raw: " + statusString);
                                itemResult = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error);
                            }

                            // A missing or unparsable startDate throws out of the loop. The whole
                            // section then becomes noScantaskInfo, and tasks read so far are
                            // dropped.
                            var startDate = DateTime.Parse((((JValue)task["startDate"]).Value.ToString()));

                            var scTask = new ScanTask(id, name, status, startDate);

                            itemResult.addValue("name", name);
                            itemResult.addValue("status", status.ToString());
                            itemResult.addValue("startDate", startDate.ToString());

                            itemList.Add(itemResult);


                        }
                        // The section item is always Success; individual task states travel in the
                        // items and in result.State.
                        ResultValue scanTaskInfo = new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Success);
                        scanTaskInfo.addValue("scanCount", itemList.Count);
                        itemList.ForEach(item => scanTaskInfo.addValue("items", item));
                        result.addValue("scanTaskInfo", scanTaskInfo);
                    }
                    catch (Exception)
                    {
                        result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                        result.addValue("noScantaskInfo", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                        log4.Debug("Result for Scantasks: " + scanTask.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached for failures outside the section-level catches, mainly the three
                // unguarded remote fetches. Every section after the failing call is skipped.
                log4.Error("Bitdefender Gravity Zone Agent action internal", ex);
                result.Message = "An unknown error occured during the initialisation of our Bitdefender Gravity Zone check!";
                result.addValue("unknownInitErr", new ResultValue(QuaneVex.DataTypes.Agents.ResultState.Error));
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
            }

            // Runs after both the normal path and the outer catch, so the accumulated summary
            // replaces any Message set in the catch.
            result.Message = message.ToString();
            return result;

        }

        private JObject getDataTestGeneric(string domain, string apiKey, APITypes apiType, string apiCall, JObject furtherParameters = null)
        {
            string baseUri = "https://" + domain + "/api/v1.0/jsonrpc/";

            // A missing params object is sent as {}, so the params member is always present in the
            // request.
            if (furtherParameters == null)
            {
                furtherParameters = new JObject();
            }


            log4.Debug("Calling: " + baseUri + apiType.ToString().ToLower());
            var client = new RestClient(baseUri + apiType.ToString().ToLower());

            // Basic authentication with the API key as user name and an empty password: the
            // encoded text is the key followed by a colon.
            var svcCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":"));
            client.AddDefaultHeader("Authorization", "Basic " + svcCredentials);


            JObject rootJson = new JObject();
            // A fresh GUID per request serves as the JSON-RPC id; the reply's id is not checked.
            rootJson["id"] = Guid.NewGuid().ToString();
            rootJson["jsonrpc"] = "2.0";
            rootJson["method"] = apiCall;
            rootJson["params"] = furtherParameters;

            var request = new RestRequest();
            request.Method = Method.POST;
            request.RequestFormat = DataFormat.Json;
            // The JSON text is sent as the raw request body with content type application/json.
            request.AddParameter("application/json", rootJson.ToString(), ParameterType.RequestBody);
            request.RequestFormat = DataFormat.Json;
            // Execute does not throw for HTTP error statuses. Such replies reach the parse below
            // and fail there unless their body is a JSON object.
            var response = (RestResponse)client.Execute(request);

            try
            {
                JObject test = JObject.Parse(response.Content);
                // The 125 ms pause happens only after a successful parse, spacing out consecutive
                // calls such as the per-endpoint detail requests.
                Thread.Sleep(125);
                return test;
            }
            catch (Exception ex)
            {
                // On failure the raw body is logged, or a note that it was empty, before the
                // exception is rethrown to the caller.
                if (!string.IsNullOrEmpty(response.Content))
                {
                    log4.Error("Can not handle response! RAW: " + Environment.NewLine + response.Content);
                }
                else
                {
                    log4.Error("Can not handle response! Response.Content empty!");
                }
                throw ex;
            }
        }

        /// <summary>
        /// Used to call getLicenceInfo Call
        /// </summary>
        /// <param name="domain">Domain to requests is to be sent</param>
        /// <param name="apiKey">API Key</param>
        /// <returns></returns>
        public JObject getLicenceData(string domain, string apiKey)
        {
            // The check reads result.expiryDate, usedSlots, reservedSlots, totalSlots and
            // subscriptionType from this reply.
            var startDate = getDataTestGeneric(domain, apiKey, APITypes.licensing, "getLicenseInfo", null);
            return startDate;
        }

        /// <summary>
        /// Used to call getScantasksList Call
        /// </summary> 
        /// <param name="domain">Domain to requests is to be sent</param>
        /// <param name="apiKey">API Key</param>
        /// <returns></returns>
        public JObject getScanTasks(string domain, string apiKey)
        {
            // The check reads result.items from this reply, each with id, name, status and
            // startDate.
            var scanTasks = getDataTestGeneric(domain, apiKey, APITypes.Network, "getScanTasksList", null);
            return scanTasks;
        }

        /// <summary>
        /// Used to call getEndpointsList Call
        /// </summary> 
        /// <param name="domain">Domain to requests is to be sent</param>
        /// <param name="apiKey">API Key</param>
        /// <returns></returns>
        public JObject getEndpointsList(string domain, string apiKey)
        {
            // Sends the network endpoint-list call with an empty params object and returns the
            // reply unchanged.
            var endpoints = getDataTestGeneric(domain, apiKey, APITypes.Network, "getEndpointsList", null);
            return endpoints;
        }

        /// <summary>
        /// Used to call getNetworkInventoryList
        /// </summary> 
        /// <param name="domain">Domain to requests is to be sent</param>
        /// <param name="apiKey">API Key</param>
        /// <returns>List of Clients</returns>
        public JObject getNetworkInventoryList(string domain, string apiKey)
        {
            // Builds params
            // {"filters":{"type":{"computers":true,"virtualMachines":true},"depth":{"allItemsRecursively":true}}},
            // requesting computers and virtual machines with recursive depth.
            JObject additionalParams = new JObject();
            additionalParams["filters"] = new JObject();
            additionalParams["filters"]["type"] = new JObject();
            additionalParams["filters"]["type"]["computers"] = true;
            additionalParams["filters"]["type"]["virtualMachines"] = true;
            additionalParams["filters"]["depth"] = new JObject();
            additionalParams["filters"]["depth"]["allItemsRecursively"] = true;
            var endpoints = getDataTestGeneric(domain, apiKey, APITypes.Network, "getNetworkInventoryItems", additionalParams);
            return endpoints;
        }

        /// <summary>
        /// Used to call getManagedEndpointDetails Call
        /// </summary> 
        /// <param name="domain">Domain to requests is to be sent</param>
        /// <param name="apiKey">API Key</param>
        /// <returns>Details of the endpoint</returns>
        public JObject getEndpointsDetail(string domain, string apiKey, string eid)
        {
            JObject additionalParams = new JObject();
            // A null or empty id throws ArgumentNullException before any request is sent. In the
            // check's loop, that throw skips the endpoint like any other detail failure.
            if (!string.IsNullOrEmpty(eid))
            {
                additionalParams["endpointId"] = eid.ToString();
            }
            else
            {
                throw new ArgumentNullException("endpointId", "EndpointID missing!");
            }
            // The check reads result.agent and result.malwareStatus from this reply.
            var endpointsDetails = getDataTestGeneric(domain, apiKey, APITypes.Network, "getManagedEndpointDetails", additionalParams);
            return endpointsDetails;
        }
    }
}
