/*
 * Runs a health check on one remote box and turns the box data into a DataTypes.Agents.Result with
 * a text report. It also offers three lookups that return plain dictionaries: all boxes, VPN stats
 * and service stats. getNetworkBoxResult builds request URLs for either the older query-string API
 * or the V2 login/asset API, lets NetworkBoxData fetch the data, then sorts the outcome by the
 * text in nb.lastError. On success the data is saved to SensorDB; after a transient error within
 * six hours of the last save, the saved copy is loaded instead. The section methods then run in a
 * fixed order, each adding a value to the result and lines to the shared oldMessage builder, which
 * becomes result.Message at the end.
 */
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Sensor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace QuaneVex.Agents.NetworkBoxHealthAgent {

    /// <summary>
    /// getNetworkBoxResult overwrites the oldMessage, minLicenseDays and db fields on every call,
    /// and the private sections and persistence helpers read them afterwards, so an instance always
    /// reflects its most recent check.
    /// </summary>
    public class NetworkBoxFuncs {
        /// <summary>
        /// Older API detail request. The placeholders are, in order, username, URL-encoded
        /// password, master box id and box id. getVPNStats and getServiceStats use the same
        /// template.
        /// </summary>
        private readonly string API_URL = "https://eu.boxoffice.network-box.com/api/boxes.cgi?api_username={0}&api_password={1}&api_format=json&keywords=boxdetail&gms_master_boxid={2}&gms_boxid={3}";
        /// <summary>
        /// Older API request for the list of all boxes, taking only username and URL-encoded
        /// password; getAllNetworkBoxes uses it when isV2 is false.
        /// </summary>
        private readonly string boxAPI_URL = "https://eu.boxoffice.network-box.com/api/boxes.cgi?api_username={0}&api_password={1}&api_format=json&keywords=boxlist&allboxes=1";

        /// <summary>
        /// V2 login request built from username and URL-encoded password; every V2 path hands it to
        /// NetworkBoxData along with whichever of the URLs below that path needs.
        /// </summary>
        private readonly string loginAPI_URL = "https://siem.network-box.com/api/auth/users/{0}?password={1}&pin=&detail=";
        /// <summary>
        /// The V2 asset, detail and gms templates each take the box id as their only placeholder;
        /// getAllNetworkBoxes uses its own fixed asset URL instead.
        /// </summary>
        private readonly string assetAPI_URL = "https://siem.network-box.com/api/assets?boxid={0}";
        private readonly string detailAPI_URL = "https://siem.network-box.com/api/asset/{0}?detail=2";
        private readonly string gmsAPI_URL = "https://siem.network-box.com/api/asset/{0}/gms?detail=2";

        /// <summary>
        /// Text report built up section by section; getNetworkBoxResult replaces it at the start of
        /// each run so no lines carry over from an earlier check.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Set per call from getNetworkBoxResult; -1 turns the license section off, any other value
        /// is the bound that days left must exceed.
        /// </summary>
        private int minLicenseDays;
        /// <summary>
        /// When db is null, persistence is off: lastVerification returns DateTime.MinValue,
        /// saveCurrentResult stores nothing and loadCurrentResult hands back the data it was given.
        /// </summary>
        private SensorDB db;

        /// <summary>
        /// Fills and returns the same result object it was given. Flow: read the last save time,
        /// fetch fresh data, classify nb.lastError, save or fall back to cached data, then run the
        /// sections if result.State is still Ok.
        /// </summary>
        public DataTypes.Agents.Result getNetworkBoxResult(string username, string password, string gmsMasterBoxId, string gmsBoxId, string selectVPNs, string ignoredServices, int minLicenseDays, bool ignoreWarnings, string token, bool isV2, SensorDB db, DataTypes.Agents.Result result) {
            oldMessage = new StringBuilder();
            this.minLicenseDays = minLicenseDays;
            this.db = db;
            try {
                // Read before fetching so the error branches can report when data was last good. A
                // value of MinValue means nothing was ever saved; DateTime.Now minus MinValue is
                // far above six hours, so the cache branch can never fire without a previous
                // successful save.
                DateTime lastCheck = lastVerification();

                //modify string before using it
                string loginUrl = String.Empty;
                string assetUrl = String.Empty;
                string infoUrl = String.Empty;
                string gmsUrl = String.Empty;
                string apiToken = String.Empty;

                //load current result
                NetworkBoxData nb = null;
                // V2 needs a login URL plus three box-specific URLs; the older API needs one
                // combined URL carrying credentials and both box ids.
                if (isV2) {
                    //modify string before using it
                    loginUrl = String.Format(loginAPI_URL, username, HttpUtility.UrlEncode(password));
                    assetUrl = String.Format(assetAPI_URL, gmsBoxId);
                    infoUrl = String.Format(detailAPI_URL, gmsBoxId);
                    gmsUrl = String.Format(gmsAPI_URL, gmsBoxId);

                    // The token is combined as "username:token" only when it is not the empty
                    // string; otherwise apiToken stays empty.
                    if (token != String.Empty) {
                        apiToken = username + ":" + token;
                    }

                    nb = new NetworkBoxData(loginUrl, assetUrl, infoUrl, gmsUrl, gmsBoxId, apiToken, ignoredServices, false);
                } else {
                    nb = new NetworkBoxData(String.Format(API_URL, username, HttpUtility.UrlEncode(password), gmsMasterBoxId, gmsBoxId), false);
                }

                // Stays Ok for fresh data and becomes Warning when cached data is used. Every
                // branch below that assigns Error also sets result.State to Error, which skips the
                // sections, so getBoxInfoFromNetworkBox only ever receives Ok or Warning.
                DataTypes.Agents.ResultState lastCheckStatus = DataTypes.Agents.ResultState.Ok;

                // The order of these tests matters. Credential and box-id errors go straight to
                // Error with no cache fallback. The transient errors StatusError, UnknownErr and
                // InitErr try the six-hour cache branch first and only reach their own error
                // branches when it does not apply.
                if (nb.lastError.Contains("Access Denied")) {
                    //Sleeping not required, immediately back to ok if user fix issue
                    //password is wrong or username manipulated
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("credErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("The credentials you have entered are false! Please re-check your settings!");
                } else if (nb.lastError.Contains("boxDataErr")) {
                    //Sleeping not required, immediately back to ok if user fix issue
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("boxDataErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("The boxid you have entered are false! Please re-check your settings!");
                } else if ((nb.lastError.Contains("StatusError") || nb.lastError.Contains("UnknownErr") || nb.lastError.Contains("InitErr")) && (DateTime.Now - lastCheck).TotalHours < 6) {
                    nb = loadCurrentResult(nb);
                    lastCheckStatus = DataTypes.Agents.ResultState.Warning;
                } else if (nb.lastError.Contains("StatusError")) {
                    result.State = DataTypes.Agents.ResultState.Error;
                    lastCheckStatus = DataTypes.Agents.ResultState.Error;

                    DataTypes.Agents.ResultValue httpErrSub = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                    // Substring(12) drops the first 12 characters. Length > 13 guarantees at least
                    // two remain; for example, a 15-character lastError yields a 3-character
                    // foundCode.
                    if (nb.lastError.Length > 13) {
                        httpErrSub.addValue("foundCode", nb.lastError.Substring(12));
                    }
                    // A time that was never saved is shown as "N/A" rather than DateTime.MinValue.
                    if (lastCheck == DateTime.MinValue) {
                        httpErrSub.addValue("lastCheck", "N/A");
                    } else {
                        httpErrSub.addValue("lastCheck", lastCheck.ToString());
                    }
                    result.addValue("httpErr", httpErrSub);
                    oldMessage.AppendLine("HTTPStatus Error. Please check your connection");
                } else if (nb.lastError.Contains("UnknownErr") || nb.lastError.Contains("InitErr")) {
                    result.State = DataTypes.Agents.ResultState.Error;
                    lastCheckStatus = DataTypes.Agents.ResultState.Error;

                    DataTypes.Agents.ResultValue unkownErrSub = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                    if (lastCheck == DateTime.MinValue) {
                        unkownErrSub.addValue("lastCheck", "N/A");
                    } else {
                        unkownErrSub.addValue("lastCheck", lastCheck.ToString());
                    }
                    result.addValue("unknownErr", unkownErrSub);
                    oldMessage.AppendLine("Unknown error occured while connecting to network boxes!");
                } else {
                    //save result
                    lastCheck = DateTime.Now;
                    // Only fresh data moves lastCheck and the stored copy. The cache and error
                    // paths leave the stored time alone, so the six-hour window always counts from
                    // the last real success.
                    saveCurrentResult(nb, lastCheck);
                }

                // Sections run only when no error branch fired and the caller's result was Ok on
                // entry. Each section catches its own exceptions, so a failing section adds
                // unknownErr to the result and the later sections still run.
                if (result.State == DataTypes.Agents.ResultState.Ok) {
                    result = getBoxInfoFromNetworkBox(nb, ignoreWarnings, lastCheck, lastCheckStatus, result);
                    result = getHealthDataFromNetworkBox(nb, ignoreWarnings, result);
                    // The section order here is the order of blocks in the final text report.
                    if (minLicenseDays != -1) {
                        result = getLicenseFromNetworkBox(nb, result);
                    }
                    result = getReachDataFromNetworkBox(nb, ignoreWarnings, result);

                    // An empty selection skips the VPN section entirely, so no NoVPNErr is
                    // reported when no VPN ids were chosen.
                    List<string> vpnSelectedList = OCCRemoteListParser.parseRemoteList(selectVPNs);
                    if (vpnSelectedList.Count() > 0) {
                        result = getVPNDataFromNetworkBox(nb, vpnSelectedList, ignoreWarnings, result);
                    }

                    result = getServiceInfoFromNetworkBox(nb, ignoreWarnings, result);

                    result = getPerformInfoFromNetworkBox(nb, ignoreWarnings, result);
                }

            } catch (Exception ex) {
                // Catches failures outside the sections, for example while building URLs,
                // constructing NetworkBoxData or parsing the stored time in lastVerification. The
                // message is still assigned below.
                log4.Error("Network Box, unknownErr", ex);
                oldMessage.AppendLine("--ERROR: An unknown error has occured during the execution of our Networkbox check!");
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
            }
            // Runs on both the normal path and after the catch, so result.Message always holds
            // whatever lines were gathered.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Adds "overallInfo". The health label is decided by healthData.Health_status, while the
        /// text shows the infoData.Health string. Bad health is not turned into result.State Error
        /// here; getHealthDataFromNetworkBox does that for the same status. Only the catch sets
        /// Error.
        /// </summary>
        private DataTypes.Agents.Result getBoxInfoFromNetworkBox(NetworkBoxData nb, bool ignoreWarnings, DateTime lastCheck, DataTypes.Agents.ResultState lastCheckState, DataTypes.Agents.Result result) {
            oldMessage.AppendLine("NetworkBox Check");
            oldMessage.AppendLine("------------------------------------");
            try {
                DataTypes.Agents.ResultValue overallBoxInfoValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                //Box header information
                if (nb.healthData.Health_status == HealthStatusCode.ok) {
                    overallBoxInfoValue.addValue("health", "OK");
                    oldMessage.AppendLine("--OK: Overall health is " + nb.infoData.Health);
                } else if (nb.healthData.Health_status == HealthStatusCode.warning && ignoreWarnings == true) {
                    overallBoxInfoValue.addValue("health", "Information");
                    oldMessage.AppendLine("--Information: Overall health is " + nb.infoData.Health);
                } else {
                    overallBoxInfoValue.addValue("health", "Error");
                    oldMessage.AppendLine("--Error: Overall health is " + nb.infoData.Health);
                }

                overallBoxInfoValue.addValue("healthStr", nb.infoData.Health);
                overallBoxInfoValue.addValue("ownerName", nb.infoData.Ownername);
                overallBoxInfoValue.addValue("boxtype", nb.infoData.Boxtype);
                overallBoxInfoValue.addValue("serialNumber", nb.infoData.Serialnumber);
                // Only Ok or Warning can arrive here. Warning means the values come from the
                // cached copy.
                overallBoxInfoValue.addValue("lastCheckState", lastCheckState);

                if (lastCheck == DateTime.MinValue) {
                    overallBoxInfoValue.addValue("lastCheck", "N/A");
                } else {
                    overallBoxInfoValue.addValue("lastCheck", lastCheck.ToString());
                }

                oldMessage.AppendLine("---- ownername: " + nb.infoData.Ownername);
                oldMessage.AppendLine("---- type: " + nb.infoData.Boxtype);
                oldMessage.AppendLine("---- serial number: " + nb.infoData.Serialnumber);

                oldMessage.AppendLine();
                result.addValue("overallInfo", overallBoxInfoValue);


            } catch (Exception ex) {
                log4.Debug("Box Info failed", ex);
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                oldMessage.AppendLine("--ERROR: Box information is not available!");
                result.State = DataTypes.Agents.ResultState.Error;
            }
            return result;
        }

        /// <summary>
        /// Adds "license" and runs only when minLicenseDays is not -1. A null licenseData, or any
        /// failure in cleanupLicenceString's caller chain, lands in the catch and marks the result
        /// Error.
        /// </summary>
        private DataTypes.Agents.Result getLicenseFromNetworkBox(NetworkBoxData nb, DataTypes.Agents.Result result) {
            oldMessage.AppendLine("License Check");
            oldMessage.AppendLine("------------------------------------");

            try {
                //License information
                LicData licData = nb.licenseData;

                oldMessage.AppendLine("-----License Days left: " + licData.DaysLeft.ToString());
                log4.Debug("-------License Days left: " + licData.DaysLeft.ToString());
                log4.Debug("--------Min license Days: " + minLicenseDays.ToString());
                
                DataTypes.Agents.ResultValue licVal = null;

                // The comparison is strict. With a minimum of 30, 31 days left is Ok, while
                // exactly 30 is Error and also sets result.State to Error.
                if (licData.DaysLeft > minLicenseDays) {
                    licVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                    oldMessage.AppendLine("-OK: License Status is OK");
                    licVal.addValue("licDaysLeft", licData.DaysLeft);
                } else {
                    licVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                    oldMessage.AppendLine("-ERROR: License Status is Error");
                    licVal.addValue("licDaysLeft", licData.DaysLeft);
                    result.State = DataTypes.Agents.ResultState.Error;
                }

                // Removes the first one- or two-digit "-User" token from the license type; when
                // there is no such token, the string is returned unchanged.
                string licTypeCleaned = cleanupLicenceString(licData.LicType);

                licVal.addValue("licType", licTypeCleaned);
                oldMessage.AppendLine("----License Type: " + licTypeCleaned);

                licVal.addValue("date", licData.Date);
                oldMessage.AppendLine("-----License Enddate: " + licData.Date);

                result.addValue("license", licVal);
                oldMessage.AppendLine();

            } catch (Exception ex) {
                log4.Debug("License Info failed", ex);
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                oldMessage.AppendLine("--ERROR: License information not available!");
                result.State = DataTypes.Agents.ResultState.Error;
            }
            return result;
        }

        /// <summary>
        /// Adds "reachability" with one "lists" entry per connection, each holding one "items"
        /// entry per country, plus overall counts. Failing items do not change result.State; they
        /// only show as item states.
        /// </summary>
        private DataTypes.Agents.Result getReachDataFromNetworkBox(NetworkBoxData nb, bool ignoreWarnings, DataTypes.Agents.Result result) {
            oldMessage.AppendLine("Reachability Check");
            oldMessage.AppendLine("------------------------------------");

            try {
                //Box Reachability information
                List<DataTypes.Agents.ResultValue> reachabilitySubVals = new List<DataTypes.Agents.ResultValue>();

                // anz counts items that are ok, or warnings when ignoreWarnings is set; itemCnt
                // counts all items. Example with three items (ok, warning, another status):
                // succCnt 2 and itemCnt 3 with ignoreWarnings, or 1 and 3 without.
                int anz = 0;
                int itemCnt = 0;

                foreach (Reachability reachList in nb.allReachDataLists) {
                    List<DataTypes.Agents.ResultValue> reachabilityVals = new List<DataTypes.Agents.ResultValue>();
                    DataTypes.Agents.ResultValue reachabilSubVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);

                    reachabilSubVal.addValue("name", reachList.ConnName);

                    oldMessage.AppendLine("--Connection: " + reachList.ConnName);

                    foreach (ReachabilityData reachData in reachList.ReachabilityDatas) {
                        itemCnt++;

                        DataTypes.Agents.ResultValue reachabilityVal = null;

                        // HealthState is a numeric string cast to HealthStatusCode. A non-numeric
                        // value throws and drops the whole reachability value through the catch. A
                        // number outside the enum still casts, takes the Error branch and prints
                        // as digits.
                        HealthStatusCode tempHealthStatus = (HealthStatusCode)Int32.Parse(reachData.HealthState);

                        if (tempHealthStatus == HealthStatusCode.ok) {
                            reachabilityVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                            anz = anz + 1;
                            oldMessage.AppendLine("-----Country: " + reachData.CountryName + ", Health is " + tempHealthStatus.ToString());
                        } else if (ignoreWarnings == true && tempHealthStatus == HealthStatusCode.warning) {
                            reachabilityVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                            anz = anz + 1;
                            oldMessage.AppendLine("-----Country: " + reachData.CountryName + ", Health is " + tempHealthStatus.ToString());
                        } else {
                            reachabilityVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                            oldMessage.AppendLine("-----Country: " + reachData.CountryName + ", Health is " + tempHealthStatus.ToString());
                        }
                        reachabilityVal.addValue("stateStr", tempHealthStatus.ToString());
                        reachabilityVal.addValue("country", reachData.CountryName);

                        reachabilityVals.Add(reachabilityVal);
                    }
                    // Items are attached after the inner loop, so each connection value carries
                    // its countries in API order under repeated "items" keys.
                    reachabilityVals.ForEach(items => {
                        reachabilSubVal.addValue("items", items);
                    });
                    reachabilitySubVals.Add(reachabilSubVal);
                }
                DataTypes.Agents.ResultValue reachabilOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                reachabilitySubVals.ForEach(items => {
                    reachabilOVVal.addValue("lists", items);
                });

                reachabilOVVal.addValue("succCnt", anz);
                reachabilOVVal.addValue("itemCnt", itemCnt);

                result.addValue("reachability", reachabilOVVal);
                oldMessage.AppendLine();

            } catch (Exception ex) {
                // Unlike the other sections, this catch leaves result.State unchanged, so a
                // reachability failure alone does not turn the check to Error.
                log4.Debug("Reachability Info failed", ex);
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                oldMessage.AppendLine("--ERROR: Reachability information not available!");
            }
            return result;
        }

        /// <summary>
        /// Checks service, host and box status with the same three-way rule: ok becomes Ok, warning
        /// with ignoreWarnings becomes Warning, and anything else becomes Error and sets
        /// result.State to Error. A summary state is then derived from the three.
        /// </summary>
        private DataTypes.Agents.Result getHealthDataFromNetworkBox(NetworkBoxData nb, bool ignoreWarnings, DataTypes.Agents.Result result) {
            oldMessage.AppendLine("Health Overview");
            oldMessage.AppendLine("------------------------------------");

            try {
                //Health information
                DataTypes.Agents.ResultValue healthVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                // okFound starts true and is cleared by any Error; warFound is set by any warning
                // that ignoreWarnings let through.
                bool okFound = true;
                bool warFound = false;

                HealthStatusCode tempHealthStatus = nb.healthData.Health_service_status;
                if (tempHealthStatus == HealthStatusCode.ok) {
                    healthVal.addValue("svcHealth", DataTypes.Agents.ResultState.Ok);
                    oldMessage.AppendLine("--OK: Service health is " + tempHealthStatus.ToString());
                } else if (ignoreWarnings == true && tempHealthStatus == HealthStatusCode.warning) {
                    healthVal.addValue("svcHealth", DataTypes.Agents.ResultState.Warning);
                    warFound = true;
                    oldMessage.AppendLine("--OK: Service health is " + tempHealthStatus.ToString());
                } else {
                    healthVal.addValue("svcHealth", DataTypes.Agents.ResultState.Error);
                    okFound = false;
                    result.State = DataTypes.Agents.ResultState.Error;
                    oldMessage.AppendLine("--Error: Service health is " + tempHealthStatus.ToString());
                }
                healthVal.addValue("svcHealthStr", tempHealthStatus.ToString());
                healthVal.addValue("svcMsg", nb.healthData.Health_service_message);
                oldMessage.AppendLine("---- Message: " + nb.healthData.Health_service_message);


                tempHealthStatus = nb.healthData.Health_host_status;
                if (tempHealthStatus == HealthStatusCode.ok) {
                    healthVal.addValue("hostHealth", DataTypes.Agents.ResultState.Ok);
                    oldMessage.AppendLine("--OK: Host health is " + tempHealthStatus.ToString());
                } else if (ignoreWarnings == true && tempHealthStatus == HealthStatusCode.warning) {
                    healthVal.addValue("hostHealth", DataTypes.Agents.ResultState.Warning);
                    warFound = true;
                    oldMessage.AppendLine("--OK: Host health is " + tempHealthStatus.ToString());
                } else {
                    healthVal.addValue("hostHealth", DataTypes.Agents.ResultState.Error);
                    okFound = false;
                    result.State = DataTypes.Agents.ResultState.Error;
                    oldMessage.AppendLine("--Error: Host health is " + tempHealthStatus.ToString());
                }
                healthVal.addValue("hostHealthStr", tempHealthStatus.ToString());
                healthVal.addValue("hostMsg", nb.healthData.Health_host_message);
                oldMessage.AppendLine("---- Message: " + nb.healthData.Health_host_message);


                tempHealthStatus = nb.healthData.Health_status;
                if (tempHealthStatus == HealthStatusCode.ok) {
                    healthVal.addValue("boxHealth", DataTypes.Agents.ResultState.Ok);
                    oldMessage.AppendLine("--OK: Box health is " + tempHealthStatus.ToString());
                } else if (ignoreWarnings == true && tempHealthStatus == HealthStatusCode.warning) {
                    healthVal.addValue("boxHealth", DataTypes.Agents.ResultState.Warning);
                    warFound = true;
                    oldMessage.AppendLine("--OK: Box health is " + tempHealthStatus.ToString());
                } else {
                    healthVal.addValue("boxHealth", DataTypes.Agents.ResultState.Error);
                    okFound = false;
                    result.State = DataTypes.Agents.ResultState.Error;
                    oldMessage.AppendLine("--Error: Box health is " + tempHealthStatus.ToString());
                }
                healthVal.addValue("boxHealthStr", tempHealthStatus.ToString());

                oldMessage.AppendLine();

                // Error outranks Warning, which outranks Ok. Example: service ok, host warning
                // with ignoreWarnings, box ok gives summaryState Warning and leaves result.State
                // untouched. Without ignoreWarnings, the host takes the Error branch, so both the
                // summary and result.State become Error.
                if (okFound) {
                    if (warFound) {
                        healthVal.addValue("summaryState", DataTypes.Agents.ResultState.Warning);
                    } else {
                        healthVal.addValue("summaryState", DataTypes.Agents.ResultState.Ok);
                    }
                } else {
                    healthVal.addValue("summaryState", DataTypes.Agents.ResultState.Error);
                }

                result.addValue("health", healthVal);

            } catch (Exception ex) {
                log4.Debug("Health Info failed", ex);
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                oldMessage.AppendLine("--ERROR: Health information not available!");
                result.State = DataTypes.Agents.ResultState.Error;
            }

            return result;
        }

        /// <summary>
        /// Compares the selected VPN ids with the box's VPN list. It reports selected ids that are
        /// missing, evaluates link and VPN status of each matching VPN, and adds "vpnValue",
        /// "missVpns" or "NoVPNErr" as applicable.
        /// </summary>
        private DataTypes.Agents.Result getVPNDataFromNetworkBox(NetworkBoxData nb, List<string> vpnSelectedList, bool ignoreWarnings, DataTypes.Agents.Result result) {
            oldMessage.AppendLine("VPN Check");
            oldMessage.AppendLine("------------------------------------");

            try {
                //VPN Health information
                bool vpnGlobalOk = true;
                List<DataTypes.Agents.ResultValue> vpnResults = new List<DataTypes.Agents.ResultValue>();
                int anz = 0;

                //Check for VPN ID in select
                List<string> missingVPNs = new List<string>();

                // The ids are collected in a first pass so that missing selected ids can be
                // reported before any VPN is evaluated.
                List<string> vpnIdsFound = new List<string>();

                foreach (VPNData vpnData in nb.vpnsList) {
                    string vpnID = vpnData.Gms_vpnlink_id;
                    vpnIdsFound.Add(vpnID);
                }

                foreach (string singleVpnId in vpnSelectedList) {

                    // The match ignores case, so a selected "VPN1" matches "vpn1" in the box data.
                    // A selected id that is listed twice and not found is reported twice.
                    if (!vpnIdsFound.Contains(singleVpnId, StringComparer.OrdinalIgnoreCase)) {
                        oldMessage.AppendLine("-Following VPN was not found: " + singleVpnId);
                        missingVPNs.Add(singleVpnId);
                    }
                }

                // Only selected VPNs are evaluated; every other VPN on the box is ignored.
                // Duplicate ids in nb.vpnsList each produce their own entry.
                foreach (VPNData vpnData in nb.vpnsList) {
                    if (vpnSelectedList.Contains(vpnData.Gms_vpnlink_id, StringComparer.OrdinalIgnoreCase)) {
                        bool vpnOk = true;
                        DataTypes.Agents.ResultValue vpnVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                        vpnVal.addValue("id", vpnData.Gms_vpnlink_id);

                        oldMessage.AppendLine("-VPN ID: " + vpnData.Gms_vpnlink_id);

                        vpnVal.addValue("masterBoxId", vpnData.Gms_vpnlink_master_boxid);
                        oldMessage.AppendLine("--- Master Box ID: " + vpnData.Gms_vpnlink_master_boxid);

                        // Both status fields are numeric strings. A non-numeric value throws into
                        // the catch, which marks the whole section and the result as Error.
                        HealthStatusCode tempHealthStatus = (HealthStatusCode)Int32.Parse(vpnData.Health_vpn_link);
                        if (tempHealthStatus == HealthStatusCode.ok) {
                            vpnVal.addValue("healthLink", DataTypes.Agents.ResultState.Ok);
                            oldMessage.AppendLine("---OK: Link Status is " + tempHealthStatus.ToString());
                        } else if (tempHealthStatus == HealthStatusCode.warning && ignoreWarnings == true) {
                            vpnVal.addValue("healthLink", DataTypes.Agents.ResultState.Warning);
                            oldMessage.AppendLine("---OK: Link Status is " + tempHealthStatus.ToString());
                        } else {
                            vpnVal.addValue("healthLink", DataTypes.Agents.ResultState.Error);
                            vpnOk = false;
                            result.State = DataTypes.Agents.ResultState.Error;
                            oldMessage.AppendLine("---Error: Link Status is " + tempHealthStatus.ToString());
                        }
                        vpnVal.addValue("healthLinkStr", tempHealthStatus.ToString());
                        vpnVal.addValue("healthMsg", vpnData.Health_vpn_message);
                        oldMessage.AppendLine("--- Message: " + vpnData.Health_vpn_message);


                        tempHealthStatus = (HealthStatusCode)Int32.Parse(vpnData.Health_vpn_status);
                        if (tempHealthStatus == HealthStatusCode.ok) {
                            vpnVal.addValue("healthVpnStat", DataTypes.Agents.ResultState.Ok);
                            oldMessage.AppendLine("---OK: VPN Status is " + tempHealthStatus.ToString());

                        } else if (tempHealthStatus == HealthStatusCode.warning && ignoreWarnings == true) {
                            vpnVal.addValue("healthVpnStat", DataTypes.Agents.ResultState.Warning);
                            oldMessage.AppendLine("---OK: VPN Status is " + tempHealthStatus.ToString());
                        } else {
                            vpnVal.addValue("healthVpnStat", DataTypes.Agents.ResultState.Error);
                            vpnOk = false;
                            result.State = DataTypes.Agents.ResultState.Error;
                            oldMessage.AppendLine("---Error: VPN Status is " + tempHealthStatus.ToString());
                        }
                        vpnVal.addValue("healthVpnStatStr", tempHealthStatus.ToString());

                        vpnVal.addValue("title", vpnData.Title);

                        // A VPN whose statuses are ok or ignored warnings still counts as Ok here
                        // and adds to succCnt.
                        if (vpnOk == true) {
                            vpnVal.addValue("summaryState", DataTypes.Agents.ResultState.Ok);
                            anz = anz + 1;
                        } else {
                            vpnVal.addValue("summaryState", DataTypes.Agents.ResultState.Error);
                            vpnGlobalOk = false;
                        }
                        vpnResults.Add(vpnVal);

                        oldMessage.AppendLine();
                    }
                }
                // Any missing selected id makes the result Error, even when every found VPN is
                // healthy.
                if (missingVPNs.Count > 0) {
                    result.State = DataTypes.Agents.ResultState.Error;
                    DataTypes.Agents.ResultValue missVpnOVValue = null;
                    DataTypes.Agents.ResultValue missVpnValue = null;

                    List<DataTypes.Agents.ResultValue> missVpnVals = new List<DataTypes.Agents.ResultValue>();
                    foreach (string missId in missingVPNs) {
                        missVpnValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                        missVpnValue.addValue("name", missId);

                        missVpnVals.Add(missVpnValue);
                    }
                    missVpnOVValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                    missVpnVals.ForEach(items => {
                        missVpnOVValue.addValue("items", items);
                    });
                    result.addValue("missVpns", missVpnOVValue);
                }

                // When none of the selected ids matched, both missVpns (from above) and NoVPNErr
                // are added.
                if (vpnResults.Count > 0) {
                    DataTypes.Agents.ResultValue vpnOverallValue = null;
                    if (vpnGlobalOk) {
                        vpnOverallValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                    } else {
                        vpnOverallValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                    }
                    vpnOverallValue.addValue("succCnt", anz);

                    vpnResults.ForEach(items => {
                        vpnOverallValue.addValue("items", items);
                    });
                    result.addValue("vpnValue", vpnOverallValue);

                } else {
                    result.addValue("NoVPNErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                    oldMessage.AppendLine("--ERROR: VPN information not available!");
                    result.State = DataTypes.Agents.ResultState.Error;
                }

            } catch (Exception ex) {
                log4.Debug("VPN Info failed", ex);

                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                oldMessage.AppendLine("--ERROR: VPN information not available!");
                result.State = DataTypes.Agents.ResultState.Error;
            }
            return result;
        }

        /// <summary>
        /// Adds "svcValue" with one item per service. Only status ok counts as a success; every
        /// other status, warning included, becomes an Error item that carries the service message.
        /// Item states do not change result.State; only an exception does, for example a null
        /// healthMetric.
        /// </summary>
        private DataTypes.Agents.Result getServiceInfoFromNetworkBox(NetworkBoxData nb, bool ignoreWarnings, DataTypes.Agents.Result result) {

            try {

                List<DataTypes.Agents.ResultValue> svcVals = new List<DataTypes.Agents.ResultValue>();
                int anz = 0;
                foreach (ServiceInfo serviceData in nb.healthMetric.ServiceInfoLists) {
                    DataTypes.Agents.ResultValue svcVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);

                    if (serviceData.Health_service_status == HealthStatusCode.ok) {
                        svcVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Ok);
                        anz = anz + 1;
                    } else {
                        svcVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error);
                        svcVal.addValue("serviceMessage", serviceData.Health_service_message);
                    }
                    svcVal.addValue("stateStr", serviceData.Health_service_status.ToString());
                    svcVal.addValue("name", serviceData.Gms_service_nice);
                    svcVals.Add(svcVal);
                }
                DataTypes.Agents.ResultValue svcOverallValue = new DataTypes.Agents.ResultValue();
                svcOverallValue.addValue("succCnt", anz);
                // This value is passed through unchanged from healthMetric alongside the success
                // count.
                svcOverallValue.addValue("ignoredCnt", nb.healthMetric.CntIgnored_Services);
                svcVals.ForEach(items => {
                    svcOverallValue.addValue("items", items);
                });

                result.addValue("svcValue", svcOverallValue);

            } catch (Exception) {
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                result.State = DataTypes.Agents.ResultState.Error;
                oldMessage.AppendLine("--ERROR: Service information not available!");
            }
            return result;
        }

        /// <summary>
        /// Copies the raw load, disk, memory, swap, uptime and update values into "perfValue"
        /// without any thresholds, so only an exception, such as a null healthMetric, affects
        /// result.State.
        /// </summary>
        private DataTypes.Agents.Result getPerformInfoFromNetworkBox(NetworkBoxData nb, bool ignoreWarnings, DataTypes.Agents.Result result) {

            try {
                DataTypes.Agents.ResultValue perfVal = null;

                perfVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Warning);
                perfVal.addValue("cpuUsage", nb.healthMetric.Cpu_usage_lastMin);
                perfVal.addValue("cpuUsageTenMin", nb.healthMetric.Cpu_usage_lastTenMin);
                perfVal.addValue("diskSpace", nb.healthMetric.Disk_space_gb);
                perfVal.addValue("diskSpaceUse", nb.healthMetric.Disk_space_usage_gb);
                perfVal.addValue("memorySpaceGb", nb.healthMetric.Memory_gb);
                perfVal.addValue("memorySpaceGbUse", nb.healthMetric.Memory_usage_gb);
                perfVal.addValue("swapSpaceGb", nb.healthMetric.Memory_swap_gb);
                perfVal.addValue("swapSpaceGbUse", nb.healthMetric.Memory_swap_usage_gb);
                perfVal.addValue("sysInfoUptime", nb.healthMetric.SysInfo_uptime);
                perfVal.addValue("updateinfo", nb.healthMetric.Update_info);

                result.addValue("perfValue", perfVal);

            } catch (Exception) {
                result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.Error));
                result.State = DataTypes.Agents.ResultState.Error;
                oldMessage.AppendLine("--ERROR: Performance information not available!");
            }
            return result;
        }

        /// <summary>
        /// Returns an empty dictionary on any failure, because exceptions are only logged and never
        /// rethrown. The default gmsMasterBoxId is the literal text "null", not a null reference,
        /// and it is passed through to NetworkBoxData as is.
        /// </summary>
        public Dictionary<string, string> getAllNetworkBoxes(string username, string password, bool isV2, bool useMasterBoxId, string token, string gmsMasterBoxId = "null") {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try {
                //modify string before using it
                string loginUrl = String.Empty;
                string assetUrl = String.Empty;
                string apiToken = String.Empty;

                //load current result
                NetworkBoxData nb = null;
                if (isV2) {
                    //modify string before using it
                    loginUrl = String.Format(loginAPI_URL, username, HttpUtility.UrlEncode(password));
                    if (token != String.Empty) {
                        apiToken = username + ":" + token;
                    }
                    // The V2 box list uses a fixed asset URL with no box id; the detail and gms
                    // URLs and the box id are left empty because listing boxes needs none of them.
                    assetUrl = "https://siem.network-box.com/api/assets?detail=0";
                    nb = new NetworkBoxData(loginUrl, assetUrl, String.Empty, String.Empty, String.Empty, apiToken, String.Empty, true);
                } else {
                    nb = new NetworkBoxData(String.Format(boxAPI_URL, username, HttpUtility.UrlEncode(password)), true);
                }

                result = nb.getAllNetworkBoxes(useMasterBoxId, gmsMasterBoxId);

            } catch (System.Net.WebException ex) {
                // The status-code logging can itself fail: a null Response throws on StatusCode,
                // and a non-HTTP response throws on the cast. The inner catch logs that failure
                // and the original message instead.
                try {
                    log4.Debug("Status Code " + ((System.Net.HttpWebResponse)ex.Response).StatusCode.ToString());
                } catch (Exception ex2) {
                    log4.Error("getAPIResult in WebEx", ex2);
                    log4.Error(ex.Message.ToString());
                }
            } catch (Exception ex) {
                log4.Debug("Webrequest failed!", ex);
            }
            return result;

        }

        /// <summary>
        /// Returns VPN stats as a dictionary, or an empty one if anything fails. V2 needs only the
        /// login and gms URLs, while the older API reuses the detail URL.
        /// </summary>
        public Dictionary<string, string> getVPNStats(string username, string password, bool isV2, string gmsMasterBoxId, string gmsBoxId, string token) {
            Dictionary<string, string> dictionaryVPN = new Dictionary<string, string>();
            try {
                //modify string before using it
                string loginUrl = String.Empty;
                string gmsUrl = String.Empty;
                string apiToken = String.Empty;

                //load current result
                NetworkBoxData nb = null;
                if (isV2) {
                    //modify string before using it
                    loginUrl = String.Format(loginAPI_URL, username, HttpUtility.UrlEncode(password));
                    gmsUrl = String.Format(gmsAPI_URL, gmsBoxId);
                    if (token != String.Empty) {
                        apiToken = username + ":" + token;
                    }
                    nb = new NetworkBoxData(loginUrl, String.Empty, String.Empty, gmsUrl, gmsBoxId, apiToken, String.Empty, true);
                } else {
                    nb = new NetworkBoxData(String.Format(API_URL, username, HttpUtility.UrlEncode(password), gmsMasterBoxId, gmsBoxId), true);
                }
                dictionaryVPN = nb.getVPNStats();
            } catch (Exception ex2) {
                log4.Debug("getVPNWithStatDict failed", ex2);
            }
            return dictionaryVPN;
        }

        /// <summary>
        /// Returns service stats as a dictionary, or an empty one if anything fails. V2 needs only
        /// the login and detail URLs, while the older API reuses the detail URL.
        /// </summary>
        public Dictionary<string, string> getServiceStats(string username, string password, bool isV2, string gmsMasterBoxId, string gmsBoxId, string token) {
            Dictionary<string, string> dictionaryServices = new Dictionary<string, string>();
            try {
                //modify string before using it
                string loginUrl = String.Empty;
                string infoUrl = String.Empty;
                string apiToken = String.Empty;

                //load current result
                NetworkBoxData nb = null;
                if (isV2) {
                    //modify string before using it
                    loginUrl = String.Format(loginAPI_URL, username, HttpUtility.UrlEncode(password));
                    infoUrl = String.Format(detailAPI_URL, gmsBoxId);

                    if (token != String.Empty) {
                        apiToken = username + ":" + token;
                    }
                    nb = new NetworkBoxData(loginUrl, String.Empty, infoUrl, String.Empty, gmsBoxId, apiToken, String.Empty, true);
                } else {
                    nb = new NetworkBoxData(String.Format(API_URL, username, HttpUtility.UrlEncode(password), gmsMasterBoxId, gmsBoxId), true);
                }
                dictionaryServices = nb.getServiceStats();
            } catch (Exception ex2) {
                log4.Debug("getServiceWithStatDict failed", ex2);
            }
            return dictionaryServices;
        }

        /// <summary>
        /// Cuts the first match of one or two digits followed by "-User" out of the string and
        /// joins the text on either side of it. Example: "Pro 10-User Plan" gives "Pro  Plan",
        /// keeping both spaces.
        /// </summary>
        public string cleanupLicenceString(string licenceRaw) {
            try {
                System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"(\d{1,2}\-User)");
                System.Text.RegularExpressions.Match match = rx.Match(licenceRaw);

                // With no match, Index and Length are both 0, so the before part is empty, the
                // after part is the whole string, and the input comes back unchanged.
                string beforMatch = licenceRaw.Substring(0, match.Index);
                string afterMatch = licenceRaw.Substring(match.Index + match.Length);
                return (beforMatch + afterMatch);

            } catch (Exception ex) {
                log4.Debug("Could not convert licence type", ex);
                return licenceRaw;
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when db is null or no time is stored. The stored text is
        /// parsed with the current culture, matching the ToString in saveCurrentResult; text that
        /// cannot be parsed throws to the caller.
        /// </summary>
        public DateTime lastVerification() {
            DateTime resultDate = DateTime.MinValue;
            if (db != null) {
                string tmpResult = db.readFromDB("lastNetworkBoxVerification");
                if (!String.IsNullOrEmpty(tmpResult)) {
                    resultDate = DateTime.Parse(tmpResult);
                }
            }
            return resultDate;
        }
        // Start Helpers

        private class NetworkBoxSaveDate {
            /// <summary>
            /// These six properties mirror the parts of NetworkBoxData that saveCurrentResult
            /// stores as JSON, and loadCurrentResult passes them back to the NetworkBoxData
            /// constructor in this same order.
            /// </summary>
            public List<VPNData> nbVpnsList { get; set; }
            public LicData nbLicenseData { get; set; }
            public List<Reachability> nbAllReachDataLists { get; set; }
            public HealthData nbHealthData { get; set; }
            public HealthMetric nbHealthMetric { get; set; }
            public InfoData nbInfoData { get; set; }
        }


        /// <summary>
        /// Serializes the six data parts to JSON and stores them under "networkBoxData", then
        /// stores the check time under "lastNetworkBoxVerification". Failures are logged and
        /// swallowed, so a failed save never stops the check.
        /// </summary>
        public void saveCurrentResult(NetworkBoxData nb, DateTime lastCheck) {
            try {
                NetworkBoxSaveDate saveData = new NetworkBoxSaveDate {
                    nbVpnsList = nb.vpnsList,
                    nbLicenseData = nb.licenseData,
                    nbAllReachDataLists = nb.allReachDataLists,
                    nbHealthData = nb.healthData,
                    nbHealthMetric = nb.healthMetric,
                    nbInfoData = nb.infoData
                };
                string saveDataStr = Newtonsoft.Json.JsonConvert.SerializeObject(saveData);
                if (saveDataStr.Contains("\'")) {
                    saveDataStr = saveDataStr.Replace("\'", "\'\'");
                }

                if (db != null) {
                    db.saveInDB("networkBoxData", saveDataStr);
                    // Stored with the current culture's ToString; lastVerification reads it back
                    // with DateTime.Parse, and that time drives the six-hour cache window.
                    db.saveInDB("lastNetworkBoxVerification", lastCheck.ToString());
                }
            } catch (Exception ex) {
                log4.Debug("networkBoxData, saving result failed", ex);
            }
        }

        /// <summary>
        /// Rebuilds NetworkBoxData from the stored JSON. If db is null or anything fails, for
        /// example missing or malformed stored data, it returns the nb it was given, so the caller
        /// always gets a usable object.
        /// </summary>
        public NetworkBoxData loadCurrentResult(NetworkBoxData nb) {
            NetworkBoxData resultValid = null;
            try {
                if (db != null) {
                    string resultString = db.readFromDB("networkBoxData");
                    NetworkBoxSaveDate loadedObj = Newtonsoft.Json.JsonConvert.DeserializeObject<NetworkBoxSaveDate>(resultString);
                    // The argument order must match the constructor's parameter order: VPNs,
                    // license, reachability, health, metrics, info.
                    resultValid = new NetworkBoxData(loadedObj.nbVpnsList,
                        loadedObj.nbLicenseData,
                        loadedObj.nbAllReachDataLists,
                        loadedObj.nbHealthData,
                        loadedObj.nbHealthMetric,
                        loadedObj.nbInfoData
                    );
                }
            } catch (Exception ex) {
                log4.Debug("networkBoxData, loading result failed", ex);
            }
            if (resultValid == null) {
                return nb;
            }
            return resultValid;
        }

        //Stop Helpers
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NetworkBoxHealthAgent));
    }
}
