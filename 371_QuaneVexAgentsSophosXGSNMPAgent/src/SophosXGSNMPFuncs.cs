/*
 * Runs an SNMP health check of a Sophos XG firewall and returns it as a Result. It also offers
 * lookups that list the device's services, interfaces, IPsec tunnels, access points and licences.
 * getSophosXGSNMPHealth first checks that the device answers to ping and to SNMP. Only if both
 * pass does it run the system, service, interface, VPN, optional HA, access point and licence
 * checks, in that fixed order, and each check adds to the same Result. Every check appends report
 * lines to the shared oldMessage builder, which the entry method resets at the start and copies
 * into result.Message at the end. The device-list methods return name-to-state dictionaries whose
 * keys have the same forms ("Name", "Name||DisplayName", "Name||MacAdress") that the health check
 * matches its selection strings against.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.SophosXGSNMPAgent
{
    /// <summary>
    /// Keeps the report text of the current health check in the oldMessage field, so one instance
    /// should run only one health check at a time. The device-list methods at the end use only
    /// local objects and never touch that field.
    /// </summary>
    public class SophosXGSNMPFuncs
    {
        /// <summary>
        /// Registered under the SophosXGSNMPAgent type rather than this class, so entries written
        /// here appear under that logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosXGSNMPAgent));
        /// <summary>
        /// Report text that the private check methods append to while a health check runs.
        /// getSophosXGSNMPHealth replaces it with a fresh builder before anything else and turns it
        /// into result.Message at the end, so the check methods only make sense when called from
        /// there.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// The incoming result must have State Success, because both the SNMP probe and the block
        /// of checks run only while the state is still Success. Within this file the state is only
        /// ever set to Error, so any failing step makes the overall state Error. maxRAM and maxDISK
        /// are percentage limits compared with a strict greater-than. An empty service selection
        /// means every known service is checked, while an empty interface, VPN, AP or licence
        /// selection skips that section. The method returns the same Result object it was given.
        /// </summary>
        public Result getSophosXGSNMPHealth(string ip, string community, double maxRAM, double maxDISK, string selectedServicesRAW, string selectedIfcsRAW, string selectedVPNsRAW, string selectedAPSRAW, bool checkHAMode, string selectedLicencesRAW, int minDaysLicense, Result result)
        {
            // Builds a new builder, not Clear, so text from an earlier call on this instance never
            // leaks into this report.
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("Sophos XG Health Overview (via SNMP)");
            this.oldMessage.AppendLine("-----------------------------------------------------");
            IPAddress convIP = null;
            // The SNMP client and timeout set here are shared by every check below; the settings
            // object built later carries the resolved address and community.
            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;
            // Replaces any existing measurement container with a percent-based one;
            // getSystemInformation later stores the RAM and disk percentages in it.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percent);

            // Resolving the host name, pinging and probing SNMP share this try, so a failure in
            // any of them, including name resolution, lands in the catch below with the state set
            // to Error.
            try
            {
                // Check if the IP is valid
                convIP = SNMP.getIPFromHostName(ip);

                // Check Connection
                if (!snmp.isDeviceOnline(convIP))
                {
                    // A device that fails the first ping but passes the second costs 10 seconds
                    // here. The same applies to the SNMP probe below, so a slow but healthy device
                    // can add up to 20 seconds of sleep before the checks start.
                    System.Threading.Thread.Sleep(10000); // Wait 10sec and try again

                    if (!snmp.isDeviceOnline(convIP))
                    {
                        // After two failed pings the state becomes Error, which skips both the
                        // SNMP probe and every check; the report then holds only this line.
                        this.oldMessage.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                    }
                }


                // Check SNMP
                if (result.State == ResultState.Success)
                {

                    // isPossible is given the original ip string and community, not the resolved
                    // convIP that the ping used.
                    if (!snmp.isPossible(ip, community))
                    {
                        System.Threading.Thread.Sleep(10000); // Wait 10sec and try again

                        if (!snmp.isPossible(ip, community))
                        {
                            this.oldMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached, for example, when getIPFromHostName throws. convIP then stays null, but
                // that does no harm because the Error state keeps the block below from running.
                log4.Error("Sophos XG SNMP Health, init funcs", ex);
                result.State = ResultState.Error;
                result.Message = "An unknown error occured during the initialisation of our Sophos XG SNMP Health (via SNMP)";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Each section sits in its own try so that a failing section does not stop the later
            // ones. The check methods also catch their own exceptions, so these outer handlers are
            // a second layer that adds a placeholder value and a report line.
            if (result.State == ResultState.Success) // No Connection error
            {
                try
                {
                    // Built once from the resolved address and shared by every check. The service
                    // and licence checks read sett.Address and sett.Community directly for their
                    // own SNMP GETs.
                    SNMPSettings sett = new SNMPSettings();
                    sett.SetParameters(convIP, 2, community);

                    SophosHelper sophosHelper = new SophosHelper();

                    #region getSystemInformation
                    try
                    {
                        // Each check method returns the same Result it was given, so this
                        // assignment keeps the reference unchanged; the call is made for its side
                        // effects on result and oldMessage.
                        result = this.getSystemInformation(snmp, sett, sophosHelper, maxRAM, maxDISK, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showSystemStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No system information available");
                        result.addValue("noSysInfo", new ResultValue(ResultState.Error));
                    }                    
                    #endregion

                    #region getServiceInformation
                    try
                    {
                        result = this.getServiceInformation(snmp, sett, sophosHelper, selectedServicesRAW, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showServiceStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No services available");
                        result.addValue("noServiceInfo", new ResultValue(ResultState.Error));
                    }
                    #endregion

                    #region getInterfaceInformation
                    try
                    {
                        result = this.getInterfaceInformation(snmp, sett, sophosHelper, selectedIfcsRAW, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showInterfaceStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No Interface available");
                        result.addValue("noIfcInfo", new ResultValue(ResultState.Error));
                    }
                    #endregion
                    
                    #region getVPNInformation
                    try
                    {
                        result = this.getVPNInformation(snmp, sett, sophosHelper, selectedVPNsRAW, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showVPNStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No VPN available");
                        result.addValue("noVPNInfo", new ResultValue(ResultState.Error));
                    }
                    #endregion

                    #region getHAInformation
                    // HA is the only section switched by a flag. The other sections decide whether
                    // to run from their own selection strings.
                    if (checkHAMode)
                    {
                        try
                        {
                            result = this.getHAInformation(snmp, sett, sophosHelper, result);
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Sophos XG SNMP showHAStatus", ex);
                            result.State = ResultState.Error;
                            this.oldMessage.AppendLine("--No HA available");
                            result.addValue("noHAInfo", new ResultValue(ResultState.Error));
                        }
                    }
                    #endregion

                    #region getAPInformation
                    try
                    {
                        result = this.getAPInformation(snmp, sett, sophosHelper, selectedAPSRAW, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showAPStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No AP available");
                        result.addValue("noAPInfo", new ResultValue(ResultState.Error));
                    }
                    #endregion

                    #region getLicenceInformation
                    try
                    {
                        result = this.getLicenceInformation(snmp, sett, sophosHelper, selectedLicencesRAW, minDaysLicense, result);
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Sophos XG SNMP showLicenceStatus", ex);
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("--No licences available");
                        result.addValue("noLicenceInfo", new ResultValue(ResultState.Error));
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    log4.Error("Sophos XG SNMP Health, exec funcs", ex);
                    result.State = ResultState.Error;
                    // This Message is overwritten a few lines below, like every other Message set
                    // in this method.
                    result.Message = "An unknown error occured during the execution of our Securepoint Health (via SNMP)";
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                }
            }
            // Copied last, on every path, so result.Message always holds the collected report
            // text, including the header lines written at the start.
            result.Message = this.oldMessage.ToString();
            return result;
        }

        #region Check Funcs

        /// <summary>
        /// Reads the device's identity and resource usage through SophosHelper and stores them in a
        /// "perfInfo" value in Info state. The result is marked Error when RAM or disk usage is
        /// above its limit. The RAM and disk percentages are also recorded as measurement values.
        /// Unlike the selection-driven checks, this one always reports whenever the connection
        /// checks passed.
        /// </summary>
        private Result getSystemInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, double maxRAM, double maxDisk, Result result)
        {
            try
            {
                this.oldMessage.AppendLine("");
                this.oldMessage.AppendLine("System Overview");
                this.oldMessage.AppendLine("--------------------------------");

                ResultValue perfInfo = new ResultValue(ResultState.Info);
                bool problemFound = false;
                // All system readings come from this one helper call. If it throws, the catch
                // below runs and perfInfo is never added, because perfInfo is attached only at the
                // end of the try.
                SysInfo sysInfo = helper.getSystemInformation(snmp, sett);

                perfInfo.addValue("deviceName", sysInfo.DeviceName);
                perfInfo.addValue("deviceType", sysInfo.DeviceType);
                perfInfo.addValue("version", sysInfo.FwVersion);
                this.oldMessage.AppendLine("---OK: Device is " + sysInfo.DeviceName + " ( " + sysInfo.DeviceType + " ) with FwVersion " + sysInfo.FwVersion);

                //Check RAM
                if (sysInfo.RamInUsePercent > maxRAM)
                {
                    // Reached only when usage is strictly above maxRAM: with maxRAM 80, a reading
                    // of 80 is reported OK and 80.5 is an error.
                    result.State = ResultState.Error;
                    problemFound = true;
                    perfInfo.addValue("ramState", ResultState.Error);
                    this.oldMessage.AppendLine("---ERROR: RAM usage is " + sysInfo.RamInUsePercent.ToString() + "% ( " + sysInfo.RamInUseMB.ToString() + " / " + sysInfo.RamTotalMB.ToString() + " MB )");
                }
                else
                {
                    perfInfo.addValue("ramState", ResultState.Success);
                    this.oldMessage.AppendLine("---OK: RAM usage is " + sysInfo.RamInUsePercent.ToString() + "% ( " + sysInfo.RamInUseMB.ToString() + " / " + sysInfo.RamTotalMB.ToString() + " MB )");
                }

                // The measurement is written whether the limit was broken or not, so RAM usage is
                // always recorded once system information was read.
                result.MeasurementValues.setValue("RAM usage", sysInfo.RamInUsePercent);
                perfInfo.addValue("ramStateStr", sysInfo.RamInUsePercent);
                perfInfo.addValue("ramInUseMB", sysInfo.RamInUseMB);
                perfInfo.addValue("ramTotalMB", sysInfo.RamTotalMB);

                //Check DISK
                if (sysInfo.DiskInUsePercent > maxDisk)
                {
                    // Same strict comparison as for RAM: with maxDisk 90, a reading of 90 is OK
                    // and anything above it is an error.
                    result.State = ResultState.Error;
                    problemFound = true;
                    perfInfo.addValue("diskState", ResultState.Error);
                    this.oldMessage.AppendLine("---ERROR: Disk usage is " + sysInfo.DiskInUsePercent.ToString() + "% ( " + sysInfo.DiskInUseGB.ToString() + " / " + sysInfo.DiskTotalGB.ToString() + " GB )");
                }
                else
                {
                    perfInfo.addValue("diskState", ResultState.Success);
                    this.oldMessage.AppendLine("---OK: Disk usage is " + sysInfo.DiskInUsePercent.ToString() + "% ( " + sysInfo.DiskInUseGB.ToString() + " / " + sysInfo.DiskTotalGB.ToString() + " GB )");
                }

                result.MeasurementValues.setValue("Disk Usage", sysInfo.DiskInUsePercent);
                perfInfo.addValue("diskStateStr", sysInfo.DiskInUsePercent);
                perfInfo.addValue("diskInUseGB", sysInfo.DiskInUseGB);
                perfInfo.addValue("diskTotalGB", sysInfo.DiskTotalGB);

                // summaryState combines both limits: Error if either RAM or disk broke its limit,
                // Success only if both were within them.
                if (problemFound)
                    perfInfo.addValue("summaryState", ResultState.Error);
                else
                    perfInfo.addValue("summaryState", ResultState.Success);

                result.addValue("perfInfo", perfInfo);
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getServiceInformation unknown error", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP Service check");
                result.addValue("noSysInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Checks the state of each known service. The list of services and their status OIDs comes
        /// from helper.getServiceOIDs, and each service is read with its own SNMP GET. Services in
        /// the selection that are not in that list are reported as NOT FOUND. The results are
        /// grouped under "services" with total and success counts, and any service that is not
        /// running, or is missing, sets the overall state to Error.
        /// </summary>
        private Result getServiceInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, string selectedServicesRAW, Result result)
        {
            try
            {
                this.oldMessage.AppendLine();
                this.oldMessage.AppendLine("Service Overview");
                this.oldMessage.AppendLine("-------------------------------------------");

                // Prepare
                var selectedServices = OCCRemoteListParser.parseRemoteList(selectedServicesRAW);
                // The set of checkable services comes from getServiceOIDs, which is given neither
                // the SNMP client nor the settings, so the candidate list is the same for every
                // device. A selected name that is not in it can only ever be NOT FOUND.
                var svcData = helper.getServiceOIDs();
                var listItems = new System.Collections.Generic.List<ResultValue>();
                int successCount = 0;
                int totalCount = 0;

                log4.Debug("selectedServicesRAW-DATA: " + selectedServicesRAW);
                log4.Debug("countSelectedServices: " + selectedServices.Count().ToString() + " | countSvcData: " + svcData.Count().ToString());

                // Algorithm
                foreach (var lItem in svcData)
                {
                    // With no selection every service in svcData is checked; with a selection only
                    // services whose Name exactly matches an entry are checked.
                    if (selectedServices.Count > 0)
                    {
                        if (!(selectedServices.Contains(lItem.Name)))
                        {
                            log4.Debug("skipped name: " + lItem.Name);
                            continue; //Skip to next Item
                        }
                        log4.Debug("checkServiceState name: " + lItem.Name);
                    }

                    ResultValue serviceInfo = null;

                    // The reply is parsed as an integer and cast to ServiceState. A non-numeric
                    // reply makes int.Parse throw, which jumps to this method's catch and drops
                    // the whole services section, including items already collected.
                    ServiceState svrState = (ServiceState)int.Parse(snmp.getSNMPValue(sett.Address, lItem.StatusOID, sett.Community));

                    // Any state other than running counts as a failure. Healthy services get no
                    // line of their own in the report; they appear only in the summary line
                    // further down.
                    if (svrState != ServiceState.running)
                    {
                        result.State = ResultState.Error;
                        serviceInfo = new ResultValue(ResultState.Error);
                        this.oldMessage.AppendLine("---ERROR: " + lItem.Name + " state is " + svrState.ToString());
                    }
                    else
                    {
                        serviceInfo = new ResultValue(ResultState.Success);
                        successCount++;
                    }

                    totalCount++;

                    if (serviceInfo != null)
                    {
                        serviceInfo.addValue("name", lItem.Name);
                        serviceInfo.addValue("dispName", lItem.DisplayName);
                        serviceInfo.addValue("stateStr", svrState.ToString());
                        listItems.Add(serviceInfo);
                    }
                }

                // Second pass over the selection: each selected name with no entry in svcData
                // becomes an Error item. It raises totalCount but not successCount, so it always
                // turns the summary into Error.
                if (selectedServices.Count > 0)
                {  
                    foreach (var item in selectedServices)
                    {
                        if(!(this.findServiceInXGList(svcData, item)))
                        {
                            result.State = ResultState.Error;
                            ResultValue serviceInfo = new ResultValue(ResultState.Error);
                            this.oldMessage.AppendLine("---ERROR: " + item + " state is NOT FOUND");
                            // The name was just not found in svcData, so this lookup falls back to
                            // the name itself, and dispName equals name for these items.
                            string itDisplayName = this.getServiceDisplayName(svcData, item);
                            totalCount++;

                            serviceInfo.addValue("name", item);
                            serviceInfo.addValue("dispName", itDisplayName);
                            serviceInfo.addValue("stateStr", "NOT FOUND");
                            listItems.Add(serviceInfo);
                        }
                    }               
                }

                // Overview

                if (listItems.Count > 0)
                {
                    ResultValue svcOVVal = null;

                    // For example, with 4 services selected, 3 of them known and 2 of those
                    // running, totalCount is 4 and successCount is 2. The counts differ, so the
                    // summary is Error; only when every counted service is running is "All
                    // services are running" written.
                    if (successCount != totalCount)
                    {
                        result.State = ResultState.Error;
                        svcOVVal = new ResultValue(ResultState.Error);
                    }
                    else
                    {
                        svcOVVal = new ResultValue(ResultState.Success);
                        this.oldMessage.AppendLine("---OK: All services are running");                        
                    }

                    svcOVVal.addValue("totalCnt", totalCount);
                    svcOVVal.addValue("succCnt", successCount);
                    // Every item is added under the same "items" key of the summary value, in list
                    // order: checked services first, then NOT FOUND entries.
                    listItems.ForEach(delegate (ResultValue item)
                    {
                        svcOVVal.addValue("items", item);
                    });
                    result.addValue("services", svcOVVal);
                    log4.Debug("getServiceInformation-RESULT: " + result.ToString());
                }
                else
                {
                    // This branch runs only when the selection is empty and svcData is empty. In
                    // that case noServiceInfo is added but result.State is left as it was.
                    this.oldMessage.AppendLine("---ERROR: No services found!");
                    result.addValue("noServiceInfo", new ResultValue(ResultState.Error));
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getServiceInformation, No Service inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP Service check");
                result.addValue("noServiceInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Checks the operational status of the selected network interfaces and skips the section
        /// entirely when nothing is selected. Selections are matched against "Name||DisplayName"
        /// keys, the same form that getInterfaces produces. Interfaces that are not up, and
        /// selected keys that are not found, set the overall state to Error. The items and the
        /// success count are stored under "ifcInfo".
        /// </summary>
        private Result getInterfaceInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, string selectedIfcsRAW, Result result)
        {
            try
            {
                var selectedIfcs = OCCRemoteListParser.parseRemoteList(selectedIfcsRAW);

                // With an empty selection the method adds nothing at all, not even the section
                // header.
                if (selectedIfcs.Count > 0)
                {
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Interface Overview");
                    this.oldMessage.AppendLine("---------------------------------------");

                    // The whole interface table is fetched once; an empty table counts as an error
                    // because something was selected.
                    var ifcList = helper.getInterfacesItems(snmp, sett);

                    if (ifcList.Count == 0)
                    {
                        result.addValue("noIfcInfo", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("---ERROR: No Interface found!");
                    }
                    else
                    {
                        int iSuccessCnt = 0;

                        var listItems = new System.Collections.Generic.List<ResultValue>();
                        foreach (var item in ifcList)
                        {
                            // Matching uses the combined key, so an interface with Name "Port1"
                            // and DisplayName "LAN" is selected only by the exact string
                            // "Port1||LAN". A change to either part on the device makes the entry
                            // NOT FOUND.
                            if (selectedIfcs.Contains(item.Name + "||" + item.DisplayName))
                            {
                                ResultValue itemValue = new ResultValue(ResultState.Success);
                                // Every status other than up, not only down, counts as a failure.
                                if (item.Status != IfOpStatus.up)
                                {
                                    this.oldMessage.AppendLine("---ERROR: Interface " + item.Name + "(" + item.DisplayName + ") state is " + item.Status.ToString());
                                    itemValue = new ResultValue(ResultState.Error);
                                }
                                else
                                {

                                    this.oldMessage.AppendLine("---OK: Interface " + item.Name + "(" + item.DisplayName + ") state  is " + item.Status.ToString());
                                    iSuccessCnt++;
                                }

                                // The item's "name" field holds the DisplayName, while the report
                                // line shows both parts.
                                itemValue.addValue("name", item.DisplayName);
                                itemValue.addValue("mac", item.MacAdress);
                                itemValue.addValue("typeStr", item.Type.ToString());
                                itemValue.addValue("stateStr", item.Status.ToString());
                                log4.Debug("IfcInfo: " + item.Name + "|" + item.DisplayName + " | " + item.MacAdress + "|" + item.Type.ToString() + "|" + item.Status.ToString());
                                listItems.Add(itemValue);
                            }
                        }

                        if (selectedIfcs.Count > 0)
                        {
                            // Each selected key with no matching interface becomes a NOT FOUND
                            // item; findIfcsInXGList uses the same combined key as the match
                            // above.
                            foreach (var ifcItem in selectedIfcs)
                            {
                                if (!(this.findIfcsInXGList(ifcList, ifcItem)))
                                {
                                    result.State = ResultState.Error;
                                    ResultValue ifcInfo = new ResultValue(ResultState.Error);
                                    this.oldMessage.AppendLine("---ERROR: " + ifcItem + " state is NOT FOUND");

                                    ifcInfo.addValue("name", ifcItem);
                                    ifcInfo.addValue("stateStr", "NOT FOUND");
                                    listItems.Add(ifcInfo);
                                }
                            }
                        }

                        if (listItems.Count > 0)
                        {
                            ResultValue ifcOVVal = null;

                            // For example, with 3 selected keys where one interface is up, one is
                            // down and one is missing, listItems has 3 entries and iSuccessCnt is
                            // 1. Since 3 is greater than 1, the summary is Error.
                            if(listItems.Count > iSuccessCnt)
                            {
                                ifcOVVal = new ResultValue(ResultState.Error);
                                result.State = ResultState.Error;
                            }
                            else
                            {
                                ifcOVVal = new ResultValue(ResultState.Success);
                            }

                            listItems.ForEach(delegate (ResultValue item)
                            {
                                ifcOVVal.addValue("items", item);
                            });
                            ifcOVVal.addValue("succCnt", iSuccessCnt);
                            result.addValue("ifcInfo", ifcOVVal);
                        }
                        else
                        {
                            result.addValue("noIfcInfo", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            this.oldMessage.AppendLine("---ERROR: No Interfaces found!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getInterfaceInformation, No Interface inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP Interface check");
                result.addValue("noIfcInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Checks the selected IPsec tunnels, excluding host_to_host ones, on two separate aspects:
        /// whether each is activated and whether it is connected. Selected names with no tunnel are
        /// reported as NOT FOUND. Only the connection aspect adds to the success count, but a
        /// failure in either aspect marks the overall state Error. The section is skipped when
        /// nothing is selected.
        /// </summary>
        private Result getVPNInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, string selectedVPNsRAW, Result result)
        {
            try
            {
                var selectedVPNs = OCCRemoteListParser.parseRemoteList(selectedVPNsRAW);

                if (selectedVPNs.Count > 0)
                {
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("VPN Overview");
                    this.oldMessage.AppendLine("---------------------------------------");

                    int iSuccessCnt = 0;

                    // All tunnels are fetched in one helper call; an empty list with a non-empty
                    // selection is reported as an error.
                    var vpnTunnels = helper.getIPSecVPNTunnel(snmp, sett);

                    if (vpnTunnels.Count == 0)
                    {
                        result.addValue("noVPNInfo", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("---ERROR: No IPSec tunnel found!");
                    }
                    else
                    {
                        var listItems = new System.Collections.Generic.List<ResultValue>();
                        iSuccessCnt = 0;
                        foreach (var item in vpnTunnels)
                        {
                            // host_to_host tunnels are never checked, even when their names are
                            // selected; the same filter hides them from getVPNTunnel.
                            if (selectedVPNs.Contains(item.Name) && item.ConnectionType != IPSecVPNConnType.host_to_host)
                            {
                                // The item keeps Info state; its health is carried by the separate
                                // activeState and connState values.
                                ResultValue itemValue = new ResultValue(ResultState.Info);
                                if (item.StatusActivated != IPSecVPNActivatedStatus.active)
                                {
                                    this.oldMessage.AppendLine("---ERROR: VPN " + item.Name + " is deactive");
                                    itemValue.addValue("activeState", ResultState.Error);
                                    result.State = ResultState.Error;
                                }
                                else
                                {
                                    this.oldMessage.AppendLine("---OK: VPN " + item.Name + " is active");
                                    itemValue.addValue("activeState", ResultState.Success);
                                }

                                // Only an active connection increments iSuccessCnt, so a tunnel
                                // that is connected but not activated still counts as a success in
                                // the summary while marking the overall state Error.
                                if (item.StatusConnect != IPSecVPNConnStatus.active)
                                {
                                    // inactive gets a fixed wording; every other non-active status
                                    // is printed by its enum name.
                                    if (item.StatusConnect == IPSecVPNConnStatus.inactive)
                                    {
                                        this.oldMessage.AppendLine("---ERROR: VPN " + item.Name + " connection state is deactive");
                                    }
                                    else
                                    {
                                        this.oldMessage.AppendLine("---ERROR: VPN " + item.Name + " connection state is " + item.StatusConnect.ToString());
                                    }
                                    itemValue.addValue("connState", ResultState.Error);
                                    result.State = ResultState.Error;
                                }
                                else
                                {
                                    this.oldMessage.AppendLine("---OK: VPN " + item.Name + " connection state is active");
                                    iSuccessCnt++;
                                    itemValue.addValue("connState", ResultState.Success);
                                }

                                itemValue.addValue("name", item.Name);
                                itemValue.addValue("stateActivStr", item.StatusActivated.ToString());
                                itemValue.addValue("stateConnStr", item.StatusConnect.ToString());
                                listItems.Add(itemValue);
                            }
                        }

                        if (selectedVPNs.Count > 0)
                        {
                            foreach (var vpnItem in selectedVPNs)
                            {
                                // findVPNsInXGList compares names across all tunnel types. A
                                // selected name that matches only a host_to_host tunnel therefore
                                // counts as found here, although it got no item above, so it adds
                                // no item at all.
                                if (!(this.findVPNsInXGList(vpnTunnels, vpnItem)))
                                {
                                    result.State = ResultState.Error;
                                    ResultValue vpnInfo = new ResultValue(ResultState.Error);
                                    this.oldMessage.AppendLine("---ERROR: " + vpnItem + " state is NOT FOUND");

                                    vpnInfo.addValue("name", vpnItem);
                                    vpnInfo.addValue("activeState", ResultState.Error);
                                    vpnInfo.addValue("connState", ResultState.Error);
                                    vpnInfo.addValue("stateStr", "NOT FOUND");
                                    // Missing tunnels are also flagged with isDiscon 1, besides
                                    // Error in both aspects.
                                    vpnInfo.addValue("isDiscon", 1);
                                    listItems.Add(vpnInfo);
                                }
                            }
                        }

                        if (listItems.Count > 0)
                        {
                            ResultValue vpnOVVal = null;

                            // For example, with 3 items where 2 are connected and 1 is NOT FOUND,
                            // iSuccessCnt is 2 against 3 items, so the summary is Error.
                            if (iSuccessCnt != listItems.Count)
                            {
                                result.State = ResultState.Error;
                                vpnOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                vpnOVVal = new ResultValue(ResultState.Success);
                            }

                            vpnOVVal.addValue("succCnt", iSuccessCnt);
                            listItems.ForEach(delegate (ResultValue item)
                            {
                                vpnOVVal.addValue("items", item);
                            });
                            result.addValue("vpnTunnels", vpnOVVal);
                        }
                        else
                        {
                            result.addValue("noVPNInfo", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            this.oldMessage.AppendLine("---ERROR: No IPSec tunnel found!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getVPNInformation, No VPN inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP VPN check");
                result.addValue("noVPNInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Reads the high-availability status and treats the pair as healthy only when HA is
        /// enabled, this unit is primary and the peer is auxiliary. Both app keys and both modes
        /// are written to the report and to "haInfo" whatever the outcome. The method runs only
        /// when the caller passed checkHAMode.
        /// </summary>
        private Result getHAInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, Result result)
        {
            try
            {
                this.oldMessage.AppendLine();
                this.oldMessage.AppendLine("HA Overview");
                this.oldMessage.AppendLine("---------------------------------------");

                ResultValue haInfo = new ResultValue(ResultState.Info);
                var haModi = helper.getHAStatus(snmp, sett);
                bool isError = false;

                // Any value other than enabled counts as a failure.
                if (haModi.IsHAEnabled != HAStatus.enabled)
                {
                    this.oldMessage.AppendLine("---ERROR: HA is not enabled");
                    result.State = ResultState.Error;
                    haInfo.addValue("haEnableState", ResultState.Error);
                    isError = true;
                }
                else
                {
                    this.oldMessage.AppendLine("---OK: HA is enabled");
                    haInfo.addValue("haEnableState", ResultState.Success);
                    // haIsEnabled is added only in the enabled case, so its absence in haInfo
                    // means HA was not enabled.
                    haInfo.addValue("haIsEnabled", ResultState.Success);
                }

                this.oldMessage.AppendLine("---Primary AppKey: " + haModi.PrimaryAppKey);
                this.oldMessage.AppendLine("---Auxiliary AppKey: " + haModi.AuxiliaryAppKey);

                // Healthy only for exactly this combination; a unit that has taken the auxiliary
                // role, or any other mode pair, is reported as an error even when HA itself is
                // enabled.
                if (haModi.CurrentMode == HAPeerStatus.primary && haModi.PeerMode == HAPeerStatus.auxiliary)
                {
                    haInfo.addValue("haState", ResultState.Success);
                    this.oldMessage.AppendLine("-----OK: Current mode is " + haModi.CurrentMode.ToString() + ", peer mode is " + haModi.PeerMode.ToString());
                }
                else
                {
                    isError = true;
                    haInfo.addValue("haState", ResultState.Error);
                    result.State = ResultState.Error;
                    this.oldMessage.AppendLine("-----ERROR: Current mode is " + haModi.CurrentMode.ToString() + ", peer mode is " + haModi.PeerMode.ToString());
                }

                haInfo.addValue("primKey", haModi.PrimaryAppKey);
                haInfo.addValue("auxKey", haModi.AuxiliaryAppKey);
                haInfo.addValue("curMode", haModi.CurrentMode.ToString());
                haInfo.addValue("peerMode", haModi.PeerMode.ToString());

                // isError collects both checks, so summaryState is Success only when HA is enabled
                // and the modes are primary and auxiliary.
                if (isError)
                {
                    result.State = ResultState.Error;
                    haInfo.addValue("summaryState", ResultState.Error);
                }
                else
                    haInfo.addValue("summaryState", ResultState.Success);

                result.addValue("haInfo", haInfo);
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getHAInformation, No HA inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP HA check");
                result.addValue("noHAInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Checks the connection state of the selected wireless access points, each selected by a
        /// "Name||MacAdress" key. Selected keys with no matching AP are reported as NOT FOUND. The
        /// items and the success count are stored under "apState". The section header is written
        /// before the selection is looked at.
        /// </summary>
        private Result getAPInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, string selectedAPsRAW, Result result)
        {
            try
            {
                // Unlike the interface, VPN and licence sections, this header appears in the
                // report even when no AP is selected and nothing else follows.
                this.oldMessage.AppendLine();
                this.oldMessage.AppendLine("Access Points Overview");
                this.oldMessage.AppendLine("---------------------------------------");

                var selectedAPs = OCCRemoteListParser.parseRemoteList(selectedAPsRAW);

                if (selectedAPs.Count > 0)
                {
                    var apStates = new System.Collections.Generic.List<WLanAP>();
                    // The empty list created just above is replaced by the helper's list.
                    apStates = helper.getWlanAPState(snmp, sett);

                    if (apStates.Count == 0)
                    {
                        result.addValue("noAPInfo", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("---ERROR: No AP state found!");
                    }
                    else
                    {
                        var listItems = new System.Collections.Generic.List<ResultValue>();
                        int iSuccessCnt = 0;
                        foreach (var item in apStates)
                        {
                            // Same key form as getAP builds, so a selection matches only if both
                            // the name and the MAC text are identical to what the device reports.
                            string sAp = item.Name + "||" + item.MacAdress;
                            if (!(selectedAPs.Contains(sAp)))
                            {
                                log4.Debug("Skipped AP: " + sAp);
                                continue;
                            }
                            else
                            {
                                ResultValue itemValue = null;
                                // Only connected counts as success; every other status is reported
                                // as disconnected and flagged with isDiscon.
                                if (item.Status == APStatus.connected)
                                {
                                    itemValue = new ResultValue(ResultState.Success);
                                    this.oldMessage.AppendLine("---OK: AP " + item.Name + " with the MAC " + item.MacAdress + " is connected");
                                    iSuccessCnt++;
                                }
                                else
                                {
                                    itemValue = new ResultValue(ResultState.Error);
                                    this.oldMessage.AppendLine("---ERROR: AP " + item.Name + " with the MAC " + item.MacAdress + " is disconnected");
                                    itemValue.addValue("isDiscon", 1);
                                }

                                // The displayed name has the AP's IP address appended in
                                // parentheses.
                                itemValue.addValue("name", item.Name + " (" + item.IpAddress + ")");
                                itemValue.addValue("mac", item.MacAdress);
                                itemValue.addValue("stateStr", item.Status.ToString());
                                listItems.Add(itemValue);
                            }
                        }

                        if (selectedAPs.Count > 0)
                        {
                            foreach (var apItem in selectedAPs)
                            {
                                if (!(this.findAPsInXGList(apStates, apItem)))
                                {
                                    result.State = ResultState.Error;
                                    ResultValue apInfo = new ResultValue(ResultState.Error);
                                    this.oldMessage.AppendLine("---ERROR: " + apItem + " state is NOT FOUND");

                                    apInfo.addValue("name", apItem);
                                    apInfo.addValue("stateStr", "NOT FOUND");
                                    apInfo.addValue("isDiscon", 1);
                                    listItems.Add(apInfo);
                                }
                            }
                        }

                        if (listItems.Count > 0)
                        {
                            ResultValue apOVVal = null;

                            // For example, with 2 selected APs where one is connected and one is
                            // missing, iSuccessCnt is 1 against 2 items, so the summary is Error.
                            if (iSuccessCnt != listItems.Count)
                            {
                                result.State = ResultState.Error;
                                apOVVal = new ResultValue(ResultState.Error);
                            }
                            else
                            {
                                apOVVal = new ResultValue(ResultState.Success);
                            }

                            apOVVal.addValue("succCnt", iSuccessCnt);
                            listItems.ForEach(delegate (ResultValue item)
                            {
                                apOVVal.addValue("items", item);
                            });
                            result.addValue("apState", apOVVal);
                        }
                        else
                        {
                            result.addValue("noAPInfo", new ResultValue(ResultState.Error));
                            result.State = ResultState.Error;
                            this.oldMessage.AppendLine("---ERROR: No AP state found!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getAPInformation, No AP inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP AP check");
                result.addValue("noAPInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        /// <summary>
        /// Checks the selected licences for subscription state and for remaining days until expiry.
        /// The days are measured against the device's own clock, read once by SNMP. A licence
        /// counts as a success only if it is subscribed and has a valid expiry date at least
        /// minDaysLicence days away. Selected names that are not known are reported as not found.
        /// The section is skipped when nothing is selected.
        /// </summary>
        private Result getLicenceInformation(SNMP snmp, SNMPSettings sett, SophosHelper helper, string selectedLicenceRAW, int minDaysLicence, Result result)
        {
            try
            {
                var selectedLicences = OCCRemoteListParser.parseRemoteList(selectedLicenceRAW);

                if (selectedLicences.Count > 0)
                {
                    this.oldMessage.AppendLine();
                    this.oldMessage.AppendLine("Licence Overview");
                    this.oldMessage.AppendLine("---------------------------------------");
                    // The candidate licences and their status and expiry OIDs come from
                    // getLicenceOIDs, which is given no device parameters.
                    var licData = helper.getLicenceOIDs();
                    var listItems = new System.Collections.Generic.List<ResultValue>();
                    int successCount = 0;
                    // Double spaces are collapsed so that the single-"d" day format below can
                    // parse a day that the device pads with an extra space. If the text still
                    // doesn't match the format, ParseExact throws and the whole licence section
                    // ends in the catch.
                    string sDt = snmp.getSNMPValue(sett.Address, helper.sxgDevCurrentDate, sett.Community).Replace("  ", " ");

                    // Convert Date
                    DateTime devTime = DateTime.ParseExact(sDt, "ddd MMM d HH:mm:ss yyyy", System.Globalization.CultureInfo.InvariantCulture);

                    foreach (var lcItem in licData)
                    {
                        if (selectedLicences.Count > 0)
                        {
                            if (!(selectedLicences.Contains(lcItem.Name)))
                            {
                                log4.Debug("skipped name: " + lcItem.Name);
                                continue; //Skip to next Item
                            }
                        }
                        bool isSucc = true;
                        bool isDateValid = true;
                        ResultValue licInfo = new ResultValue(ResultState.Info);
                        // Same parsing rule as for services: a non-numeric reply throws and
                        // discards every licence item collected so far.
                        LicenceState lcState = (LicenceState)int.Parse(snmp.getSNMPValue(sett.Address, lcItem.StatusOID, sett.Community));

                        // Any state other than subscribed fails this licence, but the expiry date
                        // is still checked and reported.
                        if (lcState != LicenceState.subscribed)
                        {
                            result.State = ResultState.Error;
                            licInfo.addValue("licState", ResultState.Error);
                            this.oldMessage.AppendLine("---ERROR: " + lcItem.Name + " state is " + lcState.ToString());
                            isSucc = false;
                        }
                        else
                        {
                            licInfo.addValue("licState", ResultState.Success);
                        }

                        // CHECK LIC DATE
                        double leftInDays = -1;
                        // TryParseExact below always overwrites this value: with the parsed date
                        // on success, or with DateTime.MinValue on failure.
                        DateTime checkDateVal = new DateTime(2099, 12, 31);
                        string sDateStr = snmp.getSNMPValue(sett.Address, lcItem.ExpdateOID, sett.Community);

                        // The expiry text must match "MMM dd yyyy" exactly, so the day needs two
                        // digits. Anything else goes to the invalid-date branch.
                        if (DateTime.TryParseExact(sDateStr, "MMM dd yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out checkDateVal))
                        {
                            // The difference is rounded to whole days with the default
                            // midpoint-to-even rule. For example, 29.6 days becomes 30 and 29.4
                            // becomes 29; an expiry already past gives a negative number.
                            leftInDays = Math.Round((checkDateVal - devTime).TotalDays, 0);

                            // Strictly less than: with minDaysLicence 30, 30 days left is valid
                            // and 29 is expiring. Expired licences, with a negative count, are
                            // always expiring.
                            if (leftInDays < minDaysLicence)
                            {
                                result.State = ResultState.Error;
                                licInfo.addValue("dateState", ResultState.Error);
                                this.oldMessage.AppendLine("---ERROR: " + lcItem.Name + " license is expiring");
                                isSucc = false;
                            }
                            else
                            {
                                licInfo.addValue("dateState", ResultState.Success);
                                this.oldMessage.AppendLine("---OK: " + lcItem.Name + " license is valid");
                            }
                        }
                        else
                        {
                            // An unparsable expiry date fails the licence, and its raw text is
                            // later shown instead of a formatted date.
                            result.State = ResultState.Error;
                            licInfo.addValue("dateState", ResultState.Error);
                            this.oldMessage.AppendLine("---ERROR: " + lcItem.Name + " expiryDate " + sDateStr + " is not valid");
                            isSucc = false;
                            isDateValid = false;
                        }

                        // isSucc is cleared by a non-subscribed state, a near expiry or an invalid
                        // date, so successCount counts only licences that pass both checks.
                        if (isSucc)
                        {
                            successCount++;
                        }

                        licInfo.addValue("name", lcItem.Name);
                        licInfo.addValue("dispName", lcItem.DisplayName);
                        // daysLeft is -1 only when the parsed expiry is exactly the 2099-12-31
                        // value. Otherwise it holds the rounded days when they are zero or more,
                        // and is omitted for expired or unparsable dates.
                        if (checkDateVal == new DateTime(2099, 12, 31)) //Infinitiv
                        {
                            licInfo.addValue("daysLeft", "-1");
                        }
                        else if (leftInDays >= 0)
                        {
                            licInfo.addValue("daysLeft", leftInDays);
                        }
                        // A valid date is written in the short date format of the current culture;
                        // an invalid one is kept as the device sent it.
                        if (isDateValid)
                        {
                            licInfo.addValue("dateStateStr", checkDateVal.ToShortDateString());
                        }
                        else
                        {
                            licInfo.addValue("dateStateStr", sDateStr);
                        }
                        licInfo.addValue("licStateStr", lcState.ToString());
                        listItems.Add(licInfo);
                    }

                    if (selectedLicences.Count > 0)
                    {
                        foreach (var lcItem in selectedLicences)
                        {
                            // Selected names with no entry in licData become items with both
                            // states Error. getLicenceDisplayName then falls back to the name
                            // itself, since the name was just not found.
                            if (!(this.findLicenceInXGList(licData, lcItem)))
                            {
                                result.State = ResultState.Error;
                                ResultValue licInfo = new ResultValue(ResultState.Error);
                                this.oldMessage.AppendLine("---ERROR: " + lcItem + " licence not found");
                                string itDisplayName = this.getLicenceDisplayName(licData, lcItem);

                                licInfo.addValue("licState", ResultState.Error);
                                licInfo.addValue("dateState", ResultState.Error);
                                licInfo.addValue("name", lcItem);
                                licInfo.addValue("dispName", itDisplayName);
                                licInfo.addValue("licStateStr", "NOT FOUND");
                                listItems.Add(licInfo);
                            }
                        }
                    }


                    if (listItems.Count > 0)
                    {
                        ResultValue lcOVVal = null;

                        // For example, with 3 selected licences where 2 pass and 1 is not found,
                        // successCount 2 differs from 3 items, so the summary is Error and the
                        // "All license are valid" line is not written.
                        if (successCount != listItems.Count)
                        {
                            result.State = ResultState.Error;
                            lcOVVal = new ResultValue(ResultState.Error);
                        }
                        else
                        {
                            lcOVVal = new ResultValue(ResultState.Success);
                            this.oldMessage.AppendLine("---OK: All license are valid");
                        }

                        // The device time is stored as text in the current culture's default
                        // format.
                        lcOVVal.addValue("sysDate", devTime.ToString());
                        lcOVVal.addValue("succCnt", successCount);
                        listItems.ForEach(delegate (ResultValue item)
                        {
                            lcOVVal.addValue("items", item);
                        });
                        result.addValue("licences", lcOVVal);
                    }
                    else
                    {
                        result.addValue("noLicenceInfo", new ResultValue(ResultState.Error));
                        result.State = ResultState.Error;
                        this.oldMessage.AppendLine("---ERROR: No Licence state found!");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Sophos XG SNMP, getLicenceInformation, No Licence inforamtion available!", ex);
                result.State = ResultState.Error;
                this.oldMessage.AppendLine("An unknown error occured during the execution of our Sophos XG SNMP Licence check");
                result.addValue("noLicenceInfo", new ResultValue(ResultState.Error));
            }
            return result;
        }

        #endregion

        #region Helper Funcs
        /// <summary>
        /// Linear search with case-sensitive string equality; returns on the first match, and false
        /// for an empty list.
        /// </summary>
        private bool findServiceInXGList(System.Collections.Generic.List<ServiceOID> svcData, string svcName)
        {
            bool retVal = false;
            foreach (var item in svcData)
            {
                if (item.Name == svcName)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Compares the same "Name||DisplayName" key that the interface check and getInterfaces
        /// use, so all three stay consistent only while that format is shared.
        /// </summary>
        private bool findIfcsInXGList(System.Collections.Generic.List<InterfaceItem> ifcItem, string ifcName)
        {
            bool retVal = false;
            foreach (var item in ifcItem)
            {
                if (item.Name + "||" + item.DisplayName == ifcName)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;

        }

        /// <summary>
        /// Matches tunnels of every connection type, including host_to_host ones that the VPN check
        /// itself leaves out.
        /// </summary>
        private bool findVPNsInXGList(System.Collections.Generic.List<IPSecVPNTunnel> vpnTunnels, string vpnName)
        {
            bool retVal = false;
            foreach (var item in vpnTunnels)
            {
                if (item.Name == vpnName)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Compares the "Name||MacAdress" key, the same form as the AP check and getAP.
        /// </summary>
        private bool findAPsInXGList(System.Collections.Generic.List<WLanAP> apData, string apName)
        {
            bool retVal = false;
            foreach (var item in apData)
            {
                if (item.Name + "||" + item.MacAdress == apName)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Exact, case-sensitive match on the licence Name.
        /// </summary>
        private bool findLicenceInXGList(System.Collections.Generic.List<LicenceOID> lcData, string lcName)
        {
            bool retVal = false;
            foreach (var item in lcData)
            {
                if (item.Name == lcName)
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the DisplayName of the first service with this Name. If no service matches, or
        /// the match has an empty DisplayName, the given name is returned instead, so the result is
        /// never empty unless svcName is.
        /// </summary>
        private string getServiceDisplayName(System.Collections.Generic.List<ServiceOID> svcData, string svcName)
        {
            string retVal = string.Empty;
            foreach (var item in svcData)
            {
                if (item.Name == svcName)
                {
                    retVal = item.DisplayName;
                    break;
                }
            }

            if (retVal == string.Empty)
            {
                retVal = svcName;
            }
            return retVal;
        }

        /// <summary>
        /// Same lookup and fallback as getServiceDisplayName, over the licence list.
        /// </summary>
        private string getLicenceDisplayName(System.Collections.Generic.List<LicenceOID> lcData, string lcName)
        {
            string retVal = string.Empty;
            foreach (var item in lcData)
            {
                if (item.Name == lcName)
                {
                    retVal = item.DisplayName;
                    break;
                }
            }

            if (retVal == string.Empty)
            {
                retVal = lcName;
            }
            return retVal;
        }
        #endregion

        #region Device List
        /// <summary>
        /// Lists every known service with its current state as text, keyed by service Name. There
        /// is no try block, so resolution, SNMP or parsing errors reach the caller. When names
        /// repeat, the first entry wins.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> getServices(string ip, string community)
        {
            System.Collections.Generic.Dictionary<string, string> retVal = new System.Collections.Generic.Dictionary<string, string>();
            SophosHelper helper = new SophosHelper();

            // Check if the IP is valid
            IPAddress convIP = SNMP.getIPFromHostName(ip);

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;

            System.Collections.Generic.List<ServiceOID> svcData = new System.Collections.Generic.List<ServiceOID>();
            svcData = helper.getServiceOIDs();
            foreach (var lItem in svcData)
            {
                // The state is read and parsed before the duplicate check, so a duplicate name is
                // still queried and can still throw, even though its value is discarded.
                ServiceState svrState = (ServiceState)int.Parse(snmp.getSNMPValue(convIP, lItem.StatusOID, community));
                if (!(retVal.ContainsKey(lItem.Name)))
                {
                    retVal.Add(lItem.Name, svrState.ToString());
                }                
            }
            return retVal;
        }

        /// <summary>
        /// Lists every interface with its operational status, keyed by "Name||DisplayName", the key
        /// form the interface check expects in its selection. Errors are not caught, and for
        /// duplicate keys the first entry wins.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> getInterfaces(string ip, string community)
        {
            System.Collections.Generic.Dictionary<string, string> retVal = new System.Collections.Generic.Dictionary<string, string>();
            SophosHelper helper = new SophosHelper();

            // Check if the IP is valid
            IPAddress convIP = SNMP.getIPFromHostName(ip);

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;

            SNMPSettings sett = new SNMPSettings();
            sett.SetParameters(convIP, 2, community);

            System.Collections.Generic.List<InterfaceItem> ifList = new System.Collections.Generic.List<InterfaceItem>();
            ifList = helper.getInterfacesItems(snmp, sett);

            foreach (var item in ifList)
            {
                string sIfName = item.Name + "||" + item.DisplayName;
                if (!(retVal.ContainsKey(sIfName)))
                {
                    retVal.Add(sIfName, item.Status.ToString());
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lists tunnels other than host_to_host, keyed by Name. The value is the activation
        /// status, not the connection status that the VPN check counts as success.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> getVPNTunnel(string ip, string community)
        {
            System.Collections.Generic.Dictionary<string, string> retVal = new System.Collections.Generic.Dictionary<string, string>();
            SophosHelper helper = new SophosHelper();

            // Check if the IP is valid
            IPAddress convIP = SNMP.getIPFromHostName(ip);

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;

            SNMPSettings sett = new SNMPSettings();
            sett.SetParameters(convIP, 2, community);

            System.Collections.Generic.List<IPSecVPNTunnel> vpnTunnels = new System.Collections.Generic.List<IPSecVPNTunnel>();
            vpnTunnels = helper.getIPSecVPNTunnel(snmp, sett);
            foreach (var item in vpnTunnels)
            {
                if (item.ConnectionType != IPSecVPNConnType.host_to_host)
                {
                    if (!(retVal.ContainsKey(item.Name)))
                    {
                        retVal.Add(item.Name, item.StatusActivated.ToString());
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lists every access point with its status, keyed by "Name||MacAdress" to match the AP
        /// check's selection format. The first entry wins for duplicate keys, and errors reach the
        /// caller.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> getAP(string ip, string community)
        {
            System.Collections.Generic.Dictionary<string, string> retVal = new System.Collections.Generic.Dictionary<string, string>();
            SophosHelper helper = new SophosHelper();

            // Check if the IP is valid
            IPAddress convIP = SNMP.getIPFromHostName(ip);

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;

            SNMPSettings sett = new SNMPSettings();
            sett.SetParameters(convIP, 2, community);

            System.Collections.Generic.List<WLanAP> apStates = new System.Collections.Generic.List<WLanAP>();
            apStates = helper.getWlanAPState(snmp, sett);

            foreach (var item in apStates)
            {
                string sAp = item.Name + "||" + item.MacAdress;
                if (!(retVal.ContainsKey(sAp)))
                {
                    retVal.Add(sAp, item.Status.ToString());
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lists every known licence with its subscription state as text, keyed by Name; expiry
        /// dates are not read here. Like getServices, it queries the resolved address directly,
        /// without an SNMPSettings object.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> getLicences(string ip, string community)
        {
            System.Collections.Generic.Dictionary<string, string> retVal = new System.Collections.Generic.Dictionary<string, string>();
            SophosHelper helper = new SophosHelper();

            // Check if the IP is valid
            IPAddress convIP = SNMP.getIPFromHostName(ip);

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 50000;
            
            System.Collections.Generic.List<LicenceOID> lcData = new System.Collections.Generic.List<LicenceOID>();
            lcData = helper.getLicenceOIDs();

            foreach (var lItem in lcData)
            {
                // A non-numeric reply makes int.Parse throw, which ends the whole call with no
                // partial dictionary returned.
                LicenceState lcState = (LicenceState)int.Parse(snmp.getSNMPValue(convIP, lItem.StatusOID, community));
                if (!(retVal.ContainsKey(lItem.Name)))
                {
                    retVal.Add(lItem.Name, lcState.ToString());
                }
            }
            return retVal;
        }
        #endregion
    }
}
