/*
 * Checks the health of a DrayTek router over SNMP and reports it both as readable text and as a
 * structured Result. The agent's execute reads the ip, community and maxUsage parameters and
 * passes them to getDraytekRouterHealth. That method pings the device, probes SNMP, retries each
 * once after a pause, and then has DraytekHelper.getSystemInformation read scalar OIDs and two
 * ADSL tables into a SysInfo holding ADSLConnection rows. The health method compares memory usage
 * against the limit and checks that every ADSL line is in SHOWTIME, marking the shared Result as
 * Failed on any problem. getConfigurations offers one configuration for each SNMP discovery result
 * whose data mentions DrayTek.
 */
using Lextm.SharpSnmpLib;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.DraytekRouterStatusAgent
{
    #region enums
    /// <summary>
    /// Names for the numeric ADSL line status read from the state table; getSystemInformation turns
    /// a number into one of these names with an enum cast.
    /// </summary>
    public enum RouterStatus
    {
        /// <summary>
        /// getSystemInformation never reports this name, because it maps status 0 to the text
        /// SHOWTIME before any cast.
        /// </summary>
        noDefect = 0,
        lossOfFraming = 1,
        lossOfSignal = 2,
        lossOfPower = 3,
        lossOfSignalQuality = 4
    }
    #endregion

    /// <summary>
    /// The Draytek helper class
    /// </summary>
    public class DraytekHelper
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DraytekRouterStatusAgent));

        #region snmp OIDs
        /// <summary>
        /// Router Model
        /// </summary>
        private const string DT_ROUTERMODEL = ".1.3.6.1.4.1.7367.3.1.0";
        /// <summary>
        /// Router Revision
        /// </summary>
        private const string DT_ROUTERREVISION = ".1.3.6.1.4.1.7367.3.2.0";
        /// <summary>
        /// Firmware Buildday
        /// </summary>
        private const string DR_FWBUILDDATE = ".1.3.6.1.4.1.7367.3.3.0";
        /// <summary>
        /// DSL Version
        /// </summary>
        private const string DT_DSLVERSION = ".1.3.6.1.4.1.7367.3.4.0";
        /// <summary>
        /// Memory Usage
        /// </summary>
        private const string DT_MEMORYUSAGE = ".1.3.6.1.4.1.7367.3.7.0";
        /// <summary>
        /// LAN Mac Address
        /// </summary>
        private const string DT_LANMAC = ".1.3.6.1.4.1.7367.3.8.0";

        /// <summary>
        /// ADSL Atur Line Table
        /// </summary>
        private const string ADSL_ATUR_LINETABLE = ".1.3.6.1.2.1.10.94.1.1.1";
        /// <summary>
        /// Table Index: ADSL Atur Conf Profile
        /// </summary>
        private const int ADSL_ATUR_LINETABLE_CONFPROFILE = 4;

        /// <summary>
        /// ADSL Atur State Table
        /// </summary>
        private const string ADSL_ATUR_STATETABLE = ".1.3.6.1.2.1.10.94.1.1.3";
        /// <summary>
        /// Table Index: ADSL Atur Status
        /// </summary>
        private const int ADSL_ATUR_STATETABLE_STATUS = 6;



        /// <summary>
        /// SysUpTime
        /// </summary>
        private const string SNMP_UPTIME = ".1.3.6.1.2.1.1.3.0";

        /// <summary>
        /// ADSL No of connected Tunnels
        /// </summary>
        private const string ADSL_CONNECTEDTUNNELS = "1.3.6.1.4.1.7367.2.1.1";
        /// <summary>
        /// ADSL Tunnel idx
        /// </summary>
        private const string ADSL_CONNECTEDTUNNELIDX = "1.3.6.1.4.1.7367.2.1.2";
        /// <summary>
        /// ADSL VPN Profile Name
        /// </summary>
        private const string ADSL_CONNECTEDVPNPROFILENAME = "1.3.6.1.4.1.7367.2.1.3";
        /// <summary>
        /// ADSL VPN Profile Type
        /// </summary>
        private const string ADSL_CONNECTEDVPNTYPE = "1.3.6.1.4.1.7367.2.1.4";
        /// <summary>
        /// ADSL VPN Client IP
        /// </summary>
        private const string ADSL_CONNECTEDVPNCLIENTIP = "1.3.6.1.4.1.7367.2.1.5";
        /// <summary>
        /// ADSL VPN WAN Interface
        /// </summary>
        private const string ADSL_CONNECTEDVPNWANINTFACE = "1.3.6.1.4.1.7367.2.1.6";
        /// <summary>
        /// ADSL VPN Remote Subnet
        /// </summary>
        private const string ADSL_CONNECTEDVPNREMOTESUBNET = "1.3.6.1.4.1.7367.2.1.7";
        /// <summary>
        /// ADSL VPN Tx Packets
        /// </summary>
        private const string ADSL_CONNECTEDVPNTXPKTS = "1.3.6.1.4.1.7367.2.1.8";
        /// <summary>
        /// ADSL VPN Rx Packets
        /// </summary>
        private const string ADSL_CONNECTEDVPNRXPKTS = "1.3.6.1.4.1.7367.2.1.9";
        /// <summary>
        /// ADSL VPN Tx Rate
        /// </summary>
        private const string ADSL_CONNECTEDVPNTXRATE = "1.3.6.1.4.1.7367.2.1.10";
        /// <summary>
        /// ADSL VPN Rx Rate
        /// </summary>
        private const string ADSL_CONNECTEDVPNRXRATE = "1.3.6.1.4.1.7367.2.1.11";
        /// <summary>
        /// ADSL VPN Uptime
        /// </summary>
        private const string ADSL_CONNECTEDVPNUPTIME = "1.3.6.1.4.1.7367.2.1.12";
        /// <summary>
        /// ADSL VPN Action Drop
        /// </summary>
        private const string ADSL_CONNECTEDVPNACTIONDROP = "1.3.6.1.4.1.7367.2.1.13";
        #endregion

        /// <summary>
        /// Get System Information
        /// </summary>
        public SysInfo getSystemInformation(SNMP snmp, SNMPSettings sett)
        {
            // Holds the ADSL rows across both table reads; the state-table loop updates or extends
            // the rows that the line-table loop creates.
            List<ADSLConnection> adslData = new List<ADSLConnection>();
            SysInfo info = new SysInfo();
            // Receives the parsed status of each state-table row; it is only meaningful when
            // TryParse succeeds.
            int currStatus = 0;

            // Any exception below stops the filling, is logged at debug level, and still returns
            // info as filled so far. If the failure comes before AdslAturData is assigned, that
            // list stays null, the ADSL loop in getDraytekRouterHealth then throws, and the report
            // shows no system information.
            try
            {
                info.RouterModel = snmp.getSNMPValue(sett.Address, DT_ROUTERMODEL, sett.Community);
                info.RouterRevision = snmp.getSNMPValue(sett.Address, DT_ROUTERREVISION, sett.Community);
                info.FwBuildDate = snmp.getSNMPValue(sett.Address, DR_FWBUILDDATE, sett.Community);
                info.DslVersion = snmp.getSNMPValue(sett.Address, DT_DSLVERSION, sett.Community);
                try
                {
                    // The uptime value's text must parse as a TimeSpan; any parse or SNMP failure
                    // is caught here so the remaining reads still run.
                    TimeSpan d2 = TimeSpan.Parse(snmp.getSNMPValue(sett.Address, SNMP_UPTIME, sett.Community).ToString());
                    if (d2 != TimeSpan.MinValue)
                    {
                        info.UpTime = this.formatTimeSpan(d2);
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("DraytekHelper, getSystemInformation uptime", ex);
                    // Marks the uptime as unreadable without aborting the other reads.
                    info.UpTime = "-1";
                }
                // Int32.Parse throws on non-numeric text, which skips the MAC and both tables
                // through the outer catch.
                info.MemoryUsage = Int32.Parse(snmp.getSNMPValue(sett.Address, DT_MEMORYUSAGE, sett.Community));
                try
                {
                    // A value that cannot be normalised makes ConvertMacAddress return null rather
                    // than throw, so the fallback below runs only when the conversion or this read
                    // throws.
                    info.LanMac = this.ConvertMacAddress(snmp.getSNMPValue(sett.Address, DT_LANMAC, sett.Community));
                }
                catch
                {
                    info.LanMac = snmp.getSNMPValue(sett.Address, DT_LANMAC, sett.Community);
                }

                Variable[,] oidValues = null;
                // Each row of the returned array is one table row and each column one table
                // column, indexed from zero.
                oidValues = snmp.getSNMPTable(sett.Address, ADSL_ATUR_LINETABLE, sett.Community);
                int rows = oidValues.GetLength(0);
                for (int r = 0; r < rows; r++)
                {
                    ADSLConnection adslConnection = new ADSLConnection();
                    // LineNumber is the row position in the returned array, not the SNMP row
                    // index, and the state table is matched against it the same way.
                    adslConnection.LineNumber = r;
                    // Column index 3 is the fourth column of the row, read as the configuration
                    // profile text.
                    adslConnection.AdslAturConfProfile = oidValues[r, 3].Data.ToString();
                    adslData.Add(adslConnection);
                }

                // State rows are paired with line rows purely by position: row r here updates the
                // connection created from row r of the line table.
                oidValues = snmp.getSNMPTable(sett.Address, ADSL_ATUR_STATETABLE, sett.Community);
                rows = oidValues.GetLength(0);
                for (int r = 0; r < rows; r++)
                {
                    bool exists = false;
                    string adslState = string.Empty;
                    // Column index 5 is the sixth column. Non-numeric text is kept as the state as
                    // it stands; for example 0 becomes SHOWTIME, 2 becomes lossOfSignal, and an
                    // undefined value such as 7 becomes the text 7, because an enum cast of an
                    // undefined value prints its number.
                    if (!Int32.TryParse(oidValues[r, 5].Data.ToString(), out currStatus))
                    {
                        adslState = oidValues[r, 5].Data.ToString();
                    }
                    else
                    {
                        if (currStatus == 0)
                        {
                            adslState = "SHOWTIME";
                        }
                        else
                        {
                            adslState = ((RouterStatus)currStatus).ToString();
                        }
                    }

                    // Scans every collected row; at most one row has a given LineNumber, so at
                    // most one is updated.
                    foreach (var item in adslData)
                    {
                        if (item.LineNumber == r)
                        {
                            item.AdslAturCurrStatus = adslState;
                            exists = true;
                        }
                    }
                    // When the state table has more rows than the line table, the extra rows
                    // become connections with a status but an empty profile. When it has fewer,
                    // the unmatched connections keep an empty status, which later counts as not
                    // online.
                    if (!exists)
                    {
                        ADSLConnection adslConnection = new ADSLConnection();
                        adslConnection.LineNumber = r;
                        adslConnection.AdslAturCurrStatus = adslState;
                        adslData.Add(adslConnection);
                    }
                }
                // Assigned only after both table reads succeed; before that the property keeps its
                // null default.
                info.AdslAturData = adslData;
            }
            catch (Exception ex)
            {
                log4.Debug("System OID parsing", ex);
            }
            return info;
        }

        /// <summary>
        /// Normalises a MAC address to upper-case, colon-separated hex pairs, or returns null when
        /// the input is null, empty, or does not contain exactly 12 hex digits after cleaning.
        /// </summary>
        public string ConvertMacAddress(String macAddress)
        {
            if (String.IsNullOrEmpty(macAddress))
            {
                return null;
            }
            // Splitting on every non-hex character and joining the pieces removes all separators,
            // so 00-1d-aa-12-34-56 becomes 001daa123456.
            macAddress = String.Concat(System.Text.RegularExpressions.Regex.Split(macAddress, @"[^a-fA-F0-9]"));
            if (macAddress.Length != 12)
            {
                return null;
            }

            StringBuilder macBuilder = new StringBuilder();
            // Walks the 12 digits two at a time and adds a colon after every pair except the last,
            // so 001daa123456 becomes 00:1d:aa:12:34:56 before upper-casing.
            for (int i = 0; i < macAddress.Length; i += 2)
            {
                macBuilder.Append(macAddress.Substring(i, 2));
                if (i != macAddress.Length - 2)
                {
                    macBuilder.Append(':');
                }
            }

            return macBuilder.ToString().ToUpper();
        }

        /// <summary>
        /// Converts uptime text to whole days, returning -1 when neither format below can be read.
        /// </summary>
        public int ConvertUpTime(String upTime)
        {
            int TimeStampVal = -1;
            try
            {
                string pattern = @"\(([^)]*)\)";    // will match (anything)
                // Takes the text inside the first pair of parentheses as a count of seconds, so
                // "(172800)" gives 172800 seconds, which is 2 days. With no parentheses the group
                // is empty, Int32.Parse throws, and the result stays -1.
                TimeStampVal = TimeSpan.FromSeconds(Int32.Parse(System.Text.RegularExpressions.Regex.Match(upTime, pattern).Groups[1].Value)).Days;
            }
            catch
            {
                TimeStampVal = -1;
            }

            // The second format is tried only when the first failed.
            if (TimeStampVal == -1)
            {
                try
                {
                    // Takes the digits before the first dot as days, so 3.04:05:06 gives 3. Text
                    // without a dot makes IndexOf return -1, Substring throws, and the result is
                    // -1.
                    TimeStampVal = Int32.Parse(upTime.Substring(0, upTime.IndexOf(".")));
                }
                catch
                {
                    TimeStampVal = -1;
                }
            }
            return TimeStampVal;
        }

        /// <summary>
        /// Produces the uptime text stored in SysInfo, dropping seconds; for example 3.04:05:06
        /// becomes "3 days, 4 hours, 5 minutes".
        /// </summary>
        private string formatTimeSpan(TimeSpan timeSpan)
        {
            int days = timeSpan.Days;
            int hours = timeSpan.Hours;
            int minutes = timeSpan.Minutes;

            return $"{days} days, {hours} hours, {minutes} minutes";
        }
    }

    /// <summary>
    /// The system information object
    /// </summary>
    public class SysInfo
    {
        private string routerModel = string.Empty;
        private string routerRevision = string.Empty;
        private string fwBuildDate = string.Empty;
        private string dslVersion = string.Empty;
        private string upTime = string.Empty;
        /// <summary>
        /// Stays 0 when the memory read fails, and 0 passes any non-negative RAM limit in the
        /// health check.
        /// </summary>
        private int memoryUsage = 0;
        private string lanMac = string.Empty;
        /// <summary>
        /// Null until getSystemInformation finishes both ADSL table reads.
        /// </summary>
        private List<ADSLConnection> adslAturData = null;
        private string adslAturCurrStatus = string.Empty;

        public string RouterModel { get => routerModel; set => routerModel = value; }
        public string RouterRevision { get => routerRevision; set => routerRevision = value; }
        public string FwBuildDate { get => fwBuildDate; set => fwBuildDate = value; }
        public string DslVersion { get => dslVersion; set => dslVersion = value; }
        public string UpTime { get => upTime; set => upTime = value; }
        public int MemoryUsage { get => memoryUsage; set => memoryUsage = value; }
        public string LanMac { get => lanMac; set => lanMac = value; }
        public List<ADSLConnection> AdslAturData { get => adslAturData; set => adslAturData = value; }
    }

    /// <summary>
    /// The adsl device neighbour object
    /// </summary>
    public class ADSLConnection
    {
        /// <summary>
        /// Zero-based row position; the report adds 1 to show it to the user.
        /// </summary>
        private int lineNumber;
        private string adslAturConfProfile = string.Empty;
        /// <summary>
        /// Stays empty for a line without a matching state row, and empty is treated as a failed
        /// line because only SHOWTIME counts as online.
        /// </summary>
        private string adslAturCurrStatus = string.Empty;

        public int LineNumber { get => lineNumber; set => lineNumber = value; }
        public string AdslAturConfProfile { get => adslAturConfProfile; set => adslAturConfProfile = value; }
        public string AdslAturCurrStatus { get => adslAturCurrStatus; set => adslAturCurrStatus = value; }
    }

    /// <summary>
    /// The Draytek router status functions
    /// </summary>
    public class DraytekRouterStatusFuncs
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DraytekRouterStatusFuncs));
        /// <summary>
        /// check the draytek router status
        /// </summary>
        public Result getDraytekRouterHealth(string ip, string community, double maxRAM, Result result)
        {
            // Collects the human-readable report, which replaces result.Message when the method
            // returns.
            StringBuilder retVal = new StringBuilder();
            retVal.AppendLine("Draytek Router Status Overview");
            retVal.AppendLine("-----------------------------------------------------");
            IPAddress addr = null;
            SNMP snmp = new SNMP(int.Parse("2"));
            snmp.Timeout = 25000;

            // Set before any check so the percent measurement container exists even when the
            // checks fail early.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

            try
            {
                // Resolves the host name once; the same address is used for the ping and later for
                // the SNMP settings.
                addr = SNMP.getIPFromHostName(ip);
                // A single failed ping is retried after 10 seconds, and only a second failure
                // marks the device offline.
                if (!snmp.isDeviceOnline(addr))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(addr))
                    {
                        retVal.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Failed));
                        result.State = ResultState.Failed;
                    }
                }

                // The SNMP probe and everything after it run only while the incoming result's
                // state is still Ok, so an earlier failure skips them all.
                if (result.State == ResultState.Ok)
                {
                    // Uses the raw ip and community rather than the resolved address, and gets the
                    // same one-retry-after-10-seconds treatment as the ping.
                    if (!snmp.isPossible(ip, community))
                    {
                        System.Threading.Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            retVal.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Failed));
                            result.State = ResultState.Failed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Draytek Router Status, init funcs", ex);
                result.State = ResultState.Failed;
                result.Message = "An unknown error occured during the initialisation of our Draytek Router Status";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }

            // Data gathering needs both probes to have passed and the setup to have run without
            // exceptions.
            if (result.State == ResultState.Ok)
            {
                try
                {
                    SNMPSettings sett = new SNMPSettings();
                    // Version 2 matches the version passed to the SNMP object above.
                    sett.SetParameters(addr, 2, community);

                    DraytekHelper draytek = new DraytekHelper();
                    try
                    {
                        ResultValue sysInfoRes = new ResultValue(ResultState.Ok);
                        // Never throws for SNMP read errors, because the helper catches them
                        // itself; a partly filled SysInfo can arrive here.
                        SysInfo sysInfo = draytek.getSystemInformation(snmp, sett);
                        bool coreError = false;
                        retVal.AppendLine("System Overview");
                        retVal.AppendLine("---------------------------------------");

                        // The comparison is strict, so with maxRAM 90 a usage of 90 passes and 91
                        // fails. This is the only check that sets coreError.
                        if (sysInfo.MemoryUsage > maxRAM)
                        {
                            coreError = true;
                            sysInfoRes.addValue("ramState", ResultState.Failed);
                            retVal.AppendLine("---ERROR: RAM usage is " + sysInfo.MemoryUsage + "%");
                        }
                        else
                        {
                            sysInfoRes.addValue("ramState", ResultState.Ok);
                            retVal.AppendLine("---OK: RAM usage is " + sysInfo.MemoryUsage + "%");
                        }
                        // Records the usage as a percent measurement whatever the outcome of the
                        // check.
                        result.MeasurementValues.setValue("RAM usage", sysInfo.MemoryUsage);
                        sysInfoRes.addValue("ramStateStr", sysInfo.MemoryUsage);

                        sysInfoRes.addValue("deviceModel", sysInfo.RouterModel);
                        sysInfoRes.addValue("deviceVersion", sysInfo.RouterRevision);
                        sysInfoRes.addValue("version", sysInfo.DslVersion);
                        try
                        {
                            // The build date must match this exact layout, with CST matched as
                            // literal text; any other layout or time zone falls to the catch,
                            // which keeps the raw string.
                            DateTime dt = DateTime.ParseExact(
                                sysInfo.FwBuildDate, 
                                "ddd MMM dd HH:mm:ss CST yyyy", 
                                CultureInfo.InvariantCulture
                            );

                            sysInfoRes.addValue("firmWareDate", dt);
                            retVal.AppendLine("---INFO: Device is " + sysInfo.RouterModel + " ( " + sysInfo.RouterRevision + " ) with FwVersion " + dt.ToString());
                        }
                        catch
                        {
                            sysInfoRes.addValue("firmWareDate", sysInfo.FwBuildDate);
                            retVal.AppendLine("---INFO: Device is " + sysInfo.RouterModel + " ( " + sysInfo.RouterRevision + " ) with FwVersion " + sysInfo.FwBuildDate);
                        }
                        sysInfoRes.addValue("macAdrress", sysInfo.LanMac);
                        sysInfoRes.addValue("upTime", sysInfo.UpTime);
                        // Only the RAM result decides the system summary; the ADSL results below
                        // can fail the overall result independently.
                        if (coreError)
                        {
                            result.State = ResultState.Failed;
                            sysInfoRes.addValue("summaryState", ResultState.Failed);
                        }
                        else
                        {
                            sysInfoRes.addValue("summaryState", ResultState.Ok);
                        }

                        result.addValue("sysInfo", sysInfoRes);

                        retVal.AppendLine("ADSL Overview");
                        retVal.AppendLine("---------------------------------------");
                        List<ResultValue> itemResults = new List<ResultValue>();
                        int adslOnlineCnt = 0;
                        // Each line becomes an Info-level item carrying its own Ok or Failed
                        // state; a null AdslAturData makes this loop throw into the catch below.
                        foreach (var adslDevice in sysInfo.AdslAturData)
                        {
                            ResultValue oneNeighbourResult = new ResultValue(ResultState.Info);
                            oneNeighbourResult.addValue("adslLine", adslDevice.LineNumber + 1);
                            oneNeighbourResult.addValue("confProfile", adslDevice.AdslAturConfProfile);

                            //0 - No problems have been detected with the line; 
                            //1 - No loss of linkage (PHY/DS received) from far end of the line; 
                            //2 - No signal (PHY/DS) received from far end on the line; 
                            //3 - No power on the line; 
                            //4 - No signal quality on the line
                            if(adslDevice.AdslAturCurrStatus == "SHOWTIME")
                            {
                                adslOnlineCnt++;
                                oneNeighbourResult.addValue("adslState", ResultState.Ok);
                                oneNeighbourResult.addValue("adslStateStr", "OK");
                                retVal.AppendLine("---OK: ADSL State is " + adslDevice.AdslAturCurrStatus);
                            }
                            else
                            {
                                // Any line that is not in SHOWTIME fails the whole check,
                                // including lines whose status is empty or unreadable.
                                result.State = ResultState.Failed;
                                oneNeighbourResult.addValue("adslState", ResultState.Failed);
                                oneNeighbourResult.addValue("adslStateStr", adslDevice.AdslAturCurrStatus);
                                retVal.AppendLine("---ERROR: ADSL State is "+ adslDevice.AdslAturCurrStatus);
                            }
                            itemResults.Add(oneNeighbourResult);
                        }

                        // With no ADSL rows at all, no adslInfo entry is added and the ADSL
                        // section cannot fail the check.
                        if (itemResults.Count > 0)
                        {
                            ResultValue adslOVVal = null;
                            // Fails when any line is not in SHOWTIME; for example, with 2 lines
                            // and 1 in SHOWTIME, succCnt is 1 and the overview is Failed.
                            if (adslOnlineCnt != itemResults.Count)
                            {
                                result.State = ResultState.Failed;
                                adslOVVal = new ResultValue(ResultState.Failed);
                            }
                            else
                            {
                                adslOVVal = new ResultValue(ResultState.Ok);
                            }

                            adslOVVal.addValue("succCnt", adslOnlineCnt);
                                
                            itemResults.ForEach(item =>
                            {
                                adslOVVal.addValue("items", item);
                            });
                            result.addValue("adslInfo", adslOVVal);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches errors while evaluating the gathered data, such as a null ADSL
                        // list.
                        log4.Error("Draytek Router Status showSystemStatus", ex);
                        result.State = ResultState.Failed;
                        retVal.AppendLine("--No system information available");
                        result.addValue("noSysInfo", new ResultValue(ResultState.Failed));
                    }
                }
                catch (Exception ex)
                {
                    // Catches errors from setting up the SNMP settings or the helper.
                    log4.Error("Draytek Router Status functions", ex);
                    result.State = ResultState.Failed;
                    result.addValue("unknownErr", new ResultValue(ResultState.Failed));
                    retVal.AppendLine("--Error: An unknown error has occured during the execution of our Draytek Router Status check!");
                }
            }

            // Always overwrites the message with the collected report, including on the
            // early-failure paths.
            result.Message = retVal.ToString();
            return result;
        }
    }

    /// <summary>
    /// The Draytek router status agent
    /// </summary>
    [global::QuaneVex.DataTypes.Agents.AgentAttribute("DraytekRouterStatusAgent", "AF1A5F3F-355A-4B18-8666-513D5E353512", true, Author = "Jane Doe", Version = "1.0", CreateDate = "04.02.2025", Category = "Network")]
    public class DraytekRouterStatusAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DraytekRouterStatusAgent));
        /// <summary>
        /// funcs
        /// </summary>
        private DraytekRouterStatusFuncs funcs = new DraytekRouterStatusFuncs();

        /// <summary>
        /// Actual agent execution
        /// </summary>
        public override Result execute()
        {
            // The same Result object is passed into getDraytekRouterHealth and returned from it,
            // so the states it sets carry through to the summary.
            Result res = new Result("main", 100, Guid);
            // A missing ip or community returns UnknownParameter at once, without a summary value.
            if (no_arguments())
            {
                res.State = ResultState.UnknownParameter;
                return res;
            }
            try
            {
                string community = "public";
                string ip = string.Empty;
                // The RAM limit in percent used when maxUsage is absent or not a valid integer.
                int maxUsage = 90;

                ip = Parameter["ip"];
                community = Parameter["community"];
                // A non-numeric maxUsage is ignored silently, and the default of 90 stays in
                // effect.
                try
                {
                    if (!isParameterEmpty("maxUsage"))
                    {
                        maxUsage = Int32.Parse(Parameter["maxUsage"]);
                    }
                }
                catch (Exception)
                {
                }

                // Passes the integer limit as the double maxRAM threshold.
                res = funcs.getDraytekRouterHealth(ip, community, maxUsage, res);
            }
            catch (Exception ex)
            {
                log4.Error("Draytek Router Status action", ex);
                res.State = ResultState.Failed;
                res.Message = "--ERROR: An unknown error has occured during the initialisation of our Draytek Router Status check!";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }

            // Mirrors the final state, including any failure set by the catch just above.
            ResultValue summaryVal = new ResultValue(res.State);
            res.addValue("summary", summaryVal);

            return res;
        }

        /// <summary>
        /// Both ip and community must be present for the check to run.
        /// </summary>
        private bool no_arguments()
        {
            return isParameterEmpty("ip") || isParameterEmpty("community");
        }
        /// <summary>
        /// not used
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            // Returns an empty RemoteData whatever information is passed in.
            return new RemoteData();
        }
        /// <summary>
        /// get snmp configs
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            try
            {
                // Any exception during discovery or iteration is swallowed, and the configurations
                // collected so far, possibly none, are returned.
                var discoverResults = SNMPDiscover.getDiscoverResults();
                foreach (var item in discoverResults)
                {
                    // The match is a case-sensitive substring search, so only data containing
                    // DrayTek with this exact casing produces a configuration, one per matching
                    // result.
                    if (item.Value.Data.Contains("DrayTek"))
                    {
                        AgentConfiguration config = new AgentConfiguration(AgentType, "DraytekRouter Status Agent", 30);
                        configs.Add(config);
                    }
                }
            }
            catch (Exception) { }

            return configs;
        }
    }

    /// <summary>
    /// SNMP connection settings
    /// </summary>
    public class SNMPSettings
    {
        private IPAddress address;
        /// <summary>
        /// Defaults to 2, the same version the health check passes in SetParameters.
        /// </summary>
        private int snmpVersion = 2;
        private string community = string.Empty;
        public IPAddress Address { get => address; set => address = value; }
        public int SnmpVersion { get => snmpVersion; set => snmpVersion = value; }
        public string Community { get => community; set => community = value; }
        public SNMPSettings()
        {
        }

        /// <summary>
        /// Sets all three settings together; the health check calls this once before reading the
        /// system information.
        /// </summary>
        public void SetParameters(IPAddress address, int snmpVersion, string community)
        {
            this.Address = address;
            this.SnmpVersion = snmpVersion;
            this.Community = community;
        }
    }

}
