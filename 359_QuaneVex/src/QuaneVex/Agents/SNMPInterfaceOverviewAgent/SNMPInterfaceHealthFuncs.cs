/*
 * Checks the interfaces of one device over SNMP (v1/v2c or v3) and fills a caller-supplied Result
 * with a state, a text report and keyed values. getInterfaceHealth runs the stages in order: it
 * parses the selection list, pings the device and probes SNMP access, then reads device info. It
 * then fetches the interface table and the IFX subtree (through getIFXInterfaceData) and judges
 * every selected row, using foundInterface to filter them. Error and octet counters are compared
 * with values kept in instance dictionaries from an earlier call, so differences and bandwidth
 * only appear once the same instance has seen an interface before. The two getInterfaces overloads
 * only list interfaces as "index||name" keys with their states, and setEncryptionV3 has to run
 * before any v3 request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using log4net;
using Lextm.SharpSnmpLib;

using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.OCC;

using Agents.SNMPInterfaceOverviewAgent;

namespace QuaneVex.Agents.SNMPInterfaceOverviewAgent
{
    class SNMPInterfaceHealthFuncs
    {
        /// <summary>
        /// The interfaces table is read as a row-per-interface array; the int constants below are
        /// its one-based column numbers, and every access subtracts one because the array is
        /// zero-based, so IF_NAME 2 reads array column 1.
        /// </summary>
        const string IF_TABLE = ".1.3.6.1.2.1.2.2";//octects max 2_147_483_648
        const int IF_INDEX = 1;
        const int IF_NAME = 2;
        const int IF_STATE = 8;
        const int IF_ADMIN_STATE = 7;
        const int IF_IN_ERROR = 14;
        const int IF_OUT_ERROR = 20;

        const int IF_SPEED = 5;
        const int IF_OPSTATUS = 8;
        const int IF_OCTECTS_IN = 10;
        const int IF_OCTECTS_OUT = 16;

        /// <summary>
        /// Last seen error counters per interface name, kept across calls on this instance: slot 0
        /// holds IN, slot 1 holds OUT, and each later call overwrites both after computing its
        /// difference. Keys are names, so two rows with the same name share one entry.
        /// </summary>
        Dictionary<string, int[]> interfaceErrors = new Dictionary<string, int[]>();
        /// <summary>
        /// Octet counters and check time stored when an interface name is first seen; later calls
        /// compute bandwidth percentages from the difference to this stored entry.
        /// </summary>
        Dictionary<string, BandwidthInfo> ifcBandwithInfo = new Dictionary<string, BandwidthInfo>();

        const string IFX_TABLE = ".1.3.6.1.2.1.31.1.1";//octects max 18_446_744_073_709_551_615
        /// <summary>
        /// IFX column prefixes are compared with StartsWith against the ObjectIdentifier text of
        /// each walked variable; the trailing dot keeps one column number from matching a longer
        /// one that starts with the same digits.
        /// </summary>
        const string IFX_OCTECTS_IN = "1.3.6.1.2.1.31.1.1.1.6.";
        const string IFX_OCTECTS_OUT = "1.3.6.1.2.1.31.1.1.1.10.";
        const string IFX_SPEED = "1.3.6.1.2.1.31.1.1.1.15.";
        const string IFX_ALIAS = "1.3.6.1.2.1.31.1.1.1.18.";

        const int BytesPerMinute = 60;
        /// <summary>
        /// Multiplies the IFX speed column value to get the rate the bandwidth calculation divides
        /// by, so a speed of 1000 becomes 1,000,000,000.
        /// </summary>
        const int IFXSPEED_TO_BYTES = 1000000;

        /// <summary>
        /// Set to true when IFX octet data is missing for an interface; the shown code never sets
        /// it back to false, so once true the plain table counters are used for every later
        /// interface and every later call on this instance.
        /// </summary>
        bool useOldIfIndexValues = false;

        static readonly ILog log4 = LogManager.GetLogger(typeof(SNMPInterfaceOverviewAgent));

        /// <summary>
        /// Returns the same Result it receives, with State, Message, MeasurementValues and keyed
        /// ResultValues filled in. Later stages run only while result.State is OK, so the caller's
        /// result must start as OK for the device to be examined at all. Counter-based values
        /// (error differences, bandwidth) need an earlier call on the same instance for the same
        /// interface name.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getInterfaceHealth(string ip, int snmpVersion, string community,
            string ignoredInterfacesRAW, int maxFailedPackets, bool useModeB, bool reverseMode, bool ignorePortState,
            string securityMode, string username, string authentication, string phrase, string privatephrase, string encryption, string selectMode,
            QuaneVex.DataTypes.Agents.Result result)
        {

            int overallErrorsIN = 0;
            int overallErrorsOUT = 0;

            //create our overview msg
            StringBuilder msgSB = new StringBuilder();
            msgSB.AppendLine("SNMP Interface Overview"); //title

            msgSB.AppendLine("------------------------------------------");

            // MeasurementValues is replaced on every call; the InErrorsTotal and OutErrorsTotal
            // values are set on it only when the interface loop finishes with at least one table
            // row.
            result.MeasurementValues = new QuaneVex.DataTypes.Agents.MeasurementValues(maxFailedPackets, MeasurementUnit.c);

            //enable snmp opert.
            SNMP snmp = new SNMP(snmpVersion);

            snmp.Timeout = 30000; // Max wait period (milliseconds) for a response from the device (Not required if using default value)
            snmp.RetryCount = 5;  // Number of request retries (Not required if using default value)

            System.Net.IPAddress address = null;

            List<string> interfaceTrimList = new List<string>(); //holds interfaces which should neither be checked nor shown

            //init funcs
            try
            {
                // What the parsed list means depends on selectMode: with "positive" it names the
                // only interfaces to report, with any other mode it names interfaces to skip.
                // Entries are either plain names or "index||name".
                interfaceTrimList = OCCRemoteListParser.parseRemoteList(ignoredInterfacesRAW);

                address = SNMP.getIPFromHostName(ip);

                // Reachability is checked twice with a 10 second pause, so a single lost ping does
                // not fail the check; only the second failure marks pingFail and sets Critical,
                // which then skips the SNMP probe below.
                if (!snmp.isDeviceOnline(ip))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        msgSB.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                    }
                }

                // For v3 the privacy protocol is set before the probe and the table walks
                // below, which both use it. Unknown names fall back to the default protocol.
                if (snmpVersion == 3) setEncryptionV3(snmp, encryption);

                // The SNMP probe runs only if the ping stage left the state OK. v1/v2c probe with
                // the community alone, while v3 also passes user, security mode, authentication
                // and both phrases; each form retries once after 10 seconds before marking
                // snmpFail.
                if (result.State == ResultState.OK)
                {
                    if (snmpVersion != 3) {
                        //snmp port?
                        if (!snmp.isPossible(ip, community))
                        {
                            Thread.Sleep(10000);
                            if (!snmp.isPossible(ip, community))
                            {
                                msgSB.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                    else
                    {
                        if (!snmp.isPossible(ip, username, community, securityMode, authentication, phrase, privatephrase))
                        {
                            Thread.Sleep(10000);
                            if (!snmp.isPossible(ip, username, community, securityMode, authentication, phrase, privatephrase))
                            {
                                msgSB.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                                result.State = ResultState.Critical;
                            }
                        }
                    }
                }

                // The missing-username check runs after the probe, so an empty v3 user can add
                // both snmpFail and missingUsername.
                if (snmpVersion == 3) {
                    // A null or empty username only marks Critical here; the probe above has
                    // already run, and the Critical state stops the later stages.
                    if (String.IsNullOrEmpty(username)) {
                        log4.Debug("SNMPv3 requires specifying an username");
                        msgSB.AppendLine("SNMPv3 requires specifying an username");
                        result.State = ResultState.Critical;
                        result.addValue("missingUsername", new ResultValue(ResultState.Critical));
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception in the init stage, such as from list parsing or host name
                // resolution, is logged and turned into unknownInitErr; the Critical state then
                // skips all further stages.
                log4.Error("SNMP Interface, init funcs", ex);
                result.State = ResultState.Critical;
                msgSB.AppendLine("An unknown error occured during the initalisation of our SNMP interface check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }

            if (result.State == ResultState.OK)
            {
                // Any exception escaping this block, such as a third failed table fetch or an
                // unparsable index or admin state, ends the check as unknownErr instead of
                // reaching the caller.
                try
                {
                    bool hasStateIdxError = false;

                    // Every fetch path below either assigns this array or throws, which is what
                    // allows its use after the fetch blocks.
                    Variable[,] responseTable; //we need it outside of if 

                    Dictionary<int, IFXInterface> ifxInterfaces;

                    //get info about device
                    try 
                    { 
                        string sysDescription = ""; //like Linux xy 3.1.0123

                        // Device info is best effort: any failure in this block is swallowed by
                        // the empty catch below, so sysInf and versionInfo can be missing while
                        // the check goes on.
                        if (snmpVersion != 3)
                        {
                            sysDescription = snmp.getSNMPValue(address, "1.3.6.1.2.1.1.1.0", community); //all pc etc
                        }
                        else
                        {
                            sysDescription = snmp.getSNMPValueVersion3(address, "1.3.6.1.2.1.1.1.0", community, username, securityMode,
                                authentication, phrase, privatephrase);
                        }
                        
                        string uptimeRAW = "";
                        try
                        {
                            // Uptime is read only for v1/v2c. The TimeTicks value is converted to
                            // hours and rounded to one decimal, so 90 minutes of uptime gives 1.5
                            // hours; on failure the string stays empty and the uptime line is left
                            // out.
                            if (snmpVersion != 3)
                            {
                                uptimeRAW = Math.Round(((TimeTicks)snmp.getSNMPValueRAW(address, ".1.3.6.1.2.1.1.3.0", community)).ToTimeSpan().TotalHours, 1).ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("uptime snmp error: " + ex);
                        }

                        ResultValue devVal = new ResultValue(ResultState.Info);
                        devVal.addValue("ip", ip);
                        devVal.addValue("device", sysDescription);

                        msgSB.AppendLine("--IP: " + ip);
                        msgSB.AppendLine("--Device: " + sysDescription);

                        if (!String.IsNullOrEmpty(uptimeRAW))
                        {
                            devVal.addValue("uptime", uptimeRAW);
                            msgSB.AppendLine("--Uptime: " + uptimeRAW + " hours");
                        }

                        result.addValue("sysInf", devVal);

                        msgSB.AppendLine();

                        //try to get version information
                        try
                        {
                            //this could indicate the version of the image
                            string ciscoVersionOID = ".1.3.6.1.2.1.47.1.1.1.1.9.1.0";

                            string version = "";

                            // versionInfo is added only when this fetch returns; a failure is
                            // swallowed and leaves the device info already recorded in place.
                            if (snmpVersion != 3)
                            {
                                version = snmp.getSNMPValue(address, ciscoVersionOID, community);
                            }
                            else
                            {
                                version = snmp.getSNMPValueVersion3(address, ciscoVersionOID, community, username, securityMode,
                                    authentication, phrase, privatephrase);
                            }

                            ResultValue verVal = new ResultValue(ResultState.Info);
                            verVal.addValue("vers", version);
                            result.addValue("versionInfo", verVal);
      
                        }
                        catch (Exception ex)
                        {
                        }

                    } 
                    catch(Exception ex) 
                    {

                    }

                    //get table data
                    if (snmpVersion != 3)
                    {
                        // The interface table is fetched up to three times with 10 second pauses;
                        // the third attempt is not caught here, so its exception reaches the outer
                        // catch. Mode B walks the table over columns 1 to 22 instead of using the
                        // table request.
                        try
                        {
                            if (!useModeB)
                            {
                                responseTable = snmp.getSNMPTable(address, IF_TABLE, community);
                            }
                            else
                            {
                                responseTable = snmp.getSnmpTableViaWalk(address, IF_TABLE, community, 1, 22);
                            }
                        }
                        catch (Exception ex)
                        {
                            Thread.Sleep(10000);

                            try
                            {
                                if (!useModeB)
                                {
                                    responseTable = snmp.getSNMPTable(address, IF_TABLE, community);
                                }
                                else
                                {
                                    responseTable = snmp.getSnmpTableViaWalk(address, IF_TABLE, community, 1, 22);
                                }
                            }
                            catch
                            {
                                Thread.Sleep(10000);
                                if (!useModeB)
                                {
                                    responseTable = snmp.getSNMPTable(address, IF_TABLE, community);
                                }
                                else
                                {
                                    responseTable = snmp.getSnmpTableViaWalk(address, IF_TABLE, community, 1, 22);
                                }
                            }
                        }
                    }
                    else
                    {
                        // For v3 every attempt uses the v3 walk over columns 1 to 22, with the
                        // same three-attempt pattern and the third failure reaching the outer
                        // catch.
                        try
                        {
                            //index from 1 to 22
                            responseTable = snmp.getSNMPTableViaWalkVersion3(address, IF_TABLE, community, 1, 22, username, securityMode,
                                authentication, phrase, privatephrase);
                        }
                        catch (Exception ex)
                        {
                            Thread.Sleep(10000);

                            try
                            {
                                if (!useModeB)
                                {
                                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, IF_TABLE, community, 1, 22, username, securityMode,
                                        authentication, phrase, privatephrase);
                                }
                                else
                                {
                                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, IF_TABLE, community, 1, 22, username, securityMode,
                                        authentication, phrase, privatephrase);
                                }
                            }
                            catch
                            {
                                Thread.Sleep(10000);
                                if (!useModeB)
                                {
                                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, IF_TABLE, community, 1, 22, username, securityMode,
                                        authentication, phrase, privatephrase);
                                }
                                else
                                {
                                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, IF_TABLE, community, 1, 22, username, securityMode,
                                        authentication, phrase, privatephrase);
                                }
                            }
                        }
                    }
                    

                    //get IFX interface stuff
                    //this should be preferred over the normal if data (e.g. if too fast networks are used and storage is limit (int versus long))
                    ifxInterfaces = new Dictionary<int, IFXInterface>();

                    // getIFXInterfaceData catches its own errors and returns what it has
                    // collected; if nothing is returned the empty dictionary stays, and each row
                    // then either falls back to table counters or skips bandwidth.
                    try
                    {
                        ifxInterfaces = getIFXInterfaceData(snmp, address, snmpVersion, community, securityMode, username, authentication, phrase, privatephrase);
                    }
                    catch
                    {
                        try
                        {
                            Thread.Sleep(10000);

                            ifxInterfaces = getIFXInterfaceData(snmp, address, snmpVersion, community, securityMode, username, authentication, phrase, privatephrase);
                        }
                        catch
                        {
                            try
                            {
                                Thread.Sleep(10000);

                                ifxInterfaces = getIFXInterfaceData(snmp, address, snmpVersion, community, securityMode, username, authentication, phrase, privatephrase);
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }

                    // Declared outside the loop and assigned only when a row has an IFX speed, so
                    // a row without one keeps the value from an earlier row, or 0 if no earlier
                    // row had one.
                    long currentSpeedRaw = 0; //MBit/s

                    // Each row of the response array is one interface; zero rows marks noIfcInfo
                    // Critical without adding a message line.
                    int interfaceCount = responseTable.GetLength(0);
                    log4.Debug("Interfaces found: " + interfaceCount);

                    msgSB.AppendLine("Interfaces");
                    msgSB.AppendLine("----------------------------------");

                    if (interfaceCount == 0)
                    {
                        ResultValue noIfcOVVal = new ResultValue(ResultState.Critical);

                        result.State = ResultState.Critical;
                        result.addValue("noIfcInfo", noIfcOVVal);
                    }
                    else
                    {
                        // Per-row values are collected first so they can be attached under a
                        // single ifcInfo entry after the loop, together with a summary state.
                        List<ResultValue> ifcOVVals = new List<ResultValue>(); //create in advance../so we can skip entries if set in options

                        int successCount = 0; //count element without error or critical state

                        string name = "";
                        // Counts only rows whose name cell fails, so two nameless rows become
                        // "UnknownInterface 1" and "UnknownInterface 2".
                        int iteratorName = 1; //in case we have to use an unknown interface

                        for (int i = 0; i < interfaceCount; i++) //for each row
                        {
                            try
                            {
                                name = responseTable[i, SNMPInterfaceHealthFuncs.IF_NAME - 1].Data.ToString(); //name
                            }
                            catch (Exception ex)
                            {
                                name = "UnknownInterface " + iteratorName; //some devs don't have a name (e.g. phone devices)

                                log4.Debug("fallback: " + name);
                                iteratorName++;
                            }

                            // The index cell is parsed without a guard; a non-numeric value throws
                            // to the outer catch and ends the whole check as unknownErr.
                            int index = int.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_INDEX - 1].Data.ToString()); //number (index)
                            name = name.Replace("\0", string.Empty); //remove \0 string??? why need that?

                            //if we should create a positive selection and only chosen element should be in the results
                            //or we have a negative selection and the current element should be ignored
                            if (selectMode == "positive") {
                                if (interfaceTrimList.Count > 0) {
                                    bool found = foundInterface(interfaceTrimList, name, index);

                                    if (!found) {
                                        continue;
                                    }
                                }
                            } else {
                                if (interfaceTrimList.Count > 0) {
                                    bool found = foundInterface(interfaceTrimList, name, index);
                                    //if found continue to tell that we don't want to analyize (only if found true)
                                    //only process interface we do not want to force 
                                    if (found) {
                                        continue;
                                    }
                                }
                            }
                            
                            name = name.Replace('\0', ' ');

                            ResultValue ifcOVVal = new ResultValue(ResultState.Info);

                            bool isCriticalState = false;

                            msgSB.AppendLine("----Index: " + index);
                            msgSB.AppendLine("----Name:" + name);

                            ifcOVVal.addValue("name", name);
                            ifcOVVal.addValue("index", index);

                            // Stays UNKNOWN when the cell cannot be parsed, so the row is judged
                            // as not UP and hasStateIdxError adds a compMode Info value after the
                            // loop. Casting an int to the enum accepts numbers outside it, and
                            // such a number prints as itself.
                            OperState opState = OperState.UNKNOWN;

                            try
                            {
                                opState = (OperState)(int.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OPSTATUS - 1].Data.ToString())); //operational state
                            } 
                            catch
                            {
                                try
                                {
                                    hasStateIdxError = true;
                                    log4.Debug("Could not parse state to int: " + responseTable[i, SNMPInterfaceHealthFuncs.IF_OPSTATUS - 1].Data.ToString());
                                }
                                catch
                                {
                                    log4.Debug("Could not even write raw state to logs! Ask for MIB-Walk ");
                                }

                            }

                            // State rules, repeated for the admin state below: in normal mode any
                            // state other than UP is Critical, in reverse mode UP is Critical, and
                            // ignorePortState turns either Critical case into Info. Example:
                            // reverseMode with opState DOWN records OK. A Critical here also sets
                            // result.State and keeps the row out of successCount.
                            if (opState != OperState.UP)
                            {
                                if (!reverseMode)
                                {
                                    if (!ignorePortState)
                                    {
                                        isCriticalState = true;
                                        result.State = ResultState.Critical;

                                        ifcOVVal.addValue("ifcState", ResultState.Critical);
                                        msgSB.AppendLine("-------ERROR: Operational state is " + opState);
                                    } 
                                    else
                                    {
                                        ifcOVVal.addValue("ifcState", ResultState.Info);
                                        msgSB.AppendLine("-------INFO: Operational state is " + opState);
                                    }

                                    
                                }
                                else
                                {
                                    msgSB.AppendLine("-------OK: Operational state is " + opState);
                                    ifcOVVal.addValue("ifcState", ResultState.OK); //neg. Selection
                                }
                            }
                            else
                            {
                                if (!reverseMode)
                                {
                                    ifcOVVal.addValue("ifcState", ResultState.OK);
                                    msgSB.AppendLine("-------OK: Operational state is " + opState);
                                }
                                else
                                {
                                    if (!ignorePortState)
                                    {
                                        isCriticalState = true;
                                        result.State = ResultState.Critical;

                                        ifcOVVal.addValue("ifcState", ResultState.Critical);
                                        msgSB.AppendLine("-------ERROR: Operational state is " + opState);
                                    }
                                    else
                                    {
                                        ifcOVVal.addValue("ifcState", ResultState.Info);
                                        msgSB.AppendLine("-------INFO: Operational state is " + opState);
                                    }

                                }
                            }

                            ifcOVVal.addValue("ifcStateStr", opState.ToString());

                            // Unlike the operational state, this parse has no guard, so a
                            // non-numeric admin state ends the whole check through the outer
                            // catch.
                            AdminState adminState = (AdminState)(int.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_ADMIN_STATE - 1].Data.ToString()));

                            if (adminState != AdminState.UP)
                            {
                                if (!reverseMode)
                                {
                                    if (!ignorePortState)
                                    {
                                        isCriticalState = true;
                                        result.State = ResultState.Critical;

                                        ifcOVVal.addValue("admState", ResultState.Critical);
                                        msgSB.AppendLine("-------ERROR: Admin state is " + adminState);
                                    }
                                    else
                                    {
                                        ifcOVVal.addValue("admState", ResultState.Info);
                                        msgSB.AppendLine("-------INFO: Admin state is " + adminState);
                                    }

                                    
                                }
                                else
                                {
                                    ifcOVVal.addValue("admState", ResultState.OK);
                                    msgSB.AppendLine("-------OK: Admin state is " + adminState);
                                }
                            }
                            else
                            {
                                if (!reverseMode)
                                {
                                    ifcOVVal.addValue("admState", ResultState.OK);
                                    msgSB.AppendLine("-------OK: Admin state is " + adminState);
                                }
                                else
                                {
                                    if (!ignorePortState)
                                    {
                                        isCriticalState = true;
                                        result.State = ResultState.Critical;

                                        ifcOVVal.addValue("admState", ResultState.Critical);
                                        msgSB.AppendLine("-------ERROR: Admin state is " + adminState);
                                    }
                                    else
                                    {
                                        ifcOVVal.addValue("admState", ResultState.Info);
                                        msgSB.AppendLine("-------INFO: Admin state is " + adminState);
                                    }
                                }
                            }

                            ifcOVVal.addValue("admStateStr", adminState.ToString());


                            //get information for diffing/ comparison in next run

                            if (!reverseMode) //only include information if intended
                            {

                                // Error counters are evaluated only outside reverse mode; a cell
                                // that fails to parse counts as 0.
                                int currentErrIN = 0;
                                try
                                {
                                    currentErrIN = int.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_IN_ERROR - 1].Data.ToString()); //all pcs etc
                                }
                                catch (Exception ex)
                                {
                                }

                                int currentErrsOUT = 0;
                                try
                                {
                                    currentErrsOUT = int.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OUT_ERROR - 1].Data.ToString()); //all pcs etc
                                }
                                catch (Exception ex)
                                {
                                }

                                // On first sighting of a name the counters are stored and the row
                                // reports N/A with OK states; later calls compare the difference
                                // with maxFailedPackets. Example: stored IN 100, now 130,
                                // maxFailedPackets 20, so in_errors is 30 > 20 and errInState is
                                // Critical. A counter that dropped gives a negative difference,
                                // which is clamped to 0.
                                if (interfaceErrors.ContainsKey(name))
                                {
                                    int[] values = interfaceErrors[name];

                                    //value 0 = IN ERROR
                                    //value 1 = OUT ERROR

                                    int in_errors = 0; //security for negative values

                                    in_errors = currentErrIN - values[0];
                                    if (in_errors < 0) { in_errors = 0; }

                                    if (in_errors > maxFailedPackets)
                                    {
                                        isCriticalState = true;
                                        ifcOVVal.addValue("errInState", ResultState.Critical);
                                        result.State = ResultState.Critical;
                                        msgSB.AppendLine("-------ERROR: " + in_errors + " failed packets (IN) detected!!");
                                    }
                                    else
                                    {
                                        ifcOVVal.addValue("errInState", ResultState.OK);
                                        msgSB.AppendLine("-------OK: " + in_errors + " failed packets (IN) detected!!");
                                    }

                                    int out_errors = 0; //security for negative values
                                    out_errors = currentErrsOUT - values[1];
                                    if (out_errors < 0) { out_errors = 0; }

                                    if (out_errors > maxFailedPackets)
                                    {
                                        isCriticalState = true;
                                        ifcOVVal.addValue("errOutState", ResultState.Critical); //neg. Selection
                                        result.State = ResultState.Critical;
                                        msgSB.AppendLine("-------ERROR: " + out_errors + " failed packets (OUT) detected!!");
                                    }
                                    else
                                    {
                                        ifcOVVal.addValue("errOutState", ResultState.OK);
                                        msgSB.AppendLine("-------OK: " + out_errors + " failed packets (OUT) detected!!");
                                    }

                                    ifcOVVal.addValue("errInStr", in_errors);
                                    ifcOVVal.addValue("errOutStr", out_errors);

                                    // Totals include only interfaces that already had a stored
                                    // entry, and are written to MeasurementValues after the loop.
                                    overallErrorsIN += in_errors;
                                    overallErrorsOUT += out_errors;

                                    // Stored after the comparison, so the next call measures the
                                    // errors added since this one.
                                    interfaceErrors[name][0] = currentErrIN; //update the old values
                                    interfaceErrors[name][1] = currentErrsOUT;

                                }
                                else
                                {
                                    //if we do not find a value, add it to dictionary (because we do not have a first comparator)
                                    //thats why we don't need to set difference
                                    interfaceErrors.Add(name, new int[] { currentErrIN, currentErrsOUT });

                                    ifcOVVal.addValue("errInStr", "N/A");
                                    ifcOVVal.addValue("errOutStr", "N/A");
                                    ifcOVVal.addValue("errOutState", ResultState.OK);
                                    ifcOVVal.addValue("errInState", ResultState.OK);
                                }

                            }

                            //get bandwidth info
                            try
                            {
                                //uses own calculations - does not affect abv
                                //**************************
                                //for IFX
                                try
                                {
                                    // The IFX speed is used only when the row index has an IFX
                                    // entry whose speed was received (-1 means not received); an
                                    // entry with speed but in-octets still -1 switches to the
                                    // table counters through useOldIfIndexValues.
                                    if (ifxInterfaces.ContainsKey(index) && ifxInterfaces[index].Speed != -1)
                                    {
                                        currentSpeedRaw = (long)ifxInterfaces[index].Speed * IFXSPEED_TO_BYTES;

                                        //we received data via IFX but no octect values
                                        if (ifxInterfaces[index].OctectsIN == -1)
                                        {
                                            //use the normal process later
                                            log4.Debug("-Used normal IF SPEED values, IFX Table failed");
                                            useOldIfIndexValues = true; //we have an old device
                                        }

                                    }
                                    
                                }
                                catch (Exception ex)
                                {
                                    //use the normal process later
                                    log4.Debug("-Used normal IF SPEED values, IFX Table failed");
                                    useOldIfIndexValues = true; //we have an old device
                                }

                                //**************************


                                //no entry yet?
                                if (!ifcBandwithInfo.ContainsKey(name))
                                {
                                    // First sighting stores only the counters and the time; no
                                    // bandwidth is reported for this interface until a later call.
                                    BandwidthInfo bpm = new BandwidthInfo();
                                    bpm.LastCheck = DateTime.Now;
                                    

                                    //only use filled values
                                    if (!useOldIfIndexValues)
                                    {
                                        // If the index has no IFX entry while the table fallback
                                        // is off, this lookup throws and the surrounding catch
                                        // quietly skips bandwidth for the row.
                                        bpm.LastValueIN = ifxInterfaces[index].OctectsIN;  
                                    }

                                    // The 32-bit table counter replaces the IFX value when IFX
                                    // gave 0 and the rate is below 20,000,000, or when the table
                                    // fallback is on. Example: IFX speed 10 gives 10,000,000, so a
                                    // zero IFX count is replaced by the table count.
                                    if ((bpm.LastValueIN == 0 && currentSpeedRaw < 20000000) || useOldIfIndexValues)
                                    {
                                        bpm.LastValueIN = long.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OCTECTS_IN - 1].Data.ToString()); 
                                    }


                                    //only use filled values
                                    if (!useOldIfIndexValues)
                                    {
                                        bpm.LastValueOUT = ifxInterfaces[index].OctectsOUT;
                                    }

                                    if ((bpm.LastValueOUT == 0 && currentSpeedRaw < 20000000) || useOldIfIndexValues )
                                    {
                                        bpm.LastValueOUT = long.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OCTECTS_OUT - 1].Data.ToString()); 
                                    }
                                    

                                    ifcBandwithInfo.Add(name, bpm);
                                }
                                else
                                {
                                    // The current counters are chosen by the same rules as when
                                    // the entry was stored, so both sides of the difference
                                    // normally come from the same counter source.
                                    long currentValue_IN = 0;
                                    long currentValue_OUT = 0;

                                    BandwidthInfo lastInfo = ifcBandwithInfo[name];
                                    DateTime currentTime = DateTime.Now;

                                    if (!useOldIfIndexValues)
                                    {
                                        currentValue_IN = ifxInterfaces[index].OctectsIN;
                                    }

                                    if ((currentValue_IN == 0 && currentSpeedRaw < 20000000) || useOldIfIndexValues) 
                                    {
                                        currentValue_IN = long.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OCTECTS_IN - 1].Data.ToString()); //all pcs etc
                                    }


                                    if (!useOldIfIndexValues)
                                    {
                                        currentValue_OUT = ifxInterfaces[index].OctectsOUT;
                                    }

                                    if ((currentValue_OUT == 0 && currentSpeedRaw < 20000000) || useOldIfIndexValues)
                                    {
                                        currentValue_OUT = long.Parse(responseTable[i, SNMPInterfaceHealthFuncs.IF_OCTECTS_OUT - 1].Data.ToString()); //all pcs etc
                                    }



                                    //*************************************
                                    //update
                                    if (currentValue_IN >= lastInfo.LastValueIN && currentValue_OUT >= lastInfo.LastValueOUT)
                                    {
                                        // Reached only when neither counter decreased since the
                                        // stored entry, so a counter wrap or reset gives no
                                        // bandwidth line for this call.
                                        double bandwidthDiffIN = currentValue_IN - lastInfo.LastValueIN;
                                        //result in MBit/s ... 

                                        long currentSpeedMax = currentSpeedRaw * 60 * (long)Math.Ceiling((currentTime - lastInfo.LastCheck).TotalMinutes);

                                        // The capacity is the rate times 60 times the elapsed
                                        // minutes rounded up, so any elapsed time under a minute
                                        // counts as one minute. A zero rate would make it 0, and
                                        // forcing 1 avoids dividing by zero.
                                        if(currentSpeedMax == 0) {
                                            currentSpeedMax = 1;
                                        }

                                        // Octets times 8 gives bits and times 100 gives percent.
                                        // Example: speed 100 gives rate 100,000,000; 4.2 minutes
                                        // round up to 5, so capacity is 100,000,000 × 60 × 5 =
                                        // 30,000,000,000; 375,000,000 octets in gives
                                        // 3,000,000,000 bits, which is 10 percent.
                                        double bandwidthPercentIN = (bandwidthDiffIN * 8 * 100) / currentSpeedMax;
                                        bandwidthPercentIN = Math.Round(bandwidthPercentIN, 1);

                                        double bandwidthPercentOUT = ((currentValue_OUT - lastInfo.LastValueOUT) * 8d * 100d) / currentSpeedMax;
                                        bandwidthPercentOUT = Math.Round(bandwidthPercentOUT, 1);

                                        // Values above 30000 percent, which a capacity forced to 1
                                        // readily produces, are left out of both the message and
                                        // the result.
                                        if (bandwidthPercentIN <= 30000 && bandwidthPercentOUT <= 30000)
                                        {
                                            msgSB.AppendLine("-------INFO: Bandwidth in " + bandwidthPercentIN + "%, out " + bandwidthPercentOUT + "%");
                                            ifcOVVal.addValue("inStateStr", bandwidthPercentIN);
                                            ifcOVVal.addValue("outStateStr", bandwidthPercentOUT);
                                        }
                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                //no output if we can't get the information (to make the result smaller) 
                            }

                            //*****************************************************************************
                            //get alias information (optional)
                            try
                            {
                                // The alias is added only when the IFX entry holds a non-empty
                                // value, which getIFXInterfaceData has already trimmed.
                                if (ifxInterfaces.ContainsKey(index))
                                {
                                    string aliasInfo = ifxInterfaces[index].Alias;
                                    if (!String.IsNullOrEmpty(aliasInfo))
                                    {
                                        ifcOVVal.addValue("ifAlias", aliasInfo);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                log4.Debug("ifx Alias not available!");
                            }

                            //***************************************************************************

                            if (!isCriticalState)
                            {
                                successCount++; //if nothing critical, increase count
                            }

                            msgSB.AppendLine();

                            ifcOVVals.Add(ifcOVVal);

                        }

                        result.MeasurementValues.setValue("InErrorsTotal", overallErrorsIN);
                        result.MeasurementValues.setValue("OutErrorsTotal", overallErrorsOUT);

                        // Set when at least one row's operational state could not be parsed and
                        // was treated as UNKNOWN.
                        if (hasStateIdxError)
                        {
                            result.addValue("compMode", new ResultValue(ResultState.Info));
                        }

                        if (ifcOVVals.Count > 0)
                        {
                            ResultValue ifcOVVal;

                            // The summary is Critical when any listed row was critical, and
                            // carries succCnt plus each row value under "items". Example: 5 rows
                            // with 4 fine gives succCnt 4 and a Critical summary.
                            if (successCount != ifcOVVals.Count) //if not all elements are okay
                            {
                                result.State = ResultState.Critical;
                                ifcOVVal = new ResultValue(ResultState.Critical);
                            }
                            else
                            {
                                ifcOVVal = new ResultValue(ResultState.OK);
                            }

                            ifcOVVal.addValue("succCnt", successCount);
                            ifcOVVals.ForEach(item => ifcOVVal.addValue("items", item));


                            result.addValue("ifcInfo", ifcOVVal);
                        }
                        else
                        {
                            // Reached when table rows existed but the selection list filtered out
                            // every one of them.
                            ResultValue noIfcOVVal = new ResultValue(ResultState.Critical);

                            result.addValue("noIfcInfo", noIfcOVVal);
                            result.State = ResultState.Critical;
                            msgSB.AppendLine("--Error: No interface found!");
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Any failure in the fetch or loop stage ends the check as unknownErr; values
                    // already added before the failure stay in the result.
                    log4.Error("SNMP Interface, exec funcs", ex);
                    result.State = ResultState.Critical;
                    msgSB.AppendLine("An unknown error occured during the execution of our SNMP interface check");
                    result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                }
            }

            // The message is set on every path, including early init failures, because every catch
            // above only records and continues to this point.
            result.Message = msgSB.ToString();
            return result;
        }

        //new parameter (the interface - only for mapping)
        //any type of facility
        public Dictionary<string, string> getInterfaces(string ip, string community, int snmpVersion, bool useModeB)
        {
            //enable snmp opert.
            SNMP snmp = new SNMP(snmpVersion);

            // Lists interfaces for mapping without judging them, and reports failures by throwing
            // rather than through a Result; the timeout is half that of the health check.
            snmp.Timeout = 15000; // Max wait period (milliseconds) for a response from the device (Not required if using default value)
            snmp.RetryCount = 5;  // Number of request retries (Not required if using default value)

            
            System.Net.IPAddress address = null;

            //ret value - interface index and name + operational and admin state
            Dictionary<string ,string> ifcInfo = new Dictionary<string, string>();


            address = SNMP.getIPFromHostName(ip);

            // Ping and SNMP probe are each retried once after 10 seconds; a second failure throws
            // with a message for the caller. The ping uses the resolved address while the probe
            // uses the original ip string.
            if (!snmp.isDeviceOnline(address))
            {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(address))
                {
                    throw new Exception("Device seems to be offline (ping failed)");
                }
            }

            //snmp port?
            if (!snmp.isPossible(ip, community))
            {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, community))
                {
                    throw new Exception("Standard snmp information was not available. Please make sure that port 161 is not blocked, that snmp is activated on the device and the community is correct!");
                }
            }


            try
            {
                Variable[,] responseTable;

                //can just used for standard interfaces
                if (!useModeB)
                {
                    // Mode B here walks the table without the 1 to 22 column range that the health
                    // check passes.
                    responseTable = snmp.getSNMPTable(address, SNMPInterfaceHealthFuncs.IF_TABLE, community);
                }
                else
                {
                    responseTable = snmp.getSnmpTableViaWalk(address, SNMPInterfaceHealthFuncs.IF_TABLE, community);
                }

                int interfaceCount = responseTable.GetLength(0);

                for (int i = 0; i < interfaceCount; i++) //for each row
                {
                    // Cells are read by zero-based position: 0 index, 1 name, 7 operational and 6
                    // admin state, the same cells that IF_INDEX, IF_NAME, IF_OPSTATUS and
                    // IF_ADMIN_STATE select in the health check.
                    string index = responseTable[i, 0].Data.ToString();
                    string name = responseTable[i, 1].Data.ToString(); //name 
                    name = name.Replace("\0", string.Empty); //remove \0 string??? why need that?
                    int eOpState = int.Parse(responseTable[i, 7].Data.ToString());
                    int eAdmState = int.Parse(responseTable[i, 6].Data.ToString());

                    string adminState = eAdmState.ToString();
                    string opState = eOpState.ToString();
                    // Known numbers become enum names and unknown ones stay as digits; operational
                    // 2 with admin 3 gives "UP|DOWN", while an operational 9 stays "9".
                    if (Enum.IsDefined(typeof(OperState), eOpState))
                    {
                        opState = ((OperState)eOpState).ToString();
                    }

                    if (Enum.IsDefined(typeof(AdminState), eAdmState))
                    {
                        adminState = ((AdminState)eAdmState).ToString();
                    }
                    

                    // "index||name" is the exact form foundInterface matches, so returned keys can
                    // be used as selection entries; a repeated key keeps the first row.
                    if (!ifcInfo.ContainsKey(index + "||" + name)) //just to be sure
                    {
                        ifcInfo.Add(index + "||" + name, opState + "|" + adminState);
                    }

                }


            }
            catch (Exception ex)
            {
                // Any failure, including a state cell that does not parse, is logged at debug
                // level and replaced by a generic exception, so the caller does not receive the
                // original cause.
                log4.Debug("SNMPInterfaceAgent, getRemoteData", ex);
                throw new Exception("No inteface information available");
            }

            return ifcInfo;

        }


        /// <summary>
        /// Same listing for SNMPv3. The encryption argument is applied to the SNMP object before
        /// any request.
        /// </summary>
        public Dictionary<string, string> getInterfaces(string ip, string community, int snmpVersion, bool useModeB,
            string securityMode, string username, string authentication, string phrase, string privatephrase, string encryption)
        {
            //enable snmp opert.
            SNMP snmp = new SNMP(snmpVersion);

            snmp.Timeout = 15000; // Max wait period (milliseconds) for a response from the device (Not required if using default value)
            snmp.RetryCount = 5;  // Number of request retries (Not required if using default value)


            System.Net.IPAddress address = null;

            //ret value - interface index and name + operational and admin state
            Dictionary<string, string> ifcInfo = new Dictionary<string, string>();

            // The privacy protocol must be set before the first request because the probe and the
            // walk below use it; it is applied only for version 3.
            if (snmpVersion == 3)
            {
                setEncryptionV3(snmp, encryption);
            }


            address = SNMP.getIPFromHostName(ip);

            if (!snmp.isDeviceOnline(address))
            {
                Thread.Sleep(10000);
                if (!snmp.isDeviceOnline(address))
                {
                    throw new Exception("Device seems to be offline (ping failed)");
                }
            }

            // This overload probes with the v3 credential form whatever snmpVersion is.
            if (!snmp.isPossible(ip, username, community, securityMode, authentication, phrase, privatephrase))
            {
                Thread.Sleep(10000);
                if (!snmp.isPossible(ip, username, community, securityMode, authentication, phrase, privatephrase))
                {
                    throw new Exception("Standard snmp information was not available. Please make sure that port 161 is not blocked, that snmp is activated on the device and the community is correct!");
                }
            }


            try
            {
                Variable[,] responseTable;

                // Both branches run the same v3 walk over columns 1 to 22.
                if (!useModeB)
                {
                    //1 to 22
                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, SNMPInterfaceHealthFuncs.IF_TABLE, community, 1, 22, username, securityMode,
                                authentication, phrase, privatephrase);
                }
                else
                {
                    responseTable = snmp.getSNMPTableViaWalkVersion3(address, SNMPInterfaceHealthFuncs.IF_TABLE, community, 1, 22, username, securityMode,
                                authentication, phrase, privatephrase);
                }

                int interfaceCount = responseTable.GetLength(0);

                for (int i = 0; i < interfaceCount; i++) //for each row
                {
                    // Row parsing, state naming and "index||name" keys follow the v1/v2c overload
                    // exactly.
                    string index = responseTable[i, 0].Data.ToString();
                    string name = responseTable[i, 1].Data.ToString(); //name 
                    name = name.Replace("\0", string.Empty); //remove \0 string??? why need that?
                    int eOpState = int.Parse(responseTable[i, 7].Data.ToString());
                    int eAdmState = int.Parse(responseTable[i, 6].Data.ToString());

                    string adminState = eAdmState.ToString();
                    string opState = eOpState.ToString();
                    if (Enum.IsDefined(typeof(OperState), eOpState))
                    {
                        opState = ((OperState)eOpState).ToString();
                    }

                    if (Enum.IsDefined(typeof(AdminState), eAdmState))
                    {
                        adminState = ((AdminState)eAdmState).ToString();
                    }


                    if (!ifcInfo.ContainsKey(index + "||" + name)) //just to be sure
                    {
                        ifcInfo.Add(index + "||" + name, opState + "|" + adminState);
                    }

                }


            }
            catch (Exception ex)
            {
                log4.Debug("SNMPInterfaceAgent, getRemoteData", ex);
                throw new Exception("No inteface information available");
            }

            return ifcInfo;

        }


        /// <summary>
        /// Walks the IFX subtree and returns one IFXInterface per interface index, with fields left
        /// at their -1 or null defaults when a column is missing or does not parse. Any exception
        /// during the walk or grouping is logged at debug level and the dictionary built so far is
        /// returned, so callers get an empty or partial result rather than an exception.
        /// </summary>
        Dictionary<int, IFXInterface> getIFXInterfaceData(SNMP snmp, System.Net.IPAddress address, 
            int snmpVersion, string community, string securityMode, string username, string authentication, string phrase, string privatephrase)
        {
            Dictionary<int, IFXInterface> ifxInterfaces = new Dictionary<int, IFXInterface>();
            
            //parse all the data only via oid
            try
            {
                List<Variable> vars = new List<Variable>();

                if (snmpVersion != 3)
                {
                    vars = snmp.getSNMPWalkData(address, community, IFX_TABLE);
                }
                else
                {
                    vars = snmp.getSNMPWalkDataV3(address, community, IFX_TABLE, username, securityMode,
                                authentication, phrase, privatephrase);
                }


                Dictionary<string, List<Variable>> varGroups = new Dictionary<string, List<Variable>>();
                foreach (Variable content in vars)
                {

                    // Removing the subtree prefix leaves entry, column and index:
                    // 1.3.6.1.2.1.31.1.1.1.6.12 becomes "1.6.12", so items holds "1", "6", "12"
                    // and the group key is "12.". Variables of different columns for the same
                    // index end up in one group.
                    string[] items = content.Id.ToString().Replace("1.3.6.1.2.1.31.1.1.", "").Split('.');

                    //2+ elements for ifxINET
                    string iftype = items[0] + "." + items[1];
  
                    //needed to identify different elements (e.g. group different oids together)
                    string id = string.Empty;

                    for (int i = 2; i < items.Length; i++) {
                        id += items[i] + ".";
                    }

                    if (varGroups.ContainsKey(id))
                    {
                        varGroups[id].Add(content);
                    }
                    else
                    {
                        varGroups.Add(id, new List<Variable>() { content });
                    }
                }

                // An empty walk returns the empty dictionary without an error.
                if (varGroups.Count == 0) {
                    log4.Debug("no ifx variables found!");
                    return ifxInterfaces;
                }


                foreach (KeyValuePair<string, List<Variable>> group in varGroups)
                {

                    IFXInterface entry = new IFXInterface();

                    // The index is the key text before the first dot, so "12." gives 12. A
                    // variable with only two parts gives an empty key, and this parse then throws
                    // into the outer catch.
                    int index = int.Parse(group.Key.Substring(0, group.Key.IndexOf(".")));
                

                    foreach (Variable info in group.Value)
                    {
                        string oidToCheck = info.Id.ToString();
                        try
                        {
                           
                            // Each variable sets at most one field; a value that fails to parse
                            // leaves that field at its default and the loop moves on to the next
                            // variable. Speed is parsed as int, the octet counters as long.
                            if (info.Id.ToString().StartsWith(IFX_OCTECTS_IN))
                            {
                                entry.OctectsIN = long.Parse(info.Data.ToString());
                                continue;
                            }

                            if (info.Id.ToString().StartsWith(IFX_OCTECTS_OUT))
                            {
                                entry.OctectsOUT = long.Parse(info.Data.ToString());
                                continue;
                            }

                            if (info.Id.ToString().StartsWith(IFX_SPEED))
                            {
                                entry.Speed = int.Parse(info.Data.ToString());
                                continue;
                            }

                            if (info.Id.ToString().StartsWith(IFX_ALIAS))
                            {
                                entry.Alias = info.Data.ToString().Trim();
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                    }

                    //to avoid double entries .. overwrite?
                    //do so if element does not exists
                    if (!ifxInterfaces.ContainsKey(index))
                    {
                        // Two group keys can start with the same number, such as "12." and
                        // "12.1."; only the first one seen is stored.
                        ifxInterfaces.Add(index, entry);
                    }

                }

            }
            catch (Exception ex)
            {
                log4.Debug("IFX interfaces, get data via substree walk!", ex);
            }

            //finally return, maybe only one interface is in it, maybe none!

            return ifxInterfaces;

        }


        /// <summary>
        /// Entries containing "||" must equal "index||name" exactly, so "3||eth0" matches only
        /// index 3 named eth0; other entries are compared with the name alone. Comparisons are
        /// exact and case-sensitive. An empty list gives false, and an exception inside the loop
        /// also returns false because found is only set right before break.
        /// </summary>
        bool foundInterface(List<string> chosenList, string currentEntry, int currentID)
        {
            bool found = false;

            try
            {
                foreach (string ifcID in chosenList)
                {
                    //do we have a differentiation between ID and NAME?
                    if (ifcID.Contains("||"))
                    {
                        //if so only match if id and name equal
                        if (ifcID == currentID.ToString() + "||" + currentEntry)
                        {
                            found = true;
                            break;
                        }
                    }
                    else //no? check only name
                    {
                        if (ifcID == currentEntry)
                        {
                            found = true;
                            break;
                        }
                    }
                }
            }catch(Exception ex) {
                
            }

            return found;
        }

        /// <summary>
        /// Sets the SNMPv3 privacy protocol by name. Unknown names use the default protocol.
        /// </summary>
        private static void setEncryptionV3(SNMP snmp, string encryption)
        {
            // Names must match exactly and case-sensitively, so "aes" gets the default protocol; a
            // null encryption also falls through to default.
            switch (encryption) {
                case "DES": {
                    snmp.EncryptionV3 = SNMPV3Encryption.DESPrivProtocol;
                    break;
                }
                case "AES": {
                    snmp.EncryptionV3 = SNMPV3Encryption.AESPrivProtocol;
                    break;
                }
                case "AES192": {
                    snmp.EncryptionV3 = SNMPV3Encryption.AESPrivProtocol192;
                    break;
                }
                case "AES256": {
                    snmp.EncryptionV3 = SNMPV3Encryption.AESPrivProtocol256;
                    break;
                }
                case "Default":
                default: {
                    snmp.EncryptionV3 = SNMPV3Encryption.DefaultPrivProtocol;
                    break;
                }
            }
        }

    }
}
