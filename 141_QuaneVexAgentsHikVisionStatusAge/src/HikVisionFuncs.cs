/*
 * Polls one device over HTTP at its /ISAPI paths and turns the answers into a Result with a text
 * report, a CPU measurement and keyed ResultValue entries. getHikVisionStatus drives everything.
 * It first finds a working authentication scheme by reading device info with Basic credentials,
 * then with Digest, and records which one worked in digestRequired. Every later status, storage,
 * SMART and log-search request then uses the matching overload of the HTTP helpers. Basic helpers
 * build HttpWebRequest objects that share one cookie container, while Digest helpers go through
 * DigestHttpWebRequest. Storage and event checks run only while the Result's State is still OK
 * after the device section.
 */
namespace QuaneVex.Agents.HikVisionStatusAgent
{
    using log4net;
    using QuaneVex.DataTypes.Agents;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// An instance keeps no state between calls except the cookie container, so all Basic requests
    /// made through one instance share cookies. The two sleep intervals are static and shared by
    /// every instance.
    /// </summary>
    public class HikVisionFuncs
    {
        /// <summary>
        /// The logger is looked up under the agent's type rather than this class, so these debug
        /// messages appear under that logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HikVisionStatusAgent));
        /// <summary>
        /// Attached to every request built by the two-argument constructBasicWebRequest, so cookies
        /// a device sets in one response go out with later Basic requests from the same instance.
        /// The three-argument Digest overload does not attach it.
        /// </summary>
        private CookieContainer cookie = new CookieContainer();
        /// <summary>
        /// Public, static and writable: 5000 ms paused after each successful device-info or
        /// device-status read. Changing it affects all instances at once, including any checks
        /// already running.
        /// </summary>
        public static int SLEEPTIME_SHORT = 5 * 1000;
        /// <summary>
        /// 10000 ms paused before the second round of device-info attempts and before retrying a
        /// failed storage or event fetch. The Digest event retry in getHikVisionStatus uses a
        /// literal 10000 instead, so it does not follow changes to this field.
        /// </summary>
        public static int SLEEPTIME_LONG = 10 * 1000;

        /// <summary>
        /// Runs the whole check against one host and fills the result the caller passes in. It sets
        /// MeasurementValues, adds ResultValue entries under keys such as devInfo, storInfo,
        /// excpEvt and infoEvt, and finishes by overwriting Message with the report text before
        /// returning the same object. minFreeSpace is a percentage threshold, where -1 turns it
        /// off. eventTimeAlertHours sets the log-search window for informational events.
        /// checkAllFull lets disks that are only full pass, as traced in the storage summary. State
        /// is only ever lowered to Error here and never set to OK.
        /// </summary>
        public Result getHikVisionStatus(string ip, string username, string password, int minFreeSpace, int eventTimeAlertHours, bool checkAllFull, Result result)
        {
            var sb = new StringBuilder();
            sb.AppendLine("HIKVision Status Overview");
            sb.AppendLine("-----------------------------------------------");

            // Computed once up front. The same Base64 "user:password" token is reused for every
            // Basic request in the device, storage and event sections.
            var authInfo = getBasicAuthenticationString(username, password);

            // The Percent unit fits the only measurement set below, the CPU usage. Any
            // MeasurementValues the caller had already placed on the result is replaced.
            result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.Percent);

            // Chooses the overload used by every later request. It becomes true only when a Digest
            // device-info read succeeded after the Basic read of the same round failed.
            var digestRequired = false;

            try
            {
                // Both start null. getDeviceStandard and getDeviceDigest each make two attempts
                // and return null instead of throwing, so null is the only failure signal the
                // cascade below checks.
                HikDeviceInfo devInfo = null;
                HikDeviceStatus devStatus = null;

                /*DEVICE INFO*/

                //STANDARD
                devInfo = getDeviceStandard(ip, authInfo);

                //DIGEST
                if (devInfo == null)
                {
                    devInfo = getDeviceDigest(ip, username, password);
                    if (devInfo != null)
                    {
                        // Set only on a Digest success. When the Basic read of a round succeeds,
                        // the Digest read is skipped and the flag stays false.
                        digestRequired = true;
                    }
                }

                //STANDARD M2
                if (devInfo == null)
                {
                    log4.Debug("do retry again cause no devInfo found");
                    // Second round after a 10 s pause, repeating the Basic-then-Digest order. A
                    // host that never answers costs eight device-info requests (two per helper,
                    // four helper calls) plus this pause before the check gives up.
                    System.Threading.Thread.Sleep(SLEEPTIME_LONG);
                    devInfo = getDeviceStandard(ip, authInfo);
                }

                //DIGEST M2
                if (devInfo == null)
                {
                    devInfo = getDeviceDigest(ip, username, password);
                    if (devInfo != null)
                    {
                        digestRequired = true;
                    }
                }

                //FAIL FAIL FAIL
                if (devInfo == null)
                {
                    log4.Debug("Nothing works, give up and throw ahead.");
                    // The flag is cleared before throwing. The exception is handled by the
                    // HikVisionConnectionException catch below, which sets State to Error, so the
                    // storage and event sections are skipped for this host.
                    digestRequired = false;
                    throw new HikVisionConnectionException("Authentication was not possible");
                }




                /*DEVICE STATUS*/
                var isStatusp = false;
                // Device status is optional. There are two attempts using the scheme chosen above.
                // If both fail, the check continues with isStatusp false, which leaves uptime and
                // CPU out of the report, the devInfo value and the measurements.
                if (!digestRequired)
                {

                    try
                    {
                        // On success this pauses 5 s before the next request. The second attempt
                        // in the catch follows immediately, without any pause.
                        devStatus = this.getDeviceStatus(@"http://" + ip + "/ISAPI/System/status", authInfo);
                        isStatusp = true;

                        System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            devStatus = this.getDeviceStatus(@"http://" + ip + "/ISAPI/System/status", authInfo);
                            isStatusp = true;

                            System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                        }
                        catch (Exception)
                        {
                            // A second failure is only logged. devStatus stays null, and every
                            // later read of it is guarded by isStatusp.
                            log4.Debug("Devicestatus not available! (standard auth)");
                        }
                    }
                }
                else
                {
                    try
                    {
                        // Same two-attempt pattern through the Digest overload, which takes the
                        // raw username and password instead of the Base64 token.
                        devStatus = this.getDeviceStatus(@"http://" + ip + "/ISAPI/System/status", username, password);
                        isStatusp = true;

                        System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                    }
                    catch (Exception)
                    {
                        try
                        {
                            devStatus = this.getDeviceStatus(@"http://" + ip + "/ISAPI/System/status", username, password);
                            isStatusp = true;

                            System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                        }
                        catch (Exception)
                        {
                            log4.Debug("Devicestatus not available! (digest auth)");
                        }
                    }
                }

                // devInfo cannot be null here, because the cascade above throws when every attempt
                // failed.
                sb.AppendLine("--Name: " + devInfo.Name);
                sb.AppendLine("--Model: " + devInfo.Model + "( " + devInfo.FirmwareVersion + ")");
                if (isStatusp)
                {
                    // Uptime is shown in days rounded to one decimal. For example, a TotalDays of
                    // 3.46 prints as "3.5 days", and the same rounded number is stored under
                    // uptime below.
                    sb.AppendLine("--Uptime: " + Math.Round(devStatus.UpTimeDate.TotalDays, 1).ToString() + " days");
                    sb.AppendLine("--CPU Usage: " + devStatus.CpuUsage.ToString() + "%");
                }


                // The device facts are collected in a value created with state NotAvailable,
                // unlike the OK or Error states used by the check values further down.
                var devInfoVal = new ResultValue(DataTypes.Agents.ResultState.NotAvailable);
                devInfoVal.addValue("name", devInfo.Name);
                devInfoVal.addValue("model", devInfo.Model);
                devInfoVal.addValue("firmVers", devInfo.FirmwareVersion);
                if (isStatusp)
                {
                    devInfoVal.addValue("uptime", Math.Round(devStatus.UpTimeDate.TotalDays, 1));
                    devInfoVal.addValue("cpuUsage", devStatus.CpuUsage);

                    // This is the only measurement the method records. When the status read
                    // failed, MeasurementValues is left with no value set here.
                    result.MeasurementValues.setValue("CPU Usage", devStatus.CpuUsage);
                }

                /*OVERVIEWRES*/
                result.addValue("devInfo", devInfoVal);
            }
            catch (WebException webex)
            {
                // WebExceptions that escape the device section are sorted by response: 401 adds
                // permErr, 500 adds noHik, any other code adds weberr with the code text, and no
                // response at all adds unknownInitErr. Every branch sets State to Error, which
                // also skips the storage and event sections.
                log4.Debug("WebException caught, Part #1: ", webex);

                if (webex.Response != null)
                {
                    if (((HttpWebResponse)webex.Response).StatusCode ==
                        HttpStatusCode.Unauthorized)
                    {
                        //401
                        result.addValue("permErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                        result.State = DataTypes.Agents.ResultState.Error;
                        sb.AppendLine("--ERROR: Unauthorized! Please check your credentials.");
                    }
                    else if (((HttpWebResponse)webex.Response).StatusCode == HttpStatusCode.InternalServerError)
                    {
                        //500
                        sb.AppendLine("--ERROR: Please make sure that your host is an HikVision camera!");
                        result.State = DataTypes.Agents.ResultState.Error;
                        result.addValue("noHik", new ResultValue(DataTypes.Agents.ResultState.Error));
                    }
                    else
                    {
                        var weberrVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                        result.State = DataTypes.Agents.ResultState.Error;

                        // code falls back to "Unknown response" if reading the status code throws,
                        // for example when the response cannot be cast to HttpWebResponse.
                        string code = string.Empty;
                        string msg = string.Empty;
                        try
                        {
                            code = ((HttpWebResponse)webex.Response).StatusCode.ToString();
                            log4.Debug("WebException: " + ((HttpWebResponse)webex.Response).StatusCode.ToString());
                        }
                        catch
                        {
                            code = "Unknown response";
                        }

                        if (code.Contains("400")) msg = "Bad Request";
                        else if (code.Contains("401")) msg = "Unauthorized";
                        else if (code.Contains("403")) msg = "Forbidden";
                        else if (code.Contains("404")) msg = "Not Found";
                        else if (code.Contains("408")) msg = "Request Time-out";
                        else if (code.Contains("429")) msg = "Too Many Requests";
                        else if (code.Contains("500")) msg = "Internal Server Error";
                        else if (code.Contains("502")) msg = "Bad Gateway";

                        weberrVal.addValue("code", code);
                        // msg is added only when one of the checks above matched. Otherwise the
                        // weberr value carries just the code.
                        if (!string.IsNullOrEmpty(msg))
                        {
                            weberrVal.addValue("msg", msg);
                        }

                        sb.AppendLine("--ERROR: Could not read data. Responsecode: " + code);
                        result.addValue("weberr", weberrVal);
                    }
                }
                else
                {
                    sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                    log4.Debug("Unknown error during init: ", webex);
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                }
            }
            catch (HikVisionConnectionException hikex)
            {
                // Builds one report line per authentication scheme from the exception's inner
                // exceptions. Each line gets the HTTP status name when the inner exception is a
                // WebException with an HTTP response, and its message when reading that status
                // throws. In any other case, including null, the defaults stay: an empty Base
                // entry and "-not supported-" for Digest.
                string baseStr = string.Empty;
                string digStr = "-not supported-";
                if (hikex.baseAuthEx is WebException)
                {
                    WebException we = hikex.baseAuthEx as WebException;
                    try
                    {
                        baseStr = ((HttpWebResponse)we.Response).StatusCode.ToString();
                    }
                    catch
                    {
                        baseStr = hikex.baseAuthEx.Message;
                    }
                }

                if (hikex.digestAuthEx is WebException)
                {
                    WebException we = hikex.digestAuthEx as WebException;
                    try
                    {
                        digStr = ((HttpWebResponse)we.Response).StatusCode.ToString();
                    }
                    catch
                    {
                        digStr = hikex.digestAuthEx.Message;
                    }
                }

                log4.Debug("Hikvision initial exception:");
                log4.Debug("Base: " + baseStr);
                log4.Debug("Digest: " + digStr);

                sb.AppendLine("Could not receive API information. Following errors are reported: ");
                sb.AppendLine("Base: " + baseStr);
                sb.AppendLine("Digest: " + digStr);
                // Setting Error here is what stops the storage and event sections, because both
                // run only while State is OK.
                result.State = DataTypes.Agents.ResultState.Error;

                var errVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                errVal.addValue("baseErr", baseStr);
                errVal.addValue("digestErr", digStr);

                // The two scheme texts travel together in one hikvisErr value as baseErr and
                // digestErr, so a consumer can show both failures side by side.
                result.addValue("hikvisErr", errVal);
            }
            catch (Exception ex)
            {
                // Any other exception from the device section lands here with the same
                // unknownInitErr key as the no-response WebException case, so the two cannot be
                // told apart in the result.
                log4.Debug("HikVision, getDeviceInfo/getDeviceStatus, error", ex);
                sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
            }


            // Storage and events are checked only when nothing above lowered State. A result that
            // arrives with any other State skips both and returns with the device report alone.
            if (result.State == DataTypes.Agents.ResultState.OK)
            {
                // storage overview
                {
                    sb.AppendLine();
                    sb.AppendLine("Storage Overview");
                    sb.AppendLine("-------------------------------------------");
                    try
                    {
                        HikStorage storage = null;
                        try
                        {
                            // Storage is read with whichever scheme the device-info read succeeded
                            // with. Each branch tries once, waits 10 s, tries again, and rethrows
                            // the second failure to the handlers just below.
                            if (!digestRequired)
                            {
                                try
                                {
                                    storage = this.getStorageStatus(ip, authInfo);
                                }
                                catch
                                {
                                    // The bare catch retries on any exception, not only web
                                    // errors, after logging and sleeping SLEEPTIME_LONG.
                                    log4.Debug("Could not get any data. Taking a nap... (storage, std)");
                                    System.Threading.Thread.Sleep(SLEEPTIME_LONG);
                                    try
                                    {
                                        storage = this.getStorageStatus(ip, authInfo);
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Debug("Could not get any data again after second try.(storage, std)", e);
                                        throw e;
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    storage = this.getStorageStatus(ip, username, password);
                                }
                                catch
                                {
                                    log4.Debug("Could not get any data. Taking a nap... (storage, dig)");
                                    System.Threading.Thread.Sleep(SLEEPTIME_LONG);
                                    try
                                    {
                                        storage = this.getStorageStatus(ip, username, password);
                                    }
                                    catch (Exception e)
                                    {
                                        log4.Debug("Could not get any data again after second try. (storage, dig)", e);
                                        throw e;
                                    }
                                }
                            }
                        }
                        catch (WebException webex)
                        {
                            // Same response-code mapping as the device section, except that the
                            // weberr entry here carries only the code, with no msg text.
                            log4.Debug("WebException caught, Part #2: ", webex);
                            if (webex.Response != null)
                            {
                                if (((HttpWebResponse)webex.Response).StatusCode ==
                                    HttpStatusCode.Unauthorized)
                                {
                                    //401
                                    result.addValue("permErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                                    result.State = DataTypes.Agents.ResultState.Error;
                                    sb.AppendLine("--ERROR: Unauthorized! Please check your credentials.");
                                }
                                else if (((HttpWebResponse)webex.Response).StatusCode == HttpStatusCode.InternalServerError)
                                {
                                    //500
                                    sb.AppendLine("--ERROR: Please make sure that your host is an HikVision camera!");
                                    result.State = DataTypes.Agents.ResultState.Error;
                                    result.addValue("noHik", new ResultValue(DataTypes.Agents.ResultState.Error));
                                }
                                else
                                {
                                    var weberrVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                                    result.State = DataTypes.Agents.ResultState.Error;

                                    string code = string.Empty;
                                    try
                                    {
                                        code = ((HttpWebResponse)webex.Response).StatusCode.ToString();
                                    }
                                    catch
                                    {
                                        code = "Unknown response";
                                    }

                                    weberrVal.addValue("code", code);

                                    sb.AppendLine("--ERROR: Could not read data. Responsecode: " + code);
                                    result.addValue("weberr", weberrVal);
                                }
                            }
                            else
                            {
                                sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                                result.State = DataTypes.Agents.ResultState.Error;
                                result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Non-web failures of the storage fetch are recorded as
                            // unknownInitErr, the same key the device section uses for its unknown
                            // failures.
                            log4.Debug("HikVision, getStorageStatus, error", ex);
                            sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                            result.State = DataTypes.Agents.ResultState.Error;
                            result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                        }


                        // A device with zero storages is reported as NotAvailable under
                        // noStorAvail and does not change State.
                        if (storage.Storages.Count == 0)
                        {
                            sb.AppendLine("--INFO: No storage data available!");
                            result.addValue("noStorAvail", new ResultValue(ResultState.NotAvailable));
                        }
                        else
                        {
                            // items receives every storage's value. errItems receives only disks
                            // whose single failure is low free space, and it holds references to
                            // the same objects, so spaceState values added through errItems later
                            // also appear in items.
                            List<ResultValue> items = new List<ResultValue>();
                            List<ResultValue> errItems = new List<ResultValue>();

                            // Counts disks that passed everything: status, SMART and free space,
                            // or passed status and SMART while the space check was turned off.
                            var successCounter = 0;

                            foreach (var entry in storage.Storages)
                            {
                                ResultValue stor = null;

                                var isErr = false;

                                // A disk passes this test when its status is exactly "ok" or,
                                // ignoring case and surrounding spaces, "idle". For example, "
                                // Idle" passes while "OK" fails.
                                if (entry.Value.Status != "ok" && entry.Value.Status.ToLower().Trim() != "idle")
                                {
                                    isErr = true;
                                    stor = new ResultValue(DataTypes.Agents.ResultState.Error);
                                    // Status and SMART failures lower the overall State
                                    // immediately. Free-space failures below never do; they only
                                    // affect the storInfo summary value.
                                    result.State = DataTypes.Agents.ResultState.Error;
                                    sb.AppendLine("---ERROR: Storage " + entry.Value.Name + " (ID: " + entry.Value.Id.ToString() + ") status is: " + entry.Value.Status);
                                }
                                else
                                {
                                    stor = new ResultValue(DataTypes.Agents.ResultState.OK);
                                    sb.AppendLine("---OK: Storage " + entry.Value.Name + " (ID: " + entry.Value.Id.ToString() + ") status is: " + entry.Value.Status);
                                }

                                stor.addValue("id", entry.Value.Id);
                                stor.addValue("name", entry.Value.Name);
                                stor.addValue("ovState", entry.Value.Status);

                                // A blank StatusAll counts as no SMART data and is stored as
                                // NotAvailable with the text "N/A". Any non-blank value other than
                                // exactly "functional" is an error.
                                if (!string.IsNullOrEmpty(entry.Value.SmartRes.StatusAll.Trim()))
                                {
                                    if (entry.Value.SmartRes.StatusAll != "functional")
                                    {
                                        isErr = true;
                                        result.State = DataTypes.Agents.ResultState.Error;
                                        sb.AppendLine("-------ERROR: SMART status is " + entry.Value.SmartRes.StatusAll);
                                        stor.addValue("smartState", DataTypes.Agents.ResultState.Error);

                                        // Each SMART attribute whose status is not exactly "ok"
                                        // adds one errSmartVals value to this disk, carrying the
                                        // attribute id.
                                        foreach (HikStorageSMARTEntry smartEntry in entry.Value.SmartRes.SmartData)
                                        {
                                            if (smartEntry.Status != "ok")
                                            {
                                                sb.AppendLine("----------------ERROR: SMART Attribute with ID " + smartEntry.Id.ToString() + " has the status " + smartEntry.Status);
                                                var smartVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                                                smartVal.addValue("id", smartEntry.Id);
                                                smartVal.addValue("stateStr", smartVal.State);
                                                stor.addValue("errSmartVals", smartVal);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        sb.AppendLine("-------OK: SMART status is " + entry.Value.SmartRes.StatusAll);
                                        stor.addValue("smartState", DataTypes.Agents.ResultState.OK);
                                    }
                                    // The raw SMART text is kept next to smartState in both
                                    // outcomes, so a consumer sees the device's own wording as
                                    // well as the verdict.
                                    stor.addValue("smartStateStr", entry.Value.SmartRes.StatusAll);

                                }
                                else
                                {
                                    stor.addValue("smartState", DataTypes.Agents.ResultState.NotAvailable);
                                    stor.addValue("smartStateStr", "N/A");
                                }

                                // Free space as a percentage with one decimal. For example,
                                // FreeSpace 250000 of SpaceCapacity 1000000 gives 25.0. Both
                                // operands are cast to double, so a zero capacity yields Infinity
                                // or NaN rather than an exception, and neither of those compares
                                // below minFreeSpace.
                                var freeSpPerc = Math.Round((double)entry.Value.FreeSpace / (double)entry.Value.SpaceCapacity * 100, 1);
                                // With -1 the threshold is off. The disk then gets spaceState
                                // NotAvailable and cannot fail on space.
                                if (minFreeSpace != -1)
                                {
                                    if (freeSpPerc < minFreeSpace)
                                    {
                                        // A disk that already failed on status or SMART is not
                                        // added to errItems. Only full-but-otherwise-healthy disks
                                        // go there and get their spaceState later in the summary,
                                        // so a disk that failed earlier and is also full receives
                                        // no spaceState at all.
                                        if (!isErr)
                                        {
                                            errItems.Add(stor);
                                            isErr = true;
                                        }

                                        sb.AppendLine("---ERROR: Free space in Storage " + entry.Value.FreeSpace.ToString() + "MB (" + freeSpPerc.ToString() + " %");
                                    }
                                    else
                                    {
                                        sb.AppendLine("---OK: FreeStorageSpace " + entry.Value.FreeSpace.ToString() + "MB (" + freeSpPerc.ToString() + " %");
                                        stor.addValue("spaceState", DataTypes.Agents.ResultState.OK);
                                    }
                                }
                                else
                                {
                                    sb.AppendLine("---INFO: FreeStorageSpace " + entry.Value.FreeSpace.ToString() + "MB (" + freeSpPerc.ToString() + " %");
                                    stor.addValue("spaceState", ResultState.NotAvailable);
                                }

                                // The raw FreeSpace and SpaceCapacity figures are stored next to
                                // the percentage. The report text labels FreeSpace as MB.
                                stor.addValue("freeSpace", entry.Value.FreeSpace);
                                stor.addValue("freeSpacePerc", freeSpPerc);
                                stor.addValue("capacity", entry.Value.SpaceCapacity);

                                // isErr is true when any of status, SMART or space failed, so only
                                // fully clean disks raise successCounter.
                                if (!isErr)
                                {
                                    successCounter++;
                                }

                                items.Add(stor);
                            }


                            if (items.Count > 0)
                            {
                                ResultValue storOVVal = null;

                                // With checkAllFull, full disks are tolerated. The summary is OK
                                // when at least one disk is clean and every other disk failed on
                                // space alone. Example: three disks, two clean and one below
                                // minFreeSpace, give successCounter 2 and errItems 1, and 2 + 1 ==
                                // 3, so the summary is OK and the full disk's spaceState becomes
                                // NotAvailable. If one disk had a bad status instead, 2 + 0 != 3
                                // and the summary is Error.
                                if (checkAllFull)
                                {
                                    if (successCounter > 0 && successCounter + errItems.Count == items.Count)
                                    {
                                        storOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);

                                        errItems.ForEach(item =>
                                        {
                                            item.addValue("spaceState", ResultState.NotAvailable);
                                        });

                                    }
                                    else
                                    {
                                        storOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);

                                        errItems.ForEach(item =>
                                        {
                                            item.addValue("spaceState", DataTypes.Agents.ResultState.Error);
                                        });
                                    }
                                }
                                else
                                {
                                    // Without checkAllFull, the summary is OK only when every disk
                                    // is clean. Otherwise it is Error and the space-only failures
                                    // get spaceState Error.
                                    if (successCounter == items.Count)
                                    {
                                        storOVVal = new ResultValue(DataTypes.Agents.ResultState.OK);
                                    }
                                    else
                                    {
                                        storOVVal = new ResultValue(DataTypes.Agents.ResultState.Error);

                                        errItems.ForEach(item =>
                                        {
                                            item.addValue("spaceState", DataTypes.Agents.ResultState.Error);
                                        });
                                    }
                                }

                                // The summary carries the clean-disk count plus each per-disk
                                // value added under the items key, in the enumeration order of
                                // storage.Storages.
                                storOVVal.addValue("succCnt", successCounter);
                                items.ForEach(item =>
                                {
                                    storOVVal.addValue("items", item);
                                });

                                result.addValue("storInfo", storOVVal);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches anything thrown while building the per-disk values and the
                        // summary, records it as storageErr, and lowers State.
                        log4.Debug("HikVision, getStorageInfo, error", ex);
                        result.State = DataTypes.Agents.ResultState.Error;
                        result.addValue("storageErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                        sb.AppendLine("--ERROR: storage data could not be retrieved!");
                    }

                }

                // Event Exception
                try
                {
                    sb.AppendLine();
                    sb.AppendLine("Exception Event Overview (24 hours)");
                    sb.AppendLine("-------------------------------------------");
                    HikEventData evData = null;
                    // evData starts as an empty object, so the code after the fetch still has an
                    // object to read when both fetch attempts fail and the handlers swallow the
                    // exception.
                    evData = new HikEventData();

                    // stop records that both fetch attempts failed. It only suppresses the "no
                    // exception events" OK line, because the handlers below have already reported
                    // the failure.
                    var stop = false;
                    try
                    {
                        // Each branch makes one call, pauses 10 s, makes a second call, and on a
                        // second failure sets stop and rethrows into the handlers of this same
                        // try. Execution then continues with evData still holding the empty object
                        // from above.
                        if (!digestRequired)
                        {
                            try
                            {
                                evData = this.getEventData(ip, authInfo, eventTimeAlertHours);
                            }
                            catch (Exception)
                            {
                                log4.Debug("Could not get any data. Taking a nap... (events, std)");
                                System.Threading.Thread.Sleep(SLEEPTIME_LONG);
                                try
                                {
                                    evData = this.getEventData(ip, authInfo, eventTimeAlertHours);
                                }
                                catch (Exception e)
                                {
                                    log4.Debug("Could not get any data again after second try. (events, std)", e);
                                    stop = true;
                                    throw e;
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                evData = this.getEventData(ip, username, password, eventTimeAlertHours);
                            }
                            catch (Exception)
                            {
                                log4.Debug("Could not get any data. Taking a nap... (events)");
                                System.Threading.Thread.Sleep(10000);
                                try
                                {
                                    evData = this.getEventData(ip, username, password, eventTimeAlertHours);
                                }
                                catch (Exception e)
                                {
                                    log4.Debug("Could not get any data again after second try. (events)", e);
                                    stop = true;
                                    throw e;
                                }
                            }
                        }
                    }
                    catch (WebException webex)
                    {
                        // Same response-code mapping as the storage section; weberr again carries
                        // only the code.
                        log4.Debug("WebException caught, Part #3: ", webex);
                        if (webex.Response != null)
                        {
                            if (((HttpWebResponse)webex.Response).StatusCode ==
                                HttpStatusCode.Unauthorized)
                            {
                                //401
                                result.addValue("permErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                                result.State = DataTypes.Agents.ResultState.Error;
                                sb.AppendLine("--ERROR: Unauthorized! Please check your credentials.");
                            }
                            else if (((HttpWebResponse)webex.Response).StatusCode == HttpStatusCode.InternalServerError)
                            {
                                //500
                                sb.AppendLine("--ERROR: Please make sure that your host is an HikVision camera!");
                                result.State = DataTypes.Agents.ResultState.Error;
                                result.addValue("noHik", new ResultValue(DataTypes.Agents.ResultState.Error));
                            }
                            else
                            {
                                var weberrVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                                result.State = DataTypes.Agents.ResultState.Error;

                                string code = string.Empty;
                                try
                                {
                                    code = ((HttpWebResponse)webex.Response).StatusCode.ToString();
                                }
                                catch
                                {
                                    code = "Unknown response";
                                }

                                sb.AppendLine("--ERROR: Could not read data. Responsecode: " + code);

                                weberrVal.addValue("code", code);
                                result.addValue("weberr", weberrVal);
                            }
                        }
                        else
                        {
                            sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                            result.State = DataTypes.Agents.ResultState.Error;
                            result.addValue("unknownInitErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Debug("HikVision, getEventData, error", ex);
                        sb.AppendLine("An unknown error has occured in during the initialisation of our HikVision check!");
                        result.State = DataTypes.Agents.ResultState.Error;
                        // Non-web failures of the event fetch are stored under evtErr. The storage
                        // section used unknownInitErr for the same kind of case.
                        result.addValue("evtErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                    }


                    // Any exception-log entry at all lowers State to Error. Each entry becomes its
                    // own excpEvt value, and channel, user and ip are added to both the report and
                    // the value only when they are non-empty.
                    if (evData.ExceptionEvents.Count > 0)
                    {
                        result.State = DataTypes.Agents.ResultState.Error;

                        foreach (var entry in evData.ExceptionEvents)
                        {
                            sb.AppendLine("--Name: " + entry.TranslatedName + " occured at " + entry.Date.ToString());

                            var excBaseVal = new ResultValue(DataTypes.Agents.ResultState.Error);
                            if (!string.IsNullOrEmpty(entry.LocalId))
                            {
                                sb.AppendLine("-----Channel Nr: " + entry.LocalId);
                                excBaseVal.addValue("channel", entry.LocalId);
                            }

                            if (!string.IsNullOrEmpty(entry.Username))
                            {
                                sb.AppendLine("-----User: " + entry.Username);
                                excBaseVal.addValue("user", entry.Username);
                            }

                            if (!string.IsNullOrEmpty(entry.IpAddress))
                            {
                                sb.AppendLine("-----IP: " + entry.IpAddress);
                                excBaseVal.addValue("ip", entry.IpAddress);
                            }

                            excBaseVal.addValue("name", entry.TranslatedName);
                            excBaseVal.addValue("date", entry.Date.ToString());

                            result.addValue("excpEvt", excBaseVal);
                        }
                    }
                    else
                    {
                        // Without entries, the OK line and noExcpOcc are added only if the fetch
                        // did not end in a double failure.
                        if (!stop)
                        {
                            sb.AppendLine("--OK: no exception events occured in the last 24 hours");
                            result.addValue("noExcpOcc", new ResultValue(DataTypes.Agents.ResultState.OK));
                        }
                    }
                    // Informational entries are stored as infoEvt values with state NotAvailable
                    // and never change State. Unlike exception entries, they are not written into
                    // the report text.
                    if (evData.InformationalEvents.Count > 0)
                    {
                        foreach (var entry in evData.InformationalEvents)
                        {
                            var infoBaseVal = new ResultValue(DataTypes.Agents.ResultState.NotAvailable);
                            if (!string.IsNullOrEmpty(entry.LocalId))
                            {
                                infoBaseVal.addValue("channel", entry.LocalId);
                            }

                            if (!string.IsNullOrEmpty(entry.Username))
                            {
                                infoBaseVal.addValue("user", entry.Username);
                            }

                            if (!string.IsNullOrEmpty(entry.IpAddress))
                            {
                                infoBaseVal.addValue("ip", entry.IpAddress);
                            }

                            infoBaseVal.addValue("name", entry.TranslatedName);
                            infoBaseVal.addValue("date", entry.Date.ToString());

                            result.addValue("infoEvt", infoBaseVal);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures while reading evData or building its values, records evtErr
                    // and adds a report line.
                    log4.Debug("HikVision, eventData, error", ex);
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("evtErr", new ResultValue(DataTypes.Agents.ResultState.Error));
                    sb.AppendLine("--ERROR: event data could not be retrieved!");
                }
            }

            // Message is overwritten with the full report on every path that reaches this line,
            // including the error paths, because none of the handlers above returns early.
            result.Message = sb.ToString();
            return result;
        }

        #region HttpMethods

        // Basic Auth Method

        private HikDeviceInfo getDeviceInfo(string url, string authorizationData)
        {
            // Basic-auth GET of the device-info XML: the whole body is read into a string and
            // handed to HikDeviceInfo.parseXML. An HTTP error status surfaces as a WebException
            // from GetResponse, which getDeviceStandard catches and retries.
            var hik = new HikDeviceInfo();
            using (WebResponse response = this.constructBasicWebRequest(url, authorizationData).GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var xmlData = reader.ReadToEnd();
                        hik.parseXML(xmlData);
                    }
                }
            }

            return hik;
        }

        private HikDeviceStatus getDeviceStatus(string url, string authorizationData)
        {
            // Same read-and-parse pattern for the status document. Callers in getHikVisionStatus
            // catch its exceptions and retry once.
            var wrData = new HikDeviceStatus();
            using (WebResponse response = this.constructBasicWebRequest(url, authorizationData).GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var xmlData = reader.ReadToEnd();
                        wrData.parseXML(xmlData);
                    }
                }
            }

            return wrData;
        }


        private HikStorage getStorageStatus(string ip, string authorizationData)
        {
            // Reads the storage list first, then one SMART status document per storage key, all
            // with Basic auth. A failure of the list read is logged and rethrown by the outer
            // catch, while SMART failures are absorbed by the inner one.
            var wrData = new HikStorage();

            try
            {
                var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/storage", authorizationData);
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            var xmlData = reader.ReadToEnd();
                            // The raw storage XML is logged at debug level before parsing, which
                            // helps when parseXML finds fewer storages than expected.
                            log4.Debug("Storage info raw: " + xmlData);
                            wrData.parseXML(xmlData);
                        }
                    }
                }

                // Counts SMART failures across the whole loop, not consecutive ones, and stops
                // after the fifth. For example, with eight disks where the first five fail, disks
                // six to eight get no SMART request. A success in between does not reset the
                // count.
                int failCounter = 0;

                log4.Debug("storage.Storages.Count = " + wrData.Storages.Count.ToString());
                foreach (KeyValuePair<int, HikStorageItem> kv in wrData.Storages)
                {
                    // kv.Key, the storage's integer key, goes into the URL path of its SMART
                    // request, so the keys parsed from the list must match the device's disk
                    // numbering.
                    request = this.constructBasicWebRequest("http://" + ip + "/ISAPI/ContentMgmt/Storage/hdd/" + kv.Key.ToString() + "/SMARTTest/status", authorizationData);

                    try
                    {
                        using (WebResponse response = request.GetResponse())
                        {
                            using (Stream stream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    var xmlData = reader.ReadToEnd();
                                    wrData.parseSMARTXML(kv.Key, xmlData);
                                }
                            }
                        }
                    }
                    catch
                    {
                        failCounter++;
                        if (failCounter >= 5)
                        {
                            break;
                        }

                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error receiving storage information", ex);
                // throw; keeps the original stack trace while passing the failure to
                // getHikVisionStatus, which waits and retries once.
                throw;
            }

            return wrData;
        }

        private HikEventData getEventData(string ip, string authorizationData, int eventTimeAlertHours)
        {
            // Up to three attempts, each made of one POST for exception-log entries followed by
            // nine informational queries. Attempts one and two are identical. The third changes
            // only the first constructXML argument, and anything it throws leaves this method.
            var evtData = new HikEventData();

            try
            {
                var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/logSearch", authorizationData);
                // The exception search always covers the last day, from DateTime.Now minus one day
                // to now, with an empty second filter argument. eventTimeAlertHours is passed only
                // to the informational queries.
                string requestXML = HikEventData.constructXML(@"log.std-cgi.com/Exception", string.Empty, DateTime.Now.AddDays(-1), DateTime.Now);

                log4.Debug("requestXML " + requestXML);

                // The body is ASCII-encoded at one byte per character, so the ContentLength taken
                // from postBytes.Length matches exactly what is written.
                byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

                request.ContentType = "text/xml; encoding='utf-8'";
                request.ContentLength = postBytes.Length;
                request.Method = "POST";

                // The body must be written and the request stream closed before GetResponse is
                // called; otherwise the POST is not sent complete.
                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                }

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            var xmlData = reader.ReadToEnd();
                            evtData.parseXML(xmlData, false);
                        }
                    }
                }

                // Nine operation-log types are queried one at a time, so a fully successful
                // attempt makes ten POSTs. Their results are appended to
                // evtData.InformationalEvents in this order.
                List<string> evtTypes = new List<string>();
                evtTypes.Add("devicePowerOn");
                evtTypes.Add("deviceRecycle");
                evtTypes.Add("localFormatDisk");
                evtTypes.Add("localUpdate");
                evtTypes.Add("remoteDelHdisk");
                evtTypes.Add("remoteFormatHd");
                evtTypes.Add("remoteLoadHdisk");
                evtTypes.Add("remoteUnloadHdisk");
                evtTypes.Add("remoteUpgrade");

                foreach (var type in evtTypes)
                {
                    var infoEv = this.getInformationalEventData(ip, authorizationData, type, eventTimeAlertHours);
                    if (infoEv.Count > 0)
                    {
                        evtData.InformationalEvents.AddRange(infoEv);
                    }
                }
            }
            catch (Exception)
            {
                // Waits 2 s, then repeats the whole exchange on the same evtData object rather
                // than a fresh one.
                log4.Debug("2ndTry for event");
                Thread.Sleep(2000);

                try
                {
                    var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/logSearch", authorizationData);
                    string requestXML = HikEventData.constructXML(@"log.std-cgi.com/Exception", string.Empty, DateTime.Now.AddDays(-1), DateTime.Now);

                    log4.Debug("requestXML " + requestXML);

                    byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

                    request.ContentType = "text/xml; encoding='utf-8'";
                    request.ContentLength = postBytes.Length;
                    request.Method = "POST";

                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                    }

                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                var xmlData = reader.ReadToEnd();
                                evtData.parseXML(xmlData, false);
                            }
                        }
                    }

                    List<string> evtTypes = new List<string>();
                    evtTypes.Add("devicePowerOn");
                    evtTypes.Add("deviceRecycle");
                    evtTypes.Add("localFormatDisk");
                    evtTypes.Add("localUpdate");
                    evtTypes.Add("remoteDelHdisk");
                    evtTypes.Add("remoteFormatHd");
                    evtTypes.Add("remoteLoadHdisk");
                    evtTypes.Add("remoteUnloadHdisk");
                    evtTypes.Add("remoteUpgrade");

                    foreach (var type in evtTypes)
                    {
                        var infoEv = this.getInformationalEventData(ip, authorizationData, type, eventTimeAlertHours);
                        if (infoEv.Count > 0)
                        {
                            evtData.InformationalEvents.AddRange(infoEv);
                        }
                    }
                }
                catch (Exception)
                {
                    // Third and last attempt: the same request with a different first argument to
                    // constructXML. Its response XML is logged before parsing.
                    var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/logSearch", authorizationData);
                    string requestXML = HikEventData.constructXML(@"log.hikvision.com", string.Empty, DateTime.Now.AddDays(-1), DateTime.Now);

                    log4.Debug("requestXML " + requestXML);

                    byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

                    request.ContentType = "text/xml; encoding='utf-8'";
                    request.ContentLength = postBytes.Length;
                    request.Method = "POST";

                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                    }

                    using (WebResponse response = request.GetResponse())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                var xmlData = reader.ReadToEnd();
                                log4.Debug("xmlData result " + xmlData);
                                evtData.parseXML(xmlData, false);
                            }
                        }
                    }

                    List<string> evtTypes = new List<string>();
                    evtTypes.Add("devicePowerOn");
                    evtTypes.Add("deviceRecycle");
                    evtTypes.Add("localFormatDisk");
                    evtTypes.Add("localUpdate");
                    evtTypes.Add("remoteDelHdisk");
                    evtTypes.Add("remoteFormatHd");
                    evtTypes.Add("remoteLoadHdisk");
                    evtTypes.Add("remoteUnloadHdisk");
                    evtTypes.Add("remoteUpgrade");

                    foreach (var type in evtTypes)
                    {
                        var infoEv = this.getInformationalEventData(ip, authorizationData, type, eventTimeAlertHours);
                        if (infoEv.Count > 0)
                        {
                            evtData.InformationalEvents.AddRange(infoEv);
                        }
                    }
                }
            }

            return evtData;
        }

        private List<HikEventEntry> getInformationalEventData(string ip, string authorizationData, string filter2, int hours)
        {
            // Fetches one operation-log type over the last hours hours; for example, hours 24
            // searches from now minus 24 h to now. There is one POST, and on any failure a single
            // retry that swaps the first constructXML argument the way the third getEventData
            // attempt does. A failed retry propagates to getEventData, which starts its next
            // attempt. Only the parsed InformationalEvents list is returned.
            var wrData = new HikEventData();

            try
            {
                var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/logSearch", authorizationData);
                string xmlData = HikEventData.constructXML(@"log.std-cgi.com/Operation", filter2, DateTime.Now.AddHours(-1 * hours), DateTime.Now);
                byte[] postBytes = Encoding.ASCII.GetBytes(xmlData);

                request.ContentType = "text/xml; encoding='utf-8'";
                request.ContentLength = postBytes.Length;
                request.Method = "POST";

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                }

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            xmlData = reader.ReadToEnd();
                            wrData.parseXML(xmlData, true);
                        }
                    }
                }
            }
            catch (Exception)
            {
                var request = this.constructBasicWebRequest(@"http://" + ip + "/ISAPI/ContentMgmt/logSearch", authorizationData);
                string xmlData = HikEventData.constructXML(@"log.hikvision.com", filter2, DateTime.Now.AddHours(-1 * hours), DateTime.Now);
                byte[] postBytes = Encoding.ASCII.GetBytes(xmlData);

                request.ContentType = "text/xml; encoding='utf-8'";
                request.ContentLength = postBytes.Length;
                request.Method = "POST";

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                }

                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            xmlData = reader.ReadToEnd();
                            wrData.parseXML(xmlData, true);
                        }
                    }
                }
            }

            return wrData.InformationalEvents;
        }

        /// <summary>
        /// Builds the Basic credential token by joining user and password with a colon and
        /// Base64-encoding the result; for example, "u:p" becomes "dTpw". Bytes come from
        /// Encoding.Default, so characters outside ASCII are encoded according to the platform
        /// default.
        /// </summary>
        private string getBasicAuthenticationString(string username, string password)
        {
            var authInfo = username + ":" + password;
            authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));

            return authInfo;
        }

        /// <summary>
        /// Creates the Basic request used by all Basic helpers. The caller can still change Method,
        /// ContentType and ContentLength before sending, as the log-search helpers do.
        /// </summary>
        private HttpWebRequest constructBasicWebRequest(string url, string authorizationData)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            // The header is set directly, so the credentials are sent with the first request
            // instead of waiting for a challenge from the device.
            httpWebRequest.Headers["Authorization"] = "Basic " + authorizationData;
            httpWebRequest.CookieContainer = this.cookie;
            return httpWebRequest;
        }

        // Digest Auth Methods

        private HikDeviceStatus getDeviceStatus(string url, string user, string pass)
        {
            // Digest counterpart of the status read: the request object is built from raw
            // credentials, and the target Uri is given to GetResponse.
            var hik = new HikDeviceStatus();

            var webRequest = constructBasicWebRequest(url, user, pass);
            var uri = new Uri(url);

            using (WebResponse response = webRequest.GetResponse(uri))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var xmlData = reader.ReadToEnd();
                        hik.parseXML(xmlData);
                    }
                }
            }

            return hik;
        }

        /// <summary>
        /// This overload creates a DigestHttpWebRequest from the credentials alone. The target URL
        /// reaches the request only through the Uri that callers later pass to GetResponse.
        /// </summary>
        private DigestHttpWebRequest constructBasicWebRequest(string url, string username, string password)
        {
            var httpWebRequest = new DigestHttpWebRequest(username, password);

            return httpWebRequest;
        }

        private HikDeviceInfo getDeviceInfo(string url, string username, string password)
        {
            // Digest device-info read used by getDeviceDigest. Exceptions propagate so that helper
            // can retry and then return null.
            var hik = new HikDeviceInfo();

            var httpWebRequest = constructBasicWebRequest(url, username, password);
            var uri = new Uri(url);

            using (WebResponse response = httpWebRequest.GetResponse(uri))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var xmlData = reader.ReadToEnd();
                        hik.parseXML(xmlData);
                    }
                }
            }
            return hik;
        }


        private HikStorage getStorageStatus(string ip, string user, string pass)
        {
            // Digest storage read: the list request, then one SMART request per storage. Unlike
            // the Basic version there is no failure counter, so the first SMART failure ends the
            // loop and later disks are not queried.
            var storage = new HikStorage();
            bool storageRead = false;

            try
            {
                var url = @"http://" + ip + "/ISAPI/ContentMgmt/storage";
                var webRequest = constructBasicWebRequest(url, user, pass);
                var uri = new Uri(url);
                using (WebResponse response = webRequest.GetResponse(uri))
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            var xmlData = reader.ReadToEnd();
                            storage.parseXML(xmlData);
                        }
                    }
                }
                storageRead = true;

                foreach (KeyValuePair<int, HikStorageItem> kv in storage.Storages)
                {
                    url = @"http://" + ip + "/ISAPI/ContentMgmt/Storage/hdd/" + kv.Key.ToString() + "/SMARTTest/status";
                    webRequest = constructBasicWebRequest(url, user, pass);
                    uri = new Uri(url);
                    using (WebResponse response = webRequest.GetResponse(uri))
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                var xmlData = reader.ReadToEnd();
                                storage.parseSMARTXML(kv.Key, xmlData);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Error receiving storage information", ex);
                // A failed storage request is passed on to the caller; a failed SMART request
                // returns the storages read so far.
                if (!storageRead)
                {
                    throw;
                }
            }
            return storage;
        }

        private HikEventData getEventData(string ip, string user, string pass, int eventTimeAlertHours)
        {
            // Digest event read in two attempts. The first searches exception entries over the
            // last eventTimeAlertHours hours and the second over the last day. Failures of the
            // second attempt are swallowed, so the method returns evt with whatever was parsed
            // before the failure.
            var evt = new HikEventData();

            var url = @"http://" + ip + "/ISAPI/ContentMgmt/logSearch";

            try
            {
                var webRequest = new DigestHttpWebRequest(user, pass);
                string requestXML = HikEventData.constructXML(@"log.std-cgi.com/Exception", string.Empty, DateTime.Now.AddHours(-1 * eventTimeAlertHours), DateTime.Now);
                var uri = new Uri(url);

                log4.Debug("requestXML " + requestXML);

                byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

                webRequest.ContentType = "text/xml; encoding='utf-8'";
                webRequest.ContentLength = postBytes.Length;
                webRequest.Method = "POST";

                // A failure while writing the body is only logged, and the request still goes on
                // to GetResponse.
                try
                {
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(postBytes, 0, postBytes.Length);
                        requestStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    log4.Debug("exception ocurred", ex);
                }

                using (WebResponse response = webRequest.GetResponse(uri))
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            var xmlData = reader.ReadToEnd();
                            evt.parseXML(xmlData, false);
                        }
                    }
                }

                List<string> evtTypes = new List<string>();
                evtTypes.Add("devicePowerOn");
                evtTypes.Add("deviceRecycle");
                evtTypes.Add("localFormatDisk");
                evtTypes.Add("localUpdate");
                evtTypes.Add("remoteDelHdisk");
                evtTypes.Add("remoteFormatHd");
                evtTypes.Add("remoteLoadHdisk");
                evtTypes.Add("remoteUnloadHdisk");
                evtTypes.Add("remoteUpgrade");

                foreach (var type in evtTypes)
                {
                    var infoEv = this.getInformationalEventData(ip, user, pass, type, eventTimeAlertHours);
                    if (infoEv.Count > 0)
                    {
                        evt.InformationalEvents.AddRange(infoEv);
                    }
                }
            }
            catch (Exception)
            {
                // Waits 2 s before the second attempt, which builds a new request but parses into
                // the same evt object.
                Thread.Sleep(2000);
                log4.Debug("2ndTry");

                try
                {
                    var webRequest = new DigestHttpWebRequest(user, pass);
                    string requestXML = HikEventData.constructXML(@"log.std-cgi.com/Exception", string.Empty, DateTime.Now.AddDays(-1), DateTime.Now);
                    var uri = new Uri(url);

                    log4.Debug("requestXML " + requestXML);

                    byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

                    webRequest.ContentType = "text/xml; encoding='utf-8'";
                    webRequest.ContentLength = postBytes.Length;
                    webRequest.Method = "POST";

                    try
                    {
                        using (Stream requestStream = webRequest.GetRequestStream())
                        {
                            requestStream.Write(postBytes, 0, postBytes.Length);
                            requestStream.Close();
                        }
                    }
                    catch (Exception ex2)
                    {
                        log4.Debug("exception ocurred", ex2);
                    }


                    using (WebResponse response = webRequest.GetResponse(uri))
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                var xmlData = reader.ReadToEnd();
                                evt.parseXML(xmlData, false);
                            }
                        }
                    }

                    List<string> evtTypes = new List<string>();
                    evtTypes.Add("devicePowerOn");
                    evtTypes.Add("deviceRecycle");
                    evtTypes.Add("localFormatDisk");
                    evtTypes.Add("localUpdate");
                    evtTypes.Add("remoteDelHdisk");
                    evtTypes.Add("remoteFormatHd");
                    evtTypes.Add("remoteLoadHdisk");
                    evtTypes.Add("remoteUnloadHdisk");
                    evtTypes.Add("remoteUpgrade");

                    foreach (var type in evtTypes)
                    {
                        var infoEv = this.getInformationalEventData(ip, user, pass, type, eventTimeAlertHours);
                        if (infoEv.Count > 0)
                        {
                            evt.InformationalEvents.AddRange(infoEv);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return evt;
        }

        private List<HikEventEntry> getInformationalEventData(string ip, string user, string pass, string filter2, int hours)
        {
            // Digest version of the operation-log query: a single attempt with no retry.
            // Exceptions propagate to getEventData, which then moves to its second attempt or,
            // during that attempt, gives up silently.
            var evt = new HikEventData();

            var url = @"http://" + ip + "/ISAPI/ContentMgmt/logSearch";
            var webRequest = constructBasicWebRequest(url, user, pass);

            var uri = new Uri(url);
            string requestXML = HikEventData.constructXML(@"log.std-cgi.com/Operation", filter2, DateTime.Now.AddHours(-1 * hours), DateTime.Now);
            byte[] postBytes = Encoding.ASCII.GetBytes(requestXML);

            webRequest.ContentType = "text/xml; encoding='utf-8'";
            webRequest.ContentLength = postBytes.Length;
            webRequest.Method = "POST";

            using (Stream requestStream = webRequest.GetRequestStream())
            {
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();
            }


            using (WebResponse response = webRequest.GetResponse(uri))
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var xmlData = reader.ReadToEnd();
                        evt.parseXML(xmlData, true);
                    }
                }
            }

            return evt.InformationalEvents;
        }

        #endregion HttpMethods

        private HikDeviceInfo getDeviceStandard(string ip, string authInfo)
        {
            // Two Basic device-info attempts back to back, with no pause between them. On success
            // it sleeps 5 s; when both fail it logs the second exception and returns null.
            HikDeviceInfo devInfo = null;

            try
            {
                log4.Debug("Trying to get deviceinfo, 1. try, standard auth ");
                devInfo = this.getDeviceInfo(@"http://" + ip + "/ISAPI/System/deviceinfo", authInfo);
                System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
            }
            catch (Exception e1)
            {
                try
                {
                    log4.Debug("Trying to get deviceinfo, 2. try, standard auth " + e1.Message);
                    devInfo = this.getDeviceInfo(@"http://" + ip + "/ISAPI/System/deviceinfo", authInfo);

                    System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                }
                catch (Exception e2)
                {
                    log4.Debug("Exception for base auth: " + e2.Message);
                    log4.Debug("additional infos", e2);
                }
            }


            return devInfo;
        }

        private HikDeviceInfo getDeviceDigest(string ip, string username, string password)
        {
            // Digest twin of getDeviceStandard: the same two attempts, a 5 s pause after success,
            // and null when both fail.
            HikDeviceInfo devInfo = null;
            try
            {
                log4.Debug("Trying to get deviceinfo, 1. try, digest auth ");
                devInfo = this.getDeviceInfo(@"http://" + ip + "/ISAPI/System/deviceinfo", username, password);
                System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
            }
            catch (Exception e1)
            {
                try
                {
                    log4.Debug("Trying to get deviceinfo, 2. try, digest auth " + e1.Message);
                    devInfo = this.getDeviceInfo(@"http://" + ip + "/ISAPI/System/deviceinfo", username, password);
                    System.Threading.Thread.Sleep(SLEEPTIME_SHORT);
                }
                catch (Exception e2)
                {
                    log4.Debug("Exception for digest auth: " + e2.Message);
                    log4.Debug("additional infos ", e2);
                }
            }

            return devInfo;
        }
    }
}
