/*
 * Runs one SNMP health check against a network appliance and writes the outcome into a
 * caller-supplied Result, along with a readable multi-line report. getCyberoamData first checks
 * that the device answers ping and SNMP, retrying each once after ten seconds. Only if the Result
 * is still Ok does it read model and version, CPU, RAM, disk and swap usage, the running state of
 * the services that getServices collects, and the status and expiry of the selected licences. Each
 * section has its own try block, so one failing section marks the check Critical and the rest
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using log4net;

namespace QuaneVex.Agents.CyberoamHealthAgent
{
    /// <summary>
    /// Holds no state between calls except the services map, which each getCyberoamData run
    /// replaces. The SNMP object identifiers are fixed constants. The licence switch depends on the
    /// exact names that getLicencesList returns.
    /// </summary>
    class CyberoamHealthAgentFuncs
    {
        /// <summary>
        /// Filled by getServices at the start of each main check and read only by the service
        /// section of the same call. A second call on the same instance overwrites it.
        /// </summary>
        private Dictionary<string, State> services;
        /// <summary>
        /// SNMP object identifiers for the scalar values this check reads. Each ends in ".0", the
        /// SNMP form for a single-instance value. MODEL and VERSION are read as text, and the usage
        /// and capacity values are parsed as numbers.
        /// </summary>
        const string MODEL = ".1.3.6.1.4.1.21067.2.1.1.2.0";
        const string VERSION = ".1.3.6.1.4.1.21067.2.1.1.3.0";
        const string CPU_USAGE = ".1.3.6.1.4.1.21067.2.1.2.2.1.0";
        const string DISK_CAPACITY = ".1.3.6.1.4.1.21067.2.1.2.3.1.0";
        const string DISK_USAGE = ".1.3.6.1.4.1.21067.2.1.2.3.2.0";
        const string RAM_CAPACITY = ".1.3.6.1.4.1.21067.2.1.2.4.1.0";
        const string RAM_USAGE = ".1.3.6.1.4.1.21067.2.1.2.4.2.0";
        const string SWAP_CAPACITY = ".1.3.6.1.4.1.21067.2.1.2.4.3.0";
        const string SWAP_USAGE = ".1.3.6.1.4.1.21067.2.1.2.4.4.0";
        /// <summary>
        /// One identifier per device service. getServices reads each one and casts the integer it
        /// returns to the State enum, so these values must match that enum's numbering.
        /// </summary>
        const string POP3_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.1.0";
        const string IMAP4_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.2.0";
        const string SMTP_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.3.0";
        const string FTP_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.4.0";
        const string HTTP_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.5.0";
        const string AV_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.6.0";
        const string AS_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.7.0";
        const string DNS_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.8.0";
        const string HA_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.9.0";
        const string IDP_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.10.0";
        const string APACHE_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.11.0";
        const string NTP_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.12.0";
        const string TOMCAT_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.13.0";
        const string SSLVPN_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.14.0";
        const string DATABASE_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.15.0";
        const string NETWORK_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.16.0";
        const string GARNER_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.17.0";
        const string DROUTING_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.18.0";
        const string SSHD_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.19.0";
        const string DGD_SERVICE = ".1.3.6.1.4.1.21067.2.1.2.10.20.0";
        /// <summary>
        /// Each licence has a status identifier, whose integer is cast to RegState, SupportState or
        /// SubState, and an expiry identifier. The expiry value is read raw as an octet string and
        /// decoded by getDateTimefromSNMPHex.
        /// </summary>
        const string APP_REG_STATUS = ".1.3.6.1.4.1.21067.2.1.3.1.1.0";
        const string APP_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.1.2.0";
        const string SUPPORT_SUB_STATUS = ".1.3.6.1.4.1.21067.2.1.3.2.1.0";
        const string SUPPORT_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.2.2.0";
        const string AV_SUB_STATUS = ".1.3.6.1.4.1.21067.2.1.3.3.1.0";
        const string AV_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.3.2.0";
        const string AS_SUB_STATUS = ".1.3.6.1.4.1.21067.2.1.3.4.1.0";
        const string AS_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.4.2.0";
        const string IDP_SUB_STATUS = ".1.3.6.1.4.1.21067.2.1.3.5.1.0";
        const string IDP_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.5.2.0";
        const string WEBCAT_SUB_STATUS = ".1.3.6.1.4.1.21067.2.1.3.6.1.0";
        const string WEBCAT_EXPIRE_DATE = ".1.3.6.1.4.1.21067.2.1.3.6.2.0";

        /// <summary>
        /// Static logger shared by all instances. Errors and debug traces from every section go
        /// here, while the user-facing text goes into the report builder.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(CyberoamHealthAgent));

        /// <summary>
        /// Adds named values to the Result, sets its State and Message, and returns that same
        /// object. result.State is only ever raised to Critical here, never reset. expiryInDays is
        /// the warning window for licence expiry, and usageLimit is the percentage at which CPU,
        /// RAM, disk and swap count as Critical. servicesRaw and licencesRaw are lists joined with
        /// "|,|". An empty service list means all services, and a null or empty licence list means
        /// all licences.
        /// </summary>
        public Result getCyberoamData(string ip, string community, int expiryInDays, string servicesRaw, string licencesRaw, int usageLimit, Result result)
        {
            //Own SNMP class with new SharpSnmpLib functionality (QuaneVex.Agent.Common/SnmpWrapper)
            SNMP snmp = new SNMP(1);
            // The report text is built up across every section and assigned to result.Message only
            // at the very end. Any early failure therefore still produces the headings and error
            // lines written so far.
            StringBuilder resultString = new StringBuilder();
            // Holds the last raw string read over SNMP. The outermost catch logs it, so a failed
            // int.Parse can be traced back to the value that caused it.
            string lastvalue = string.Empty;
            //Check availability of device; throw exceptions if needed
            System.Net.IPAddress snmpIp = null;
            try
            {
                resultString.AppendLine("Cyberoam Health");
                resultString.AppendLine("------------------------------------");
                resultString.AppendLine();

                // Turns the host name or address text into an IPAddress that most later queries
                // use. If this throws, the catch below marks the check Critical with
                // "unknownInitErr".
                snmpIp = SNMP.getIPFromHostName(ip);

                // A ping failure is retried once after a ten-second pause, and only the second
                // failure counts. An offline device still goes on to the SNMP test below, so both
                // "pingFail" and "snmpFail" can be added.
                if (!snmp.isDeviceOnline(snmpIp))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(snmpIp))
                    {
                        resultString.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // Same retry pattern for SNMP reachability with the given community string. A
                // failure here also blocks the detailed checks, because they only run while
                // result.State is Ok.
                if (!snmp.isPossible(ip, community))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        resultString.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // Percent is the unit for every measurement this check records (CPU, RAM, disk and
                // swap usage). Values already present on a passed-in Result are kept as they are.
                if (result.MeasurementValues == null)
                {
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);
                }
            }
            catch (Exception ex)
            {
                // Any exception during start-up, such as a failed name lookup, is logged and
                // turned into a Critical result. The detailed section below is then skipped
                // because the state is no longer Ok.
                log4.Error("Cyberoam Health, init funcs. ", ex);
                resultString.AppendLine("An unknown error occured during the initialisation of our Cyberoam check!");
                result.State = ResultState.Critical;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));

            }




            // The device is only queried in detail when nothing so far has set a non-Ok state. A
            // caller who passes in a Result that is already Critical gets back only the header and
            // no measurements.
            if (result.State == ResultState.Ok)
            {
                // getServices catches its own errors and returns whatever it gathered before a
                // failure. A query that fails partway therefore leaves the later services out of
                // the map rather than aborting this block.
                try
                {



                    //Get Services
                    services = this.getServices(ip, community);
                    try
                    {
                        //ModelInformation
                        ResultValue modelInfo = new ResultValue(ResultState.Unknown);
                        // A failure reading model or version is only logged. Unlike the other
                        // sections it does not make the result Critical, and "modelInfo" is simply
                        // not added.
                        lastvalue = snmp.getSNMPValue(snmpIp, MODEL, community);
                        resultString.AppendLine("Model Name: " + lastvalue);
                        modelInfo.addValue("model", lastvalue);


                        lastvalue = snmp.getSNMPValue(snmpIp, VERSION, community);
                        resultString.AppendLine("Version " + lastvalue);
                        modelInfo.addValue("version", lastvalue);
                        result.addValue("modelInfo", modelInfo);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Error while getting model information: " + ex);
                    }
                    try
                    {
                        resultString.AppendLine();
                        resultString.AppendLine("Performance");
                        resultString.AppendLine("------------------------------------");
                        resultString.AppendLine();

                        // Collects CPU and per-resource usage values. It is added to the result as
                        // "perfInfo" only if every read in this block succeeds.
                        ResultValue perfInfoVal = new ResultValue(ResultState.Unknown);
                        // Starts true and is only ever cleared, by performanceData when RAM, disk
                        // or swap reaches the limit. It drives the "summaryState" value recorded
                        // below.
                        bool performanceState = true;


                        //CPU usage
                        lastvalue = snmp.getSNMPValue(snmpIp, CPU_USAGE, community);
                        // The CPU value must parse as an integer percentage. A non-numeric reply
                        // throws, and the catch below replaces the whole performance section with
                        // "perfErr".
                        int cpuuse = int.Parse(lastvalue);
                        result.MeasurementValues.setValue("CPU Usage", cpuuse);

                        // The limit is inclusive. With usageLimit 90, a CPU reading of 90 is
                        // already Critical, while 89 is Ok.
                        if (cpuuse >= usageLimit)
                        {
                            result.State = ResultState.Critical;
                            resultString.AppendLine("Error: CPU usage is " + cpuuse + "%");
                            perfInfoVal.addValue("cpuState", ResultState.Critical);

                        }
                        else
                        {
                            resultString.AppendLine("OK: CPU usage is " + cpuuse + "%");
                            perfInfoVal.addValue("cpuState", ResultState.Ok);
                        }
                        perfInfoVal.addValue("cpuUsage", cpuuse);


                        //RAM
                        performanceData("ram", snmp, snmpIp, community, resultString, result, usageLimit, perfInfoVal, ref performanceState);
                        //DISK
                        performanceData("disk", snmp, snmpIp, community, resultString, result, usageLimit, perfInfoVal, ref performanceState);
                        //SWAP
                        performanceData("swap", snmp, snmpIp, community, resultString, result, usageLimit, perfInfoVal, ref performanceState);



                        // summaryState is Critical exactly when performanceData cleared
                        // performanceState for at least one of RAM, disk or swap.
                        if (performanceState) { perfInfoVal.addValue("summaryState", ResultState.Ok); } else { perfInfoVal.addValue("summaryState", ResultState.Critical); }
                        result.addValue("perfInfo", perfInfoVal);
                    }
                    catch (Exception ex)
                    {

                        // Reached by a parse failure or SNMP error anywhere in CPU, RAM, disk or
                        // swap. Values already added to perfInfoVal are discarded with it, because
                        // "perfInfo" is never added.
                        log4.Error("Error while getting performance information: " + ex);
                        resultString.AppendLine("Error while getting performance information");

                        result.State = ResultState.Critical;
                        result.addValue("perfErr", new ResultValue(ResultState.Critical));
                    }
                    // The selection is split on the three-character separator "|,|" with empty
                    // entries dropped, so an empty string selects every service. A null
                    // servicesRaw throws in Split and ends up in this block's catch as "servErr".
                    try
                    {
                        //List of selected services
                        List<String> selectedServices = (from n in servicesRaw.Split(new string[] { "|,|" }, StringSplitOptions.RemoveEmptyEntries) select n).ToList();


                        resultString.AppendLine();
                        resultString.AppendLine("Services ");
                        resultString.AppendLine("------------------------------------");
                        resultString.AppendLine();

                        // servvals keeps one entry per checked service. counter counts only the
                        // running ones, so the two totals can be compared afterwards.
                        List<ResultValue> servvals = new List<ResultValue>();
                        int counter = 0;

                        foreach (KeyValuePair<string, State> kp in services)
                        {

                            // Names must match the keys used in getServices exactly, including
                            // case and spaces such as "SSL VPN". A selected name that is not in
                            // the map is silently ignored.
                            if ((selectedServices.Count <= 0) || (selectedServices.Contains(kp.Key)))
                            {
                                State serviceState = kp.Value;
                                ResultValue retVal = null;
                                // Any state other than running, including states the enum does not
                                // name, makes both this service and the whole result Critical.
                                if (serviceState != State.running)
                                {
                                    retVal = new ResultValue(ResultState.Critical);
                                    result.State = ResultState.Critical;
                                    resultString.AppendLine("Error: " + kp.Key + " state: " + serviceState.ToString());
                                }
                                else
                                {
                                    resultString.AppendLine("OK: " + kp.Key + " state: " + serviceState.ToString());
                                    retVal = new ResultValue(ResultState.Ok);
                                    counter++;
                                }
                                retVal.addValue("service", kp.Key);
                                retVal.addValue("ServState", serviceState.ToString());
                                servvals.Add(retVal);
                            }
                        }

                        // The overall service entry is Ok only if every checked service was
                        // running. For example, three selected services with two running gives
                        // counter 2 against 3 entries, which is Critical. Nothing is added when no
                        // service was checked.
                        if (servvals.Count > 0)
                        {
                            ResultValue servOOVal = null;
                            if (servvals.Count == counter)
                                servOOVal = new ResultValue(ResultState.Ok);
                            else { servOOVal = new ResultValue(ResultState.Critical); result.State = ResultState.Critical; }

                            // Every per-service entry is added under the same key "items", so the
                            // combined value holds them as a repeated list instead of a single
                            // value.
                            servvals.ForEach(items => { servOOVal.addValue("items", items); });

                            servOOVal.addValue("succCnt", counter);

                            result.addValue("servInfo", servOOVal);
                        }

                    }
                    catch (Exception ex)
                    {
                        // An SNMP or enumeration failure here makes the result Critical with
                        // "servErr". Entries built before the failure are not added.
                        log4.Error("Error while getting service information: " + ex);
                        resultString.AppendLine("Error while getting service information");

                        result.State = ResultState.Critical;
                        result.addValue("servErr", new ResultValue(ResultState.Critical));
                    }

                    try
                    {

                        List<string> selectedLicences = null;
                        // With no selection given, all six known licences are checked, in the
                        // order getLicencesList returns them.
                        if (string.IsNullOrEmpty(licencesRaw))
                        {
                            selectedLicences = getLicencesList();
                        }
                        else
                        {
                            // Unlike the service list, empty entries are kept here. A blank entry,
                            // or any name that does not match a case below, falls to the default
                            // branch and is checked against the Webcat identifiers.
                            selectedLicences = (from n in licencesRaw.Split(new string[] { "|,|" }, StringSplitOptions.None) select n).ToList();

                        }
                        resultString.AppendLine();
                        resultString.AppendLine("Licences ");
                        resultString.AppendLine("------------------------------------");
                        resultString.AppendLine();

                        List<ResultValue> licInfoVal = new List<ResultValue>();

                        int counter = 0;
                        // A status value that fails to parse, or an expiry value that is not an
                        // octet string, throws outside the per-date try blocks. That ends this
                        // loop at that licence and reports "licErr" instead of the licences that
                        // follow.
                        foreach (string licence in selectedLicences)
                        {
                            // check records whether this licence passed both its status test and
                            // its expiry test. It is cleared on either failure and summed into
                            // counter after the switch.
                            bool check = true;
                            ResultValue subInfoVal = new ResultValue(ResultState.Unknown);
                            switch (licence)
                            {
                                // The application licence is judged on registration state alone.
                                // It has no expiry read, so its date fields are always Unknown and
                                // "N/A".
                                case "Application Licence":
                                    log4.Debug("in license app");
                                    lastvalue = snmp.getSNMPValue(snmpIp, APP_REG_STATUS, community);
                                    RegState regstate = (RegState)int.Parse(lastvalue);
                                    if (regstate != RegState.registered)
                                    {

                                        check = false;
                                        result.State = ResultState.Critical;
                                        // The entry is replaced with a Critical one before any
                                        // values are added to it, so nothing recorded earlier for
                                        // this licence is lost.
                                        subInfoVal = new ResultValue(ResultState.Critical);
                                        resultString.AppendLine("Error: " + licence + " state is " + regstate.ToString());
                                    }
                                    else
                                    {
                                        resultString.AppendLine("OK: " + licence + " state is " + regstate.ToString());
                                    }
                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", regstate.ToString());
                                    subInfoVal.addValue("dateState", ResultState.Unknown);
                                    subInfoVal.addValue("exDate", "N/A");

                                    break;
                                // For support, the subscription state is only reported. The
                                // licence can fail only through the expiry date test below.
                                case "Support Licence":
                                    log4.Debug("in license supp");
                                    lastvalue = snmp.getSNMPValue(snmpIp, SUPPORT_SUB_STATUS, community);

                                    SupportState supstate = (SupportState)int.Parse(lastvalue);
                                    resultString.AppendLine("Info: " + licence + " state: " + supstate.ToString());


                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", supstate.ToString());



                                    // The expiry comes back as a raw octet string, not as text, so
                                    // it can be decoded byte by byte. An empty octet string
                                    // decodes to DateTime.MinValue, which lies before now and so
                                    // fails the expiry test.
                                    Lextm.SharpSnmpLib.OctetString supportExp = (Lextm.SharpSnmpLib.OctetString)snmp.getSNMPValueRAW(snmpIp, SUPPORT_EXPIRE_DATE, community);
                                    try
                                    {
                                        DateTime supExpirydate = getDateTimefromSNMPHex(supportExp);
                                        // The remaining days are compared against the warning
                                        // window. With expiryInDays 30, an expiry 12 days away
                                        // gives 12 < 30, which is Critical, and a date already
                                        // passed gives a negative count, which is also Critical.
                                        if ((supExpirydate - DateTime.Now).TotalDays < expiryInDays)
                                        {
                                            result.State = ResultState.Critical;
                                            check = false;
                                            subInfoVal.addValue("dateState", ResultState.Critical);
                                            resultString.AppendLine("----Error: expiry Date is " + supExpirydate.ToString());
                                        }
                                        else
                                        {
                                            resultString.AppendLine("----OK: expiry Date is " + supExpirydate.ToString());
                                            subInfoVal.addValue("dateState", ResultState.Ok);
                                        }
                                        subInfoVal.addValue("exDate", supExpirydate.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        // A date that cannot be decoded is recorded as Unknown and
                                        // does not fail the licence. Only an expiry that was read
                                        // successfully and falls inside the window clears check.
                                        log4.Debug("(Not critical) Could not parse " + supportExp.ToString(), ex);
                                        subInfoVal.addValue("dateState", ResultState.Unknown);
                                        subInfoVal.addValue("exDate", "N/A");
                                    }
                                    break;
                                // Subscription licences fail on either a state other than
                                // subscribed or an expiry inside the window. In both cases the
                                // result is set Critical and check is cleared.
                                case "AntiVirus Licence":
                                    log4.Debug("in license av");
                                    lastvalue = snmp.getSNMPValue(snmpIp, AV_SUB_STATUS, community);
                                    SubState avstate = (SubState)int.Parse(lastvalue);
                                    if (avstate != SubState.subscribed)
                                    {
                                        result.State = ResultState.Critical;
                                        check = false;
                                        subInfoVal = new ResultValue(ResultState.Critical);
                                        resultString.AppendLine("Error: " + licence + " state is " + avstate.ToString());
                                    }
                                    else
                                    {
                                        resultString.AppendLine("OK: " + licence + " state is " + avstate.ToString());
                                    }


                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", avstate.ToString());

                                    // Same decoding and window test as for the support licence,
                                    // but applied to the antivirus expiry identifier.
                                    Lextm.SharpSnmpLib.OctetString avExp = (Lextm.SharpSnmpLib.OctetString)snmp.getSNMPValueRAW(snmpIp, AV_EXPIRE_DATE, community);

                                    try
                                    {
                                        DateTime avExpirydate = getDateTimefromSNMPHex(avExp);
                                        if ((avExpirydate - DateTime.Now).TotalDays < expiryInDays)
                                        {
                                            result.State = ResultState.Critical;
                                            check = false;
                                            subInfoVal.addValue("dateState", ResultState.Critical);
                                            resultString.AppendLine("----Error: expiry Date is " + avExpirydate.ToString());
                                        }
                                        else
                                        {
                                            resultString.AppendLine("----OK: expiry Date is " + avExpirydate.ToString());
                                            subInfoVal.addValue("dateState", ResultState.Ok);
                                        }
                                        subInfoVal.addValue("exDate", avExpirydate.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Debug("(Not critical) Could not parse " + avExp.ToString(), ex);
                                        subInfoVal.addValue("dateState", ResultState.Unknown);
                                        subInfoVal.addValue("exDate", "N/A");
                                    }
                                    break;

                                // Same pattern as the antivirus licence, using the anti-spam
                                // status and expiry identifiers.
                                case "AntiSpam Licence":
                                    log4.Debug("in license AS");
                                    lastvalue = snmp.getSNMPValue(snmpIp, AS_SUB_STATUS, community);
                                    SubState asstate = (SubState)int.Parse(lastvalue);
                                    if (asstate != SubState.subscribed)
                                    {
                                        result.State = ResultState.Critical;
                                        check = false;
                                        subInfoVal = new ResultValue(ResultState.Critical);
                                        resultString.AppendLine("Error: " + licence + " state is " + asstate.ToString());
                                    }
                                    else
                                    {
                                        resultString.AppendLine("OK: " + licence + " state is " + asstate.ToString());
                                    }
                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", asstate.ToString());
                                    Lextm.SharpSnmpLib.OctetString asExp = (Lextm.SharpSnmpLib.OctetString)snmp.getSNMPValueRAW(snmpIp, AS_EXPIRE_DATE, community);

                                    try
                                    {
                                        DateTime asExpirydate = getDateTimefromSNMPHex(asExp);
                                        if ((asExpirydate - DateTime.Now).TotalDays < expiryInDays)
                                        {
                                            result.State = ResultState.Critical;
                                            subInfoVal.addValue("dateState", ResultState.Critical);
                                            check = false;
                                            resultString.AppendLine("----Error: expiry Date is " + asExpirydate.ToString());
                                        }
                                        else
                                        {
                                            resultString.AppendLine("----OK: expiry Date is " + asExpirydate.ToString());
                                            subInfoVal.addValue("dateState", ResultState.Ok);
                                        }
                                        subInfoVal.addValue("exDate", asExpirydate.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Debug("(Not critical) Could not parse " + asExp.ToString(), ex);
                                        subInfoVal.addValue("dateState", ResultState.Unknown);
                                        subInfoVal.addValue("exDate", "N/A");
                                    }
                                    break;

                                // Same pattern again, using the IDP status and expiry identifiers.
                                case "IDP Licence":
                                    log4.Debug("in license idp");
                                    lastvalue = snmp.getSNMPValue(snmpIp, IDP_SUB_STATUS, community);
                                    SubState idpstate = (SubState)int.Parse(lastvalue);
                                    if (idpstate != SubState.subscribed)
                                    {
                                        result.State = ResultState.Critical;
                                        check = false;
                                        subInfoVal = new ResultValue(ResultState.Critical);
                                        resultString.AppendLine("Error: " + licence + " state is " + idpstate.ToString());
                                    }
                                    else
                                    {
                                        resultString.AppendLine("OK: " + licence + " state is " + idpstate.ToString());
                                    }
                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", idpstate.ToString());
                                    Lextm.SharpSnmpLib.OctetString idpExp = (Lextm.SharpSnmpLib.OctetString)snmp.getSNMPValueRAW(snmpIp, IDP_EXPIRE_DATE, community);
                                    try
                                    {
                                        DateTime idpExpirydate = getDateTimefromSNMPHex(idpExp);
                                        if ((idpExpirydate - DateTime.Now).TotalDays < expiryInDays)
                                        {
                                            result.State = ResultState.Critical;
                                            subInfoVal.addValue("dateState", ResultState.Critical);
                                            check = false;
                                            resultString.AppendLine("----Error: expiry Date is " + idpExpirydate.ToString());
                                        }
                                        else
                                        {
                                            resultString.AppendLine("----OK: expiry Date is " + idpExpirydate.ToString());
                                            subInfoVal.addValue("dateState", ResultState.Ok);
                                        }
                                        subInfoVal.addValue("exDate", idpExpirydate.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Debug("(Not critical) Could not parse " + idpExp.ToString(), ex);
                                        subInfoVal.addValue("dateState", ResultState.Unknown);
                                        subInfoVal.addValue("exDate", "N/A");
                                    }
                                    break;

                                // Handles "Webcat Licence" from the default list, and also every
                                // unrecognised or empty name from a caller's list, all against the
                                // Webcat identifiers.
                                default:
                                    log4.Debug("in license webcat");
                                    lastvalue = snmp.getSNMPValue(snmpIp, WEBCAT_SUB_STATUS, community);
                                    SubState webcatstate = (SubState)int.Parse(lastvalue);
                                    if (webcatstate != SubState.subscribed)
                                    {
                                        result.State = ResultState.Critical;
                                        check = false;
                                        subInfoVal = new ResultValue(ResultState.Critical);
                                        resultString.AppendLine("Error: " + licence + " state is " + webcatstate.ToString());
                                    }
                                    else
                                    {
                                        resultString.AppendLine("OK: " + licence + " state is " + webcatstate.ToString());
                                    }
                                    subInfoVal.addValue("licence", licence);
                                    subInfoVal.addValue("liState", webcatstate.ToString());

                                    Lextm.SharpSnmpLib.OctetString webcatExp = (Lextm.SharpSnmpLib.OctetString)snmp.getSNMPValueRAW(snmpIp, WEBCAT_EXPIRE_DATE, community);
                                    try
                                    {
                                        DateTime webcatExpirydate = getDateTimefromSNMPHex(webcatExp);
                                        if ((webcatExpirydate - DateTime.Now).TotalDays < expiryInDays)
                                        {
                                            result.State = ResultState.Critical;
                                            check = false;
                                            subInfoVal.addValue("dateState", ResultState.Critical);
                                            resultString.AppendLine("----Error: expiry Date is " + webcatExpirydate.ToString());
                                        }
                                        else
                                        {
                                            resultString.AppendLine("----OK: expiry Date is " + webcatExpirydate.ToString());
                                            subInfoVal.addValue("dateState", ResultState.Ok);
                                        }
                                        subInfoVal.addValue("exDate", webcatExpirydate.ToString());
                                    }
                                    catch (Exception ex)
                                    {
                                        log4.Debug("(Not critical) Could not parse " + webcatExp.ToString(), ex);
                                        subInfoVal.addValue("dateState", ResultState.Unknown);
                                        subInfoVal.addValue("exDate", "N/A");
                                    }
                                    break;
                            }

                            // Each licence gets a "summaryState" from check. Only passing licences
                            // add to counter, which is then compared with the number of entries
                            // below.
                            if (check)
                            {
                                counter++;
                                subInfoVal.addValue("summaryState", ResultState.Ok);
                            }
                            else
                            {
                                subInfoVal.addValue("summaryState", ResultState.Critical);
                                result.State = ResultState.Critical;
                            }

                            licInfoVal.Add(subInfoVal);
                        }

                        // The combined licence entry is Critical if any checked licence failed. In
                        // that case result.State was already raised inside the loop, so it is not
                        // set again here.
                        if (licInfoVal.Count > 0)
                        {
                            ResultValue licOOVal = null;
                            if (licInfoVal.Count == counter)
                                licOOVal = new ResultValue(ResultState.Ok);
                            else
                                licOOVal = new ResultValue(ResultState.Critical);
                            licInfoVal.ForEach(items => { licOOVal.addValue("items", items); });
                            result.addValue("liInfo", licOOVal);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Reached on any failure not handled per licence. Entries collected before
                        // the failure are dropped along with the loop.
                        log4.Error("Error while getting licence information: " + ex);
                        resultString.AppendLine("Error while getting licence information");
                        result.State = ResultState.Critical;
                        result.addValue("licErr", new ResultValue(ResultState.Critical));
                    }


                }
                catch (Exception ex)
                {
                    // Catches anything the section-level handlers let through. The last raw SNMP
                    // value is logged at error level, and the exception itself at debug level.
                    log4.Error("last snmp value: " + lastvalue);
                    log4.Debug("unknown Error has occured. " + ex);
                    resultString.AppendLine("An unknown error occured during the execution of our Cyberoam check!");

                    result.State = ResultState.Critical;
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));

                }

            }

            // The report text is assigned on every path, including init failure and the skipped
            // detail checks, and the same Result the caller passed in is returned.
            result.Message = resultString.ToString();
            return result;
        }

        /// <summary>
        /// Decodes a date from an SNMP octet string: two bytes of year, most significant first,
        /// then one byte each for month and day, and optionally hour, minute and second. An empty
        /// string gives DateTime.MinValue. Any decoding error is logged with the raw value and
        /// rethrown, and the licence code turns it into an Unknown date.
        /// </summary>
        private DateTime getDateTimefromSNMPHex(Lextm.SharpSnmpLib.OctetString hex)
        {
            // Returned unchanged when the octet string has no text.
            DateTime datetime = DateTime.MinValue;
            if (!(String.IsNullOrEmpty(hex.ToString())))
            {
                try
                {
                    int hours = 0, minutes = 0, seconds = 0;
                    string hexstring = hex.ToHexString();
                    // Removes any "0x" prefix so that only hex digit pairs remain before parsing.
                    if (hexstring.Contains("0x"))
                    {
                        hexstring = hexstring.Replace("0x", "");
                    }
                    // A string of digits with no spaces is split into pairs, for example
                    // "01020304" becomes "01 02 03 04". Strings that already contain spaces are
                    // left as they are.
                    if (!hexstring.Contains(" "))
                    {
                        hexstring = System.Text.RegularExpressions.Regex.Replace(hexstring, "(.{2})", "$1 ").Trim();
                    }
                    // Each pair is parsed as one hexadecimal byte. An odd or non-hex fragment
                    // makes byte.Parse throw, which the catch below logs and rethrows.
                    byte[] bevals = (from s in hexstring.Split(' ') select byte.Parse(s, System.Globalization.NumberStyles.HexNumber)).ToArray();


                    // The year spans two bytes. For example, 0x01 and 0x02 give 1 * 256 + 2 = 258.
                    int year = bevals[0] * 256 + bevals[1];
                    int month = bevals[2];
                    int day = bevals[3];
                    // Time fields are read only when more than four bytes are present, and they
                    // need at least seven. Otherwise the time is midnight. Values out of range for
                    // DateTime throw at the constructor.
                    if (bevals.Length > 4)
                    {
                        hours = bevals[4];
                        minutes = bevals[5];
                        seconds = bevals[6];
                    }
                    datetime = new DateTime(year, month, day, hours, minutes, seconds);
                }
                catch (Exception ex)
                {
                    // The raw value is logged between bars so that leading or trailing spaces
                    // show. The exception is then passed on to the caller's per-licence catch.
                    log4.Error("Cyberoam, DateTimeToHex caused by: |" + hex.ToString() + "|");
                    throw ex;
                }
            }
            return datetime;
        }

        /// <summary>
        /// Reads usage as a percentage and capacity for one of "ram", "disk" or "swap". It records
        /// both in the measurements and in perfInfoVal, and appends an OK or Error line to the
        /// shared report. It can clear isAllOk but never sets it back to true. SNMP or parse errors
        /// propagate to the caller's performance catch.
        /// </summary>
        private void performanceData(string name, SNMP snmp, System.Net.IPAddress ipAddress, string community, StringBuilder oldMessage, Result result, int usageLimit, ResultValue perfInfoVal, ref bool isAllOk)
        {
            // An unknown name leaves both values at -1 with no SNMP query, and they are still
            // recorded under that name.
            double usage = -1;
            double capacity = -1;
            switch (name)
            {
                case "ram":
                    usage = double.Parse(snmp.getSNMPValue(ipAddress, RAM_USAGE, community));
                    capacity = double.Parse(snmp.getSNMPValue(ipAddress, RAM_CAPACITY, community));
                    break;

                case "disk":
                    usage = double.Parse(snmp.getSNMPValue(ipAddress, DISK_USAGE, community));
                    capacity = double.Parse(snmp.getSNMPValue(ipAddress, DISK_CAPACITY, community));
                    break;

                case "swap":
                    usage = double.Parse(snmp.getSNMPValue(ipAddress, SWAP_USAGE, community));
                    capacity = double.Parse(snmp.getSNMPValue(ipAddress, SWAP_CAPACITY, community));
                    break;

                default: break;
            }

            // Measurement keys look like "ram Usage" (with a space), while perfInfoVal keys look
            // like "ramUsage", "ramUsageMB", "ramstate" and "ramcap".
            result.MeasurementValues.setValue(name + " Usage", usage);
            perfInfoVal.addValue(name + "Usage", usage);

            // The used amount is derived from the percentage and the capacity, rounded to one
            // decimal. For example, 40 percent of 2048 gives 819.2, shown as "819.2MB / 2048 MB".
            double usageInMB = (usage / 100) * capacity;
            usageInMB = Math.Round(usageInMB, 1);
            perfInfoVal.addValue(name + "UsageMB", usageInMB.ToString());
            // Same inclusive threshold as for CPU: a usage equal to usageLimit is already
            // Critical.
            if (usage >= usageLimit)
            {
                result.State = ResultState.Critical;
                oldMessage.AppendLine("Error: " + name.ToUpper() + " usage is " + usage + "% ( " + usageInMB.ToString() + "MB / " + capacity + " MB)");
                perfInfoVal.addValue(name + "state", ResultState.Critical);
                // Tells the caller to record a Critical performance summary. The flag is only ever
                // cleared here.
                isAllOk = false;
            }
            else
            {
                oldMessage.AppendLine("OK: " + name.ToUpper() + " usage is " + usage + "% ( " + usageInMB.ToString() + "MB / " + capacity + " MB)");
                perfInfoVal.addValue(name + "state", ResultState.Ok);
            }

            perfInfoVal.addValue(name + "cap", capacity.ToString());
        }

        /// <summary>
        /// Reads every service's state over SNMP into a new map keyed by display name, casting each
        /// integer reply to State. Any failure stops the sequence and is logged at debug level
        /// only. The caller then gets the services read so far, so later names are simply missing
        /// rather than marked failed.
        /// </summary>
        public Dictionary<string, State> getServices(string ipAddress, string community)
        {
            Dictionary<string, State> services = new Dictionary<string, State>();
            // Unlike the main check, this method builds its own SNMP helper with a different
            // constructor argument and passes the address as the original string.
            SNMP snmp = new SNMP(2);
            try
            {
                //services
                services.Add("POP3", (State)int.Parse(snmp.getSNMPValue(ipAddress, POP3_SERVICE, community)));
                services.Add("IMAP", (State)int.Parse(snmp.getSNMPValue(ipAddress, IMAP4_SERVICE, community)));
                services.Add("SMTP", (State)int.Parse(snmp.getSNMPValue(ipAddress, SMTP_SERVICE, community)));
                services.Add("FTP", (State)int.Parse(snmp.getSNMPValue(ipAddress, FTP_SERVICE, community)));
                services.Add("HTTP", (State)int.Parse(snmp.getSNMPValue(ipAddress, HTTP_SERVICE, community)));
                services.Add("AntiVirus", (State)int.Parse(snmp.getSNMPValue(ipAddress, AV_SERVICE, community)));
                services.Add("AntiSpam", (State)int.Parse(snmp.getSNMPValue(ipAddress, AS_SERVICE, community)));
                services.Add("DNS", (State)int.Parse(snmp.getSNMPValue(ipAddress, DNS_SERVICE, community)));
                services.Add("HA", (State)int.Parse(snmp.getSNMPValue(ipAddress, HA_SERVICE, community)));
                services.Add("IDP", (State)int.Parse(snmp.getSNMPValue(ipAddress, IDP_SERVICE, community)));
                services.Add("Apache", (State)int.Parse(snmp.getSNMPValue(ipAddress, APACHE_SERVICE, community)));
                services.Add("NTP", (State)int.Parse(snmp.getSNMPValue(ipAddress, NTP_SERVICE, community)));
                services.Add("Tomcat", (State)int.Parse(snmp.getSNMPValue(ipAddress, TOMCAT_SERVICE, community)));
                services.Add("SSL VPN", (State)int.Parse(snmp.getSNMPValue(ipAddress, SSLVPN_SERVICE, community)));
                services.Add("Database", (State)int.Parse(snmp.getSNMPValue(ipAddress, DATABASE_SERVICE, community)));
                services.Add("Network", (State)int.Parse(snmp.getSNMPValue(ipAddress, NETWORK_SERVICE, community)));
                services.Add("Garner", (State)int.Parse(snmp.getSNMPValue(ipAddress, GARNER_SERVICE, community)));
                services.Add("D-Routing", (State)int.Parse(snmp.getSNMPValue(ipAddress, DROUTING_SERVICE, community)));
                services.Add("SSHD", (State)int.Parse(snmp.getSNMPValue(ipAddress, SSHD_SERVICE, community)));
                services.Add("DGD", (State)int.Parse(snmp.getSNMPValue(ipAddress, DGD_SERVICE, community)));
            }
            catch (Exception ex)
            {
                // Swallowed so that a partial map is still returned. The caller's service section
                // therefore cannot tell a missing service from an unselected one.
                log4.Debug("Cyberoam, getServices failed", ex);
            }
            return services;
        }

        /// <summary>
        /// Returns a new list on each call, so callers may change it freely. The first five names
        /// must match the case labels in getCyberoamData exactly. "Webcat Licence" relies on
        /// reaching the default branch.
        /// </summary>
        public List<string> getLicencesList()
        {
            List<string> licences = new List<string>() {
                    "Application Licence",
                    "Support Licence",
                    "AntiVirus Licence",
                    "AntiSpam Licence",
                    "IDP Licence",
                    "Webcat Licence"
            };
            return licences;
        }
    }
}
