/*
 * Checks a printer's supply levels over SNMP and turns them into an agent result with per-supply
 * states, measurement values and a plain-text report. getPrinterTonerAgent pings the device and
 * reads its device and system names. It lets Helpers.Printer.Printer choose a reading method and
 * dispatches to one of the private readers, each of which fills a PrinterData with toner, drum,
 * fuser, waste and belt entries as percentages. The readers depend on the snmp, ip and community
 * fields, so a public entry point must set these before any reader runs. getPrinterSupplyList sets
 * them the same way to build the keys used by the ignore list. The last successful result, its
 * message and its time stay in instance fields and are reused for up to seven days when a later
 * read fails; they are dropped when the IP changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;

namespace QuaneVex.Agents.PrinterTonerAgent
{
    public class PrinterTonerFuncs
    {
        /// <summary>
        /// Static logger shared by every instance; it is registered under the PrinterTonerAgent
        /// type, not this class, so its entries appear under that logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PrinterTonerAgent));

        /// <summary>
        /// getItemsFromListString splits the ignore string on this three-character separator. For
        /// example, "TONER||Black|,|DRUM||Drum Unit" yields two entries, and both must match the
        /// keys built in the supply loops exactly.
        /// </summary>
        private const string SPLIT_STRING = "|,|"; // Don't change, else you breake the server and agent compatiblity


        /// <summary>
        /// Table root walked by getPrinterStandardInfo and getLexmarkInfo. The wrapper returns the
        /// walk as a two-dimensional Variable array of rows by columns.
        /// </summary>
        private const string DEFAULT_MARKER_SUPPLIES_TABLE = ".1.3.6.1.2.1.43.11.1";
        /// <summary>
        /// This and the next four constants are 1-based column numbers within that table. The
        /// readers subtract one to index the array, so TYPE reads array column 4 and LEVEL reads
        /// array column 8.
        /// </summary>
        private const int DEFAULT_MARKER_SUPPLIES_TYPE = 5;
        private const int DEFAULT_MARKER_SUPPLIES_DESC = 6;
        private const int DEFAULT_MARKER_SUPPLIES_UNIT = 7;
        private const int DEFAULT_MARKER_SUPPLIES_MAX = 8;
        private const int DEFAULT_MARKER_SUPPLIES_LEVEL = 9;

        // Ricoh
        private const string RICOH_BLACK_LEVEL = ".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.1";
        /// <summary>
        /// The black OID above and these three are read as single scalar values by getRicohInfo,
        /// one independent request per color, and each reply is mapped through getRicohPercent.
        /// </summary>
        private const string RICOH_CYAN_LEVEL = ".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.2";
        private const string RICOH_MAGENTA_LEVEL = ".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.3";
        private const string RICOH_YELLOW_LEVEL = ".1.3.6.1.4.1.367.3.2.1.2.24.1.1.5.4";

        /// <summary>
        /// getBrotherInfo reads this scalar as raw bytes, converts it to a hex string and cuts it
        /// into two-character codes that its switch recognises.
        /// </summary>
        private const string BROTHER_SPECIAL_LEVEL_FIELD = ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.8.0";

        private const string HP_SHARP_PAPER_OUT = ".1.3.6.1.4.1.11.2.3.9.1.1.2.9.0";
        private const string HP_SHARP_PAPER_JAM = ".1.3.6.1.4.1.11.2.3.9.1.1.2.8.0";

        /// <summary>
        /// Text report for one run. It is recreated at the start of every getPrinterTonerAgent call
        /// and copied into result.Message just before the method returns, except on the
        /// offline-without-error path.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Percent threshold: a supply below it alarms. It stays -1 until a check stores the
        /// caller's value.
        /// </summary>
        int minTonerLevel = -1;
        string ip = String.Empty;
        /// <summary>
        /// SNMP wrapper created anew by each public entry point. The private readers use it without
        /// checking for null, so none of them may run before an entry point has assigned it.
        /// </summary>
        QuaneVex.Agent.Common.SnmpWrapper.SNMP snmp;
        /// <summary>
        /// Stored from the caller's argument. The supply evaluation itself tests the parameter of
        /// the same name, which holds the same value.
        /// </summary>
        bool ignoreDrumUnit;
        /// <summary>
        /// Entries of the form KIND||Name, such as TONER||Black, compared by exact List.Contains
        /// against keys built from each supply's kind and name.
        /// </summary>
        List<string> ignoreList = new List<string>();
        /// <summary>
        /// Community string passed to every SNMP request made by the readers. It is overwritten on
        /// each public call.
        /// </summary>
        string community = String.Empty;

        #region OKIVariables

        /// <summary>
        /// Root walked for toner rows. The DESC, LEVEL and MAX prefixes below select columns by
        /// StartsWith on each returned OID. Their trailing dot means, for example, that a prefix
        /// ending in .1.1.3. does not also match an OID continuing with .1.1.30.
        /// </summary>
        private string OKI_TONER_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1";
        private string OKI_TONER_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.2.";
        private string OKI_TONER_LEVEL = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.3.";
        private string OKI_TONER_MAX = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.4.";

        /// <summary>
        /// Drum rows also carry a DIRECTION column. Its last-seen text decides whether every drum
        /// percentage is inverted.
        /// </summary>
        private string OKI_DRUM_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.";
        private string OKI_DRUM_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.2.";
        private string OKI_DRUM_LEVEL = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.3.";
        private string OKI_DRUM_MAX = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.4.";
        private string OKI_DRUM_DIRECTION = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.10.";

        /// <summary>
        /// Belt columns follow the same layout as the drum columns, including DIRECTION, and are
        /// parsed the same way.
        /// </summary>
        private string OKI_BELT_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1";
        private string OKI_BELT_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.2.";
        private string OKI_BELT_LEVEL = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.3.";
        private string OKI_BELT_MAX = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.4.";
        private string OKI_BELT_DIRECTION = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.10.";

        /// <summary>
        /// Fuser columns use the same description, level, max and direction layout as belts.
        /// </summary>
        private string OKI_FUSER_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1";
        private string OKI_FUSER_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.2.";
        private string OKI_FUSER_LEVEL = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.3.";
        private string OKI_FUSER_MAX = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.4.";
        private string OKI_FUSER_DIRECTION = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.10.";

        /// <summary>
        /// Waste rows have no direction column; getOKIMethod always inverts the waste percentage
        /// instead.
        /// </summary>
        private string OKI_WASTE_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1";
        private string OKI_WASTE_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.2.";
        private string OKI_WASTE_LEVEL = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.3.";
        private string OKI_WASTE_MAX = ".1.3.6.1.4.1.2001.1.1.1.1.100.8.1.1.4.";

        #endregion

        #region VariablesLastCheck

        /// <summary>
        /// Time of the last check that cached a result. MinValue means none yet, so the seven-day
        /// comparison (Now minus MinValue, far more than 7 days) is then always true and no stale
        /// data is used.
        /// </summary>
        DateTime lastCheck = DateTime.MinValue;
        /// <summary>
        /// Result object from the last check that had toner data. It is kept by reference and is
        /// the same object that was returned to the caller at that time.
        /// </summary>
        DataTypes.Agents.Result lastRes = null;
        /// <summary>
        /// Report text of the cached result. When the cache is reused, it seeds a new StringBuilder
        /// so the outdated note can be appended without touching the stored text.
        /// </summary>
        string lastMessage = String.Empty;
        /// <summary>
        /// Remembers which cached result already received a lastInf value. Reusing the same cache
        /// on several calls therefore adds the date only once.
        /// </summary>
        DataTypes.Agents.Result lastInfRes = null;
        /// <summary>
        /// IP of the previous call. A different IP clears lastRes and lastCheck so one device's
        /// cache is never reused for another.
        /// </summary>
        string lastKnownIP = String.Empty;

        #endregion

        /// <summary>
        /// Forwards to the seven-argument overload with community "public"; all checking logic
        /// lives there.
        /// </summary>
        public DataTypes.Agents.Result getPrinterTonerAgent(String ip, int minTonerLevel, bool deviceOfflineIsError, bool ignoreDrumUnit, string ignoreString, DataTypes.Agents.Result result)
        {
            return this.getPrinterTonerAgent(ip, minTonerLevel, deviceOfflineIsError, ignoreDrumUnit, ignoreString, "public", result);
        }

        /// <summary>
        /// Runs one full check. It resets the report, pings twice, reads the names, detects the
        /// method, reads supplies, rates each non-ignored supply against minTonerLevel, records
        /// measurement values and caches the outcome. Detection and rating run only while
        /// result.State is PerfectAgent, so an earlier alarm, or a result passed in with another
        /// state, skips them. The returned object is the argument, or lastRes when stale data is
        /// reused.
        /// </summary>
        public DataTypes.Agents.Result getPrinterTonerAgent(String ip, int minTonerLevel, bool deviceOfflineIsError, bool ignoreDrumUnit, string ignoreString, string community, DataTypes.Agents.Result result)
        {
            String printerName = String.Empty, sysName = String.Empty;
            Helpers.Printer.PrinterManufacturer method = Helpers.Printer.PrinterManufacturer.Unknown;
            // A fresh report per call. The stale path below replaces it again with the cached
            // text.
            this.oldMessage = new StringBuilder();
            bool useLastInformation = false;

            this.community = community;
            // Compared before lastKnownIP is updated. An empty lastKnownIP (first call) clears
            // nothing, and the same IP keeps the cache.
            if (this.lastKnownIP != String.Empty && this.lastKnownIP != ip)
            {
                this.lastRes = null;
                this.lastCheck = DateTime.MinValue;
            }
            this.lastKnownIP = ip;

            try
            {
                oldMessage.AppendLine("Printer Toner Overview");
                oldMessage.AppendLine("------------------------------------------");

                // A new wrapper per call. These Timeout and RetryCount values differ from the
                // 20000 and 2 used by getPrinterSupplyList.
                snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP();
                snmp.Timeout = 100000;
                snmp.RetryCount = 1;
                this.minTonerLevel = minTonerLevel;
                // Parsed on every call, so an empty or null ignoreString clears any earlier list.
                // See getItemsFromListString for splitting rules.
                this.ignoreList = getItemsFromListString(ignoreString);
                this.ip = ip;
                this.ignoreDrumUnit = ignoreDrumUnit;

                // Created only when absent, with the threshold and a percent unit. An existing
                // collection is reused, which is why doesMeasurementNameExist can find names
                // written by earlier code.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(this.minTonerLevel, QuaneVex.DataTypes.Enums.MeasurementUnit.Percent);
                }

                // at beginning, check if device if online
                if (!snmp.isDeviceOnline(this.ip))
                {
                    // seems to be offline, so wait some time and try again
                    System.Threading.Thread.Sleep(15000);
                    // The second ping comes after a 15-second pause; the device counts as offline
                    // only when both pings fail.
                    if (!snmp.isDeviceOnline(this.ip))
                    {
                        // OCC-FW-081: If the device if offline, show only an error message, if this parameter "setting.ErrorWhenOffline" is true
                        if(deviceOfflineIsError)
                        {
                            // device seems to be offline
                            oldMessage.AppendLine("Device seems to be offline ( ping failed twiced )");
                            // Offline with deviceOfflineIsError set: the alarm state makes the
                            // supply block below skip, and the method falls through to attach the
                            // report.
                            result.State = DataTypes.Agents.ResultState.AlarmAgent;
                            result.addValue("pingFail", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
                        }
                        else
                        {
                            log4.Debug("Printer seems to be offline, ping twiced. Offline Message setting disabled, no Message to OCC. ");
                            // This path returns before result.Message is assigned, so the report
                            // text built so far is not attached. A maintenance state is returned
                            // instead of an alarm.
                            result.State = DataTypes.Agents.ResultState.MaintennanceAgent;
                            return result;
                        }
                    }
                }
                else
                {
                    // Printer is online
                    // OCC-FW-125: Use last known information
                    try
                    {
                        // If either name read throws, the catch below decides between an alarm and
                        // reusing cached data; printerName and sysName then stay empty.
                        printerName = snmp.getSNMPValue(this.ip, Helpers.Printer.Printer.OID_DEV_NAME, community);
                        sysName = snmp.getSNMPValue(this.ip, Helpers.Printer.Printer.OID_SYS_NAME, community);
                    }
                    catch (Exception ex)
                    {
                        // Seven-day window. Example: last success 3 days ago with lastRes set
                        // means the cache is reused; 8 days ago, or no cached result, means an
                        // snmpFail alarm.
                        if ((DateTime.Now - this.lastCheck).TotalDays >= 7 || this.lastRes == null)
                        {
                            log4.Error(@"PrintToner funcs, get systemInfo", ex);
                            oldMessage.AppendLine("--No snmp system information available. Please make sure that your device supports snmp and its activated and functional!");
                            result.addValue("snmpFail", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
                            result.State = DataTypes.Agents.ResultState.AlarmAgent;
                        }
                        else
                        {
                            // The state stays PerfectAgent here, so the supply block below still
                            // runs with method left at Unknown, which means the default reader.
                            // The cached result is swapped in at the end.
                            useLastInformation = true;
                        }
                    }

                    // Detection is skipped when names failed, whether the result became an alarm
                    // or the cache is to be used.
                    if (result.State == DataTypes.Agents.ResultState.PerfectAgent && !useLastInformation)
                    {
                        // Builds the detector from the device and system names. Its
                        // detectPrinterMethod result selects the reader in the switch below.
                        Helpers.Printer.Printer printer = new Helpers.Printer.Printer(printerName, sysName);
                        method = printer.detectPrinterMethod();
                        log4.Debug(@"Printer Method: " + method.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown during setup outside the inner name-read catch, such as
                // from the ping, and turns it into an unknownInitErr alarm.
                log4.Error("PrinterTonerFuncs, main function", ex);
                oldMessage.AppendLine("An unknown error has occured during the initalisation of the printer check");
                result.State = DataTypes.Agents.ResultState.AlarmAgent;
                result.addValue("unknownInitErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
            }

            // Entered only when neither setup nor the ping set an alarm.
            if (result.State == DataTypes.Agents.ResultState.PerfectAgent)
            {
                log4.Debug(@"Device reachable");

                try
                {
                    oldMessage.AppendLine("--Device Name: " + printerName);
                    log4.Debug(@"Device(" + printerName + "), IP: " + ip);

                    // basic infos
                    DataTypes.Agents.ResultValue device = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.InfoAgent);
                    // Both names are recorded as an info value even when they are empty after a
                    // stale-data fallback.
                    device.addValue("devName", printerName);
                    device.addValue("sysName", sysName);
                    result.addValue("devInfo", device);

                    PrinterData data = new PrinterData();

                    // PrinterManufacturer.Lexmark has no case here, so it goes through the default
                    // reader. getPrinterSupplyList does call getLexmarkInfo for it.
                    switch (method)
                    {
                        case Helpers.Printer.PrinterManufacturer.Brother:
                            data = this.getBrotherInfo();
                            break;

                        case Helpers.Printer.PrinterManufacturer.OKI:
                            data = this.getOKIMethod();
                            break;

                        case Helpers.Printer.PrinterManufacturer.Ricoh:
                            data = this.getRicohInfo();
                            break;

                        default: // all other printers if main method failed
                            data = this.getPrinterStandardInfo();
                            break;
                    }

                    // Collects KIND||Name keys skipped because of the ignore list, so they can be
                    // listed in the report and the result.
                    List<string> ignoredSupplies = new List<string>();
                    // With no toner entries, no other kind is rated either; drums, fusers, waste
                    // and belts are looked at only when at least one toner exists.
                    if (data.Toners.Count == 0)
                    {
                        // OCC-FW-125: Use last known information
                        if ((DateTime.Now - this.lastCheck).TotalDays >= 7 || this.lastRes == null)
                        {
                            oldMessage.AppendLine("--No toner information available. Please contact our support!");
                            result.State = DataTypes.Agents.ResultState.AlarmAgent;
                            result.addValue("noToner", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
                        }
                        else
                        {
                            useLastInformation = true;
                        }
                    }
                    else
                    {
                        // Counts supplies that were actually rated, across all kinds. Zero after
                        // all loops triggers the noChecks alarm.
                        int supCnt = 0;
                        oldMessage.AppendLine();
                        oldMessage.AppendLine("Toner Overview");
                        oldMessage.AppendLine("------------------------------");

                        List<DataTypes.Agents.ResultValue> tValues = new List<DataTypes.Agents.ResultValue>();
                        // Toners at or above the threshold. Compared with the number rated to
                        // choose the state of the tonerList summary.
                        int succTCnt = 0;
                        foreach (TonerInfo item in data.Toners)
                        {
                            // OCC-FW-165: Ignore printer supplies
                            if (this.ignoreList.Contains(@"TONER||" + item.Name))
                            {
                                // An ignored toner is not counted, not compared with the threshold
                                // and not recorded as a measurement; only its key is remembered.
                                ignoredSupplies.Add(@"TONER||" + item.Name);
                                continue;
                            }
                            supCnt++;

                            DataTypes.Agents.ResultValue rValue = null;
                            // Strictly below the threshold alarms. With minTonerLevel 20, 19.9
                            // alarms and 20 passes. A reader's -1 for an unknown level is below
                            // any threshold of 0 or more.
                            if (item.PercentValue < this.minTonerLevel)
                            {
                                // error printer level to low
                                result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                oldMessage.AppendLine(@"---ERROR: Toner " + item.Name + " is too low: " + item.PercentValue + @" %");
                            }
                            else
                            {
                                succTCnt++;
                                rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                oldMessage.AppendLine(@"---OK: Toner " + item.Name + " remains " + item.PercentValue + @" %");
                            }

                            // Every rated toner, passing or not, ends up in tValues and later
                            // under the summary's items key.
                            rValue.addValue("name", item.Name);
                            rValue.addValue("perc", item.PercentValue);
                            tValues.Add(rValue);

                            // add toner measurement on default wanted
                            string measureName = item.Name;
                            // A failure while checking for a duplicate name is only logged, and
                            // the plain name is used.
                            try
                            {
                                // An existing key gets the suffix --(T) once. Example: two toners
                                // named Black become Black and Black--(T). A third Black would
                                // also produce Black--(T), a key that is already present.
                                if(doesMeasurementNameExist(measureName, result.MeasurementValues))
                                {
                                    measureName += "--(T)";
                                }
                            }
                            catch(Exception ex)
                            {
                                log4.Error("Toner name already exists", ex);
                            }
                            // Recorded regardless of the ignore list's effect on other kinds; only
                            // ignored toners were skipped earlier.
                            result.MeasurementValues.setValue(measureName, item.PercentValue);
                        }

                        // The summary is built only when at least one toner was rated, so an
                        // all-ignored toner list adds no tonerList value.
                        if(tValues.Count > 0)
                        {
                            DataTypes.Agents.ResultValue tonOVVal = null;
                            // Any toner below the threshold makes the summary an alarm. Example: 3
                            // rated toners with 2 passing give succCnt 2 and an alarm summary.
                            if(succTCnt != tValues.Count)
                            {
                                result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                tonOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                            }
                            else
                            {
                                tonOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                            }
                            tonOVVal.addValue("succCnt", succTCnt);

                            // Each per-toner value is added under the same key "items" of the
                            // summary.
                            tValues.ForEach((item) => {
                                tonOVVal.addValue("items", item);
                            });

                            result.addValue("tonerList", tonOVVal);
                        }

                        // When ignoreDrumUnit is true, drums, fusers, waste and belts are all
                        // skipped here, not only drums.
                        if (!ignoreDrumUnit)
                        {
                            if (data.DrumUnits.Count > 0)
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Drum Unit Overview");
                                oldMessage.AppendLine("------------------------------");

                                // Same rating pattern as toners: ignore check with prefix DRUM||,
                                // strict threshold test, a per-item value, a measurement and a
                                // drumList summary.
                                List<DataTypes.Agents.ResultValue> drumValues = new List<DataTypes.Agents.ResultValue>();
                                int succDCnt = 0;
                                foreach (DrumInfo item in data.DrumUnits)
                                {
                                    // OCC-FW-165: Ignore printer supplies
                                    if (this.ignoreList.Contains(@"DRUM||" + item.Name))
                                    {
                                        ignoredSupplies.Add(@"DRUM||" + item.Name);
                                        continue;
                                    }
                                    supCnt++;

                                    DataTypes.Agents.ResultValue rValue = null;
                                    // Uses the parameter minTonerLevel, which equals the field set
                                    // at the start of the call.
                                    if (item.PercentValue < minTonerLevel)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                        oldMessage.AppendLine(@"---ERROR: Drum Unit " + item.Name + " is too low: " + item.PercentValue + @" %");
                                    }
                                    else
                                    {
                                        succDCnt++;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                        oldMessage.AppendLine(@"---OK: Drum Unit " + item.Name + " remains " + item.PercentValue + @" %");
                                    }

                                    rValue.addValue("name", item.Name);
                                    rValue.addValue("perc", item.PercentValue);
                                    drumValues.Add(rValue);

                                    // add toner measurement on default wanted
                                    string measureName = item.Name;
                                    try
                                    {
                                        if (doesMeasurementNameExist(measureName, result.MeasurementValues))
                                        {
                                            // The suffix --(D) separates a drum from a toner of
                                            // the same name. Example: toner Black and drum Black
                                            // become Black and Black--(D).
                                            measureName += "--(D)";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("Drum name already exists", ex);
                                    }
                                    result.MeasurementValues.setValue(measureName, item.PercentValue);
                                }

                                // A summary is added only if at least one drum was rated after
                                // ignores.
                                if(drumValues.Count > 0)
                                {
                                    DataTypes.Agents.ResultValue drumOVVal = null;
                                    if(succDCnt != drumValues.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        drumOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                    }
                                    else
                                    {
                                        drumOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                    }
                                    drumOVVal.addValue("succCnt", succDCnt);

                                    drumValues.ForEach((item) => {
                                        drumOVVal.addValue("items", item);
                                    });

                                    result.addValue("drumList", drumOVVal);
                                }
                            }

                            // FUser
                            if (data.FUsers.Count > 0)
                            {
                                // Fusers follow the drum pattern with key prefix FUSER||, suffix
                                // --(F) and summary key fuserList.
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("FUser Overview");
                                oldMessage.AppendLine("------------------------------");

                                List<DataTypes.Agents.ResultValue> fUserValues = new List<DataTypes.Agents.ResultValue>();
                                int succFUCnt = 0;
                                foreach (FUserInfo item in data.FUsers)
                                {
                                    // OCC-FW-165: Ignore printer supplies
                                    if (this.ignoreList.Contains(@"FUSER||" + item.Name))
                                    {
                                        ignoredSupplies.Add(@"FUSER||" + item.Name);
                                        continue;
                                    }
                                    supCnt++;

                                    DataTypes.Agents.ResultValue rValue = null;
                                    if (item.PercentValue < minTonerLevel)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                        oldMessage.AppendLine(@"---ERROR: FUser " + item.Name + " is too low: " + item.PercentValue + @" %");
                                    }
                                    else
                                    {
                                        succFUCnt++;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                        oldMessage.AppendLine(@"---OK: FUser " + item.Name + " remains " + item.PercentValue + @" %");
                                    }

                                    rValue.addValue("name", item.Name);
                                    rValue.addValue("perc", item.PercentValue);
                                    fUserValues.Add(rValue);

                                    // add toner measurement on default wanted
                                    string measureName = item.Name;
                                    try
                                    {
                                        if (doesMeasurementNameExist(measureName, result.MeasurementValues))
                                        {
                                            // The suffix keeps a fuser from overwriting a toner or
                                            // drum measurement with the same name.
                                            measureName += "--(F)";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("Fuser name already exists", ex);
                                    }
                                    result.MeasurementValues.setValue(measureName, item.PercentValue);
                                }

                                if (fUserValues.Count > 0)
                                {
                                    DataTypes.Agents.ResultValue fuserOVVal = null;
                                    if (succFUCnt != fUserValues.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        fuserOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                    }
                                    else
                                    {
                                        fuserOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                    }
                                    fuserOVVal.addValue("succCnt", succFUCnt);

                                    fUserValues.ForEach((item) => {
                                        fuserOVVal.addValue("items", item);
                                    });

                                    result.addValue("fuserList", fuserOVVal);
                                }
                            }

                            // Waste
                            if (data.WastToners.Count > 0)
                            {
                                // Waste entries follow the same pattern with prefix WASTE||,
                                // suffix --(W) and summary key wasteList. The same strict
                                // threshold applies, so low values alarm here as well.
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("WasteToner Overview");
                                oldMessage.AppendLine("------------------------------");

                                List<DataTypes.Agents.ResultValue> wasteValues = new List<DataTypes.Agents.ResultValue>();
                                int succWCnt = 0;
                                foreach (WasteTonerInfo item in data.WastToners)
                                {
                                    // OCC-FW-165: Ignore printer supplies
                                    if (this.ignoreList.Contains(@"WASTE||" + item.Name))
                                    {
                                        ignoredSupplies.Add(@"WASTE||" + item.Name);
                                        continue;
                                    }
                                    supCnt++;

                                    DataTypes.Agents.ResultValue rValue = null;
                                    if (item.PercentValue < minTonerLevel)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                        oldMessage.AppendLine(@"---ERROR: Waste " + item.Name + " is too low: " + item.PercentValue + @" %");
                                    }
                                    else
                                    {
                                        succWCnt++;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                        oldMessage.AppendLine(@"---OK: Waste " + item.Name + " remains " + item.PercentValue + @" %");
                                    }

                                    rValue.addValue("name", item.Name);
                                    rValue.addValue("perc", item.PercentValue);
                                    wasteValues.Add(rValue);

                                    // add toner measurement on default wanted
                                    string measureName = item.Name;
                                    try
                                    {
                                        if (doesMeasurementNameExist(measureName, result.MeasurementValues))
                                        {
                                            // The suffix separates waste entries that share a name
                                            // with an earlier supply.
                                            measureName += "--(W)";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("Waste toner name already exists", ex);
                                    }
                                    result.MeasurementValues.setValue(measureName, item.PercentValue);
                                }

                                if (wasteValues.Count > 0)
                                {
                                    DataTypes.Agents.ResultValue wasteOVVal = null;
                                    if (succWCnt != wasteValues.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        wasteOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                    }
                                    else
                                    {
                                        wasteOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                    }
                                    wasteOVVal.addValue("succCnt", succWCnt);

                                    wasteValues.ForEach((item) => {
                                        wasteOVVal.addValue("items", item);
                                    });

                                    result.addValue("wasteList", wasteOVVal);
                                }
                            }

                            // Belt
                            if (data.Belts.Count > 0)
                            {
                                // Belts follow the same pattern with prefix BELT||, suffix --(B)
                                // and summary key beltList.
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Belt Overview");
                                oldMessage.AppendLine("------------------------------");

                                List<DataTypes.Agents.ResultValue> beltValues = new List<DataTypes.Agents.ResultValue>();
                                int succBCnt = 0;
                                foreach (BeltInfo item in data.Belts)
                                {
                                    // OCC-FW-165: Ignore printer supplies
                                    if (this.ignoreList.Contains(@"BELT||" + item.Name))
                                    {
                                        ignoredSupplies.Add(@"BELT||" + item.Name);
                                        continue;
                                    }
                                    supCnt++;

                                    DataTypes.Agents.ResultValue rValue = null;
                                    if (item.PercentValue < minTonerLevel)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                        oldMessage.AppendLine(@"---ERROR: Belt " + item.Name + " is too low: " + item.PercentValue + @" %");
                                    }
                                    else
                                    {
                                        succBCnt++;
                                        rValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                        oldMessage.AppendLine(@"---OK: Belt " + item.Name + " remains " + item.PercentValue + @" %");
                                    }

                                    rValue.addValue("name", item.Name);
                                    rValue.addValue("perc", item.PercentValue);
                                    beltValues.Add(rValue);

                                    // add toner measurement on default wanted
                                    string measureName = item.Name;
                                    try
                                    {
                                        if (doesMeasurementNameExist(measureName, result.MeasurementValues))
                                        {
                                            // The suffix separates a belt from a same-named supply
                                            // recorded earlier.
                                            measureName += "--(B)";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Error("Belt name already exists", ex);
                                    }
                                    result.MeasurementValues.setValue(measureName, item.PercentValue);
                                }

                                if (beltValues.Count > 0)
                                {
                                    DataTypes.Agents.ResultValue beltOVVal = null;
                                    if (succBCnt != beltValues.Count)
                                    {
                                        result.State = DataTypes.Agents.ResultState.AlarmAgent;
                                        beltOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent);
                                    }
                                    else
                                    {
                                        beltOVVal = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.PerfectAgent);
                                    }
                                    beltOVVal.addValue("succCnt", succBCnt);

                                    beltValues.ForEach((item) => {
                                        beltOVVal.addValue("items", item);
                                    });

                                    result.addValue("beltList", beltOVVal);
                                }
                            }
                        }
                        
                        // OCC-FW-165: Add a WARNING state, if all checks are ignored
                        if(supCnt == 0)
                        {
                            result.State = DataTypes.Agents.ResultState.AlarmAgent;
                            oldMessage.AppendLine("--No checks done (all have been ignored)");
                            result.addValue("noChecks", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
                        }

                        // OCC-FW-165: Add ignored supplies, if there are some
                        if(ignoredSupplies.Count > 0)
                        {
                            // Lists skipped keys in the order they were met: toners first, then
                            // drums, fusers, waste and belts.
                            oldMessage.AppendLine();
                            oldMessage.AppendLine("Ignored supplies by user");
                            oldMessage.AppendLine("------------------------------");
                            foreach (string item in ignoredSupplies)
                            {
                                oldMessage.AppendLine("---" + item);
                                // One info value per ignored key, each added under the same key
                                // "ignoreList".
                                DataTypes.Agents.ResultValue igValue = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.InfoAgent);
                                igValue.addValue("name", item);
                                result.addValue("ignoreList", igValue);
                            }
                        }

                        oldMessage.AppendLine();
                        // The footer is appended whenever toners were found, even when every one
                        // was ignored.
                        oldMessage.AppendLine("--Please note that not all printers support percentage values. In this case we use 100% for full, 15% for nearly empty and 0% for empty");

                        // OCC-FW-125: Save last values
                        this.lastCheck = DateTime.Now;
                        // Caches this call's result even when it is in alarm state. Only the
                        // no-toner and exception paths leave the previous cache in place. The
                        // message is set on the cached object so a later reuse has text.
                        this.lastRes = result;
                        this.lastRes.Message = oldMessage.ToString();
                        this.lastMessage = this.lastRes.Message;
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in the reader or the rating loops, turning them into an
                    // unknownErr alarm. Nothing is cached in that case.
                    log4.Error("PrinterTonerFuncs, execute logic", ex);
                    oldMessage.AppendLine("An unknown error has occured during the gathering of the printer toner information!");
                    result.State = DataTypes.Agents.ResultState.AlarmAgent;
                    result.addValue("unknownErr", new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.AlarmAgent));
                }

                log4.Debug("useLastInformation: " + useLastInformation.ToString());
                if (useLastInformation)
                {
                    // The returned object becomes lastRes instead of the argument, unless the two
                    // are the same object, as happens when this call just cached itself.
                    result = this.lastRes;
                    // Rebuilt from lastMessage, so the outdated note is added to a copy. Repeated
                    // reuses do not stack notes in the stored text.
                    this.oldMessage = new StringBuilder(this.lastMessage);
                    this.oldMessage.AppendLine("--INFO: This information is out dated and from the last successfull check from " + this.lastCheck.ToString());

                    // Adds the lastInf date only the first time a given cached result is reused.
                    if (!object.ReferenceEquals(this.lastInfRes, result))
                    {
                        DataTypes.Agents.ResultValue lastInf = new DataTypes.Agents.ResultValue(DataTypes.Agents.ResultState.InfoAgent);
                        lastInf.addValue("date", this.lastCheck.ToString());
                        result.addValue("lastInf", lastInf);
                        this.lastInfRes = result;
                    }
                }
            }

            // Attaches the report on every path except the early offline return.
            result.Message = oldMessage.ToString();

            return result;
        }


        #region PrinterSupplyListForConfiguration

        /// <summary>
        /// Function to create a list with all printer supplies (to save them inside the ignore dropdown)
        /// </summary>
        /// <param name="ip">IP Address of Printer</param>
        /// <returns>Returns Dictionary, where "key" is the full Name of printer supply, and "value" is the Percent</returns>
        public Dictionary<string, double> getPrinterSupplyList(string ip)
        {
            // Forwards with community "public".
            return this.getPrinterSupplyList(ip, "public");
        }

        /// <summary>
        /// Used to fill an ignore selection. It runs the same detection and readers as a check,
        /// without a ping, and returns KIND||Name keys mapped to percentages. Any exception,
        /// including Dictionary.Add on a duplicate key such as two toners named Black, is logged.
        /// The entries added before the failure are returned.
        /// </summary>
        public Dictionary<string, double> getPrinterSupplyList(string ip, string community)
        {
            Dictionary<string, double> retValue = new Dictionary<string, double>();

            try
            {
                // Sets the shared fields the private readers depend on. This overwrites values
                // left by a previous check on the same instance.
                this.ip = ip;

                snmp = new QuaneVex.Agent.Common.SnmpWrapper.SNMP();
                // Longer timeout and one more retry than getPrinterTonerAgent uses.
                snmp.Timeout = 20000;
                snmp.RetryCount = 2;
                this.community = community;

                string serialNumber = snmp.getSNMPValue(ip, Helpers.Printer.Printer.OID_DEV_NAME, community);
                // The Printer constructor receives the system name first and the device name
                // second here.
                Helpers.Printer.Printer printer = new Helpers.Printer.Printer(snmp.getSNMPValue(ip, Helpers.Printer.Printer.OID_SYS_NAME, community), serialNumber);
                Helpers.Printer.PrinterManufacturer method = printer.detectPrinterMethod();

                PrinterData data = new PrinterData();
                // Unlike getPrinterTonerAgent, this switch has a case for
                // PrinterManufacturer.Lexmark.
                switch (method)
                {
                    case Helpers.Printer.PrinterManufacturer.Brother:
                        data = this.getBrotherInfo();
                        break;

                    case Helpers.Printer.PrinterManufacturer.OKI:
                        log4.Debug("OKI way");
                        data = this.getOKIMethod();
                        break;

                    case Helpers.Printer.PrinterManufacturer.Ricoh:
                        data = this.getRicohInfo();
                        break;

                    case Helpers.Printer.PrinterManufacturer.Lexmark:
                        data = this.getLexmarkInfo();
                        break;

                    default: // all other printers if main method failed
                        data = this.getPrinterStandardInfo();
                        break;
                }

                // Add Items for each printer supply type
                foreach (TonerInfo item in data.Toners)
                {
                    // Keys use the same KIND||Name format that the supply loops compare against
                    // ignoreList, so a key chosen from this dictionary ignores exactly that
                    // supply.
                    retValue.Add(@"TONER||" + item.Name, item.PercentValue);
                }

                foreach (DrumInfo item in data.DrumUnits)
                {
                    retValue.Add(@"DRUM||" + item.Name, item.PercentValue);
                }

                foreach (FUserInfo item in data.FUsers)
                {
                    retValue.Add(@"FUSER||" + item.Name, item.PercentValue);
                }

                foreach (BeltInfo item in data.Belts)
                {
                    retValue.Add(@"BELT||" + item.Name, item.PercentValue);
                }

                foreach (WasteTonerInfo item in data.WastToners)
                {
                    retValue.Add(@"WASTE||" + item.Name, item.PercentValue);
                }
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner in list function, error HELP ME!!!", ex);
            }

            return retValue;
        }

        #endregion

        #region PrinterMethods

        /// <summary>
        /// Reads the standard marker supplies table and classifies each row by its numeric type and
        /// by words in its description. The classification checks are independent ifs, so one row
        /// can land in several lists: a type 5 row whose description contains "drum unit" becomes
        /// both a drum and a toner. Any parse error ends the loop, and the rows collected so far
        /// are returned.
        /// </summary>
        private PrinterData getPrinterStandardInfo()
        {
            PrinterData data = new PrinterData();
            try
            {
                // Hack for problems with HP printers, small 1514 byte buffers but long SNMP Answers
                Lextm.SharpSnmpLib.Variable[,] dataArray = snmp.getSnmpTableViaWalk(QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(this.ip), DEFAULT_MARKER_SUPPLIES_TABLE, community, 2, 9);
                // The number of rows; each row holds every column of one supply.
                int arrayLength = dataArray.GetLength(0);

                log4.Debug("toner Table length: " + dataArray.GetLength(0) + "," + dataArray.GetLength(1));

                for (int i = 0; i < arrayLength; i++)
                {
                    // A non-numeric type throws and ends processing of all remaining rows through
                    // the outer catch.
                    int type = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_TYPE - 1].Data.ToString());
                    // Kept when the description cell cannot be read, so such a row is still
                    // classified by type.
                    string name = "Unknown Name";

                    try
                    {
                        name = dataArray[i, DEFAULT_MARKER_SUPPLIES_DESC - 1].Data.ToString();
                        // Removes characters 0x00 to 0x1F, such as a trailing NUL, so names
                        // compare and display cleanly.
                        name = System.Text.RegularExpressions.Regex.Replace(name, @"[\x00-\x1F]", String.Empty);
                    }
                    catch (Exception)
                    {
                    }
                    int maxLevel = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_MAX - 1].Data.ToString());
                    int currentLevel = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_LEVEL - 1].Data.ToString());
                    double percent = -1;
                    // -3 = some
                    // -2 = low
                    // 0 = empty
                    if (currentLevel <= 0 && type != 19 && type != 7)
                    {
                        // Applies to zero or negative levels unless type is 19 or 7. A value such
                        // as -1 matches no case and leaves percent at -1; the clamp below does not
                        // run in that branch.
                        switch (currentLevel)
                        {
                            case -3:
                                percent = 100;
                                break;
                            case -2:
                                percent = 15;
                                break;
                            case 0:
                                percent = 0;
                                break;
                        }
                    }
                    else
                    {
                        // if type = other (19) then the value is not in percentage but in number of supported prints
                        // If it's type 19, the we just set current value to the percentage value
                        if (type == 19)
                        {
                            // Taken directly and then clamped to 0..100. Example: 250 becomes 100.
                            percent = currentLevel;
                        }
                        else
                        {
                            // Example: level 1200 of max 8000 gives 15. With max 0 and a positive
                            // level, double division gives Infinity, which the clamp turns into
                            // 100.
                            percent = ((double)currentLevel / (double)maxLevel) * 100;
                        }

                        if (percent > 100)
                        {
                            percent = 100;
                        }
                        if (percent < 0)
                        {
                            percent = 0;
                        }
                    }

                    // The waste test lowercases the name. Type 4 counts as waste regardless of the
                    // name.
                    if (name.ToLower().Contains("waste") || type == 4)
                    {
                        WasteTonerInfo newWasteItem = new WasteTonerInfo();
                        newWasteItem.Name = name;
                        newWasteItem.PercentValue = percent;
                        data.WastToners.Add(newWasteItem);
                    }

                    // isDrumUnit receives the name as read, without lowercasing, and matches only
                    // lowercase phrases.
                    if (isDrumUnit(name) || type == 9)
                    {
                        DrumInfo newDrumItem = new DrumInfo();
                        newDrumItem.Name = name;
                        newDrumItem.PercentValue = percent;
                        log4.Debug("DrumUnit added, percentage: " + percent);
                        data.DrumUnits.Add(newDrumItem);
                    }

                    // Belts are recognised only by name, since no type value is tested for them.
                    if (name.ToLower().Contains("belt"))
                    {
                        BeltInfo newBeltItem = new BeltInfo();
                        newBeltItem.Name = name;
                        newBeltItem.PercentValue = percent;
                        log4.Debug("Belt added, percentage: " + percent);
                        data.Belts.Add(newBeltItem);
                    }

                    // Fusers match by lowercased name or by type 11.
                    if (name.ToLower().Contains("fuser") || type == 11)
                    {
                        FUserInfo newFUserItem = new FUserInfo();
                        newFUserItem.Name = name;
                        newFUserItem.PercentValue = percent;
                        data.FUsers.Add(newFUserItem);
                    }

                    // Only these five type values make a row a toner; other types never produce a
                    // toner from this reader.
                    if (type == 3 || type == 21 || type == 6 || type == 5 || type == 15)
                    {
                        // should normally nearly all supplys supported
                        TonerInfo newTonerItem = new TonerInfo();
                        newTonerItem.Name = name;
                        newTonerItem.PercentValue = percent;
                        data.Toners.Add(newTonerItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // The data collected before the failure is still returned, so callers may get
                // partial lists.
                log4.Error("PrinterTonerFuncs, in sharp method, error", ex);
            }

            return data;
        }

        /// <summary>
        /// Reads the same standard table as getPrinterStandardInfo but with simpler rules.
        /// Non-negative levels become a ratio capped at 100, and every negative level becomes 0, so
        /// the -3 and -2 special values count as empty here. Rows are classified by type plus the
        /// lowercase substrings "fixier" and "wartung" for type 1.
        /// </summary>
        private PrinterData getLexmarkInfo()
        {
            PrinterData data = new PrinterData();
            try
            {
                Lextm.SharpSnmpLib.Variable[,] dataArray = snmp.getSnmpTableViaWalk(QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(this.ip), DEFAULT_MARKER_SUPPLIES_TABLE, community, 2, 9);
                int arrayLength = dataArray.GetLength(0);

                log4.Debug("toner Table length: " + dataArray.GetLength(0) + "," + dataArray.GetLength(1));

                for (int i = 0; i < arrayLength; i++)
                {
                    int type = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_TYPE - 1].Data.ToString());
                    string name = "Unknown Name";

                    try
                    {
                        name = dataArray[i, DEFAULT_MARKER_SUPPLIES_DESC - 1].Data.ToString();
                        name = System.Text.RegularExpressions.Regex.Replace(name, @"[\x00-\x1F]", String.Empty);
                    }
                    catch (Exception)
                    {
                    }
                    int maxLevel = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_MAX - 1].Data.ToString());
                    int currentLevel = int.Parse(dataArray[i, DEFAULT_MARKER_SUPPLIES_LEVEL - 1].Data.ToString());
                    log4.Debug("Toner " + name + ": " + currentLevel + " from " + maxLevel);
                    double percent = -1;
                    
                    // Example: level 50 of max 200 gives 25. A level above max gives more than 100
                    // and is capped. There is no lower clamp because the level is non-negative
                    // here.
                    if (currentLevel >= 0)
                    {
                        percent = ((double)currentLevel / (double)maxLevel) * 100;
                        log4.Debug("Calculated percent: " + percent);

                        if (percent > 100)
                        {
                            percent = 100;
                        }
                    }
                    else
                    {
                        percent = 0;
                    }

                    // Type-only classification: unlike the standard reader, no name words mark
                    // waste, drums or belts, and belts are never filled.
                    if (type == 4)
                    {
                        WasteTonerInfo newWasteItem = new WasteTonerInfo();
                        newWasteItem.Name = name;
                        newWasteItem.PercentValue = percent;
                        data.WastToners.Add(newWasteItem);
                    }

                    if (type == 9)
                    {
                        DrumInfo newDrumItem = new DrumInfo();
                        newDrumItem.Name = name;
                        newDrumItem.PercentValue = percent;
                        log4.Debug("DrumUnit added, percentage: " + percent);
                        data.DrumUnits.Add(newDrumItem);
                    }

                    // A type 1 row counts as a fuser only if its lowercase name contains this
                    // substring.
                    if (type == 1 && name.ToLower().Contains("fixier"))
                    {
                        FUserInfo newFUserItem = new FUserInfo();
                        newFUserItem.Name = name;
                        newFUserItem.PercentValue = percent;
                        data.FUsers.Add(newFUserItem);
                    }

                    // A type 1 row whose name contains "wartung" is added as a toner alongside
                    // type 3 rows.
                    if (type == 3 || (type == 1 && name.ToLower().Contains("wartung")))
                    {
                        TonerInfo newTonerItem = new TonerInfo();
                        newTonerItem.Name = name;
                        newTonerItem.PercentValue = percent;
                        data.Toners.Add(newTonerItem);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows read before the error are kept in the returned data.
                log4.Error("PrinterTonerFuncs, in Lexmark method, error", ex);
            }

            return data;
        }

        /// <summary>
        /// Reads four fixed color levels in the order Black, Cyan, Magenta, Yellow. A failed or
        /// non-numeric read skips only that color, so the result may hold anywhere from zero to
        /// four toners.
        /// </summary>
        private PrinterData getRicohInfo()
        {
            PrinterData data = new PrinterData();
            try
            {
                //OCC-FW-51: Try-Catch in try-catch to create a new item, even if an error will thrown
                try
                {
                    //Black
                    int blackLevel = int.Parse(snmp.getSNMPValue(ip, RICOH_BLACK_LEVEL, community));
                    // The name is fixed, so ignore keys for this reader are TONER||Black and the
                    // like.
                    TonerInfo blackItem = new TonerInfo();
                    blackItem.Name = "Black";
                    blackItem.PercentValue = this.getRicohPercent(blackLevel);
                    data.Toners.Add(blackItem);
                }
                catch (Exception) { }

                try
                {
                    //Cyan
                    int cyanLevel = int.Parse(snmp.getSNMPValue(ip, RICOH_CYAN_LEVEL, community));
                    // Same pattern as black: parse, map through getRicohPercent, add.
                    TonerInfo cyanItem = new TonerInfo();
                    cyanItem.Name = "Cyan";
                    cyanItem.PercentValue = this.getRicohPercent(cyanLevel);
                    data.Toners.Add(cyanItem);
                }
                catch (Exception) { }

                try
                {
                    // Magenta
                    int magentaLevel = int.Parse(snmp.getSNMPValue(ip, RICOH_MAGENTA_LEVEL, community));
                    // Same pattern as black.
                    TonerInfo magentaItem = new TonerInfo();
                    magentaItem.Name = "Magenta";
                    magentaItem.PercentValue = this.getRicohPercent(magentaLevel);
                    data.Toners.Add(magentaItem);
                }
                catch (Exception) { }

                try
                {
                    // Yellow
                    int yellowLevel = int.Parse(snmp.getSNMPValue(ip, RICOH_YELLOW_LEVEL, community));
                    // Same pattern as black; a failure here does not affect the three earlier
                    // colors.
                    TonerInfo yellowItem = new TonerInfo();
                    yellowItem.Name = "Yellow";
                    yellowItem.PercentValue = this.getRicohPercent(yellowLevel);
                    data.Toners.Add(yellowItem);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner funcs, in ricoh", ex);
            }

            return data;
        }

        /// <summary>
        /// Maps a raw level to a percentage: -100 gives 15, 0 gives 0, any other negative or
        /// anything above 100 gives 100, and 1..100 is returned unchanged. Examples: -3 gives 100,
        /// 150 gives 100, 42 gives 42.
        /// </summary>
        private double getRicohPercent(int level)
        {
            if (level == -100)
            {
                return 15.0;
            }
            else if (level == 0)
            {
                return 0.0;
            }
            else if (level < 0 || level > 100)
            {
                return 100;
            }
            else if (level >= 0 && level <= 100)
            {
                return level;
            }
            return -1;
        }

        /// <summary>
        /// Scans the hex codes of a raw scalar for supply entries, then always runs
        /// getPrinterStandardInfo. If the scalar was usable and a black toner was found, the
        /// scanned toners and fusers are kept and drum units come from the standard reader.
        /// Otherwise the standard result replaces everything. Toner percentages come either from
        /// status codes mapped to 100, 15 or 0, or from counters read by getCounterValue.
        /// </summary>
        private PrinterData getBrotherInfo()
        {
            PrinterData data = new PrinterData();
            string[] brotherDataArray = null;

            // First try with the 5.5.8.0 snmp-field
            bool specialFilePossible = true;
            try
            {
                // The raw bytes are turned into a string, and splitBrotherRawValue cuts it into
                // two-character pieces. The switch compares these pieces against codes like "31"
                // or "0x31".
                string hexData = Helpers.Parser.ConversionHelper.ByteArrayToString(Lextm.SharpSnmpLib.SnmpDataExtension.ToBytes(snmp.getSNMPValueRAW(QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(this.ip), BROTHER_SPECIAL_LEVEL_FIELD, community)));
                brotherDataArray = this.splitBrotherRawValue(hexData);
                log4.Debug("hexData " + hexData);
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner funcs, in brother, special field not available", ex);
                specialFilePossible = false;
            }

            // These flags keep a second 31..34 code from adding the same color twice. foundBlack
            // also decides at the end whether the scanned data is kept.
            bool foundBlack = false;
            bool foundCyan = false;
            bool foundMagenta = false;
            bool foundYellow = false;
            // Counts accepted 3F codes; the count picks the color for the next one.
            int foundMonoDevice = 0;

            // see https://wiki.brother.com/display/BSCUSTOMER/Basics+on+Supplies+Information+-+Remaining+Life for more details

            if (specialFilePossible)
            {
                try
                {
                    // Stays null only if the raw read failed, and that case already cleared
                    // specialFilePossible.
                    if (brotherDataArray != null)
                    {
                        // Every position is tested as a code, including positions that
                        // getCounterValue already read as a length or value for an earlier code.
                        for (int i = 0; i < brotherDataArray.Length; i++)
                        {
                            var valuePossibilite = brotherDataArray[i];
                            if (valuePossibilite != null)
                                switch (valuePossibilite)
                                {
                                    case "31":
                                    case "0x31":
                                        #region preLaser
                                        // Only the first accepted status for this color is used.
                                        if (foundBlack)
                                        {
                                            break;
                                        }

                                        // The status is read raw (statusValue true). 1 maps to
                                        // 100, 2 to 15, 3 to 0, and 4 to -1, which is skipped. Any
                                        // other value leaves PercentValue as TonerInfo initialises
                                        // it.
                                        int valueStatusL = this.getCounterValue(brotherDataArray, i, true);
                                        TonerInfo blackTonerLevelL = new TonerInfo();
                                        blackTonerLevelL.Name = "Black";
                                        switch (valueStatusL)
                                        {
                                            case 1:
                                                blackTonerLevelL.PercentValue = 100;
                                                break;
                                            case 2:
                                                blackTonerLevelL.PercentValue = 15;
                                                break;
                                            case 3:
                                                blackTonerLevelL.PercentValue = 0;
                                                break;
                                            case 4:
                                                blackTonerLevelL.PercentValue = -1;
                                                break;
                                        }

                                        // A status of 4 adds nothing and leaves foundBlack false,
                                        // so a later code can still supply black.
                                        if (blackTonerLevelL.PercentValue == -1)
                                        {
                                            break;
                                        }

                                        foundBlack = true;
                                        data.Toners.Add(blackTonerLevelL);
                                        #endregion
                                        break;

                                    case "32":
                                    case "0x32":
                                        #region preLaser
                                        if (foundCyan)
                                        {
                                            break;
                                        }

                                        // Same status mapping as black, for Cyan.
                                        int valueStatusC = this.getCounterValue(brotherDataArray, i, true);
                                        TonerInfo cyanTonerLevelC = new TonerInfo();
                                        cyanTonerLevelC.Name = "Cyan";
                                        switch (valueStatusC)
                                        {
                                            case 1:
                                                cyanTonerLevelC.PercentValue = 100;
                                                break;
                                            case 2:
                                                cyanTonerLevelC.PercentValue = 15;
                                                break;
                                            case 3:
                                                cyanTonerLevelC.PercentValue = 0;
                                                break;
                                            case 4:
                                                cyanTonerLevelC.PercentValue = -1;
                                                break;
                                        }

                                        if (cyanTonerLevelC.PercentValue == -1)
                                        {
                                            break;
                                        }

                                        foundCyan = true;
                                        data.Toners.Add(cyanTonerLevelC);
                                        #endregion
                                        break;

                                    case "33":
                                    case "0x33":
                                        #region preLaser
                                        if (foundMagenta)
                                        {
                                            break;
                                        }

                                        // Same status mapping as black, for Magenta.
                                        int valueStatusM = this.getCounterValue(brotherDataArray, i, true);
                                        TonerInfo magentaTonerLevelM = new TonerInfo();
                                        magentaTonerLevelM.Name = "Magenta";
                                        switch (valueStatusM)
                                        {
                                            case 1:
                                                magentaTonerLevelM.PercentValue = 100;
                                                break;
                                            case 2:
                                                magentaTonerLevelM.PercentValue = 15;
                                                break;
                                            case 3:
                                                magentaTonerLevelM.PercentValue = 0;
                                                break;
                                            case 4:
                                                magentaTonerLevelM.PercentValue = -1;
                                                break;
                                        }

                                        if (magentaTonerLevelM.PercentValue == -1)
                                        {
                                            break;
                                        }

                                        foundMagenta = true;
                                        data.Toners.Add(magentaTonerLevelM);
                                        #endregion
                                        break;

                                    case "34":
                                    case "0x34":
                                        #region preLaser
                                        if (foundYellow)
                                        {
                                            break;
                                        }

                                        // Same status mapping as black, for Yellow.
                                        int valueStatusY = this.getCounterValue(brotherDataArray, i, true);
                                        TonerInfo yellowTonerLevelY = new TonerInfo();
                                        yellowTonerLevelY.Name = "Yellow";
                                        switch (valueStatusY)
                                        {
                                            case 1:
                                                yellowTonerLevelY.PercentValue = 100;
                                                break;
                                            case 2:
                                                yellowTonerLevelY.PercentValue = 15;
                                                break;
                                            case 3:
                                                yellowTonerLevelY.PercentValue = 0;
                                                break;
                                            case 4:
                                                yellowTonerLevelY.PercentValue = -1;
                                                break;
                                        }

                                        if (yellowTonerLevelY.PercentValue == -1)
                                        {
                                            break;
                                        }

                                        foundYellow = true;
                                        data.Toners.Add(yellowTonerLevelY);
                                        #endregion
                                        break;

                                    case "41":
                                    case "0x41":
                                        #region preLaser
                                        log4.Debug("inside 41");
                                        // The counter is divided by 100 (statusValue false).
                                        // Example: pieces 41 01 04 00 00 27 10 give length 4 and
                                        // hex 00002710, which is 10000, so 100. A piece other than
                                        // 01 after the code gives -1 and no drum.
                                        int drumLevelPL = this.getCounterValue(brotherDataArray, i, false);
                                        if (drumLevelPL == -1)
                                        {
                                            break;
                                        }
                                        DrumInfo laserDrumPL = new DrumInfo();
                                        laserDrumPL.Name = "Drum Unit";
                                        laserDrumPL.PercentValue = drumLevelPL;
                                        data.DrumUnits.Add(laserDrumPL);
                                        #endregion
                                        break;

                                    case "6A":
                                    case "0x6A":
                                        #region postLaser
                                        // Codes 6A and 6B both produce fusers, named Common and
                                        // Laser, from counters divided by 100.
                                        int fuserLevelL = this.getCounterValue(brotherDataArray, i, false);
                                        if (fuserLevelL == -1)
                                        {
                                            break;
                                        }
                                        FUserInfo laserFUserL = new FUserInfo();
                                        laserFUserL.Name = "Common";
                                        laserFUserL.PercentValue = fuserLevelL;
                                        data.FUsers.Add(laserFUserL);
                                        #endregion
                                        break;

                                    case "6B":
                                    case "0x6B":
                                        #region postLaser
                                        int fuserLevelCL = this.getCounterValue(brotherDataArray, i, false);
                                        if (fuserLevelCL == -1)
                                        {
                                            break;
                                        }
                                        FUserInfo laserFUserLC = new FUserInfo();
                                        laserFUserLC.Name = "Laser";
                                        laserFUserLC.PercentValue = fuserLevelCL;
                                        data.FUsers.Add(laserFUserLC);
                                        #endregion
                                        break;

                                    case "6F":
                                    case "0x6F":
                                        #region postLaser
                                        // A counter divided by 100 replaces any Black toner found
                                        // so far, or is added as Black. It also sets foundBlack,
                                        // so the scanned data is kept at the end.
                                        int wasteLevelL = this.getCounterValue(brotherDataArray, i, false);
                                        if (wasteLevelL == -1)
                                        {
                                            break;
                                        }
                                        foundBlack = true;
                                        TonerInfo blackWasteLevelL = new TonerInfo();
                                        blackWasteLevelL.Name = "Black";
                                        blackWasteLevelL.PercentValue = wasteLevelL;
                                        int idxFoundwL = -1;
                                        if ((idxFoundwL = data.containsTonerItem(blackWasteLevelL.Name)) != -1)
                                        {
                                            data.Toners[idxFoundwL] = blackWasteLevelL;
                                        }
                                        else
                                        {
                                            data.Toners.Add(blackWasteLevelL);
                                        }
                                        #endregion
                                        break;

                                    case "81":
                                    case "0x81":
                                        #region postLaser
                                        try
                                        {
                                            log4.Debug(@" 0x81 und 81");
                                            int valueStatusLB = -1;
                                            try
                                            {
                                                // A failed read is swallowed and leaves -1. Unlike
                                                // codes 82 to 84, -1 is still stored as Black, which
                                                // the main check then reports as -1 % and rates
                                                // below any threshold of 0 or more.
                                                valueStatusLB = this.getCounterValue(brotherDataArray, i, true);
                                            }
                                            catch (Exception) { }
                                            foundBlack = true;
                                            TonerInfo blackTonerLevelLB = new TonerInfo();
                                            blackTonerLevelLB.Name = "Black";
                                            blackTonerLevelLB.PercentValue = valueStatusLB;
                                            int idxFoundLB = -1;
                                            if ((idxFoundLB = data.containsTonerItem(blackTonerLevelLB.Name)) != -1)
                                            {
                                                data.Toners[idxFoundLB] = blackTonerLevelLB;
                                            }
                                            else
                                            {
                                                data.Toners.Add(blackTonerLevelLB);
                                            }
                                        }
                                        catch (Exception) { }
                                        #endregion
                                        break;

                                    case "3F":
                                    case "0x3F":
                                        #region monoDevice
                                        // Each accepted 3F code takes the next color in the order
                                        // Cyan, Magenta, Yellow, Black. A fifth and later code
                                        // adds nothing but still increments the counter.
                                        int monoLevel = -1;
                                        try
                                        {
                                            monoLevel = this.getCounterValue(brotherDataArray, i, true);
                                        }
                                        catch (Exception) { }
                                        // A -1 reading breaks before the increment, so it does not
                                        // use up a color.
                                        if (monoLevel == -1)
                                        {
                                            break;
                                        }

                                        string monoName = null;
                                        if (foundMonoDevice == 0)
                                        {
                                            foundCyan = true;
                                            monoName = "Cyan";
                                        }
                                        if (foundMonoDevice == 1)
                                        {
                                            foundMagenta = true;
                                            monoName = "Magenta";
                                        }
                                        if (foundMonoDevice == 2)
                                        {
                                            foundYellow = true;
                                            monoName = "Yellow";
                                        }
                                        if (foundMonoDevice == 3)
                                        {
                                            foundBlack = true;
                                            monoName = "Black";
                                        }

                                        if (monoName != null)
                                        {
                                            TonerInfo monoTonerLevel = new TonerInfo();
                                            monoTonerLevel.Name = monoName;
                                            monoTonerLevel.PercentValue = monoLevel;
                                            int idxFoundMono = -1;
                                            if ((idxFoundMono = data.containsTonerItem(monoTonerLevel.Name)) != -1)
                                            {
                                                data.Toners[idxFoundMono] = monoTonerLevel;
                                            }
                                            else
                                            {
                                                data.Toners.Add(monoTonerLevel);
                                            }
                                        }
                                        foundMonoDevice++;
                                        #endregion
                                        break;

                                    case "82":
                                    case "0x82":
                                        #region postLaser
                                        // The raw counter value is taken as the percentage without
                                        // division, replacing or adding Cyan.
                                        int valueStatusLC = this.getCounterValue(brotherDataArray, i, true);
                                        if (valueStatusLC == -1)
                                        {
                                            break;
                                        }
                                        foundCyan = true;
                                        TonerInfo cyanTonerLevelLC = new TonerInfo();
                                        cyanTonerLevelLC.Name = "Cyan";
                                        cyanTonerLevelLC.PercentValue = valueStatusLC;
                                        int idxFoundLC = -1;
                                        if ((idxFoundLC = data.containsTonerItem(cyanTonerLevelLC.Name)) != -1)
                                        {
                                            data.Toners[idxFoundLC] = cyanTonerLevelLC;
                                        }
                                        else
                                        {
                                            data.Toners.Add(cyanTonerLevelLC);
                                        }
                                        #endregion
                                        break;

                                    case "83":
                                    case "0x83":
                                        #region postLaser
                                        // Same as 82, for Magenta.
                                        int valueStatusLM = this.getCounterValue(brotherDataArray, i, true);
                                        if (valueStatusLM == -1)
                                        {
                                            break;
                                        }
                                        foundMagenta = true;
                                        TonerInfo magentaTonerLevelLM = new TonerInfo();
                                        magentaTonerLevelLM.Name = "Magenta";
                                        magentaTonerLevelLM.PercentValue = valueStatusLM;
                                        int idxFoundLM = -1;
                                        if ((idxFoundLM = data.containsTonerItem(magentaTonerLevelLM.Name)) != -1)
                                        {
                                            data.Toners[idxFoundLM] = magentaTonerLevelLM;
                                        }
                                        else
                                        {
                                            data.Toners.Add(magentaTonerLevelLM);
                                        }
                                        #endregion
                                        break;

                                    case "84":
                                    case "0x84":
                                        #region postLaser
                                        // Same as 82, for Yellow, with the -1 test written as a
                                        // positive condition.
                                        int valueStatusLY = this.getCounterValue(brotherDataArray, i, true);
                                        if (valueStatusLY != -1)
                                        {
                                            foundYellow = true;
                                            TonerInfo yellowTonerLevelLY = new TonerInfo();
                                            yellowTonerLevelLY.Name = "Yellow";
                                            yellowTonerLevelLY.PercentValue = valueStatusLY;
                                            int idxFoundLY = -1;
                                            if ((idxFoundLY = data.containsTonerItem(yellowTonerLevelLY.Name)) != -1)
                                            {
                                                data.Toners[idxFoundLY] = yellowTonerLevelLY;
                                            }
                                            else
                                            {
                                                data.Toners.Add(yellowTonerLevelLY);
                                            }
                                        }
                                        #endregion
                                        break;
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure during the scan discards the scanned data: with
                    // specialFilePossible false, the standard result replaces everything below.
                    log4.Error("PrinterToner funcs, in brother, special field infos, failed..", ex);
                    specialFilePossible = false;
                }
            }

            log4.Debug("brother before standardData");
            // use standart way and overwrite all parts
            try
            {
                // Called in every case, even when scanning found all colors.
                PrinterData oldData = this.getPrinterStandardInfo();
                log4.Debug("brother after standardData");
                // Scanned data is kept only if the raw field was usable and some code set
                // foundBlack. Example: a field containing only code 32 falls back entirely to the
                // standard reader.
                if (specialFilePossible && foundBlack)
                {
                    // copy old information and overwrite them!
                    if (data.DrumUnits.Count == 0)
                    {
                        // Drum units are taken from oldData in both branches of this test, so
                        // scanned 41 drums are always replaced by the standard reader's drums.
                        data.DrumUnits = oldData.DrumUnits;
                    }
                    // we have extra info, so just overwrite the drum unit info when available
                    data.DrumUnits = oldData.DrumUnits;
                }
                else
                {
                    // we don't have extra info, so copy it all
                    data = oldData;
                }
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner funcs, in brother, error in standard call", ex);
            }
            // If the standard call throws, data keeps whatever the scan produced, even when
            // foundBlack was false.
            log4.Debug(@"data.Toner" + data.Toners.Count);

            return data;
        }

        /// <summary>
        /// Cuts the string into consecutive two-character pieces. A trailing odd character is
        /// dropped, and an empty string gives an empty array. Example: "31010" gives ["31", "01"].
        /// </summary>
        private string[] splitBrotherRawValue(string raw)
        {

            int maxPerGroup = 2;
            int groupCnt = 0;
            string temp = string.Empty;
            List<string> preResults = new List<string>();
            string rawString = raw;
            foreach (char item in rawString)
            {
                temp += item;
                groupCnt++;
                if (groupCnt == maxPerGroup)
                {
                    groupCnt = 0;
                    preResults.Add(temp);
                    temp = string.Empty;
                }
            }

            return preResults.ToArray();
        }

        /// <summary>
        /// Reads a length-prefixed counter that follows the code at index i. Piece i+1 must be
        /// "01". Piece i+2 is parsed as a decimal count n, and the next n pieces are joined and
        /// parsed as hex. Divides by 100 with integer truncation when statusValue is false, for
        /// example 9999 gives 99. Returns -1 for any other flag. Throws when the pieces run past
        /// the array end or do not parse.
        /// </summary>
        private int getCounterValue(string[] valuesArray, int i, bool statusValue)
        {
            // 01 is for >1000 (big values)
            if (valuesArray[i + 1] == "01")
            {
                int intInFollowingBytes = int.Parse(valuesArray[i + 2]);
                log4.Debug("flag entered, parsed lenght");
                string bigIntResult = string.Empty;
                for (int j = 1; j <= intInFollowingBytes; j++)
                {
                    bigIntResult += valuesArray[i + 2 + j];
                }
                log4.Debug("converting string finsihed");
                // Joined pieces are read as one hexadecimal number. Example: "00" "64" gives
                // 0x0064, which is 100.
                int resultCounter = System.Convert.ToInt32(bigIntResult, 16);
                log4.Debug("counter value created " + resultCounter);
                if (statusValue == false)
                {
                    resultCounter = resultCounter / 100;
                }

                return resultCounter;
            }
            else
            {
                log4.Debug("flag is 00");

                return -1;
            }

        }

        /// <summary>
        /// Walks five table roots with SNMP v1 on port 161 and pairs descriptions, levels and
        /// maxima by their order of arrival. The same list is passed to every walk and never
        /// cleared, so later parse loops also see rows gathered by earlier walks; the column
        /// prefixes pick out the rows that apply. If the toner walk yields no usable columns, or
        /// anything throws, the whole result is replaced by getPrinterStandardInfo.
        /// </summary>
        private PrinterData getOKIMethod()
        {
            PrinterData data = new PrinterData();
            bool methodOK = true;
            try
            {
                Lextm.SharpSnmpLib.VersionCode version = Lextm.SharpSnmpLib.VersionCode.V1;
                int timeout = 15000; // I need to set the timeout extra higher
                Lextm.SharpSnmpLib.Messaging.WalkMode walkMode = Lextm.SharpSnmpLib.Messaging.WalkMode.WithinSubtree;
                IList<Lextm.SharpSnmpLib.Variable> dataBeforeParsing = new List<Lextm.SharpSnmpLib.Variable>();
                Lextm.SharpSnmpLib.ObjectIdentifier oidToLook = new Lextm.SharpSnmpLib.ObjectIdentifier(OKI_TONER_TABLE);
                // Resolves the host name first; all five walks reuse this endpoint and the
                // community field.
                System.Net.IPEndPoint uri = new System.Net.IPEndPoint(QuaneVex.Agent.Common.SnmpWrapper.SNMP.getIPFromHostName(this.ip), 161);

                // first resolve TONER
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(version, uri, new Lextm.SharpSnmpLib.OctetString(this.community), oidToLook, dataBeforeParsing, timeout, walkMode);
                List<String> descriptions = new List<String>();
                List<int> levels = new List<int>();
                List<int> maxlevels = new List<int>();
                log4.Debug("OKI walk count" + dataBeforeParsing.Count);
                foreach (Lextm.SharpSnmpLib.Variable vari in dataBeforeParsing)
                {

                    // Only the column prefix is tested, so the row index at the end of the OID
                    // does not matter. Pairing relies on the order in which rows come back.
                    if (vari.Id.ToString().StartsWith(OKI_TONER_DESC))
                    {
                        log4.Debug("toner desc : " + vari.Id.ToString() + " raw: " + vari.Data.ToString());
                        descriptions.Add(vari.Data.ToString());
                    }

                    if (vari.Id.ToString().StartsWith(OKI_TONER_LEVEL))
                    {
                        levels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_TONER_MAX))
                    {
                        maxlevels.Add(int.Parse(vari.Data.ToString()));
                    }
                }

                // All three columns are needed; missing any one marks the method as failed. The
                // fallback runs only after the remaining walks finish.
                if (descriptions.Count == 0 || levels.Count == 0 || maxlevels.Count == 0)
                {
                    methodOK = false;
                }
                else
                {
                    int cnt = 0;
                    foreach (String desc in descriptions)
                    {
                        // Example: level 3000 of max 6000 gives 50.0. Rounding to one decimal
                        // turns 1 of 3 into 33.3. Negative results become 0, with no upper cap.
                        // Fewer levels than descriptions throws and triggers the fallback.
                        double percent = ((double)levels[cnt] / (double)maxlevels[cnt]) * 100;
                        percent = Math.Round(percent, 1);
                        if (percent < 0)
                        {
                            percent = 0;
                        }

                        TonerInfo newTonerItem = new TonerInfo();
                        newTonerItem.Name = desc;
                        newTonerItem.PercentValue = percent;
                        data.Toners.Add(newTonerItem);
                        cnt++;
                    }
                }

                oidToLook = new Lextm.SharpSnmpLib.ObjectIdentifier(OKI_DRUM_TABLE);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(version, uri, new Lextm.SharpSnmpLib.OctetString(this.community), oidToLook, dataBeforeParsing, timeout, walkMode);
                descriptions = new List<String>();
                levels = new List<int>();
                maxlevels = new List<int>();

                // A single value is kept, the last one seen, and it applies to every drum.
                string direction = String.Empty;

                log4.Debug("Walk Data count: " + dataBeforeParsing.Count);
                foreach (Lextm.SharpSnmpLib.Variable vari in dataBeforeParsing)
                {
                    
                    log4.Debug("OKI DRUM DEBUG: " + vari.Id.ToString());
                    
                    try
                    {
                        log4.Debug("OKI DRUM VALUE: " + vari.Data.ToString());
                    }
                    catch(Exception) { }

                    if (vari.Id.ToString().StartsWith(OKI_DRUM_DESC))
                    {
                        log4.Debug("OKI DRUM desc : " + vari.Id.ToString() + " raw: " + vari.Data.ToString());
                        descriptions.Add(vari.Data.ToString());
                    }

                    if (vari.Id.ToString().StartsWith(OKI_DRUM_LEVEL))
                    {
                        levels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_DRUM_MAX))
                    {
                        maxlevels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_DRUM_DIRECTION))
                    {
                        direction = vari.Data.ToString();
                    }
                }

                int cnt1 = 0;
                foreach (String desc in descriptions)
                {
                    double percent = ((double)levels[cnt1] / (double)maxlevels[cnt1]) * 100;
                    percent = Math.Round(percent, 1);

                    // up means inverted!
                    if (direction.ToLower().Contains("up"))
                    {
                        // Example: 30 % with a direction containing "up" becomes 70.
                        percent = 100 - percent;
                    }

                    if (percent < 0)
                    {
                        percent = 0;
                    }

                    DrumInfo newDrumItem = new DrumInfo();
                    newDrumItem.Name = desc;
                    newDrumItem.PercentValue = percent;
                    newDrumItem.Direction = direction;
                    data.DrumUnits.Add(newDrumItem);
                    cnt1++;
                }

                // Used when drum levels exist without descriptions. Names are assigned by position
                // as BLACK, CYAN, MAGENTA, YELLOW, and any further drum is named Unknown Drum.
                if (descriptions.Count == 0 && levels.Count > 0)
                {
                    cnt1 = 0;
                    foreach (int levelN in levels)
                    {
                        double percent = ((double)levelN / (double)maxlevels[cnt1]) * 100;
                        percent = Math.Round(percent, 1);

                        // up means inverted!
                        if (direction.ToLower().Contains("up"))
                        {
                            percent = 100 - percent;
                        }

                        if (percent < 0)
                        {
                            percent = 0;
                        }

                        string desc = "Unknown Drum";

                        switch(cnt1)
                        {
                            case 0:
                                desc = "BLACK";
                                break;

                            case 1:
                                desc = "CYAN";
                                break;

                            case 2:
                                desc = "MAGENTA";
                                break;

                            case 3:
                                desc = "YELLOW";
                                break;
                        }

                        DrumInfo newDrumItem = new DrumInfo();
                        newDrumItem.Name = desc;
                        newDrumItem.PercentValue = percent;
                        newDrumItem.Direction = direction;
                        data.DrumUnits.Add(newDrumItem);
                        cnt1++;
                    }
                }
                
                // Resets the column lists and the direction before the belt walk, so the drum
                // direction does not carry over.
                descriptions = new List<String>();
                levels = new List<int>();
                maxlevels = new List<int>();
                direction = string.Empty;

                oidToLook = new Lextm.SharpSnmpLib.ObjectIdentifier(OKI_BELT_TABLE);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(version, uri, new Lextm.SharpSnmpLib.OctetString(this.community), oidToLook, dataBeforeParsing, timeout, walkMode);


                foreach (Lextm.SharpSnmpLib.Variable vari in dataBeforeParsing)
                {
                    if (vari.Id.ToString().StartsWith(OKI_BELT_DESC))
                    {
                        log4.Debug("BELT desc : " + vari.Id.ToString() + " raw: " + vari.Data.ToString());
                        descriptions.Add(vari.Data.ToString());
                    }

                    if (vari.Id.ToString().StartsWith(OKI_BELT_LEVEL))
                    {
                        levels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_BELT_MAX))
                    {
                        maxlevels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_BELT_DIRECTION))
                    {
                        direction = vari.Data.ToString();
                    }
                }

                // Same pairing, rounding, inversion and floor as for drums, with the belt
                // direction.
                int cnt2 = 0;
                foreach (String desc in descriptions)
                {
                    double percent = ((double)levels[cnt2] / (double)maxlevels[cnt2]) * 100;
                    percent = Math.Round(percent, 1);

                    // up means inverted!
                    if (direction.ToLower().Contains("up"))
                    {
                        percent = 100 - percent;
                    }

                    if (percent < 0)
                    {
                        percent = 0;
                    }

                    BeltInfo newBeltItem = new BeltInfo();
                    newBeltItem.Direction = direction;
                    newBeltItem.Name = desc;
                    newBeltItem.PercentValue = percent;
                    data.Belts.Add(newBeltItem);
                    cnt2++;
                }

                // FUser
                descriptions = new List<String>();
                levels = new List<int>();
                maxlevels = new List<int>();
                direction = string.Empty;

                oidToLook = new Lextm.SharpSnmpLib.ObjectIdentifier(OKI_FUSER_TABLE);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(version, uri, new Lextm.SharpSnmpLib.OctetString(this.community), oidToLook, dataBeforeParsing, timeout, walkMode);


                foreach (Lextm.SharpSnmpLib.Variable vari in dataBeforeParsing)
                {
                    if (vari.Id.ToString().StartsWith(OKI_FUSER_DESC))
                    {
                        log4.Debug("FUSER desc : " + vari.Id.ToString() + " raw: " + vari.Data.ToString());
                        descriptions.Add(vari.Data.ToString());
                    }

                    if (vari.Id.ToString().StartsWith(OKI_FUSER_LEVEL))
                    {
                        levels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_FUSER_MAX))
                    {
                        maxlevels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_FUSER_DIRECTION))
                    {
                        direction = vari.Data.ToString();
                    }
                }

                // Same pairing and inversion as belts, using the fuser direction.
                int cnt3 = 0;
                foreach (String desc in descriptions)
                {
                    double percent = ((double)levels[cnt3] / (double)maxlevels[cnt3]) * 100;
                    percent = Math.Round(percent, 1);

                    // up means inverted!
                    log4.Debug("Direction is " + direction);
                    if (direction.ToLower().Contains("up"))
                    {
                        percent = 100 - percent;
                    }

                    if (percent < 0)
                    {
                        percent = 0;
                    }

                    FUserInfo newFUserItem = new FUserInfo();
                    newFUserItem.Direction = direction;
                    newFUserItem.Name = desc;
                    newFUserItem.PercentValue = percent;
                    data.FUsers.Add(newFUserItem);
                    cnt3++;
                }

                oidToLook = new Lextm.SharpSnmpLib.ObjectIdentifier(OKI_WASTE_TABLE);
                Lextm.SharpSnmpLib.Messaging.Messenger.Walk(version, uri, new Lextm.SharpSnmpLib.OctetString(this.community), oidToLook, dataBeforeParsing, timeout, walkMode);


                // Fresh lists for waste. The direction keeps its fuser value but is not used for
                // waste.
                descriptions = new List<String>();
                levels = new List<int>();
                maxlevels = new List<int>();

                foreach (Lextm.SharpSnmpLib.Variable vari in dataBeforeParsing)
                {
                    if (vari.Id.ToString().StartsWith(OKI_WASTE_DESC))
                    {
                        log4.Debug("WASTE desc : " + vari.Id.ToString() + " raw: " + vari.Data.ToString());
                        descriptions.Add(vari.Data.ToString());
                    }

                    if (vari.Id.ToString().StartsWith(OKI_WASTE_LEVEL))
                    {
                        levels.Add(int.Parse(vari.Data.ToString()));
                    }

                    if (vari.Id.ToString().StartsWith(OKI_WASTE_MAX))
                    {
                        maxlevels.Add(int.Parse(vari.Data.ToString()));
                    }
                }

                int cnt4 = 0;
                foreach (String desc in descriptions)
                {
                    // Always inverted. Example: level 20 of max 100 gives 80, then rounding and a
                    // floor of 0.
                    double percent = 100 - ((double)levels[cnt4] / (double)maxlevels[cnt4]) * 100;
                    percent = Math.Round(percent, 1);
                    if (percent < 0)
                    {
                        percent = 0;
                    }

                    WasteTonerInfo newWasteTonerItem = new WasteTonerInfo();
                    newWasteTonerItem.Name = desc;
                    newWasteTonerItem.PercentValue = percent;
                    data.WastToners.Add(newWasteTonerItem);
                    cnt4++;
                }
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner funcs, OKI method", ex);
                methodOK = false;
            }

            // if the OKI mib is not available, second try, with the default printer standard
            try
            {
                // A failure in any later walk also sets methodOK false, so toners already parsed
                // from the walk are discarded in favour of the standard reader.
                if (!methodOK)
                {
                    data = this.getPrinterStandardInfo();
                }
            }
            catch (Exception ex)
            {
                log4.Error("PrinterToner funcs, in OKI method, use standard RFC mib", ex);
            }

            return data;
        }

        #endregion PrinterMethods

        #region HelperFunctions

        /// <summary>
        /// Case-sensitive substring test against a fixed set of lowercase phrases. A name such as
        /// "Drum Unit" with capitals does not match.
        /// </summary>
        private bool isDrumUnit(string desc)
        {
            bool retValue = false;
            if (desc.Contains("drum unit") || desc.Contains("imaging drum") || desc.Contains("drum cartrigde") || desc.Contains("photoconductive drum")
                    || desc.Contains("photo drum") || desc.Contains("fototrommel"))
            {
                retValue = true;
            }
            return retValue;
        }

        ///
        /// Additional function to have compatibilty over versions
        /// 
        ///<summary>
        ///<param name="listString">List-String from OCC (can be empty, or only one item or more items with |,|string)</param>
        ///<returns>Returns the items inside a list</returns>
        private List<string> getItemsFromListString(string listString)
        {
            // Null or empty input gives an empty list. Text without the separator becomes a
            // one-item list. Otherwise the text is split with empty entries kept, so "A|,|" gives
            // ["A", ""].
            List<string> retValue = new List<string>();

            if (!string.IsNullOrEmpty(listString))
            {
                if (listString.Contains(PrinterTonerFuncs.SPLIT_STRING))
                {
                    retValue = new List<string>(listString.Split(new string[] { PrinterTonerFuncs.SPLIT_STRING }, StringSplitOptions.None));
                }
                else
                {
                    // If only one item or none string was transmitted, we make here a list with one item...
                    retValue = new List<string>() { listString };
                }
            }

            return retValue;
        }

        ///
        /// Function to check whether the measurement name already exists (e.g. printer has two "black" toner, or a "black" toner and a "black" drum)
        /// 
        ///<summary>
        ///<param name="name">Name of the measurement value</param>
        ///<param name="mValues">Whole Measurement Value Object</param>
        ///<returns>Bool</returns>
        private bool doesMeasurementNameExist(string name, QuaneVex.DataTypes.Agents.MeasurementValues mValues)
        {
            // Linear scan of mValues.Values comparing each key to the name with ordinal,
            // case-sensitive equality. Any exception, such as from a null argument, is swallowed
            // and yields false.
            bool retValue = false;
            try
            {
                foreach (var item in mValues.Values)
                {
                    if (name == item.Key)
                    {
                        retValue = true;
                        break;
                    }
                }
            }
            catch (Exception) { }

            return retValue;
        }
        #endregion 
    }
}
