/*
 * Queries a Redfish service over HTTPS with basic authentication and turns the system, storage,
 * controller, drive and volume health it reports into a Result and a text report.
 * getLenovoXClarityRaidStatus fetches the system resource, then the storage collection, then each
 * storage's own document. That document's inline controller list, drive links and volume
 * collection lead to further requests through executeWebRequest. Each health string goes through
 * isStateReportedIsError with the caller's report level, and any error sets the shared result
 * state to Error, which nothing in this class sets back. Per-category lists and success counters
 * are folded into summary values at the end, and the accumulated text becomes the result message.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace QuaneVex.Agents.LenovoXClarityRaidAgent
{
    public class LenovoXClarityRaidFuncs
    {
        /// <summary>
        /// The logger is created for the agent type, so messages from both classes appear under one
        /// logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoXClarityRaidAgent));

        private readonly string LENOVO_BASE_URL = "https://{0}";
        private readonly string LENOVO_SYSTEM_PROP = "/redfish/v1/Systems/1";
        private readonly string LENOVO_STORAGE_PROP = "/redfish/v1/Systems/1/Storage";

        /// <summary>
        /// Mutates and returns the passed Result and replaces its Message with the report built in
        /// st. An exception while fetching or parsing the system resource, the storage collection,
        /// or any single storage, drive or volume document stops the remaining work. It is reported
        /// through "unknownErr", and values already added stay in the result.
        /// </summary>
        public Result getLenovoXClarityRaidStatus(string ip, string username, string password, string reportLevel, Result result)
        {
            StringBuilder st = new StringBuilder();

            st.AppendLine("Lenovo XClarity RAID Overview");
            st.AppendLine("----------------------------------------------");

            try
            {
                //SYSTEM INFORMATION
                JObject jsonStrSys = JObject.Parse(executeWebRequest(ip, username, password, LENOVO_SYSTEM_PROP));
                // Fields missing from the system JSON become empty strings through
                // getJsonStringValue rather than failing the check.
                ResultValue sysInf = new ResultValue(ResultState.Info);
                string serial = getJsonStringValue(jsonStrSys, "SerialNumber");
                string model = getJsonStringValue(jsonStrSys, "Model");
                string sku = getJsonStringValue(jsonStrSys, "SKU");

                st.AppendLine("---INFO: Serial number is " + serial);
                st.AppendLine("---INFO: Model number is " + model);
                st.AppendLine("---INFO: SKU number is " + sku);

                sysInf.addValue("serial", serial);
                sysInf.addValue("model", model);
                sysInf.addValue("sku", sku);

                result.addValue("sysInf", sysInf);

                JObject jsonStrStor = JObject.Parse(executeWebRequest(ip, username, password, LENOVO_STORAGE_PROP));
                JArray storages = new JArray();

                try
                {
                    // A missing Members yields null and falls back to an empty array. A Members
                    // that is not an array throws on the cast, and the empty catch keeps the empty
                    // array, so the no-storage branch runs.
                    storages = (JArray)jsonStrStor["Members"] ?? new JArray();
                }
                catch (Exception ex)
                {

                }

                // Finding no storage is an error at every report level.
                if (storages.Count == 0)
                {
                    result.State = ResultState.Error;
                    result.addValue("noStorFnd", new ResultValue(ResultState.Error));
                    st.AppendLine("---ERROR: No storages found!");
                }
                else
                {
                    st.AppendLine("");
                    st.AppendLine("Storage Overview");
                    st.AppendLine("---------------------------------");

                    // Each category keeps its per-item values and a count of items without error.
                    // At the end the count is compared with the list size to set that category's
                    // summary state.
                    List<ResultValue> storageCollect = new List<ResultValue>();
                    int storageCntSucc = 0;
                    List<ResultValue> ctrlCollect = new List<ResultValue>();
                    int ctrlCntSucc = 0;
                    List<ResultValue> drvCollect = new List<ResultValue>();
                    int drvCntSucc = 0;
                    List<ResultValue> volCollect = new List<ResultValue>();
                    int volCntSucc = 0;

                    //STORAGE INFORMATION
                    foreach (JObject storage in storages)
                    {
                        string storageLink = getJsonStringValue(storage, "@odata.id");

                        // Storages are listed only as links, so each needs its own request. A
                        // failure here goes to the outer catch and skips all later storages.
                        JObject jsonStrSingleStor = JObject.Parse(executeWebRequest(ip, username, password, storageLink));

                        string storageName = getJsonStringValue(jsonStrSingleStor, "Name");
                        string storageID = getJsonStringValue(jsonStrSingleStor, "Id");

                        string storageOverallHealth = "N/A";
                        try
                        {
                            // A missing Status or HealthRollup, or a JSON null, throws here and
                            // leaves "N/A".
                            storageOverallHealth = ((JValue)jsonStrSingleStor["Status"]["HealthRollup"]).Value.ToString();
                        }
                        catch (Exception e)
                        {
                            log4.Debug("HealthRollup not found for storage " + storageID);
                        }

                        string storageHealth = "N/A";
                        try
                        {
                            // If Health is missing, State is used instead, and if both are missing
                            // "N/A" remains. "N/A" counts as an error, while a State value such as
                            // "Enabled" matches no error case and reads as OK.
                            storageHealth = ((JValue)jsonStrSingleStor["Status"]["Health"]).Value.ToString();
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                storageHealth = ((JValue)jsonStrSingleStor["Status"]["State"]).Value.ToString();
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("Health not found for storage " + storageID);
                            }
                        }

                        ResultValue storStateVal = new ResultValue();
                        bool storvalHasErrors = false;

                        st.AppendLine("---INFO: Name is " + storageName);
                        st.AppendLine("---INFO: ID is " + storageID);

                        // Overall health is judged only when present. A missing rollup is recorded
                        // as Info and does not count against the storage, unlike a missing Health.
                        if (!string.IsNullOrEmpty(storageOverallHealth) && storageOverallHealth != "N/A")
                        {
                            if(isStateReportedIsError(storageOverallHealth, reportLevel))
                            {
                                storvalHasErrors = true;
                                result.State = ResultState.Error;
                                storStateVal.addValue("ovStorState", ResultState.Error);
                                st.AppendLine("-----ERROR: Overall health is " + storageOverallHealth);
                            }
                            else
                            {
                                storStateVal.addValue("ovStorState", ResultState.Ok);
                                st.AppendLine("-----OK: Overall health is " + storageOverallHealth);
                            }
                            storStateVal.addValue("ovStorStateStr", storageOverallHealth);
                        }
                        else
                        {
                            storStateVal.addValue("ovStorState", ResultState.Info);
                            st.AppendLine("---OK: Storage overall health is N/A");
                            storStateVal.addValue("ovStorStateStr", "N/A");
                        }

                        // Example: storageHealth "Warning" with reportLevel "Warning" gives an
                        // error; with reportLevel "Critical" it is recorded as OK.
                        if (isStateReportedIsError(storageHealth, reportLevel))
                        {
                            storvalHasErrors = true;
                            result.State = ResultState.Error;
                            storStateVal.addValue("storState", ResultState.Error);
                            st.AppendLine("---ERROR: Storage health is " + storageHealth);
                        }
                        else
                        {
                            storStateVal.addValue("storState", ResultState.Ok);
                            st.AppendLine("---OK: Storage health is " + storageHealth);
                        }
                        storStateVal.addValue("storStateStr", storageHealth);

                        // A storage counts as successful only if neither its rollup nor its health
                        // was flagged.
                        if(!storvalHasErrors)
                        {
                            storageCntSucc++;
                        }

                        storStateVal.addValue("name", storageName);
                        storStateVal.addValue("id", storageID);
                        storageCollect.Add(storStateVal);

                        JArray controllers = new JArray();

                        try
                        {
                            // Same pattern as Members: a missing list becomes empty, and a
                            // non-array value is swallowed, leaving the empty array.
                            controllers = (JArray)jsonStrSingleStor["StorageControllers"] ?? new JArray();
                        }
                        catch (Exception ex)
                        {

                        }

                        if (controllers.Count > 0)
                        {
                            st.AppendLine("");
                            st.AppendLine("Controllers for storage " + storageID);
                            st.AppendLine("-------------------------------------");

                            // curCtrlCount counts only controllers that are not skipped, and it
                            // supplies the fallback id when MemberId is missing.
                            int curCtrlCount = 0;
                            foreach (JObject ctrl in controllers)
                            {
                                ResultValue ctrlVal = new ResultValue();

                                string ctrlSerial = string.Empty;
                                try
                                {
                                    ctrlSerial = ((JValue)ctrl["SerialNumber"]).Value.ToString();
                                } catch (Exception e)
                                {

                                }

                                string name = string.Empty;
                                try
                                {
                                    // If Name is missing, Model is used; if both are missing, the
                                    // name stays empty.
                                    name = ((JValue)ctrl["Name"]).Value.ToString();
                                }
                                catch (Exception e)
                                {
                                    try
                                    {
                                        name = ((JValue)ctrl["Model"]).Value.ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Debug("Name and Model not found for controller " + getJsonStringValue(ctrl, "MemberId"));
                                    }
                                }

                                // A controller named exactly "OS" is skipped before any counting.
                                // It gets no report line, no success count, no entry, and no
                                // curCtrlCount increment.
                                if (name == "OS")
                                {
                                    continue;
                                }

                                string memberId = string.Empty;
                                try
                                {
                                    memberId = ((JValue)ctrl["MemberId"]).Value.ToString();
                                } catch (Exception e)
                                {
                                    // Example: if the first two non-OS controllers both lack
                                    // MemberId, they get the ids "0" and "1".
                                    memberId = curCtrlCount.ToString();
                                }
                                curCtrlCount++;

                                // A missing Status object or Health gives an empty string, which
                                // isStateReportedIsError treats as OK. A controller with no health
                                // therefore passes.
                                string ctrlStr = getJsonStringValue(ctrl["Status"] as JObject, "Health");

                                st.AppendLine("---INFO: Name is " + name);
                                st.AppendLine("---INFO: Serial is " + ctrlSerial);

                                // Unlike storages, a controller's success counter is bumped
                                // directly in the OK branch.
                                if (isStateReportedIsError(ctrlStr, reportLevel))
                                {
                                    result.State = ResultState.Error;
                                    ctrlVal.addValue("ctrlState", ResultState.Error);
                                    st.AppendLine("-----ERROR: Controller health is " + ctrlStr);
                                }
                                else
                                {
                                    ctrlCntSucc++;
                                    ctrlVal.addValue("ctrlState", ResultState.Ok);
                                    st.AppendLine("-----OK: Controller health is " + ctrlStr);
                                }

                                ctrlVal.addValue("name", name);
                                ctrlVal.addValue("id", memberId);
                                ctrlVal.addValue("storage", storageID);
                                ctrlVal.addValue("serial", ctrlSerial);
                                ctrlVal.addValue("ctrlStateStr", ctrlStr);
                                ctrlCollect.Add(ctrlVal);
                            }
                        }

                        JArray drives = new JArray();

                        try
                        {
                            // Drives appear in the storage document only as link objects; their
                            // details come from one request per drive below.
                            drives = (JArray)jsonStrSingleStor["Drives"] ?? new JArray();
                        }
                        catch (Exception ex)
                        {

                        }

                        if (drives.Count > 0)
                        {
                            st.AppendLine("");
                            st.AppendLine("Drives for storage " + storageID);
                            st.AppendLine("-------------------------------------");

                            foreach (JObject drive in drives)
                            {
                                string driveLink = getJsonStringValue(drive, "@odata.id");

                                // A failing drive request or parse goes to the outer catch and
                                // ends the whole check.
                                JObject jsonStrSingleDrv = JObject.Parse(executeWebRequest(ip, username, password, driveLink));

                                ResultValue drvVal = new ResultValue(ResultState.Info);

                                string partNo = getJsonStringValue(jsonStrSingleDrv, "PartNumber");
                                // The report's "name" comes from the drive's Id, while its Name is
                                // kept separately as drvName.
                                string name = getJsonStringValue(jsonStrSingleDrv, "Id");
                                // As with controllers, a drive with no Status.Health yields an
                                // empty string and is counted as OK.
                                string alarmState = getJsonStringValue(jsonStrSingleDrv["Status"] as JObject, "Health");

                                string drvName = getJsonStringValue(jsonStrSingleDrv, "Name");

                                st.AppendLine("---INFO: Name is " + name);
                                st.AppendLine("---INFO: PartNo is " + partNo);
                                st.AppendLine("---INFO: Name is " + drvName);

                                if (isStateReportedIsError(alarmState, reportLevel))
                                {
                                    result.State = ResultState.Error;
                                    drvVal.addValue("drvState", ResultState.Error);
                                    st.AppendLine("-----ERROR: Overall health is " + alarmState);
                                }
                                else
                                {
                                    drvCntSucc++;
                                    drvVal.addValue("drvState", ResultState.Ok);
                                    st.AppendLine("-----OK: Overall health is " + alarmState);
                                }

                                drvVal.addValue("name", name);
                                drvVal.addValue("storage", storageID);
                                drvVal.addValue("drvPartNo", partNo);
                                drvVal.addValue("drvName", drvName);
                                drvVal.addValue("drvStateStr", alarmState);
                                drvCollect.Add(drvVal);
                            }
                        }

                        JArray volumes = new JArray();

                        try
                        {
                            // Volumes is an object that links to a separate collection. Any
                            // failure reading the link, requesting it or parsing it is swallowed,
                            // and this storage is treated as having no volumes.
                            string volUrl = getJsonStringValue(jsonStrSingleStor["Volumes"] as JObject, "@odata.id");
                            string volumeRaw = executeWebRequest(ip, username, password, volUrl);
                            JObject jsonStrVolumes = JObject.Parse(volumeRaw);
                            log4.Debug("volumeRaw inhalt: " + volumeRaw);
                            // As with Members above, a null Members gives an empty list, and a
                            // non-array value throws into the empty catch.
                            volumes = (JArray)jsonStrVolumes["Members"] ?? new JArray();
                        }
                        catch (Exception ex)
                        {

                        }

                        if (volumes.Count > 0)
                        {
                            st.AppendLine("");
                            st.AppendLine("Volumes for storage " + storageID);
                            st.AppendLine("-------------------------------------");

                            foreach (JObject vol in volumes)
                            {
                                string volumeLink = getJsonStringValue(vol, "@odata.id");

                                // Unlike the volume collection request, a failure on a single
                                // volume document is not caught here and aborts the check through
                                // the outer catch.
                                JObject jsonStrSingleVol = JObject.Parse(executeWebRequest(ip, username, password, volumeLink));

                                string volName = getJsonStringValue(jsonStrSingleVol, "Name");
                                // An empty health string counts as OK here, as it does for
                                // controllers and drives.
                                string volAlarmState = getJsonStringValue(jsonStrSingleVol["Status"] as JObject, "Health");

                                st.AppendLine("---INFO: Name is " + volName);
                                
                                ResultValue volVal = new ResultValue();
                                if (isStateReportedIsError(volAlarmState, reportLevel))
                                {
                                    result.State = ResultState.Error;
                                    volVal.addValue("drvState", ResultState.Error);

                                    st.AppendLine("-----ERROR: Overall health is " + volAlarmState);
                                }
                                else
                                {
                                    volCntSucc++;
                                    volVal.addValue("drvState", ResultState.Ok);
                                    st.AppendLine("-----OK: Overall health is " + volAlarmState);
                                }

                                volVal.addValue("name", volName);
                                volVal.addValue("storage", storageID);
                                volVal.addValue("volStateStr", volAlarmState);
                                volCollect.Add(volVal);
                            }
                        }
                    }

                   // Category summaries run only for categories with at least one item. Example:
                   // three drives with two successes give diskInfo the Error state, succCnt 2, and
                   // the overall result Error.
                   if(storageCollect.Count > 0)
                    {
                        ResultValue storOVVal = null;
                        if (storageCntSucc != storageCollect.Count)
                        {
                            result.State = ResultState.Error;
                            storOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            storOVVal = new ResultValue(ResultState.Ok);
                        }

                        storOVVal.addValue("succCnt", storageCntSucc);
                        // Every collected item is added under the same "items" key, one call per
                        // item, in collection order.
                        storageCollect.ForEach(item => storOVVal.addValue("items", item));
                        result.addValue("storInfo", storOVVal);
                    }

                    if (ctrlCollect.Count > 0)
                    {
                        ResultValue ctrlOVVal = null;
                        if (ctrlCntSucc != ctrlCollect.Count)
                        {
                            result.State = ResultState.Error;
                            ctrlOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            ctrlOVVal = new ResultValue(ResultState.Ok);
                        }

                        ctrlOVVal.addValue("succCnt", ctrlCntSucc);
                        // Skipped "OS" controllers never reach ctrlCollect, so they affect neither
                        // the count nor the summary state.
                        ctrlCollect.ForEach(item => ctrlOVVal.addValue("items", item));
                        result.addValue("ctrlInfo", ctrlOVVal);
                    }

                    if (drvCollect.Count > 0)
                    {
                        ResultValue diskOVVal = null;
                        if (drvCntSucc != drvCollect.Count)
                        {
                            result.State = ResultState.Error;
                            diskOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            diskOVVal = new ResultValue(ResultState.Ok);
                        }

                        diskOVVal.addValue("succCnt", drvCntSucc);
                        drvCollect.ForEach(item => diskOVVal.addValue("items", item));
                        result.addValue("diskInfo", diskOVVal);
                    }

                    if (volCollect.Count > 0)
                    {
                        ResultValue volOVVal = null;
                        if (volCntSucc != volCollect.Count)
                        {
                            result.State = ResultState.Error;
                            volOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            volOVVal = new ResultValue(ResultState.Ok);
                        }

                        volOVVal.addValue("succCnt", volCntSucc);
                        volCollect.ForEach(item => volOVVal.addValue("items", item));
                        result.addValue("volInfo", volOVVal);
                    }
                }
            }
            catch(Exception ex)
            {
                // This catch also covers JSON parse errors and the WebException that GetResponse
                // throws for an HTTP error status. The partial report text is kept and this error
                // line is appended.
                log4.Error("Lenovo XClarity RAID execute", ex);
                st.AppendLine("--ERROR: An unknown error occured during the execution of our Lenovo XClarity RAID check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }

            // Set on both the normal and the exception path, so the message always holds the
            // report text built so far.
            result.Message = st.ToString();
            return result;
        }

        /// <summary>
        /// Returns an empty string for a null object, a missing key, a non-scalar token such as an
        /// object or array, or a JSON null. Otherwise it returns the value's ToString, so a number
        /// 5 becomes "5". It never returns null, which callers rely on when passing the result to
        /// isStateReportedIsError.
        /// </summary>
        private string getJsonStringValue(JObject jsonObject, string key)
        {
            if(jsonObject == null)
            {
                return string.Empty;
            }

            JToken token = jsonObject[key];
            if(token == null)
            {
                return string.Empty;
            }

            JValue val = token as JValue;
            if (val == null)
            {
                return string.Empty;
            }

            if (val.Value != null)
            {
                return val.Value.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// The state is compared case-insensitively, but reportLevel must equal "Warning" exactly.
        /// Critical and N/A are errors at every level. "OK", an empty string and any other text are
        /// not errors. Example: "WARNING" with reportLevel "warning" is not an error, because the
        /// level comparison is case-sensitive.
        /// </summary>
        private bool isStateReportedIsError(string state, string reportLevel)
        {
            bool reportAsErr = false;
            switch (state.ToLower()) {
                case "warning":
                    if (reportLevel == "Warning")
                    {
                        reportAsErr = true;
                    }
                    break;
                case "critical":
                    reportAsErr = true;
                    break;
                case "n/a":
                    reportAsErr = true;
                    break;
            }

            return reportAsErr;
        }

        private string executeWebRequest(string ip, string username, string password, string getURL)
        {
            string response = string.Empty;

            // ServicePointManager is process-wide, so this protocol setting is reapplied on every
            // request and applies to other HTTP calls in the process as well.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            string url = string.Format(LENOVO_BASE_URL, ip) + getURL;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Headers.Add("ContentType", "application/json");
            request.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => true;

            request.AllowAutoRedirect = true;

            // The Basic header is built by hand from "username:password" in UTF-8 and Base64, so
            // credentials go out on the first request without waiting for a challenge. The
            // credential cache below covers the same URL.
            string enc_password = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password));
            request.Headers.Add("Authorization", "Basic " + enc_password);

            var creds = new NetworkCredential(username, password);
            var credCache = new CredentialCache { { new Uri(url), "Basic", creds } };

            request.PreAuthenticate = true;
            request.Credentials = credCache;

            // GetResponse throws a WebException for error status codes and connection failures.
            // This method does not catch it, so the caller decides whether it is fatal.
            using (var httpResponse = (HttpWebResponse)request.GetResponse())
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                response = streamReader.ReadToEnd();
            }

            // The full response body is logged at debug level along with the requested path.
            log4.Debug("JSON for request " + getURL + ": " + response);
            return response;
        }
    }
 }
