/*
 * Queries a home automation controller over HTTP and turns its variables into a Result.
 * getHomeMaticStatus pings the host and has the device write its variable list, then picks element
 * names from that list. It then fetches each element's value, update time and, in numeric mode,
 * its min and max in batched requests. fillHashtable parses each response into name-to-text
 * tables, which are merged into HMElementDetail objects and checked for staleness and either a
 * min/max range or membership in a list of accepted words. getAvailableSensors reuses the same
 * list parsing to offer selectable names, and the report and debug text live in fields that each
 * status call resets.
 */
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.IO;

namespace QuaneVex.Agents.HomematicOverviewAgent
{
    class HomematicFuncs
    {
        /// <summary>
        /// Uses the agent class's type as logger, so these messages share its category; the debug
        /// trace in debugMsg is written at Debug level at the end of each status call.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HomematicOverviewAgent));
        /// <summary>
        /// Human-readable report that becomes result.Message; each status call replaces it with a
        /// fresh builder and header, so no text carries over between checks.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Selected element names; an empty list means every element the device lists is checked.
        /// </summary>
        private List<string> sensorNames = new List<string>();
        /// <summary>
        /// Accepted text states; when non-empty, the check switches from min/max comparison to
        /// string matching, and no MIN or MAX variables are requested.
        /// </summary>
        private List<string> comparismWords = new List<string>();
        private bool enableMeasurements = true;
        private StringBuilder debugMsg = new StringBuilder();
       

        /// <summary>
        /// Runs one full check and returns the same Result it was given, with State, Message and
        /// named ResultValues filled in. sensorListRaw and comparismWordsRAW use the |,| separator.
        /// minTresh and maxTresh are fallback limits where -1 means unset. maxMinutes is how old
        /// the last update may be before an element counts as stale, and ignoreDate turns staleness
        /// into an info line instead of a failure.
        /// </summary>
        public Result getHomeMaticStatus(string host, string sensorListRaw, double minTresh, double maxTresh, int maxMinutes, string comparismWordsRAW, bool ignoreDate, Result result)
        {
            debugMsg = new StringBuilder();
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("HomeMatic Sensor Overview");
            oldMessage.AppendLine("---------------------------------------");
            try
            {
                // Only an exact empty string selects every element, because the element scan
                // treats an empty selection list as accepting all names.
                if (sensorListRaw == string.Empty)
                {
                    sensorNames = new List<string>();
                }
                else
                {
                    sensorNames = getSensorNamesFromRaw(sensorListRaw);

                }
                if(comparismWordsRAW == string.Empty)
                {
                    comparismWords = new List<string>();
                }
                else
                {
                    // The word list uses the same |,| split, so "OK|,|CLOSED" gives two accepted
                    // states; matching later is exact and case-sensitive.
                    comparismWords = getSensorNamesFromRaw(comparismWordsRAW);
                }
                

                // Reachability is tested first, with one retry after a 5 s pause. Only a second
                // failure marks the result CRIT, which later skips all HTTP requests; a ping that
                // throws lands in the initialisation catch instead.
                Ping ping = new Ping();
                PingReply pingReply = ping.Send(host);

                debugMsg.AppendLine("finished ping..");
                if (pingReply.Status != IPStatus.Success)
                {
                    debugMsg.AppendLine("failed ping, try again");
                    Thread.Sleep(5000);
                    pingReply = ping.Send(host);
                    if (pingReply.Status != IPStatus.Success)
                    {
                        debugMsg.AppendLine("failed ping..");
                        oldMessage.AppendLine("-Device seems to be offline ( ping failed twice )");
                        result.State = ResultState.CRIT;
                        result.addValue("pingFail", new ResultValue(ResultState.CRIT));
                    }
                }

                debugMsg.AppendLine("sensorname count: " + sensorNames.Count.ToString());


                // Measurements are turned off by more than ten named sensors or by any
                // accepted-word list, and only the first case adds a WARN value. An empty sensor
                // list counts as zero here, so checking every device element keeps measurements on
                // however many elements are found.
                if (sensorNames.Count > 10 || comparismWords.Count != 0)
                {


                    if (comparismWords.Count == 0)
                    {
                        oldMessage.AppendLine("--Info: Measurements disabled, The max amount of selected sensor measurements is 10!");
                        oldMessage.AppendLine();
                        result.addValue("maxMeas", new ResultValue(ResultState.WARN));
                        enableMeasurements = false;
                    }
                    else
                    {
                        enableMeasurements = false;
                    }
                }
                else
                {
                    // An existing MeasurementValues object on the incoming result is kept; one
                    // with AUTO unit is created only when it is absent.
                    if(result.MeasurementValues == null)
                    {
                        result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(MeasurementUnit.AUTO);
                    }
                    enableMeasurements = true;
                }
            }
            catch (Exception e)
            {
                // Any failure while splitting lists or pinging ends here and marks CRIT, which
                // skips the device queries below.
                log4.Error("HomeMatic init", e);
                oldMessage.AppendLine("--An error occured during the initalisation of our HomeMatic check..");
                result.addValue("unknownInitErr",new ResultValue(ResultState.CRIT));
                result.State = ResultState.CRIT;
            }
           
            // Only a result that is still OK after initialisation reaches the device; otherwise
            // the report keeps just its header and the lines added so far.
            if (result.State == ResultState.OK)
            {
                try
                {
                    string variablesList = string.Empty;
                    Dictionary<string, HMElement> dicElements;
                    Dictionary<string, HMElementDetail> dicElementDetails;

                    try
                    {
                        debugMsg.AppendLine("starting request for sensors");

                        // The first request makes the device build its variable list page, and its
                        // response is discarded; that page is read by the second request only
                        // after a 5 s pause.
                        WebClient webCli = new WebClient();

                        webCli.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?CREATEVARLIST&/www/servers/quanevex.html");
                        Thread.Sleep(5000);
                        variablesList = webCli.DownloadString("http://" + host + "/quanevex.html");
                        debugMsg.AppendLine("...SUCESS!!");
                        try
                        {
                            webCli.Dispose();
                        }
                        catch (Exception) { }

                    }
                    catch (Exception ex)
                    {
                        // A failed download leaves variablesList empty, but processing continues:
                        // the scan finds no elements, and the later empty-details check adds a
                        // further CRIT entry.
                        log4.Error("HomeMatic receive list err", ex);
                        oldMessage.AppendLine("--Could not receive available sensors from the HomeMatic device");
                        result.addValue("homeRecErr", new ResultValue(ResultState.CRIT));
                        result.State = ResultState.CRIT;
                    }

                    // Both are keyed by the reduced element name: dicElements holds the selected
                    // elements, and dicElementDetails holds those for which a value came back.
                    dicElements = new Dictionary<string, HMElement>();
                    dicElementDetails = new Dictionary<string, HMElementDetail>();

                    try
                    {
                        debugMsg.AppendLine("Start adding elements..");
                        // Each list line is read as id;name, for example 1234;ROOM1.ROOM1. Lines
                        // without a semicolon are skipped, and a non-numeric id throws into the
                        // parse catch.
                        using (StringReader srSensorList = new StringReader(variablesList))
                        {
                            string line = string.Empty;
                            while ((line = srSensorList.ReadLine()) != null)
                            {
                                if (line.Contains(";"))
                                {
                                    string[] rawArray = line.Split(new string[] { ";" }, StringSplitOptions.None);
                                    int id = int.Parse(rawArray[0].Trim());
                                    string name = rawArray[1].Trim();
                                    // Names containing .CT, INIT_., UHR.UHR or END_, or with no
                                    // dot, are dropped. The rest are cut at the first dot, so
                                    // ROOM1.ROOM1 and ROOM1.MIN both reduce to ROOM1, and only the
                                    // first id seen for a name is stored.
                                    if (!name.Contains(".CT") && !name.Contains("INIT_.") && !name.Contains("UHR.UHR")
                                        && !name.Contains("END_") && name.Contains("."))
                                    {
                                        name = name.Substring(0, name.IndexOf("."));
                                        // Selection is an exact, case-sensitive match on the
                                        // reduced name.
                                        if (sensorNames.Count <= 0 || sensorNames.Contains(name))
                                        {
                                            if (!dicElements.ContainsKey(name))
                                            { dicElements.Add(name, new HMElement(id, name)); }
                                        }
                                    }
                                }
                            }
                        }
                        debugMsg.AppendLine("Finished adding elements!!");
                        debugMsg.AppendLine("Element count: " + dicElements.Count.ToString());
                        // Names are packed into semicolon-separated request strings, one list per
                        // variable kind. A batch is closed as soon as it passes 1900 characters,
                        // so each holds at most 1900 characters plus one entry.
                        List<string> lstVarNames = new List<string>();
                        List<string> lstVarCtNames = new List<string>();
                        List<string> lstVarMinNames = new List<string>();
                        List<string> lstVarMaxNames = new List<string>();

                        string currentVarNames = string.Empty;
                        string currentVarCtNames = string.Empty;
                        string currentMinVarNames = string.Empty;
                        string currentMaxVarNames = string.Empty;

                        foreach (var item in dicElements)
                        {
                            // Value variables are requested as NAME.NAME in upper case, so element
                            // Room1 gives ROOM1.ROOM1; the .CT variable is what later becomes the
                            // element's Date.
                            currentVarNames += item.Value.ElName.ToUpper() + "." + item.Value.ElName.ToUpper() + ";";
                            if (currentVarNames.Length > 1900)
                            {
                                lstVarNames.Add(currentVarNames);
                                currentVarNames = string.Empty;
                            }
                            currentVarCtNames += item.Value.ElName.ToUpper() + ".CT" + ";";
                            if (currentVarCtNames.Length > 1900)
                            {
                                lstVarCtNames.Add(currentVarCtNames);
                                currentVarCtNames = string.Empty;
                            }
                            // MIN and MAX variables are only requested in numeric mode; with
                            // accepted words their lists stay empty, and no requests are sent for
                            // them.
                            if (comparismWords.Count == 0)
                            {
                                currentMinVarNames += item.Value.ElName.ToUpper() + ".MIN" + ";";
                                if (currentMinVarNames.Length > 1900)
                                {
                                    lstVarMinNames.Add(currentMinVarNames);
                                    currentMinVarNames = string.Empty;
                                }

                                currentMaxVarNames += item.Value.ElName.ToUpper() + ".MAX" + ";";
                                if (currentMaxVarNames.Length > 1900)
                                {
                                    lstVarMaxNames.Add(currentMaxVarNames);
                                    currentMaxVarNames = string.Empty;
                                }
                            }
                        }

                        // The open remainder is always appended, even when empty, so every check
                        // makes at least one value request and one CT request.
                        lstVarNames.Add(currentVarNames);
                        lstVarCtNames.Add(currentVarCtNames);
                        if (comparismWords.Count == 0)
                        {

                            lstVarMaxNames.Add(currentMaxVarNames);
                            lstVarMinNames.Add(currentMinVarNames);
                        }

                        debugMsg.AppendLine("created URLs to call from homeMatic!!");
                        WebClient webClient = new WebClient();
                        // Each table maps element name to the raw text fillHashtable extracted;
                        // every response of a kind is merged into the same table, keeping the
                        // first entry for a name.
                        Hashtable elementValues = new Hashtable();
                        Hashtable elementCts = new Hashtable();

                        Hashtable minValues = new Hashtable();
                        Hashtable maxValues = new Hashtable();

                        webClient = new WebClient();

                        // Requests run one after another with a 5 s pause after each. A numeric
                        // check with one batch per kind therefore sleeps 20 s here, on top of the
                        // 5 s after the list request.
                        foreach (string item in lstVarNames)
                        {
                            debugMsg.AppendLine("try values url!");
                            debugMsg.AppendLine("Use URL: http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            string result1 = webClient.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            debugMsg.AppendLine("collected..!");
                            // The prefix is stripped so that, when the response has no body
                            // element, the first key does not carry it.
                            result1 = result1.Replace("RESULT->", "");
                            elementValues = fillHashtable(elementValues, result1);
                            debugMsg.AppendLine("filled up values..!");
                            Thread.Sleep(5000);
                        }

                        foreach (string item in lstVarCtNames)
                        {
                            debugMsg.AppendLine("try CT url!");
                            debugMsg.AppendLine("Use URL: http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            string result2 = webClient.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            debugMsg.AppendLine("Output of URL CT:" + result2);
                            result2 = result2.Replace("RESULT->", "");
                            debugMsg.AppendLine("collected..!");
                            elementCts = fillHashtable(elementCts, result2);
                            debugMsg.AppendLine("filled up CR..!");
                            Thread.Sleep(5000);
                        }

                        foreach (string item in lstVarMaxNames)
                        {
                            debugMsg.AppendLine("try MAX url!");
                            string result3 = webClient.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            debugMsg.AppendLine("collected..!");
                            result3 = result3.Replace("RESULT->", "");
                            maxValues = fillHashtable(maxValues, result3);
                            debugMsg.AppendLine("filled up MAX..!");
                            Thread.Sleep(5000);
                        }

                        foreach (string item in lstVarMinNames)
                        {
                            debugMsg.AppendLine("try MIN url!");
                            string result4 = webClient.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?GETVARBYNAME1&" + item);
                            result4 = result4.Replace("RESULT->", "");
                            debugMsg.AppendLine("collected..!");
                            minValues = fillHashtable(minValues, result4);
                            debugMsg.AppendLine("filled up MIN..!");
                            Thread.Sleep(5000);
                        }

                        debugMsg.AppendLine("total value count:  " + elementValues.Count.ToString());
                        debugMsg.AppendLine("total CR count:  " + elementCts.Count.ToString());
                        debugMsg.AppendLine("total MIN count:  " + minValues.Count.ToString());
                        debugMsg.AppendLine("total MAX count:  " + maxValues.Count.ToString());
                        debugMsg.AppendLine("now filling up detailed element list for later comparism..");

                        // One detail is built for each value that came back. A value that parses
                        // as a double goes to numeric mode, and anything else is kept as text. The
                        // key must exist in dicElements and in elementCts: a missing CT entry
                        // makes the Hashtable indexer return null, and the ToString call then
                        // throws, ending the whole parse step in its catch.
                        foreach (DictionaryEntry item in elementValues)
                        {
                            string key = item.Key.ToString();
                            double value = -1;
                            bool strValue = false;
                            try
                            {
                                string valString = item.Value.ToString();
                                // The decimal separator is read as a dot under the invariant
                                // culture, whether fillHashtable left a dot or a comma.
                                value = double.Parse(valString.Replace(",", "."), CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                strValue = true;
                            }
                            string dtValue = elementCts[key].ToString();


                            if (!strValue)
                            {
                                double min = -1;
                                double max = -1;
                                // Device limits are tried first. If MIN or MAX is missing or
                                // unreadable, the catch replaces each limit with its configured
                                // threshold unless that threshold is -1. For example, device MIN
                                // 10 with no MAX and thresholds 5 and 30 gives min 5 and max 30;
                                // with thresholds -1 and 30 it gives min 10 and max 30.
                                try
                                {
                                    string valString = minValues[key].ToString();
                                    min = double.Parse(valString.Replace(",", "."), CultureInfo.InvariantCulture);
                                    log4.Debug("MinValue: " + min.ToString());

                                    valString = maxValues[key].ToString();
                                    max = double.Parse(valString.Replace(",", "."), CultureInfo.InvariantCulture);

                                }
                                catch (Exception)
                                {
                                    if (minTresh != -1)
                                    {
                                        min = minTresh;
                                    }

                                    if (maxTresh != -1)
                                    {
                                        max = maxTresh;
                                    }
                                }

                                // The Date is parsed from the CT text inside the HMElementDetail
                                // constructor, so an unreadable date throws here and stops the
                                // loop.
                                dicElementDetails.Add(key, new HMElementDetail(dicElements[key], value, min, max, dtValue));
                            }
                            else
                            {

                                string stringValue = item.Value.ToString();
                                dicElementDetails.Add(key, new HMElementDetail(dicElements[key], stringValue, dtValue));
                            }
                        }
                    }
                    catch (Exception ek)
                    {
                        // A parse failure marks CRIT but does not stop evaluation: details built
                        // before the failure are still checked below.
                        log4.Error("HomeMatic receive parse err", ek);
                        oldMessage.AppendLine("--Could not parse available sensors from the HomeMatic output");
                        result.addValue("homeParsErr", new ResultValue(ResultState.CRIT));
                        result.State = ResultState.CRIT;
                    }

                    // for debugging reasons:
                    debugMsg.AppendLine("detailed element count..." + dicElementDetails.Count.ToString());

                    // With no details nothing can be evaluated, so the check is CRIT; this branch
                    // is also reached after a failed list download or when no selected name
                    // matched.
                    if (dicElementDetails.Count == 0)
                    {
                        result.State = ResultState.CRIT;
                        oldMessage.AppendLine("--No information about chosen sensors available (Please check your system if the webservice works correctly, for example the exec engine is running, and if the chosen sensors are still available)");
                        result.addValue("homeSensNoData", new ResultValue(ResultState.CRIT));
                    }
                    else
                    {

                        List<ResultValue> lstHMResultValues = new List<ResultValue>();

                        int successCount = 0;
                        // Each element is judged first on freshness and then on its value. Any
                        // failing part sets the overall State to CRIT and the element's
                        // summaryState to CRIT.
                        foreach (KeyValuePair<string, HMElementDetail> item in dicElementDetails)
                        {

                            bool isItemCheckOK = true;

                            ResultValue itemResultValue = new ResultValue(ResultState.WARN);
                            string itemName = item.Key;
                            oldMessage.AppendLine("--Check on element " + itemName);

                            // Stale means the last update is older than maxMinutes before now:
                            // with maxMinutes 10 at 12:00, an update at 11:49 fails and one at
                            // 11:51 passes. With ignoreDate the element is only annotated, not
                            // failed.
                            if (item.Value.Date < DateTime.Now.AddMinutes(-maxMinutes))
                            {
                                if (!ignoreDate)
                                {
                                    result.State = ResultState.CRIT;
                                    itemResultValue.addValue("dateSt", ResultState.CRIT);
                                    isItemCheckOK = false;
                                }
                                else
                                {
                                    itemResultValue.addValue("dateSt", ResultState.WARN.ToString());
                                }
                                if (!ignoreDate)
                                {
                                    oldMessage.AppendLine("----------ERROR:     Last update was at " + item.Value.Date.ToString());
                                }
                                else
                                {
                                    oldMessage.AppendLine("----------INFO:     Last update was at " + item.Value.Date.ToString());
                                }

                            }
                            else
                            {
                                itemResultValue.addValue("dateSt", ResultState.OK);
                                oldMessage.AppendLine("----------OK:        Last update was at " + item.Value.Date.ToString());
                            }
                            // In numeric mode, -1 in Min or Max is the no-limit marker left by the
                            // field defaults and the fallback path, and such an element fails
                            // outright.
                            if (comparismWords.Count == 0)
                            {
                                if (item.Value.Max == -1 || item.Value.Min == -1)
                                {
                                    oldMessage.AppendLine("----------ERROR:     Current value  is " + item.Value.Value.ToString() + "( but no comparism could be made, no min max values found )");
                                    itemResultValue.addValue("noMinMax", "-1");
                                    result.State = ResultState.CRIT;
                                    isItemCheckOK = false;
                                    itemResultValue.addValue("valSt", ResultState.CRIT);
                                }
                                else
                                {
                                    // Limits are inclusive: with min 18 and max 25, a value of 25
                                    // passes and 25.1 fails.
                                    if (item.Value.Value > item.Value.Max || item.Value.Value < item.Value.Min)
                                    {
                                        result.State = ResultState.CRIT;
                                        isItemCheckOK = false;
                                        itemResultValue.addValue("valSt", ResultState.CRIT);
                                        oldMessage.AppendLine("----------ERROR:     Current value  is " + item.Value.Value.ToString() +
                                                            " ( min or max treshhold reached!)");
                                        oldMessage.AppendLine("---------------------Max Value is " + item.Value.Max.ToString() +
                                                           ", Min Value is " + item.Value.Min.ToString());
                                        itemResultValue.addValue("value", item.Value.Value);
                                    }
                                    else
                                    {
                                        itemResultValue.addValue("valSt", ResultState.OK);

                                        oldMessage.AppendLine("----------OK:     Current value  is " + item.Value.Value.ToString()
                                             );
                                        oldMessage.AppendLine("---------------------Max Value is " + item.Value.Max.ToString() +
                                                           ", Min Value is " + item.Value.Min.ToString());
                                        itemResultValue.addValue("value", item.Value.Value);
                                    }
                                }
                                itemResultValue.addValue("min", item.Value.Min);
                                itemResultValue.addValue("max", item.Value.Max);
                            }
                            else
                            {

                                // In text mode, the current state must equal one accepted word
                                // exactly, including case.
                                if (!comparismWords.Contains(item.Value.StringValue))
                                {
                                    result.State = ResultState.CRIT;
                                    isItemCheckOK = false;
                                    itemResultValue.addValue("valSt", ResultState.CRIT);
                                    oldMessage.AppendLine("----------ERROR:     Current status value  is " + item.Value.StringValue +
                                                        " ( not included in positive status list )");
                                    itemResultValue.addValue("value", item.Value.StringValue);
                                }
                                else
                                {
                                    itemResultValue.addValue("valSt", ResultState.OK);
                                    oldMessage.AppendLine("----------OK:     Current status value  is " + item.Value.StringValue);
                                    itemResultValue.addValue("value", item.Value.StringValue);
                                }

                            }

                            itemResultValue.addValue("name", itemName);
                            itemResultValue.addValue("date", item.Value.Date.ToString());

                            // successCount feeds the final sensorData value, which is OK only when
                            // every evaluated element passed.
                            if (isItemCheckOK)
                            {
                                successCount++;
                                itemResultValue.addValue("summaryState", ResultState.OK);
                            }
                            else
                            {
                                itemResultValue.addValue("summaryState", ResultState.CRIT);
                            }

                            lstHMResultValues.Add(itemResultValue);
                            try
                            {
                                // Readings go to measurements only in numeric mode with
                                // measurements enabled; a failure here is swallowed, so it does
                                // not change the check's state.
                                if (enableMeasurements && comparismWords.Count == 0)
                                {
                                    result.MeasurementValues.setValue(itemName, item.Value.Value);
                                }
                            }
                            catch (Exception) { } // do nothing if values could not be inserted..
                        }

                        // All per-element values are nested under one sensorData value together
                        // with succCnt, so three elements with two passing give a CRIT sensorData
                        // with succCnt 2.
                        if (lstHMResultValues.Count > 0)
                        {
                            ResultValue sensOOVal = null;
                            if (lstHMResultValues.Count == successCount)
                            {
                                sensOOVal = new ResultValue(ResultState.OK);
                            }
                            else
                            {
                                sensOOVal = new ResultValue(ResultState.CRIT);
                            }

                            sensOOVal.addValue("succCnt", successCount);
                            lstHMResultValues.ForEach(items =>
                            {
                                sensOOVal.addValue("items", items);
                            });
                            result.addValue("sensorData", sensOOVal);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Failures outside the inner catches, such as in the evaluation loop, mark
                    // CRIT and keep the report text built so far.
                    log4.Error("HomeMatic exec Err", ex);
                    oldMessage.AppendLine("--An error occured during the execution of our HomeMatic check..");
                    result.addValue("unknownExecErr", new ResultValue(ResultState.CRIT));
                    result.State = ResultState.CRIT;
                }
            }
            // Message is set on every path, including when the device was never queried.
            result.Message = oldMessage.ToString();

            debugMsg.AppendLine("finished with sensor..");
            log4.Debug("HOMEMATIC DEBUG MODE");
            log4.Debug("=================================");
            log4.Debug(debugMsg.ToString());
            return result;
        }

        /// <summary>
        /// Returns the distinct reduced names the device lists, in list order. It uses the same
        /// list request, 5 s wait and name filter as the status check, but applies no selection.
        /// Any failure is logged and rethrown to the caller.
        /// </summary>
        public List<string> getAvailableSensors(string host)
        {
            List<string> returnList = new List<string>();
            try
            {
                log4.Debug("getAvailSensors init..");
                WebClient webCli = new WebClient();

                webCli.DownloadString("http://" + host + "/cgi-bin/CLWebI.ccc?CREATEVARLIST&/www/servers/quanevex.html");
                Thread.Sleep(5000);
                string variablesList = webCli.DownloadString("http://" + host + "/quanevex.html");
                log4.Debug("got sensor list downloaded");

                try
                {
                    webCli.Dispose();
                }
                catch (Exception) { }
                log4.Debug("now enumerate the stuff...");
                using (StringReader srSensorList = new StringReader(variablesList))
                {
                    string line = string.Empty;
                    while ((line = srSensorList.ReadLine()) != null)
                    {
                        if (line.Contains(";"))
                        {
                            string[] rawArray = line.Split(new string[] { ";" }, StringSplitOptions.None);
                            int id = int.Parse(rawArray[0].Trim());
                            string name = rawArray[1].Trim();
                            if (!name.Contains(".CT") && !name.Contains("INIT_.") && !name.Contains("UHR.UHR")
                                && !name.Contains("END_") && name.Contains("."))
                            {
                                name = name.Substring(0, name.IndexOf("."));
                                if (!returnList.Contains(name))
                                { returnList.Add(name); }
                            }
                        }
                    }

                }
                log4.Debug("found " + returnList.Count.ToString() + " values..");
            }
            catch (Exception exc)
            {
                log4.Error("HomeMatic getRemoteData receive list err", exc);
                throw exc;
            }

            return returnList;
        }
        /// <summary>
        /// Parses one response into table and returns the same instance. If the text has a body
        /// element, only its contents are used. The text is split on semicolons into
        /// NAME.SUFFIX=value pairs, so ROOM1.ROOM1="21.5" stores key ROOM1 with value 21,5. A key
        /// already in the table is not overwritten, and an entry without = or without a dot in its
        /// key throws to the caller.
        /// </summary>
        private Hashtable fillHashtable(Hashtable table, string fillInfo)
        {
            if (fillInfo.Contains("<body>"))
            {
                // Result in of form <body># Variablenformat #  29.VISIBLE="1";30.PRIORITY=1016382098;</body>...
                fillInfo = fillInfo.Substring(fillInfo.IndexOf("<body>"), fillInfo.IndexOf("</body>") - fillInfo.IndexOf("<body>"));
                fillInfo = fillInfo.Replace("<body>", "");
                fillInfo = fillInfo.Replace("</body>", "");
                log4.Debug("parsed fillInfo: " + fillInfo);
            }

            // A blank or whitespace-only response leaves the table unchanged.
            if (!string.IsNullOrEmpty(fillInfo.Trim()))
            {
                var fillInfoList = fillInfo.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in fillInfoList)
                {
                    string[] keyValue = item.Split(new string[] { "=" }, StringSplitOptions.None);
                    string key = keyValue[0].Trim();
                    key = key.Substring(0, key.IndexOf("."));
                    string value = keyValue[1].Trim();

                    if (value.Contains("\""))
                    {
                        value = value.Replace("\"", "");
                    }

                    // Decimal dots become commas; the caller turns them back before its parse.
                    if (value.Contains("."))
                    {
                        value = value.Replace(".", ",");
                    }

                    if (!table.ContainsKey(key))
                    {
                        table.Add(key, value);
                    }

                }
            }

            return table;
        }

        /// <summary>
        /// Splits on the literal |,| with empty parts kept and no trimming, so "A|,|B" gives A and
        /// B while "A,B" stays one entry. A null input throws inside and comes back as an empty
        /// list.
        /// </summary>
        private List<string> getSensorNamesFromRaw(string sensorListRAW)
        {
            List<string> returnList = new List<string>();
            try
            {
                if (sensorListRAW.Contains("|,|"))
                {
                    returnList = new List<string>(sensorListRAW.Split(new string[] { "|,|" }, StringSplitOptions.None));
                }
                else
                {
                    returnList = new List<string>() { sensorListRAW };
                }
            }
            catch (Exception)
            {

            }
            return returnList;
        }
    }
}
