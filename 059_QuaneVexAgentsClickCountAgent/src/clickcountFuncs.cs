/*
 * Polls one networked printer for its page counters and builds a Result holding a text report,
 * structured entries and measurement values. getClickCountInfo drives each run: it pings the host,
 * reads two SNMP strings to choose a PrinterManufacturer, reads a serial, asks
 * getSupportedCounters (which may call getDefaultOIDs) which counter OIDs to read, then sums and
 * files each value by category. Instance fields carry state between calls: the last stored result
 * and its time, the last address, the community string the helpers reuse, the report option and a
 * once-per-report-day flag. isReport and its date helpers decide when a report header is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QuaneVex.Agent.Common.SnmpWrapper;
using System.Net.NetworkInformation;
using System.Net;
using QuaneVex.Agents.Helpers.Printer;
using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.Sensor;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;


namespace QuaneVex.Agents.ClickCountAgent
{
    /// <summary>
    /// Instance fields are read and written during a call without any locking, and several of them
    /// survive from one call to the next. Passing a different address to getClickCountInfo than the
    /// previous call drops the stored fallback result, so one instance keeps a fallback for one
    /// device at a time.
    /// </summary>
    public class ClickCountFuncs
    {
        /// <summary>
        /// The logger is obtained for the ClickCountAgent type rather than for this class, so
        /// messages written here appear under that logger's name in the log4net configuration.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ClickCountAgent));
        /// <summary>
        /// Read first in getClickCountInfo; its text, together with the _OID_SYS_NAME text, is
        /// handed to the Printer constructor that decides the manufacturer.
        /// </summary>
        private const string _OID_DEVICE_NAME = ".1.3.6.1.2.1.25.3.2.1.3.1";
        /// <summary>
        /// Besides feeding the Printer constructor, this OID is reread inside getSupportedCounters
        /// and getOidList to choose model-specific counter sets by substring match on the returned
        /// text.
        /// </summary>
        private const string _OID_SYS_NAME = ".1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Second choice for the serial number: read only when the _OID_SERIAL_DEFAULT_NUMBER read
        /// below throws.
        /// </summary>
        private const string _OID_SERIAL_NUMBER = ".1.3.6.1.4.1.367.3.2.1.2.1.4.0";
        /// <summary>
        /// First serial read for every manufacturer except the OKI enum value.
        /// </summary>
        private const string _OID_SERIAL_DEFAULT_NUMBER = ".1.3.6.1.2.1.43.5.1.1.17.1";
        /// <summary>
        /// Sole serial source when manu is the OKI enum value; if this read throws, the serial
        /// becomes the text No serial found.
        /// </summary>
        private const string _OID_SERIAL_OKI = ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.45.0";
        /// <summary>
        /// Ends in a dot because getDefaultOIDs and getOidList append a numeric index to it; for
        /// example index 7 turns it into the label OID ending 19.5.1.5.7, whose matching value OID
        /// ends 19.5.1.9.7.
        /// </summary>
        private const string _OID_CLICK_COUNTER_BASIC = ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.5.";

        /// <summary>
        /// Root handed to getSnmpTableViaWalk for the per-row name and page-count table that is
        /// read after the normal counters when manu is the OKI enum value.
        /// </summary>
        private const string OKI_SPECIAL_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.150";
        /// <summary>
        /// OKI_NAME and OKI_PAGECOUNT are one-based column numbers; the reading code subtracts one,
        /// so a row's name comes from column index 1 and its page count from column index 4 of the
        /// returned table.
        /// </summary>
        private const int OKI_NAME = 2;
        private const int OKI_PAGECOUNT = 5;

        /// <summary>
        /// The result object stored by the last run that finished the main block without taking the
        /// fallback. When SNMP identification later fails within seven days of lastCheck, this
        /// object is returned instead of the current result.
        /// </summary>
        private QuaneVex.DataTypes.Agents.Result lastRes = null;
        /// <summary>
        /// Each *_TABLE root is walked with Messenger.Walk; the matching *_DESC and *_CHANGE
        /// prefixes, ending in a dot, pick description rows and change-count rows out of the walk
        /// results by StartsWith.
        /// </summary>
        private string OKI_TONER_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1";
        private string OKI_TONER_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.2.";
        private string OKI_TONER_CHANGE = ".1.3.6.1.4.1.2001.1.1.1.1.100.3.1.1.7.";
        private string OKI_DRUM_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.";
        private string OKI_DRUM_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.2.";
        private string OKI_DRUM_CHANGE = ".1.3.6.1.4.1.2001.1.1.1.1.100.4.1.1.7.";
        private string OKI_BELT_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1";
        private string OKI_BELT_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.2.";
        private string OKI_BELT_CHANGE = ".1.3.6.1.4.1.2001.1.1.1.1.100.5.1.1.7.";
        private string OKI_FUSER_TABLE = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1";
        private string OKI_FUSER_DESC = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.2.";
        private string OKI_FUSER_CHANGE = ".1.3.6.1.4.1.2001.1.1.1.1.100.6.1.1.7.";
        /// <summary>
        /// Kept across calls: an empty reportOptionString leaves whatever option an earlier call
        /// set in force.
        /// </summary>
        private ReportOption reportOption = ReportOption.NONE;
        /// <summary>
        /// True means a report header may still be emitted on the current report day. It is cleared
        /// after emitting, set back to true on any non-report day, and loaded from and saved to the
        /// SensorDB key doReport when a db is passed.
        /// </summary>
        private bool doReportMail = true;

        /// <summary>
        /// Accumulates the readable report during one call; replaced at the start of every call and
        /// copied into result.Message at the end.
        /// </summary>
        private System.Text.StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Starting at DateTime.MinValue makes the age test in the identification catch exceed
        /// seven days, so no fallback is possible before the first stored result.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;
        /// <summary>
        /// Empty until the first call finishes its address check; compared with the next call's ip
        /// so that the cache is dropped when the target changes.
        /// </summary>
        private string lastKnownIP = string.Empty;
        /// <summary>
        /// Overwritten by every getClickCountInfo call and read by getDefaultOIDs and by the index
        /// scan in getOidList, so those helpers always use the community of the latest call.
        /// </summary>
        private string community = "public";
        /// <summary>
        /// Convenience overload that uses the community public and no SensorDB. Without a db the
        /// report-once flag lives only in the doReportMail field of this instance and is neither
        /// loaded nor saved.
        /// </summary>
        public Result getClickCountInfo(string ip, string reportOptionString, bool offlineIsError, bool okiVersion, DataTypes.Agents.Result result)
        {
            return getClickCountInfo(ip, reportOptionString, offlineIsError, okiVersion, "public", null, result);
        }

        /// <summary>
        /// Runs the whole check and returns either the passed result, filled in, or the cached
        /// lastRes. The passed result has to arrive in state Ok, because every SNMP stage is gated
        /// on that state; each failing stage sets Error and adds a marker entry such as pingFail,
        /// noOKI, snmpFail, unknownInitErr, devNotSupp or unknownErr, which makes later stages
        /// skip. The only early return is the Skip path for an unreachable host when offlineIsError
        /// is false.
        /// </summary>
        public Result getClickCountInfo(string ip, string reportOptionString, bool offlineIsError, bool okiVersion, string community, SensorDB db, DataTypes.Agents.Result result)
        {
            // A fresh builder per call keeps text from an earlier run or device out of this
            // report; the fallback path near the end rebuilds it from the cached message.
            oldMessage = new StringBuilder();

            oldMessage.AppendLine("Click Count Overview");
            oldMessage.AppendLine("------------------------------------");

            // A new SNMP helper per call; 2000 and 1 are set as Timeout and RetryCount for the
            // getSNMPValue reads, while the Messenger.Walk calls for the OKI extras pass their own
            // 15000 ms timeout.
            SNMP snmp = new SNMP();
            snmp.Timeout = 2000;
            snmp.RetryCount = 1;

            IPAddress destinationIP = null;
            string devName = string.Empty;
            string serial = string.Empty;
            // UNKNOWN stays in force when identification throws or the OKI check rejects the
            // device; getSupportedCounters then takes its final else branch and scans label
            // indexes.
            PrinterManufacturer manu = PrinterManufacturer.UNKNOWN;
            
            // Switching to another address clears the cache so a failed read of the new device
            // cannot return the previous device's counters; resetting lastCheck to MinValue also
            // makes the seven-day test fail.
            if (lastKnownIP != string.Empty && lastKnownIP != ip)
            {
                lastRes = null;
                lastCheck = DateTime.MinValue;
            }
            
            // With a db, the persisted flag replaces the in-memory one before any device work. A
            // missing or non-boolean stored value makes Boolean.Parse throw, which is only logged,
            // so the field keeps the value it had from the previous call.
            if (db != null)
            {
                try
                {
                    doReportMail = Boolean.Parse(db.readFromDB("doReport"));
                    log4.Debug("doReportMail: "+doReportMail.ToString());
                }
                catch (Exception rex)
                {
                    log4.Debug("reportReadFromDbFailed",rex);
                }

            }
            // Recorded after the comparison above so that the next call compares against this
            // call's address.
            lastKnownIP = ip;


            // Set only when SNMP identification fails but a cached result younger than seven days
            // exists; it makes the end of the method return lastRes instead of this run's result
            // and suppresses the cache update.
            bool isLastCheck = false;

            // This assignment has to happen before getSupportedCounters runs, because
            // getDefaultOIDs reads the field rather than taking the community as a parameter.
            this.community = community;

            try
            {
                //IP AND ALIVE
                destinationIP = SNMP.getIPFromHostName(ip);

                // Ping.Send is called with its default timeout. A non-success status gets one more
                // attempt after a 5000 ms sleep, so an unreachable host costs at least five
                // seconds before the decision below.
                Ping ping = new Ping();
                PingReply reply = null;
                
                reply = ping.Send(destinationIP);
                

                // Any status other than Success counts as failure, including timeouts and
                // unreachable-host replies; only when both attempts fail is the device treated as
                // offline.
                if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                {
                    System.Threading.Thread.Sleep(5000);
                    reply = ping.Send(destinationIP);
                    

                    if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
                    {
                        log4.Debug("CLick Count IP result: " + reply.Status.ToString());

                        // offlineIsError false: the device is treated as switched off and the call
                        // returns Skip at once, without SNMP reads, report option parsing, db
                        // writes or cache changes, although lastKnownIP and the community field
                        // were already updated above.
                        if (!offlineIsError)
                        {
                            result.State = DataTypes.Agents.ResultState.Skip;
                            log4.Debug("jumping out");
                            return result;
                        }
                        else
                        {
                            // offlineIsError true: the state becomes Error, which skips SNMP
                            // identification and the main block, but execution continues to the
                            // end so that the offline line reaches result.Message.
                            result.State = DataTypes.Agents.ResultState.Error;
                            oldMessage.AppendLine("--Device seems to be offline (Ping failed twice)");

                            result.addValue("pingFail", new ResultValue(ResultState.Error));
                        }
                    }

                }

                // Only a result still in state Ok reaches identification; a result passed in with
                // another state, or the ping failure above, bypasses it entirely.
                if (result.State == DataTypes.Agents.ResultState.Ok)
                {

                    //GET BASIC INFORMATIONS

                    try
                    {

                        // If this read throws, no Printer is built and the catch below decides
                        // between a hard error and the cached fallback.
                        devName = snmp.getSNMPValue(destinationIP, _OID_DEVICE_NAME, community);
                       

                        // Printer receives the _OID_SYS_NAME text and the device name; manu is
                        // then taken from its isOKI or detectPrinterMethod result, and assigning
                        // manu is the last step of each path, so an exception before it leaves
                        // manu UNKNOWN.
                        Printer device = new Printer(snmp.getSNMPValue(destinationIP, _OID_SYS_NAME, community), devName);
                        //detect the kind of manufacturer of this printer

                        if (okiVersion == true)
                        {
                            // okiVersion restricts the sensor to devices isOKI accepts; any other
                            // device gets Error with a noOKI entry and a report line, and manu
                            // stays UNKNOWN.
                            if (device.isOKI() == false)
                            {
                                result.State = DataTypes.Agents.ResultState.Error;
                                result.addValue("noOKI", new ResultValue(ResultState.Error));
                                oldMessage.AppendLine("--No OKI printer detected!! This sensor can only be used with OKI printers");
                            }
                            else
                            {
                                manu = PrinterManufacturer.OKI;
                            }
                        
                        }
                        else
                        {
                            // Without okiVersion, whatever value detectPrinterMethod returns is
                            // accepted, including values that getSupportedCounters handles only in
                            // its final else branch.
                            manu = device.detectPrinterMethod();
                        }

                    }
                    catch (Exception socEx)
                    {
                        
                        log4.Debug("AgentError",socEx);
                        // Fallback rule: with a stored result and a last good run less than seven
                        // days ago, the failure is hidden and isLastCheck is set; otherwise the
                        // run becomes Error with snmpFail. Example: lastCheck three days old and
                        // lastRes set gives TotalDays of about 3, so the fallback is used. On the
                        // fallback path the state stays Ok, so the main block still runs with manu
                        // UNKNOWN before its outcome is swapped for lastRes at the end.
                        if ( (DateTime.Now - lastCheck).TotalDays >= 7 || lastRes == null )
                        {
                            oldMessage.AppendLine("Device doesn't support snmp or snmp is not activated");
                            result.State = DataTypes.Agents.ResultState.Error;
                            result.addValue("snmpFail", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            isLastCheck = true;
                        }
                       
                    }

                }
            }
            catch (Exception ex)
            {
                // Exceptions from address resolution or either ping land here and mark the run
                // Error with unknownInitErr, which skips the main block; identification errors are
                // handled by the inner catch above instead.
                log4.Error("Clickcount funcs device init", ex);
                result.Message = "Unknown error occured during the initialisation of our click count check";
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            try
            {

                // The option is parsed even when the device checks failed. An empty string keeps
                // the previous reportOption; a name Enum.IsDefined does not know, and it compares
                // strings case-sensitively, resets it to NONE; a null string makes Enum.IsDefined
                // throw, and the catch also resets it to NONE.
                if (reportOptionString != string.Empty)
                {
                    if (Enum.IsDefined(typeof(ReportOption), reportOptionString))
                    {
                        reportOption = (ReportOption)Enum.Parse(typeof(ReportOption), reportOptionString);
                    }
                    else
                    {
                        reportOption = ReportOption.NONE;
                    }
                }
            
                    
            }
            catch (Exception reportEx)
            {
                log4.Error("Click Count report option", reportEx);
                reportOption = ReportOption.NONE;
            }

            // Main stage, entered only while the run is still Ok: serial, counters, OKI extras,
            // report header, flag persistence and caching. Any exception escaping the inner try
            // blocks sets Error with unknownErr and skips the caching step.
            if (result.State == DataTypes.Agents.ResultState.Ok)
            {
                try
                {
                    
                    //GET MAIN INFORMATION
                    log4.Debug("ManuFacturer: " + manu.ToString());

                    // The serial lookup never fails the run: each failing read falls through to
                    // the next option and finally to the text No serial found.
                    if (manu == PrinterManufacturer.OKI)
                    {
                        try
                        {
                            log4.Debug("try OKI");
                            serial = snmp.getSNMPValue(destinationIP, _OID_SERIAL_OKI, community);
                        }
                        catch (Exception inSerEx)
                        {
                            log4.Debug("try OKI failed", inSerEx);
                            serial = "No serial found";
                        }
                    }
                    else
                    {
                        // For all other manufacturers _OID_SERIAL_DEFAULT_NUMBER is tried first
                        // and _OID_SERIAL_NUMBER only when that read throws; a read that succeeds
                        // with an empty string is kept as it is.
                        try
                        {
                            serial = snmp.getSNMPValue(destinationIP, _OID_SERIAL_DEFAULT_NUMBER, community);
                        }
                        catch (Exception)
                        {

                            try
                            {
                                serial = snmp.getSNMPValue(destinationIP, _OID_SERIAL_NUMBER, community);
                            }
                            catch (Exception)
                            {
                                serial = "No serial found";
                            }
                        }
                    }


                    // Identity lines enter the report before any counter lines, and the
                    // Counter:Black test inside the counter loop searches exactly this text.
                    oldMessage.AppendLine("Device: " + devName);
                    oldMessage.AppendLine("Serial: " + serial);

                    // devInfo bundles device name and serial as an Info entry that is added
                    // regardless of how the counter reads turn out.
                    ResultValue basisInfo = new ResultValue(ResultState.Info);
                    basisInfo.addValue("devName", devName);
                    basisInfo.addValue("serial", serial);

                    result.addValue("devInfo", basisInfo);

                
                    // The list keeps the order getSupportedCounters built it in; that order
                    // decides the line order inside each category block and which of two equally
                    // keyed measurement values is set last.
                    List<ClickCountObject> countersList = getSupportedCounters(destinationIP, snmp, manu);

                    // Counter lines are buffered per category and copied into oldMessage only
                    // after the loop, each block under its own two heading lines.
                    StringBuilder totalString = new StringBuilder();
                    oldMessage.AppendLine();
                    totalString.AppendLine("Total Counters");
                    totalString.AppendLine("---------------------------------------");
                    StringBuilder printString = new StringBuilder();
                    printString.AppendLine("Print Counters");
                    printString.AppendLine("---------------------------------------");
                    StringBuilder copyString = new StringBuilder();
                    copyString.AppendLine("Copy Counters");
                    copyString.AppendLine("---------------------------------------");
                    StringBuilder scanString = new StringBuilder();
                    scanString.AppendLine("Scan Counters");
                    scanString.AppendLine("---------------------------------------");
                    StringBuilder faxString = new StringBuilder();
                    faxString.AppendLine("Fax Counters");
                    faxString.AppendLine("---------------------------------------");
                    StringBuilder reportString = new StringBuilder();
                    reportString.AppendLine("Report Counters");
                    reportString.AppendLine("---------------------------------------");
                    StringBuilder otherString = new StringBuilder();
                    otherString.AppendLine("Other Counters");
                    otherString.AppendLine("---------------------------------------");



                    if (countersList.Count == 0)
                    {
                        oldMessage.AppendLine("--Device does not work with known methods. Please contact support!");
                        result.State = DataTypes.Agents.ResultState.Error;
                        result.addValue("devNotSupp", new ResultValue(ResultState.Error));
                    }
                    else
                    {
                        // MeasurementValues is created only on this path and replaces any object
                        // the result already held; the OKI extras below call setValue on it and
                        // depend on this assignment.
                        result.MeasurementValues = new MeasurementValues(MeasurementUnit.Count);
                        // Counts list entries whose reads failed; if it reaches the list length,
                        // every entry failed and the device is reported as unsupported.
                        int counterSucFailed = 0;

                        

                        foreach (ClickCountObject clickItem in countersList)
                        {
                            // An entry may list several OIDs, and their values are summed; OIDs
                            // returning 1200 and 34 would give 1234. A single failing read, or a
                            // string Double.Parse rejects, discards the whole entry, including
                            // values already added, and increments counterSucFailed.
                            double value = 0;

                            try
                            {
                                foreach (string oidItem in clickItem.Oids)
                                {
                                    value += Double.Parse(snmp.getSNMPValue(destinationIP, oidItem, community));
                                }
                            }
                            catch (Exception)
                            {
                                counterSucFailed++;
                                continue;
                            }

                            // valueString is the display label for the entry's value type; the
                            // filters below compare it with the literals Black and Color.
                            string valueString = ClickCountObject.translateCounterValueToReadableString(clickItem.ValueType);
                                
                            // This test searches oldMessage, which at this point holds only the
                            // heading, device and serial lines, because counter lines still sit in
                            // the category builders. A Black entry is therefore dropped only when
                            // that identity text contains Counter:Black.
                            if (!(oldMessage.ToString().Contains("Counter:Black") && valueString == "Black"))
                            {
                                // Drops a Print-category entry labelled Color whose value is 0; a
                                // Color entry in any other category, or with a non-zero value, is
                                // kept.
                                if ((valueString == "Color" && clickItem.Category == CounterCategory.Print && value == 0) == false)
                                {
                                    // For the OKI enum value a reading of -1 is left out of every
                                    // output; for other manufacturers negative values are kept.
                                    if (!(manu == PrinterManufacturer.OKI && value == -1))
                                    {

                                        // The measurement key joins category and label with a
                                        // colon, so Print and Black give Print:Black. Entries
                                        // sharing category and value type, which several tables
                                        // below contain, produce the same key, and each such entry
                                        // calls setValue with it.
                                        result.MeasurementValues.setValue(clickItem.Category.ToString() + ":" + valueString, value);

                                        // resItem stores the label as a key with the marker value
                                        // 1, plus the reading under the key value.
                                        ResultValue resItem = new ResultValue(ResultState.Info);

                                        // Categories outside the seven listed here, such as Black,
                                        // Color, Folio, Legal, Letter, Statement, HardDrive or
                                        // Transmission, get the category prefixed to the label;
                                        // Folio with a Black value type becomes Folio:Black, which
                                        // keeps the line distinguishable in the Other block.
                                        if (clickItem.Category != CounterCategory.Fax &&
                                            clickItem.Category != CounterCategory.Print &&
                                            clickItem.Category != CounterCategory.Report &&
                                            clickItem.Category != CounterCategory.Total &&
                                            clickItem.Category != CounterCategory.Scan &&
                                            clickItem.Category != CounterCategory.Copy &&
                                            clickItem.Category != CounterCategory.Other)
                                        {
                                            valueString = clickItem.Category.ToString() + ":" + valueString;
                                            resItem.addValue(valueString, 1);
                                            
                                        }
                                        else
                                        {
                                            resItem.addValue(valueString, 1);

                                        }

                                        resItem.addValue("value", value);

                                        // Each of the seven main categories has its own text block
                                        // and Result key; Folio and Legal are listed but end up
                                        // like the default, in the Other block under otherCntrs.
                                        // The Result key is added once per counter, so two Print
                                        // counters add printCntrs twice.
                                        switch (clickItem.Category)
                                        {
                                            case CounterCategory.Total:
                                                totalString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("totCntrs", resItem);
                                                break;
                                            case CounterCategory.Print:
                                                printString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("printCntrs", resItem);
                                                break;
                                            case CounterCategory.Scan:
                                                scanString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("scanCntrs", resItem);
                                                break;
                                            case CounterCategory.Copy:
                                                copyString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("copyCntrs", resItem);
                                                break;
                                            case CounterCategory.Fax:
                                                faxString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("faxCntrs", resItem);
                                                break;
                                            case CounterCategory.Report:
                                                reportString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("repCntrs", resItem);
                                                break;
                                            case CounterCategory.Folio:
                                            case CounterCategory.Legal:
                                                otherString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("otherCntrs", resItem);
                                                break;
                                            default:
                                                otherString.AppendLine("--" + valueString + " : " + value.ToString());
                                                result.addValue("otherCntrs", resItem);
                                                break;
                                        }
                                    }
                                }
                            }
                            



                        }


                        // Equality means no entry produced a value; entries dropped later by the
                        // filters still count as successes. With at least one success, the blocks
                        // are appended in the order Total, Print, Copy, Scan, Fax, Report, Other.
                        if (counterSucFailed.Equals(countersList.Count))
                        {
                            oldMessage.AppendLine("--Device does not work with known methods. Please contact support!");
                            result.State = DataTypes.Agents.ResultState.Error;
                            result.addValue("devNotSupp", new ResultValue(ResultState.Error));
                        }
                        else
                        {
                            // 65 is above the length of any block's two heading lines, so a block
                            // that never gained a counter line stays out of the report.
                            if (totalString.Length > 65)
                            {
                                oldMessage.AppendLine(totalString.ToString());
                                oldMessage.AppendLine();
                            }

                            if (printString.Length > 65)
                            {
                                oldMessage.AppendLine(printString.ToString());
                                oldMessage.AppendLine();
                            }
                            if (copyString.Length > 65)
                            {
                                oldMessage.AppendLine(copyString.ToString());
                                oldMessage.AppendLine();
                            }
                            if (scanString.Length > 65)
                            {
                                oldMessage.AppendLine(scanString.ToString());
                                oldMessage.AppendLine();
                            }
                            if (faxString.Length > 65)
                            {
                                oldMessage.AppendLine(faxString.ToString());
                                oldMessage.AppendLine();
                            }
                            if (reportString.Length > 65)
                            {
                                oldMessage.AppendLine(reportString.ToString());
                                oldMessage.AppendLine();
                            }

                            if (otherString.Length > 65)
                            {
                                oldMessage.AppendLine(otherString.ToString());
                                oldMessage.AppendLine();
                            }
                        }

                        // Two further passes for the OKI enum value, each in its own try so that a
                        // failure in one still lets the other and the report logic run. Their
                        // values go into okiCounters entries, into the measurement values under
                        // the raw names, and straight into the report rather than into a category
                        // block.
                        if (manu == PrinterManufacturer.OKI)
                        {
                            oldMessage.AppendLine("");
                            oldMessage.AppendLine("OKI Special Counters");
                            oldMessage.AppendLine("----------------------------------------");

                            try {


                            // The table comes back as rows by columns; the 1 and 17 arguments are
                            // passed to getSnmpTableViaWalk as they stand.
                            Variable[,] variableTable = snmp.getSnmpTableViaWalk(destinationIP, OKI_SPECIAL_TABLE, community, 1, 17);
                            int length = variableTable.GetLength(0);


                            log4.Debug("OKI special table length, normal: " + length.ToString());

                            // Rows are read in order. A row whose page count int.Parse rejects
                            // throws, which ends the loop and loses the later rows while the
                            // earlier ones stay recorded; rows with 0 pages are skipped.
                            for (int i = 0; i < length; i++)
                            {
                                string name = variableTable[i, OKI_NAME - 1].Data.ToString();
                                int pages = int.Parse(variableTable[i, OKI_PAGECOUNT - 1].Data.ToString());

                                //no need to post a sensor value which is not available on a machine
                                if (pages != 0)
                                {
                                    ResultValue resItem = new ResultValue(ResultState.Info);

                                    resItem.addValue("name", name);
                                    resItem.addValue("value", pages);

                                    result.addValue("okiCounters", resItem);
                                    result.MeasurementValues.setValue(name, pages);

                                    oldMessage.AppendLine("--Counter: " + name + " : " + pages.ToString());

                                }
                            }
                            }
                            catch (Exception okiEx)
                            {
                                log4.Error("ClickCount further OKI stuff failed", okiEx);

                            }

                            //OKI PRINTERS NEW VERSION

                            try
                            {

                                // These walks use SNMP version 1 against UDP port 161 with a 15000
                                // ms timeout, and WithinSubtree keeps each walk inside the given
                                // table root.
                                VersionCode vCode = VersionCode.V1;
                                int msgTimeout = 15000;
                                WalkMode wMode = WalkMode.WithinSubtree;
                                IList<Variable> messageResult = new List<Variable>();
                                ObjectIdentifier objId = new ObjectIdentifier(OKI_TONER_TABLE);
                                IPEndPoint iEndPoint = new IPEndPoint(destinationIP, 161);
                                // Messenger.Walk appends to messageResult, which is never cleared,
                                // so each later loop also iterates the rows of earlier walks; the
                                // per-table prefixes keep those rows from matching again.
                                Messenger.Walk(vCode, iEndPoint, new OctetString(community), objId, messageResult, msgTimeout, wMode);

                                // toDrum collects labels and channtgeNums collects change counts
                                // in walk order across all four tables; the two lists are paired
                                // by position further down.
                                List<string> toDrum = new List<string>();
                                List<int> channtgeNums = new List<int>();
                                foreach (Variable item in messageResult)
                                {
                                    // Rows under the DESC prefix supply labels, here prefixed
                                    // TONER; rows under the CHANGE prefix supply counts, which
                                    // int.Parse has to accept or the whole second pass stops.
                                    if (item.Id.ToString().StartsWith(OKI_TONER_DESC))
                                    {
                                        toDrum.Add("TONER " + item.Data.ToString());
                                    }
                                    if (item.Id.ToString().StartsWith(OKI_TONER_CHANGE))
                                    {
                                        channtgeNums.Add(int.Parse(item.Data.ToString()));
                                    }
                                }

                                // The drum, belt and fuser walks repeat the toner pattern with
                                // their own prefixes and label words, reusing the same endpoint,
                                // community and result list.
                                objId = new ObjectIdentifier(OKI_DRUM_TABLE);
                                Messenger.Walk(vCode, iEndPoint, new OctetString(community), objId, messageResult, msgTimeout, wMode);

                                foreach (Variable item in messageResult)
                                {
                                    if (item.Id.ToString().StartsWith(OKI_DRUM_DESC))
                                    {
                                        toDrum.Add("DRUM " + item.Data.ToString());
                                    }
                                    if (item.Id.ToString().StartsWith(OKI_DRUM_CHANGE))
                                    {
                                        channtgeNums.Add(int.Parse(item.Data.ToString()));
                                    }
                                }

                                objId = new ObjectIdentifier(OKI_BELT_TABLE);
                                Messenger.Walk(vCode, iEndPoint, new OctetString(community), objId, messageResult, msgTimeout, wMode);

                                foreach (Variable item in messageResult)
                                {
                                    if (item.Id.ToString().StartsWith(OKI_BELT_DESC))
                                    {
                                        toDrum.Add("BELT " + item.Data.ToString());
                                    }
                                    if (item.Id.ToString().StartsWith(OKI_BELT_CHANGE))
                                    {
                                        channtgeNums.Add(int.Parse(item.Data.ToString()));
                                    }
                                }

                                objId = new ObjectIdentifier(OKI_FUSER_TABLE);
                                Messenger.Walk(vCode, iEndPoint, new OctetString(community), objId, messageResult, msgTimeout, wMode);

                                foreach (Variable item in messageResult)
                                {
                                    if (item.Id.ToString().StartsWith(OKI_FUSER_DESC))
                                    {
                                        toDrum.Add("FUSER " + item.Data.ToString());
                                    }
                                    if (item.Id.ToString().StartsWith(OKI_FUSER_CHANGE))
                                    {
                                        channtgeNums.Add(int.Parse(item.Data.ToString()));
                                    }
                                }

                                // Pairing by index requires every table to have yielded as many
                                // DESC rows as CHANGE rows. Example: two toner labels and counts,
                                // then one drum label and count, give indexes 0 and 1 for the
                                // toners and 2 for the drum. With fewer counts than labels the
                                // indexer throws at the first missing one, the catch logs it, and
                                // the pairs added before that remain.
                                int index = 0;
                                foreach (string name in toDrum)
                                {
                                    // Labels get the suffix changes, so TONER followed by
                                    // description X becomes TONER X changes, which is also used as
                                    // the measurement key.
                                    string updatedName = name + " changes";
                                    int pages = channtgeNums[index];

                                    ResultValue resItem = new ResultValue(ResultState.Info);

                                    resItem.addValue("name", updatedName);
                                    resItem.addValue("value", pages);

                                    result.addValue("okiCounters", resItem);
                                    result.MeasurementValues.setValue(updatedName, pages);

                                    oldMessage.AppendLine("--Counter: " + updatedName + " : " + pages.ToString());
                                    index++;
                                }
                            }
                            catch (Exception okiEx)
                            {
                                log4.Error("ClickCount further OKI get changes of toner etc..`", okiEx);

                            }
                        }


                        // The report header logic runs whenever the counter list was non-empty,
                        // even if every read failed. On a report day the header entry is added
                        // only while doReportMail is true, and the flag is then cleared; on any
                        // other day it is set back to true. Example: with BEGIN_MONTH and hourly
                        // runs, only the first run on day 1 adds reportMail, and the run on day 2
                        // re-arms the flag.
                        if (isReport(reportOption))
                        {

                            string head = string.Empty;

                            // isReport returns false for every option except the three listed, so
                            // this switch is reached only with one of them and head is always
                            // filled.
                            switch (reportOption)
                            {
                                case ReportOption.BEGIN_MONTH:
                                    head = "Report mail for the begin of the month" + Environment.NewLine;
                                    break;
                                case ReportOption.END_MONTH:
                                    head = "Report mail for the end of the month" + Environment.NewLine;
                                    break;
                                case ReportOption.EACH_QUARTER:
                                    head = "Report mail for every quarter of the year" + Environment.NewLine;
                                    break;
                            }

                            if (doReportMail)
                            {

                                log4.Debug("doReportMail, added data");
                                // The reportMail entry holds only the header string, under the key
                                // header.
                                ResultValue reportMailResult = new ResultValue(ResultState.Info);
                                reportMailResult.addValue("header", head);


                                result.addValue("reportMail", reportMailResult);


                                // Cleared so that later runs on the same report day skip the
                                // header; the save below carries that state to the db.
                                doReportMail = false;

                            }
                        }
                        else
                        {
                            // Re-arms the flag on every non-report day, so the next report day
                            // emits a header again.
                            doReportMail = true;
                        }

                    }

                    // The flag is saved even when every counter read failed, so a later call
                    // reading the same db key sees the current state; write errors are ignored and
                    // the in-memory value still holds.
                    if (db != null)
                    {
                        try
                        {
                            db.saveInDB("doReport", doReportMail.ToString());
                        }
                        catch (Exception)
                        {
                        
                        }
                    }

                    //SET LAST KNOWN
                    if (!isLastCheck)
                    {
                    // Only a run that did not take the fallback updates the cache, and it does so
                    // even when counter reads set the state to Error inside this block; lastRes
                    // then refers to this result object and its message is set to the report text.
                    lastCheck = DateTime.Now;
                    lastRes = result;

                    lastRes.Message = oldMessage.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions in the main stage are logged and turn the run into
                    // Error with unknownErr; the cache is left as it was.
                    log4.Error("Clickcount funcs device execute", ex);
                    result.Message = "Unknown error occured during the execution of our click count check";
                    result.State = DataTypes.Agents.ResultState.Error;
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }

            try
            {
                // Fallback: the current result, with whatever the main block added while manu was
                // UNKNOWN, is discarded and the cached object itself is returned with an
                // out-of-date note. Because that object is returned directly, the lastInf entry
                // and the note written here stay on lastRes for later calls.
                if (isLastCheck)
                {
                    result = lastRes;

                    oldMessage = new StringBuilder(result.Message);
                    oldMessage.AppendLine("--INFO: This information is out dated and from the last successfull check from " + lastCheck.ToString());

                    ResultValue dateInError = new ResultValue(ResultState.Info);

                    // The date is stored through DateTime.ToString, so its text follows the
                    // current culture, as does the note line above.
                    dateInError.addValue("date", lastCheck.ToString());
                    result.addValue("lastInf", dateInError);
                }
            }
            catch (Exception)
            {

            }

            // The final message always comes from oldMessage and replaces any Message set earlier
            // in this call; on the fallback path that is the cached text plus the note.
            result.Message = oldMessage.ToString();
            return result;


        }

        /// <summary>
        /// When you add a printer or specify the counter oids then add the oids over this function
        /// </summary>
        /// <param name="snmp">objekt for snmp getSNMPValue(targetIP,SNMPOID,community)</param>
        /// <param name="targetIP">ip of device</param>
        /// <param name="manu">manufacturer as printer manufacturer class. This is used to evaluate if a machine should be surface specified</param>
        /// <returns>a list with all supported counters</returns>
        private List<ClickCountObject> getSupportedCounters(IPAddress targetIP, SNMP snmp, PrinterManufacturer manu)
        {


            // Returns the counter descriptors to read for manu. Each descriptor here holds one
            // OID, a CounterCategory that decides the report block and a CounterValueType that
            // becomes the label. Some branches first read a model string over SNMP and pick a
            // sub-table by substring; values without a branch go to getDefaultOIDs. Two fixed
            // descriptors are appended to every list at the end, so the result always has at least
            // two entries.
            List<ClickCountObject> foundCounters = new List<ClickCountObject>();

            //-------------- KM MPlugin
            if (manu == PrinterManufacturer.KONICAMINOLTA)
            {
                // All five entries use the Total category, so every line lands in the Total block
                // and every measurement key starts with Total:.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.33" },
                                   CounterCategory.Total,
                                   CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.34" },
                                CounterCategory.Total,
                                CounterValueType.Black));

                //Large is A4 normally - so its valid
                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.43" },
                                   CounterCategory.Total,
                                   CounterValueType.ColorLarge));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.44" },
                                   CounterCategory.Total,
                                   CounterValueType.BlackLarge));
            }
            //------------------- XEROX XC
            else if (manu == PrinterManufacturer.XEROX)
            {
                // Mixes Total, Print, Copy, Fax and Scan categories; the entry with category Copy
                // and value type Copy is labelled by that value type inside the Copy block.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.2" },
                                CounterCategory.Print,
                                CounterValueType.Color));
                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.5" },
                                CounterCategory.Copy,
                                CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.3" },
                                CounterCategory.Print,
                                CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.6" },
                                CounterCategory.Copy,
                                CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.4" },
                                CounterCategory.Copy,
                                CounterValueType.Copy));




                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.1" },
                                CounterCategory.Print,
                                CounterValueType.Print));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.2.1.1.2.2.1.1.238" },
                                CounterCategory.Fax,
                                CounterValueType.Fax));


                // The two Scan entries differ only in value type, separating document feeder
                // readings from glass readings.
                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3.1" },
                                CounterCategory.Scan,
                                CounterValueType.DocumentFeeder));

                foundCounters.Add(new ClickCountObject(
                                new List<string>() { ".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3.2" },
                                CounterCategory.Scan,
                                CounterValueType.DocumentGlas));
            }
            //---------------------------- RICOH BASE WIDE
            else if (manu == PrinterManufacturer.RICOH_BASE_WIDE)
            {
                // Two entries with category Total and value type Machine read different OIDs, so
                // both produce the same measurement key and the Total block shows two lines with
                // the same label.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.301" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.112" },
                                    CounterCategory.Total,
                                    CounterValueType.BlackLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.113" },
                                    CounterCategory.Total,
                                    CounterValueType.BlackSmall));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.102" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.106" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.122" },
                                    CounterCategory.Total,
                                    CounterValueType.ColorFullSingleLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.123" },
                                    CounterCategory.Total,
                                    CounterValueType.ColorFullSingleSmall));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.101" },
                                    CounterCategory.Total,
                                    CounterValueType.MachineAlt));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1602.1.11.1.3.1.4.501" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));
            }////////////// OLIVETTI CONCORD || GENERIC
            else if (manu == PrinterManufacturer.OLIVETTI ||
                     manu == PrinterManufacturer.GENERIC)
            {



                // Both enum values in the condition share this table: one machine total plus
                // colour and black counters split into Print and Copy.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.1.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));




                //COLOUR PROCESS
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.2" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                //BLACK/WHITE PROCESS
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.2" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                //COPY OLD 
                //COLOUR PROCESS
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Color));

                //BLACK/WHITE PROCESS
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));
            }////////// RISO KAGAKU
            else if (manu == PrinterManufacturer.RISO_KAGAKU)
            {
                // The Print category here also carries remaining-page value types next to usage
                // counters, so those readings appear in the Print block alongside counts.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));


                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.7.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.6.0" },
                                    CounterCategory.Print,
                                    CounterValueType.Monochrome));

                // This entry and a later one both use Print with Black but read different OIDs, so
                // when both answer they share the key Print:Black and the block shows two Black
                // lines.
                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.1.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Black));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.2.0" },
                                    CounterCategory.Print,
                                    CounterValueType.Cyan));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.3.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Magenta));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.4.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Yellow));


                // Pages-left entries are plain counters to the reading loop; a value of 0 is kept
                // because only Print entries labelled Color are filtered for zero.
                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.1.0" },
                                   CounterCategory.Print,
                                   CounterValueType.PagesLeftBlack));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.2.0" },
                                   CounterCategory.Print,
                                   CounterValueType.PagesLeftCyanMaintenanceKit));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.3.0" },
                                   CounterCategory.Print,
                                   CounterValueType.PagesLeftMagenta));
                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.4.0" },
                                   CounterCategory.Print,
                                   CounterValueType.PagesLeftYellow));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.1.1.12.1.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Black));

                // Copy entries cover monochrome copies, feeder and flatbed scans and colour
                // copies.
                foundCounters.Add(new ClickCountObject(
                                                  new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.20.0" },
                                                  CounterCategory.Copy,
                                                  CounterValueType.Monochrome));

                foundCounters.Add(new ClickCountObject(
                                  new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.19.0" },
                                  CounterCategory.Copy,
                                  CounterValueType.ScannedADFPages));

                foundCounters.Add(new ClickCountObject(
                                  new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.44.0" },
                                  CounterCategory.Copy,
                                  CounterValueType.ScannedFlatbedPage));


                foundCounters.Add(new ClickCountObject(
                                                                   new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.64.0" },
                                                                   CounterCategory.Copy,
                                                                   CounterValueType.Color));



                // Scan entries come from another subtree and land in the Scan block under
                // scanCntrs.
                foundCounters.Add(new ClickCountObject(
                    new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.2.2.1.44.0" },
                    CounterCategory.Scan,
                    CounterValueType.ADFPictures));

                foundCounters.Add(new ClickCountObject(
                    new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.2.2.1.74.0" },
                    CounterCategory.Scan,
                    CounterValueType.FlatbetPictures));

                foundCounters.Add(new ClickCountObject(
                    new List<string>() { ".1.3.6.1.4.1.11.2.3.9.4.2.1.3.7.1.31.0" },
                    CounterCategory.Scan,
                    CounterValueType.ADFFaxPictures));

            }////////////////////////// OKI
            else if (manu == PrinterManufacturer.OKI)
            {


                // Holds several overlapping counter groups; on a given device some reads may fail,
                // which only raises counterSucFailed. Readings of -1 from any of these are dropped
                // by the filter in getClickCountInfo.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.130.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.140.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                // Categories Black and Color with A3 or A4 value types fall outside the seven
                // report categories, so their labels are prefixed with the category and they are
                // filed under Other.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.4.1" },
                                    CounterCategory.Black,
                                    CounterValueType.A3));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.2.1" },
                                    CounterCategory.Color,
                                    CounterValueType.A3));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.5.1" },
                                    CounterCategory.Black,
                                    CounterValueType.A4));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.3.1" },
                                    CounterCategory.Color,
                                    CounterValueType.A4));



                // Total/Print, Print/Black and Print/Color from this subtree reuse category and
                // value type combinations that appear again further down from another subtree, so
                // devices answering both produce repeated keys.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.10.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Print));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.11.0" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.12.0" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                // Tray counters use category Other and therefore go to the Other block under
                // otherCntrs.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.21.0" },
                                    CounterCategory.Other,
                                    CounterValueType.TrayOne));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.22.0" },
                                    CounterCategory.Other,
                                    CounterValueType.TrayTwo));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.23.0" },
                                    CounterCategory.Other,
                                    CounterValueType.TrayThree));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.24.0" },
                                    CounterCategory.Other,
                                    CounterValueType.TrayFour));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.1.25.0" },
                                    CounterCategory.Other,
                                    CounterValueType.TrayFive));



                // Fax Send and Receive, and the Total Scan entry below, also have counterparts of
                // the same category and value type in the later group.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.2.10.0" },
                                    CounterCategory.Fax,
                                    CounterValueType.Send));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.2.20.0" },
                                    CounterCategory.Fax,
                                    CounterValueType.Receive));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.3.10.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2001.1.1.4.2.1.3.20.0" },
                                    CounterCategory.Total,
                                    CounterValueType.ScanADF));


                // From here the group reads a second vendor subtree; each entry is read
                // independently, so it does not matter which of the two groups a device actually
                // answers.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Print));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.3" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.1" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.3" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Color));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.5.1.3" },
                                    CounterCategory.Fax,
                                    CounterValueType.Send));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.6.1.3" },
                                    CounterCategory.Fax,
                                    CounterValueType.Receive));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.6.1.4" },
                                    CounterCategory.Print,
                                    CounterValueType.Fax));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.Black));

                // Scan with value type Copy is listed twice with different OIDs, so both readings
                // carry the same label and measurement key.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.4" },
                                    CounterCategory.Scan,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyColor));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.Copy));

            }///////////////////// SHARP
            else if (manu == PrinterManufacturer.SHARP)
            {
                // Totals, copy, print and scan counters, each split into a black and a colour
                // entry.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.61" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.63" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.4.4.61" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.4.4.63" },
                                    CounterCategory.Copy,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.1.4.61" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.1.4.63" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.8.4.51" },
                                    CounterCategory.Scan,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.8.4.53" },
                                    CounterCategory.Scan,
                                    CounterValueType.Color));

                // HardDrive is outside the seven report categories, so these two are labelled
                // HardDrive: plus the value label and go to the Other block.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.51" },
                                    CounterCategory.HardDrive,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.53" },
                                    CounterCategory.HardDrive,
                                    CounterValueType.Color));
            }///////////////////// KYOCERA
            else if (manu == PrinterManufacturer.KYOCERA)
            {
                // The model string is lowercased and searched for a fixed substring, and a failed
                // read leaves isTaskalfa false; this read uses the getSNMPValue overload without a
                // community argument.
                bool isTaskalfa = false;
                try
                {
                    if (snmp.getSNMPValue(targetIP, ".1.3.6.1.4.1.1347.40.35.1.1.2.1").ToLower().Contains("taskalfa"))
                    {
                        isTaskalfa = true;
                    }
                }
                catch (Exception)
                {

                }

                // The machine count is read twice: the entry from the standard subtree carries
                // MachineAlt and the vendor one Machine, so the two get different labels.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.MachineAlt));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.43.10.1.1.12.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.2.1.1.3.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.2.1.1.3.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.1.1" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.1.3" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.1.1.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Print));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.2.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.2.3" },
                                    CounterCategory.Copy,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.1.1.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.4.1" },
                                    CounterCategory.Fax,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.2.1.1.4.3" },
                                    CounterCategory.Fax,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.1.1.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Fax));

                // The two branches map the same OIDs to opposite paper sizes: the entry ending
                // 6.1.3 is A4 when isTaskalfa is true and A3 otherwise, the one ending 6.1.1 the
                // reverse, and the colour and black entries follow the same swap. The false branch
                // lists four entries, the true branch six.
                if (isTaskalfa)
                {
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.3" },
                                        CounterCategory.Total,
                                        CounterValueType.A4));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.1" },
                                        CounterCategory.Total,
                                        CounterValueType.A3));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.1" },
                                        CounterCategory.Color,
                                        CounterValueType.A3));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.1" },
                                        CounterCategory.Black,
                                        CounterValueType.A3));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.3" },
                                        CounterCategory.Color,
                                        CounterValueType.A4));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.3" },
                                        CounterCategory.Black,
                                        CounterValueType.A4));
                }
                else
                {
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.3" },
                                        CounterCategory.Total,
                                        CounterValueType.A3));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.1" },
                                        CounterCategory.Total,
                                        CounterValueType.A4));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.1" },
                                        CounterCategory.Color,
                                        CounterValueType.A4));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.1" },
                                        CounterCategory.Black,
                                        CounterValueType.A4));
                }

                // Folio, Legal, Letter and Statement each get a Total entry plus Black and Color
                // entries in their own category; those categories lie outside the seven, so lines
                // read e.g. Letter:Black in the Other block.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Folio));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.4" },
                                    CounterCategory.Folio,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.4" },
                                    CounterCategory.Folio,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.5" },
                                    CounterCategory.Total,
                                    CounterValueType.Legal));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.5" },
                                    CounterCategory.Legal,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.5" },
                                    CounterCategory.Legal,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.6" },
                                    CounterCategory.Total,
                                    CounterValueType.Letter));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.6" },
                                    CounterCategory.Letter,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.6" },
                                    CounterCategory.Letter,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.7" },
                                    CounterCategory.Total,
                                    CounterValueType.Statement));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.7" },
                                    CounterCategory.Statement,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.7" },
                                    CounterCategory.Statement,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.8" },
                                    CounterCategory.Total,
                                    CounterValueType.Double));

                // Duplex and simplex splits use category Other with Dual and Single value types,
                // so they also go to the Other block.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.8" },
                                    CounterCategory.Other,
                                    CounterValueType.BlackDual));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.8" },
                                    CounterCategory.Other,
                                    CounterValueType.ColorDual));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.9" },
                                    CounterCategory.Total,
                                    CounterValueType.Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.9" },
                                    CounterCategory.Other,
                                    CounterValueType.BlackSingle));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.9" },
                                    CounterCategory.Other,
                                    CounterValueType.ColorSingle));

                // Scan entries split other scans, copy scans and fax scans by value type.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.4.1.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Other));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.3.1.1.2" },
                                    CounterCategory.Scan,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1347.42.3.1.3.1.1.4" },
                                    CounterCategory.Scan,
                                    CounterValueType.Fax));
            }///////////////////// DEVELOP
            else if (manu == PrinterManufacturer.DEVELOP)
            {
                // Standard machine total plus black copy, fax and print counters and four scan
                // counters.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.2.3.3.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.2.3.4.1" },
                                    CounterCategory.Fax,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.2.3.5.1" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.4.1.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.4.1.2.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.4.1.3.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Fax));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.4322.4.1.4.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Scan));
            }///////////////////// LEXMARK
            else if (manu == PrinterManufacturer.LEXMARK)
            {
                // These three counters are added for every device of this value; the model string
                // read below can add more.
                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.641.2.1.5.1.0" },
                                   CounterCategory.Total,
                                   CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.641.2.1.5.2.0" },
                                   CounterCategory.Total,
                                   CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.2.1.5.3.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                log4.Debug("Lexmark area");
                try
                {
                    // The name is read without a community argument. The two substring tests are
                    // independent, so a name matching both adds both groups; an exception here is
                    // swallowed and only the three base counters remain.
                    string name = snmp.getSNMPValue(targetIP, _OID_SYS_NAME);

                    if (name.Contains("Lexmark XM"))
                    {
                        foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.3.1.4.1.1" },
                                    CounterCategory.Other,
                                    CounterValueType.A4));

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.641.6.4.2.2.1.4.1.2" },
                                   CounterCategory.Other,
                                   CounterValueType.A4Rough));

                        foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.1.1.4.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.A4));

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.641.6.4.2.1.1.4.1.8" },
                                   CounterCategory.Total,
                                   CounterValueType.Sheets));



                        foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.1.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));


                   

                        log4.Debug("Lexmark XM area ");

                    }

                    // Adds a Total entry with the A4 value type for the second model family; it
                    // reads an OID the first family also uses.
                    if (name.Contains("Lexmark T"))
                    {
                        foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.1.1.4.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.A4));


                        log4.Debug("Lexmark T6xx area");
                    }
                }
                catch
                {

                }
            }
            
            ///////////////////////////////// TA
            else if (manu == PrinterManufacturer.TA)
            {

                // Standard machine total, print and copy counters split by colour mode and large
                // format, a scan total, and a Total counter per paper size.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.2" },
                                    CounterCategory.Print,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.2" },
                                    CounterCategory.Print,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.4.1" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorDual));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.1.2" },
                                    CounterCategory.Print,
                                    CounterValueType.BlackLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.2.2" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.3.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.ColorSingle));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.1.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.BlackLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.2.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.ColorLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.3.1" },
                                    CounterCategory.Copy,
                                    CounterValueType.ColorSingleLarge));

                foundCounters.Add(new ClickCountObject(
                                                  new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.4.1" },
                                                  CounterCategory.Copy,
                                                  CounterValueType.ColorDualLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.5.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));


                // Per-paper-size totals share one column of the vendor table and differ only in
                // the last index.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.A3));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.B3));



                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.3" },
                                    CounterCategory.Total,
                                    CounterValueType.A4));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.B5));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.5" },
                                    CounterCategory.Total,
                                    CounterValueType.A5));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.6" },
                                    CounterCategory.Total,
                                    CounterValueType.Val8x13));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.7" },
                                    CounterCategory.Total,
                                    CounterValueType.Val8k));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.8" },
                                    CounterCategory.Total,
                                    CounterValueType.Val16k));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.9" },
                                    CounterCategory.Total,
                                    CounterValueType.B6));
            }/////////////////// HP
            else if (manu == PrinterManufacturer.HP)
            {
                // Totals and scan/copy counters come from one subtree, followed by three more
                // totals from a second subtree.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1.3" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Scan));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.2" },
                                    CounterCategory.Scan,
                                    CounterValueType.ColorDual));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.Black));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.4" },
                                    CounterCategory.Scan,
                                    CounterValueType.Copy));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyColor));

                // This OID is also read by the ColorDual scan entry above, so its reading appears
                // under two labels.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.2" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyDualColor));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyBlack));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyColorSmall));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.2" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyDualColorSmall));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyBlackSmall));


                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.1" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyColorLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.2" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyDualColorLarge));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.3" },
                                    CounterCategory.Scan,
                                    CounterValueType.CopyBlackLarge));

                // These last three again use the Machine, Color and Black value types in Total, so
                // a device answering both subtrees produces the keys Total:Black and Total:Color
                // twice.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.1.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.2.1.5.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.641.6.4.2.5.1.3.1.5" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));
            }//////////// SAMSUNG
            else if (manu == PrinterManufacturer.SAMSUNG)
            {
                // The model string is read without a community argument; a failure leaves it
                // empty, which selects the last, generic table.
                string devModel = string.Empty;
                try
                {
                    devModel = snmp.getSNMPValue(targetIP, ".1.3.6.1.4.1.236.11.5.11.53.31.1.7.0");
                }
                catch (Exception)
                {
                    devModel = string.Empty;
                }

                // The first test is checked before the second, so a model string matching both
                // uses this first table. Several OIDs appear more than once within a table,
                // sometimes under different categories, so one reading can show up in two blocks.
                if (devModel.Contains("CLX6260FW") || devModel.Contains("CLX-62"))
                {
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                        CounterCategory.Total,
                                        CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3" },
                                        CounterCategory.Print,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11" },
                                        CounterCategory.Copy,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27" },
                                        CounterCategory.Report,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7" },
                                        CounterCategory.Print,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.32" },
                                        CounterCategory.Report,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.4" },
                                        CounterCategory.Print,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.28" },
                                        CounterCategory.Report,
                                        CounterValueType.Black));

                    // Same OID, category and value type as an earlier entry in this table, so the
                    // reading is reported twice under one key.
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.32" },
                                        CounterCategory.Report,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.8" },
                                        CounterCategory.Print,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.36" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.40" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.12" },
                                        CounterCategory.Copy,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.16" },
                                        CounterCategory.Copy,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.44" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.48" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.60" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.64" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.20" },
                                        CounterCategory.Fax,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.24" },
                                        CounterCategory.Fax,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.52" },
                                        CounterCategory.Fax,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.56" },
                                        CounterCategory.Fax,
                                        CounterValueType.ColorDual));
                }
                else if (devModel.Contains("6260FR"))
                {
                    // This table and the final else table match entry for entry except that the
                    // else files the OID ending 1.14 under category Color instead of Copy and adds
                    // an extra Report/Black entry on the OID ending 1.27.
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                        CounterCategory.Total,
                                        CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3" },
                                        CounterCategory.Print,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11" },
                                        CounterCategory.Report,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7" },
                                        CounterCategory.Report,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.13" },
                                        CounterCategory.Print,
                                        CounterValueType.Double));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.14" },
                                        CounterCategory.Copy,
                                        CounterValueType.Double));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15" },
                                        CounterCategory.Fax,
                                        CounterValueType.Double));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11" },
                                        CounterCategory.Copy,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15" },
                                        CounterCategory.Copy,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.47" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.19" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.23" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.31" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.59" },
                                        CounterCategory.Report,
                                        CounterValueType.Color));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.98" },
                                        CounterCategory.Scan,
                                        CounterValueType.SendColor));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.99" },
                                        CounterCategory.Scan,
                                        CounterValueType.SendBlack));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.100" },
                                        CounterCategory.Fax,
                                        CounterValueType.SendBlack));
                }
                else
                {
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                        CounterCategory.Total,
                                        CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3" },
                                        CounterCategory.Print,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11" },
                                        CounterCategory.Report,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7" },
                                        CounterCategory.Report,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.13" },
                                        CounterCategory.Print,
                                        CounterValueType.Double));

                    // Category Color here puts this entry outside the seven report categories, so
                    // it appears as Color: plus the Double label in the Other block.
                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.14" },
                                        CounterCategory.Color,
                                        CounterValueType.Double));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15" },
                                        CounterCategory.Fax,
                                        CounterValueType.Double));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11" },
                                        CounterCategory.Copy,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15" },
                                        CounterCategory.Copy,
                                        CounterValueType.BlackDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.47" },
                                        CounterCategory.Copy,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.19" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.23" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorSingle));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27" },
                                        CounterCategory.Print,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.31" },
                                        CounterCategory.Report,
                                        CounterValueType.ColorDual));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27" },
                                        CounterCategory.Report,
                                        CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.59" },
                                        CounterCategory.Report,
                                        CounterValueType.Color));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.98" },
                                        CounterCategory.Scan,
                                        CounterValueType.SendColor));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.99" },
                                        CounterCategory.Scan,
                                        CounterValueType.SendBlack));

                    foundCounters.Add(new ClickCountObject(
                                        new List<string>() { ".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.100" },
                                        CounterCategory.Fax,
                                        CounterValueType.SendBlack));
                }

            }//////////// EPSON
            else if (manu == PrinterManufacturer.EPSON)
            {
                // Machine total, colour and black totals, per-paper-size single-sided counters in
                // Total, and per-size colour counters in Print.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.27.1.1.4.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.27.1.1.3.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                // Paper-size totals share one column and differ only in the final index; some
                // indexes in the range have no entry.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.1" },
                                    CounterCategory.Total,
                                    CounterValueType.A3Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.2" },
                                    CounterCategory.Total,
                                    CounterValueType.A4Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.3" },
                                    CounterCategory.Total,
                                    CounterValueType.A5Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.5" },
                                    CounterCategory.Total,
                                    CounterValueType.B4Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.6" },
                                    CounterCategory.Total,
                                    CounterValueType.B5Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.7.1.8" },
                                    CounterCategory.Total,
                                    CounterValueType.OtherSingle));

                // Print entries alternate between two columns per paper size, pairing each size
                // with a Single counterpart.
                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.1" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA3));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.1" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA3Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.2" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA4));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.2" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA4Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.3" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA5));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.3" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorA5Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.5" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorB4));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.5" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorB4Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.6" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorB5));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.6" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorB5Single));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.5.1.8" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorOther));

                foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.1248.1.2.2.6.1.1.9.1.8" },
                                    CounterCategory.Print,
                                    CounterValueType.ColorOtherSingle));
            }/////////// RICOH M C250
            else if (manu == PrinterManufacturer.RICOH_MEDIATE)
            {
                // The model is taken from the _OID_SYS_NAME read without a community argument; a
                // failure leaves it empty and leads to getDefaultOIDs.
                string devVar = "";
                try
                {
                    devVar = snmp.getSNMPValue(targetIP, _OID_SYS_NAME);
                }
                catch (Exception)
                {
                    devVar = string.Empty;
                }

                // The first model test wins. A name matching neither goes to getDefaultOIDs, whose
                // fallback for this manu adds nearly the same six entries as this branch,
                // differing only in the OID of the Total machine count.
                if (devVar.Contains("RICOH M C250"))
                {

                   

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.2.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.5" },
                                   CounterCategory.Print,
                                   CounterValueType.Color));

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.6" },
                                   CounterCategory.Print,
                                   CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.4" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.2" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));
                    

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.3" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));
                }
                else if (devVar.Contains("RICOH M C251FW"))
                {
                    // The second model gets five entries; both Copy and Print entries here carry
                    // the CopyDualColor value type.
                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.1.0" },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.2" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.3" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.12" },
                                    CounterCategory.Copy,
                                    CounterValueType.CopyDualColor));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { " .1.3.6.1.4.1.367.3.2.1.2.19.2.0" },
                                    CounterCategory.Print,
                                    CounterValueType.CopyDualColor));
                }
                else
                {
                    // getDefaultOIDs receives the still empty list and manu, which lets its
                    // RICOH_MEDIATE fallback apply when the scan finds nothing.
                    foundCounters = getDefaultOIDs(snmp, targetIP, foundCounters, manu);
                }
            }
            else
            {
                // Any manu without its own branch, including UNKNOWN, goes to the label index
                // scan.
                foundCounters = getDefaultOIDs(snmp,targetIP,foundCounters, manu);

            }

            // Appended for every manufacturer. Both entries read the same OID under different
            // value types, so one reading is reported twice; lists built by getDefaultOIDs already
            // end with this pair, so they hold it twice.
            foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0" },
                                   CounterCategory.Total,
                                   CounterValueType.Machine));

            foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0" },
                                       CounterCategory.Total,
                                       CounterValueType.Double));


            return foundCounters;


        }


        /// <summary>
        /// Discovers counters by scanning a label column: for index i from 1 to 499 it reads
        /// _OID_CLICK_COUNTER_BASIC plus i and, on a known label, adds a descriptor for the value
        /// OID ending 19.5.1.9. plus the same i. The scan stops at the first read that throws.
        /// Example: if index 3 returns Counter:Print:Total after Trim, the OID ending 19.5.1.9.3 is
        /// added as Total/Print. Labels must match exactly, including case and spacing.
        /// </summary>
        private List<ClickCountObject> getDefaultOIDs(SNMP snmp, IPAddress targetIP, List<ClickCountObject> foundCounters, PrinterManufacturer manu)
        {
            string devVar = string.Empty;
            // These flags keep only the first index whose label is the machine total, the black
            // fax or the single-colour fax; later indexes with the same label are ignored, while
            // every other known label is added each time it appears.
            bool machineFull = false;
            bool isSingleColor = false, isBlackFax = false;

            for (int i = 1; i < 500; i++)
            {
                try
                {
                    // Uses the community field set by the latest getClickCountInfo call; devVar
                    // keeps its previous text only until this read replaces it or the loop breaks.
                    devVar = snmp.getSNMPValue(targetIP, _OID_CLICK_COUNTER_BASIC + i.ToString(),this.community);

                    
                }
                catch (Exception)
                {
                    break;
                }

                // Trim removes surrounding spaces the device may return, so a label read with
                // padding still matches its case.
                switch (devVar.Trim())
                {
                    // Note the space after the colon in this label, unlike the Counter:Copy:Total
                    // style labels below; both forms have to match exactly.
                    case "Counter: Machine Total":
                        if (machineFull == false)
                        {
                            foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                    CounterCategory.Total,
                                    CounterValueType.Machine));

                            machineFull = true;
                        }
                        break;

                    case "Counter:Copy:Total":


                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Total,
                                   CounterValueType.Copy));

                        break;

                    case "Counter:Copy:Black & White":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Copy,
                                   CounterValueType.Black));

                        break;

                    case "Counter:Copy:Single/Two-color":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Copy,
                                   CounterValueType.ColorSingle));

                        break;

                    case "Counter:Copy:Full Color":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Copy,
                                   CounterValueType.Color));

                        break;

                    case "Counter:Print:Total":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Total,
                                   CounterValueType.Print));

                        break;

                    case "Counter:Print:Black & White":


                        foundCounters.Add(new ClickCountObject(
                                  new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Print,
                                   CounterValueType.Black));

                        break;

                    case "Counter:Print:Single/Two-col.":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Print,
                                   CounterValueType.ColorSingle));

                        break;


                    case "Counter:Print:Full Color":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Print,
                                   CounterValueType.Color));

                        break;

                    case "Counter:FAX:Total":

                        foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                   CounterCategory.Total,
                                   CounterValueType.Fax));

                        break;

                    // Fax labels use their own Fax: prefix with a space, and only the first
                    // occurrence of each is kept.
                    case "Fax: Black & White":
                        if (isBlackFax == false)
                        {
                            foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Fax,
                                       CounterValueType.Black));

                            isBlackFax = true;
                        }
                        break;

                    case "Fax: Single Color":
                        if (isSingleColor == false)
                        {
                            foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Fax,
                                       CounterValueType.ColorSingle));

                            isSingleColor = true;
                        }
                        break;

                    // Transmission labels map to category Transmission, which lies outside the
                    // seven report categories, so their lines appear prefixed in the Other block;
                    // the total goes to the Total block.
                    case "Counter:Transmissions:B&W":

                        foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Transmission,
                                       CounterValueType.Black));
                        break;

                    case "Counter:Transmission:Total":

                        foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Total,
                                       CounterValueType.Transmissions));
                        break;

                    case "Counter:Transmission:FAX":

                        foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Fax,
                                       CounterValueType.Transmissions));
                        break;

                    case "Counter:Transmission:Color Scan":

                        foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Transmission,
                                       CounterValueType.ScanColor));
                        break;


                    case "Counter:Transmission:B&W Scan":

                        foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString() },
                                       CounterCategory.Transmission,
                                       CounterValueType.ScanBlack));
                        break;


                }

                // Checked after every index: if the list is still empty and manu is RICOH_MEDIATE,
                // a fixed set is added, after which the count is at least one and the check never
                // fires again. If the very first read throws, the break above skips this check and
                // no fallback entries are added.
                if (foundCounters.Count < 1 && manu == PrinterManufacturer.RICOH_MEDIATE)
                {

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.2.0" },
                                   CounterCategory.Print,
                                   CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.5" },
                                   CounterCategory.Print,
                                   CounterValueType.Color));

                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.6" },
                                   CounterCategory.Print,
                                   CounterValueType.Black));
                    foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.2.1.43.10.2.1.4.1.1" },
                                   CounterCategory.Total,
                                   CounterValueType.Machine));

                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.2" },
                                    CounterCategory.Total,
                                    CounterValueType.Color));


                    foundCounters.Add(new ClickCountObject(
                                    new List<string>() { ".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9.3" },
                                    CounterCategory.Total,
                                    CounterValueType.Black));
                }


            }


            // The same trailing pair that getSupportedCounters appends again once this call
            // returns.
            foundCounters.Add(new ClickCountObject(
                                   new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0" },
                                   CounterCategory.Total,
                                   CounterValueType.Machine));

            foundCounters.Add(new ClickCountObject(
                                       new List<string>() { ".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0" },
                                       CounterCategory.Total,
                                       CounterValueType.Double));


            return foundCounters;
        }

        /// <summary>
        /// Builds OID and text label pairs per manufacturer instead of category and value type.
        /// Most branches name the same OIDs as the matching branch of getSupportedCounters, but the
        /// sets differ in places; the branch shared by RICOH_BASE_WIDE and XEROX lists six entries
        /// here. The final else scans label indexes 1 to 99 and keeps the device's own trimmed
        /// label text.
        /// </summary>
        private List<OID> getOidList(IPAddress targetIp, SNMP snmp, PrinterManufacturer manu)
        {
            // Entries are only added, never filtered, so repeated OIDs in a branch stay as
            // separate pairs in the returned list.
            List<OID> oidList = new List<OID>();

            if (manu == PrinterManufacturer.KONICAMINOLTA)
            {
                oidList.Add(new OID(".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.1", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.33", "Counter:Color:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.34", "Counter:Black/White:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.43", "Counter:Color:Large:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.253.8.53.13.2.1.6.1.20.44", "Counter:Black/White:Large:Total"));
            }
            else if (manu == PrinterManufacturer.RICOH_BASE_WIDE || manu == PrinterManufacturer.XEROX)
            {
                // Shared first entry for both enum values in the condition; the inner test then
                // picks the rest of the branch.
                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Machine:Total"));

                if (manu == PrinterManufacturer.XEROX)
                {
                    oidList.Add(new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.2", "Counter:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.1", "Counter:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.52.21.1.3.3", "Counter:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3.1", "Counter:Scan:Document feeder"));
                    oidList.Add(new OID(".1.3.6.1.4.1.2435.2.3.9.4.2.1.5.5.54.2.2.1.3.2", "Counter:Scan:Document glas"));
                }
                else
                {
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.112", "Counter:Black/White:Large/Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.113", "Counter:Black/White:Small/Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.102", "Counter:Black/White:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.106", "Counter:Color:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.122", "Counter:Color Full/Single:Large:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.123", "Counter:Color Full/Single:Small:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1602.1.11.1.3.1.4.101", "Counter:Total"));
                }
            }
            else if (manu == PrinterManufacturer.OLIVETTI || manu == PrinterManufacturer.GENERIC)
            {
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.1.0", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.2", "Counter:Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.2", "Counter:Black/White:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.1", "Counter:Color:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.1", "Counter:Black/White:Copy"));
            }
            else if (manu == PrinterManufacturer.RISO_KAGAKU)
            {
                // Labels spell out what each value type in the matching getSupportedCounters table
                // stands for, including the pages-left readings.
                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.7.0", "Counter:Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.6.0", "Counter:Monochrome:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.1.0", "Counter:Black"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.2.0", "Counter:Cyan"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.3.0", "Counter:Magenta"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.11.4.0", "Counter:Yellow"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.1.0", "Counter:Black(pages left)"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.2.0", "Counter:Cyan(pages left)/Counter:Maintenance Kit(Remaining pages)"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.3.0", "Counter:Magenta(pages left)"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.5.1.1.4.0", "Counter:Yellow(pages left)"));
                oidList.Add(new OID("1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.10.1.1.12.1.0", "Counter:Black"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.20.0", "Counter:Monochrome:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.19.0", "Counter:Scanned ADF Pages:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.44.0", "Counter:Scanned flatbed page:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.5.1.64.0", "Counter:Color:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.2.2.1.44.0", "Counter:ADF pictures:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.2.2.1.74.0", "Counter:Flatbed pictures:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.11.2.3.9.4.2.1.3.7.1.31.0", "Counter:ADF fax pictures:Scan"));
            }
            else if (manu == PrinterManufacturer.OKI)
            {
                // Labels of the second and third groups start with MFP Counter, which keeps them
                // apart from the first group's Counter labels; several labels repeat across the
                // two subtrees.
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.130.0", "Counter:Black:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.140.0", "Counter:Color:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.4.1", "Counter:Black:A3"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.2.1", "Counter:Color:A3"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.5.1", "Counter:Black:A4"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.1.1.11.1.10.170.1.3.1", "Counter:Color:A4"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.10.0", "MFP Counter:Printer:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.11.0", "MFP Counter:Black:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.12.0", "MFP Counter:Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.21.0", "MFP Counter:Tray:1"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.22.0", "MFP Counter:Tray:2"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.23.0", "MFP Counter:Tray:3"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.24.0", "MFP Counter:Tray:4"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.1.25.0", "MFP Counter:Tray:5"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.2.10.0", "MFP Counter:Sent:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.2.20.0", "MFP Counter:Receive:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.3.10.0", "MFP Counter:Total:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.2001.1.1.4.2.1.3.20.0", "MFP Counter:Total:Scan(ADF)"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.4", "MFP Counter:Printer:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.3", "MFP Counter:Black:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.3.1.1", "MFP Counter:Full Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.4", "MFP Counter:Copy:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.3", "MFP Counter:Black:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.4.1.1", "MFP Counter:Full Color:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.5.1.3", "MFP Counter:Sent:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.6.1.3", "MFP Counter:Receive:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.6.1.4", "MFP Counter:Print:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.4", "MFP Counter:Total:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.1", "MFP Counter:Full Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.3", "MFP Counter:Black:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.4", "MFP Counter:Copy/Total:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.1", "MFP Counter:Copy/Full Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.3", "MFP Counter:Copy/Black:Scan"));
            }
            else if (manu == PrinterManufacturer.SHARP)
            {
                // The colour scan OID and label are added twice in a row.
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.61", "Counter:Black/White:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.63", "Counter:Color:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.4.4.61", "Counter:Black/White:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.4.4.63", "Counter:Color:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.1.4.61", "Counter:Black/White:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.1.4.63", "Counter:Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.8.4.51", "Counter:Black/White:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.8.4.53", "Counter:Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.8.4.53", "Counter:Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.51", "Counter:Black/White:HardDrive"));
                oidList.Add(new OID(".1.3.6.1.4.1.2385.1.1.19.2.1.3.5.4.53", "Counter:Color:HardDrive"));
            }
            else if (manu == PrinterManufacturer.KYOCERA)
            {
                // Same model detection as in getSupportedCounters: lowercased text, fixed
                // substring, no community argument, and false on any read failure.
                bool isTaskalfa = false;
                try
                {
                    if (snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.1347.40.35.1.1.2.1").ToLower().Contains("taskalfa"))
                    {
                        isTaskalfa = true;
                    }
                }
                catch (Exception)
                {

                }

                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Machine:Total (Alternative)"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.43.10.1.1.12.1.1", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.2.1.1.3.1.2", "Counter:Color:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.2.1.1.3.1.1", "Counter:Black/White:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.1.1", "Counter:Black/White:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.1.3", "Counter:Color:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.1.1.1.1", "Counter:Print:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.2.1", "Counter:Black/White:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.2.3", "Counter:Color:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.1.1.1.2", "Counter:Copy:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.4.1", "Counter:Black/White:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.2.1.1.4.3", "Counter:Copy:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.1.1.1.4", "Counter:Fax:Total"));

                // Same size swap as in getSupportedCounters: the OID ending 6.1.3 is labelled A4
                // when isTaskalfa is true and A3 otherwise.
                if (isTaskalfa)
                {
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.3", "Counter:A4:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.1", "Counter:A3:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.1", "Counter:A3:Color"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.1", "Counter:A3:Black/White"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.3", "Counter:A4:Color"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.3", "Counter:A4:Black/White"));
                }
                else
                {
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.3", "Counter:A3:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.1", "Counter:A4:Total"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.1", "Counter:A4:Color"));
                    oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.1", "Counter:A4:Black/White"));
                }

                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.4", "Counter:Folio:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.4", "Counter:Folio:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.4", "Counter:Folio:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.5", "Counter:Legal:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.5", "Counter:Legal:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.5", "Counter:Legal:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.6", "Counter:Letter:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.6", "Counter:Letter:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.6", "Counter:Letter:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.7", "Counter:Statement:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.7", "Counter:Statement:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.7", "Counter:Statement:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.8", "Counter:Other/Double:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.8", "Counter:Other/Double:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.8", "Counter:Other/Double:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.6.1.9", "Counter:Other/Single:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.7.1.9", "Counter:Other/Single:Black/White"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.2.1.1.1.8.1.9", "Counter:Other/Single:Color"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.4.1.1.1", "Counter:Other:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.3.1.1.2", "Counter:Copy:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1347.42.3.1.3.1.1.4", "Counter:Fax:Scan"));
            }
            else if (manu == PrinterManufacturer.DEVELOP)
            {
                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.2.3.3.1", "Counter:Black/White:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.2.3.4.1", "Counter:Black/White:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.2.3.5.1", "Counter:Black/White:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.4.1.1.1", "Counter:Scan:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.4.1.2.1", "Counter:Scan:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.4.1.3.1", "Counter:Scan:Fax"));
                oidList.Add(new OID(".1.3.6.1.4.1.4322.4.1.4.1", "Counter:Scan:Scan"));
            }
            else if (manu == PrinterManufacturer.LEXMARK)
            {
                // These three pairs are added for every device of this value; the name read below
                // can add more.
                oidList.Add(new OID(".1.3.6.1.4.1.641.2.1.5.1.0", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.641.2.1.5.2.0", "Counter:Black/White:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.641.2.1.5.3.0", "Counter:Color:Total"));

                // The two substring tests are independent and an exception is swallowed, leaving
                // only the three base pairs.
                try
                {
                    string name = snmp.getSNMPValue(targetIp, _OID_SYS_NAME);

                    if (name.Contains("Lexmark XM"))
                    {
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.3.1.4.1.1", "Counter:A4:Normal"));
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.2.1.4.1.2", "Counter:A4:Rough"));
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.1.1.4.1.2", "Counter:A4:Total"));
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.1.1.4.1.8", "Counter:Machine:Total Sheets"));
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.1.1.4.1.1", "Counter:Machine:Total Pages"));
                    }

                    if (name.Contains("Lexmark T"))
                    {
                        oidList.Add(new OID(".1.3.6.1.4.1.641.6.4.2.1.1.4.1.2", "Counter:Machine:Total Pages"));
                    }
                }
                catch
                {

                }
            }
            else if (manu == PrinterManufacturer.TA)
            {
                // Labels name colour mode and big-format splits for print and copy, a scan total
                // and per-paper-size totals.
                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.2", "Counter:Black/White:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.2", "Counter:Color Full:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.4.1", "Counter:Color Dual:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.1.2", "Counter:Black/White/Bigformat:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.2.2", "Counter:Color Full/Bigformat:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.1.1", "Counter:Black/White:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.2.1", "Counter:Color Full:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.3.1", "Counter:Color Single:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.4.1", "Counter:Color Dual:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.5.5.1", "Counter:Copy:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.1.1", "Counter:Black/White/Bigformat:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.2.1", "Counter:Color FullBigformat:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.3.1", "Counter:Color Single/Bigformat:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.2.1.7.4.1", "Counter:Color Dual/Bigformat:Copy"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.5.0", "Counter:Scans:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.1", "Counter:A3:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.2", "Counter:B3:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.3", "Counter:A4:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.4", "Counter:B5:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.5", "Counter:A5:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.6", "Counter:8x13:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.7", "Counter:8K:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.8", "Counter:16K:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.4.1.5.1.9", "Counter:B6:Total"));
            }
            else if (manu == PrinterManufacturer.HP)
            {
                // The OID ending 9.1.2 appears under two labels, dual colour scan and dual colour
                // copy, as in getSupportedCounters.
                oidList.Add(new OID("1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1.3", "Counter:Black/White:Total"));
                oidList.Add(new OID("1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.2.1.1", "Counter:Color Full:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.4", "MFP Counter:Total:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.1", "MFP Counter:Full Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.2", "MFP Counter:Dual Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.8.1.3", "MFP Counter:Black:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.4", "MFP Counter:Copy/Total:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.1", "MFP Counter:Copy/Full Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.2", "MFP Counter:Copy/Dual Color:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.9.1.3", "MFP Counter:Copy/Black:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.1", "MFP Counter:Copy/Full Color SMALL:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.2", "MFP Counter:Copy/Dual Color SMALL:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.222.1.3", "MFP Counter:Copy/Black SMALL:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.1", "MFP Counter:Copy/Full Color BIG:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.2", "MFP Counter:Copy/Dual Color BIG:Scan"));
                oidList.Add(new OID(".1.3.6.1.4.1.1129.2.3.50.1.3.21.6.1.221.1.3", "MFP Counter:Copy/Black BIG:Scan"));
            }
            else if (manu == PrinterManufacturer.SAMSUNG)
            {
                // Same model read and branch order as in getSupportedCounters; the labels describe
                // each OID by colour, simplex or duplex, and function.
                string devModel = string.Empty;
                try
                {
                    devModel = snmp.getSNMPValue(targetIp, ".1.3.6.1.4.1.236.11.5.11.53.31.1.7.0");
                }
                catch (Exception)
                {
                    devModel = string.Empty;
                }

                if (devModel.Contains("CLX6260FW") || devModel.Contains("CLX-62"))
                {
                    oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Total:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3", "Counter:Black:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11", "Counter:Black:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27", "Counter:Black:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7", "Counter:Black:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43", "Counter:Color:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.32", "Counter:Black:Duplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.4", "Counter:Black:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.28", "Counter:Black:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.32", "Counter:Black:Duplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.8", "Counter:Black:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.36", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.40", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.12", "Counter:Black:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.16", "Counter:Black:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.44", "Counter:Color:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.48", "Counter:Color:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.60", "Counter:Color:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.64", "Counter:Color:Duplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.20", "Counter:Black:Simplex:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.24", "Counter:Black:Duplex:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.52", "Counter:Color:Simplex:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.56", "Counter:Color:Duplex:Fax"));
                }
                else if (devModel.Contains("6260FR"))
                {
                    oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Total:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3", "Counter:Black:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11", "Counter:Black:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7", "Counter:Black:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.13", "Counter:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.14", "Counter:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15", "Counter:Duplex:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11", "Counter:Black:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15", "Counter:Black:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43", "Counter:Color:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.47", "Counter:Color:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.19", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.23", "Counter:Color:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.31", "Counter:Color:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27", "Counter:Black:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.59", "Counter:Color:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.98", "Counter:Color:Send:Scan"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.99", "Counter:Black:Send:Scan"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.100", "Counter:Black:Send:FAX"));
                }
                else
                {
                    oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Total:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.3", "Counter:Black:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11", "Counter:Black:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.7", "Counter:Black:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.35", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.39", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.13", "Counter:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.14", "Counter:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15", "Counter:Duplex:Fax"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.11", "Counter:Black:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.15", "Counter:Black:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.43", "Counter:Color:Simplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.47", "Counter:Color:Duplex:Copy"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.19", "Counter:Color:Simplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.23", "Counter:Color:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27", "Counter:Color:Duplex:Print"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.31", "Counter:Color:Simplex:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.27", "Counter:Black:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.59", "Counter:Color:Report"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.98", "Counter:Color:Send:Scan"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.99", "Counter:Black:Send:Scan"));
                    oidList.Add(new OID(".1.3.6.1.4.1.236.11.5.11.53.11.2.1.7.1.100", "Counter:Black:Send:FAX"));
                }
            }
            else if (manu == PrinterManufacturer.EPSON)
            {
                // Only the machine total and the colour and black totals; none of the per-size
                // entries from getSupportedCounters appear here.
                oidList.Add(new OID(".1.3.6.1.2.1.43.10.2.1.4.1.1", "Counter:Total:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1248.1.2.2.27.1.1.4.1.1", "Counter:Color:Total:Print"));
                oidList.Add(new OID(".1.3.6.1.4.1.1248.1.2.2.27.1.1.3.1.1", "Counter:Black/White:Total:Print"));
            }
            else
            {
                // Same flags as in getDefaultOIDs: the machine total and the two fax labels are
                // kept only for their first index.
                string devVar = string.Empty;
                bool machineFull = false;
                bool isSingleColor = false, isBlackFax = false;

                // Unlike getDefaultOIDs this scan stops after index 99, and it stops earlier at
                // the first read that throws; it reads the community field set by the latest
                // getClickCountInfo call.
                for (int i = 1; i < 100; i++)
                {
                    try
                    {
                        devVar = snmp.getSNMPValue(targetIp, _OID_CLICK_COUNTER_BASIC + i.ToString(), community);
                    }
                    catch (Exception)
                    {
                        break;
                    }

                    // Every known label is stored with its trimmed text as the pair's label;
                    // unknown labels are skipped.
                    switch (devVar.Trim())
                    {
                        case "Counter: Machine Total":
                            if (machineFull == false)
                            {
                                oidList.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString(), devVar.Trim()));
                                machineFull = true;
                            }
                            break;

                        case "Fax: Black & White":
                            if (isBlackFax == false)
                            {
                                oidList.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString(), devVar.Trim()));
                                isBlackFax = true;
                            }
                            break;

                        case "Fax: Single Color":
                            if (isSingleColor == false)
                            {
                                oidList.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString(), devVar.Trim()));
                                isSingleColor = true;
                            }
                            break;

                        case "Counter:Copy:Total":
                        case "Counter:Copy:Black & White":
                        case "Counter:Copy:Single/Two-color":
                        case "Counter:Copy:Full Color":
                        case "Counter:Print:Total":
                        case "Counter:Print:Black & White":
                        case "Counter:Print:Single/Two-col.":
                        case "Counter:Print:Full Color":
                        case "Counter:FAX:Total":
                        case "Counter:Transmissions:B&W":
                        case "Counter:Transmission:Total":
                        case "Counter:Transmission:FAX":
                        case "Counter:Transmission:Color Scan":
                        case "Counter:Transmission:B&W Scan":
                            oidList.Add(new OID(".1.3.6.1.4.1.367.3.2.1.2.19.5.1.9." + i.ToString(), devVar.Trim()));
                            break;
                    }
                }

                // Always appended after the scan, one labelled as the machine total and one as the
                // duplex machine total.
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.1.0", "Counter:Machine:Total"));
                oidList.Add(new OID(".1.3.6.1.4.1.18334.1.1.1.5.7.2.1.3.0", "Counter Duplex:Machine:Total"));
            }

            return oidList;
        }




        /// <summary>
        /// Decides from the local clock whether today is a report day for option. BEGIN_MONTH
        /// matches day 1, END_MONTH matches the last day of the current month, EACH_QUARTER defers
        /// to checkforQuarterDate, and every other option returns false.
        /// </summary>
        private bool isReport(ReportOption option)
        {
            log4.Debug("IsReport: DateNow "+DateTime.Now.Day.ToString());


            switch (option)
            {

                case ReportOption.BEGIN_MONTH:
                    // Day 1 of any month counts, so BEGIN_MONTH gives twelve report days a year.
                    if (DateTime.Now.Day.Equals(1))
                    {
                        log4.Debug("Detected begin month");
                        return true;
                    }

                    break;

                case ReportOption.END_MONTH:

                    // Example: in a 31-day month GetLastDayOfMonth yields day 31, so only runs on
                    // day 31 match; in a 30-day month it is day 30.
                    DateTime lastday = GetLastDayOfMonth(DateTime.Now.Month);
                    log4.Debug("IsReport: LastDay "+ lastday.Day.ToString());

                    if (DateTime.Now.Day.Equals(lastday.Day))
                    {
                        log4.Debug("Detected end month");
                        return true;
                    }

                    break;

                case ReportOption.EACH_QUARTER:

                    // Quarter days are also first days of a month, so EACH_QUARTER report days
                    // coincide with four BEGIN_MONTH days.
                    if (checkforQuarterDate())
                    {
                        log4.Debug("Detected quarter");
                        return true;
                    }
                    
                    break;
                default:
                    return false;

            }



            // Reached after one of the three cases whose date test failed; the default case
            // returns false by itself.
            return false;


        }
        /// <summary>
        /// Collect/get the last day of the month
        /// </summary>
        /// <param name="iMonth">Month -> 1..12</param>
        /// <returns>Timestamp as DateTime</returns>
        private DateTime GetLastDayOfMonth(int iMonth)
        {
            // Steps to day 1 of the month after iMonth and then back by that date's day number,
            // which is always 1, landing on the last day of iMonth. Example: iMonth 12 gives day 1
            // of month 12, then day 1 of month 1 of the next year, then back one day to day 31 of
            // month 12. The year is the current one, and an iMonth outside 1 to 12 makes the
            // DateTime constructor throw.
            DateTime dtResult = new DateTime(DateTime.Now.Year, iMonth, 1);
            dtResult = dtResult.AddMonths(1);
            dtResult = dtResult.AddDays(-dtResult.Day);
            //i.e. for June result is: 30/06/2008 00:00:00
            return dtResult;
        }
        /// <summary>
        /// Both conditions must hold: the day has to be 1 before the month is examined, so day 2 of
        /// month 4 returns false and day 1 of month 5 returns false as well.
        /// </summary>
        private bool checkforQuarterDate()
        {
            if (DateTime.Now.Day == 1)
            {
                if (DateTime.Now.Month == 1 || 
                    DateTime.Now.Month == 4 || 
                    DateTime.Now.Month == 7 || 
                    DateTime.Now.Month == 10)
                {
                    //true if the month is 1st, 4th, 7th or 10th    
                    return true;
                }
            }
            return false;

        }
    }
}
