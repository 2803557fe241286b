/*
 * Runs an SNMP throughput and error check on one chosen interface of a network device and reports
 * the outcome as a Result. The agent class reads its settings, does a reachability-only check when
 * settings are incomplete, and otherwise hands everything to LancomFuncs. LancomFuncs first
 * confirms ping and SNMP access, then resolves the device OID and fills its interface-name map,
 * then reads four tables whose rows it matches by position. The same interface-name map also feeds
 * the "display|,|key" choice list that getRemoteData offers, and the check later parses that form
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using QuaneVex.Agents.Helpers.Network.Lancom;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.LancomThroughputAgent
{

    public class LancomFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so messages from this helper and from the agent
        /// appear under the same logger name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LancomThroughputAgent));

        /// <summary>
        /// Each of these OIDs is a format string whose {0} is replaced by the device OID from
        /// Lancom.initDeviceOID, so one set of templates serves every device family that call can
        /// return.
        /// </summary>
        private string THROUGHPUT_TABLE = ".1.3.6.1.4.1.2356.{0}.1.4.8";
        private string THROUGHPUT_ERROR_TABLE = ".1.3.6.1.4.1.2356.{0}.1.4.3";
        private string THROUGHPUT_PACKET_TABLE = ".1.3.6.1.4.1.2356.{0}.1.4.2";
        private string INFO_INTERFACES = ".1.3.6.1.4.1.2356.{0}.1.14";
        
        /// <summary>
        /// Maps interface key to display name for active interfaces. Nothing ever clears it, so on
        /// a reused instance it keeps entries from earlier calls, and a key already present keeps
        /// its first name.
        /// </summary>
        private Dictionary<String, string> interfaceNames = new Dictionary<string, string>();

        /// <summary>
        /// Table columns here are 1-based, and reads subtract 1 to get the array index. For
        /// example, PACKETS_RX 2 reads packetTable[i, 1].
        /// </summary>
        private const int THROUGHPUT_RX = 4;
        private const int THROUGHPUT_TX = 5;

        private const int ERRORS_RXL1 = 2;
        private const int ERRORS_RXL2 = 3;
        private const int ERRORS_RXL3 = 4;
        private const int ERRORS_TX = 6;

        private const int PACKETS_RX = 2;
        private const int PACKETS_TX = 3;

        /// <summary>
        /// Columns of the interface info table: key at index 0, details at 1, mode or status at 2,
        /// display name at 4. The code reads them with literal indexes, and only KEY_NAME is passed
        /// on, to the walk fallback.
        /// </summary>
        private const int KEY_NAME = 1;
        private const int IF_STATUS = 2;
        private const int IF_MODE = 3;
        private const int NICE_NAME = 5;

        /// <summary>
        /// This ratio equals 1/5000, the limit named in the messages. With 10 errors in 40000
        /// packets the ratio is 0.00025, which is above 0.0002 and is reported as an error.
        /// </summary>
        private const double _ERROR_TO_SUCCESS_RATE = 0.0002;
        /// <summary>
        /// Builds the whole report into result and returns that same object. Argument order
        /// matters: the caller passes max RX, max TX, min TX, min RX. A min of 0 turns off the
        /// lower bound for that direction.
        /// </summary>
        public Result getLancomThroughputInfo(string ip, string ifc, double maxThroughputRX, double maxThroughputTX, double minThroughputTX, double minThroughputRX , string community, Result result)
        {
            StringBuilder resultMessage = new StringBuilder();

            resultMessage.AppendLine("Lancom Throughput Overview");
            resultMessage.AppendLine("----------------------------------------");
            SNMP snmp = null;
            IPAddress target = null;
            string deviceOID = string.Empty;

            string choiceIFCKey = string.Empty;

            try
            {
                // The measurement container is replaced on every run, so values from an earlier
                // execution on the same Result never carry over.
                result.MeasurementValues = new MeasurementValues(MeasurementUnit.type);


                snmp = new SNMP(2);
                target = SNMP.getIPFromHostName(ip);
               
                    // A device gets a second chance after a 10-second pause before it counts as
                    // offline. The SNMP probe below still runs even if ping failed, so both
                    // failures can be reported together.
                    if (!snmp.isDeviceOnline(target))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isDeviceOnline(target))
                        {
                            resultMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.criticalerror));
                            result.State = ResultState.criticalerror;
                        }
                    }
                    if (!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            resultMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.criticalerror));
                            result.State = ResultState.criticalerror;
                        }
                    }

                    // The rest of initialisation runs only if neither probe set a failure state.
                    // This relies on result arriving in the ok state.
                    if (result.State == ResultState.ok)
                    {

                        deviceOID = Lancom.initDeviceOID(target, community);
                        log4.Debug("deviceOID: " + deviceOID);
                        // This fills interfaceNames with active interfaces only, so an interface
                        // that exists but is not active counts as not found.
                        initInterfaceNames(snmp, target, community, deviceOID);


                        // A value containing "|,|" comes from the getInterfaces choice list, which
                        // has the form "display|,|key". The part after the separator is taken
                        // directly as the table key.
                        if (ifc.Contains("|,|"))
                        {
                            String choiceIFC = ifc.Split(new string[] { "|,|" }, StringSplitOptions.None)[1].Trim();
                            if (!interfaceNames.ContainsKey(choiceIFC))
                            {
                                result.State = ResultState.criticalerror;
                                resultMessage.AppendLine("--ERROR: Could not find chosen interface " + ifc);
                                var ifcNotFound = new ResultValue(ResultState.criticalerror);
                                ifcNotFound.addValue("ifc", ifc);
                                result.addValue("ifcNotFound", ifcNotFound);
                            }
                            // The key is assigned even when it was not found. The critical state
                            // set above stops the measurement block from running, so the key is
                            // never used in that case.
                            choiceIFCKey = choiceIFC;
                        }
                        else
                        {
                            // A plain value is treated as a display name. If several keys share
                            // that name, the loop below keeps the last matching key.
                            if (!interfaceNames.ContainsValue(ifc))
                            {
                                result.State = ResultState.criticalerror;
                                resultMessage.AppendLine("--ERROR: Could not find chosen interface " + ifc);
                                var ifcNotFound = new ResultValue(ResultState.criticalerror);
                                ifcNotFound.addValue("ifc", ifc);
                                result.addValue("ifcNotFound", ifcNotFound);
                            }
                            foreach (KeyValuePair<String, string> pair in interfaceNames)
                            {
                                if (pair.Value == ifc)
                                {
                                    choiceIFCKey = pair.Key;
                                }
                            }
                        }
                    }
                
            }
            catch (Exception e)
            {
                log4.Error("Lancom Throughput , init snmp. ", e);
                resultMessage.AppendLine("An unknown error occured during the initialisation of our Lancom throughput check.");
                result.State = ResultState.criticalerror;
                result.addValue("unknownInitErr", new ResultValue(ResultState.criticalerror));
            }

            // Measurement runs only after a clean initialisation. Any exception from here on turns
            // into one generic critical error.
            if (result.State == ResultState.ok)
            {
                try
                {
                    try
                    {
                        // The version string is informational only. Any failure to read it is
                        // ignored, so it cannot change the check outcome.
                        String versionInfo = snmp.getSNMPValue(target, ".1.3.6.1.4.1.2356.11.3.1.1.3.1", community);
                        var versionInfoVal = new ResultValue(ResultState.info);
                        versionInfoVal.addValue("vers", versionInfo);
                        result.addValue("versionInfo", versionInfoVal);

                    }
                    catch (Exception) { }


                    // The four tables are read separately but indexed with the same row i. This
                    // assumes the device returns them with the same row count and order. A shorter
                    // table causes an index exception, which the outer catch turns into
                    // unknownErr.
                    Variable[,] ifcTable = snmp.getSNMPTable(target, string.Format(THROUGHPUT_TABLE, deviceOID), community);
                    Variable[,] packetTable = snmp.getSNMPTable(target, string.Format(THROUGHPUT_PACKET_TABLE, deviceOID), community);
                    Variable[,] errTable = snmp.getSNMPTable(target, string.Format(THROUGHPUT_ERROR_TABLE, deviceOID), community);
                    Variable[,] nameTable = snmp.getSNMPTable(target, string.Format(INFO_INTERFACES, deviceOID), community);

                    int totalNr = ifcTable.GetLength(0);


                    List<ResultValue> itemsResult = new List<ResultValue>();
                    int succCnt = 0;
                    for (int i = 0; i < totalNr; i++)
                    {
                        // Column 0 of the throughput table holds the interface key, which is
                        // compared with the resolved choiceIFCKey. Only matching rows are
                        // evaluated.
                        String keyName = ifcTable[i, 0].Data.ToString();
                        String ifName = nameTable[i, 4].Data.ToString();
                        if (keyName.Equals(choiceIFCKey))
                        {
                            var ifcInfoVal = new ResultValue(ResultState.info);

                            bool err = false;
                            // The mode code comes from the same column that initInterfaceNames
                            // reads as status. Codes 0, 5 and 9 fail the check, 4 passes, and any
                            // other code adds no mode entry and no error.
                            int ifcmodeInt = int.Parse(nameTable[i, 2].Data.ToString());
                            resultMessage.AppendLine("--Check on inteface " + ifName );
                            ifcInfoVal.addValue("name", ifName);
                            string ifcDet = nameTable[i, 1].Data.ToString();
                            switch (ifcmodeInt)
                            {
                                case 0:
                                    result.State = ResultState.criticalerror;
                                    resultMessage.AppendLine("--ERROR: Interface mode is unknown");
                                    ifcInfoVal.addValue("ifcmode", ResultState.criticalerror);
                                    ifcInfoVal.addValue("ifcmodeStr", "unknown");
                                    err = true;
                                    break;
                                    
                                case 4:
                                    resultMessage.AppendLine("--OK: Interface mode is active");
                                    ifcInfoVal.addValue("ifcmode", ResultState.ok);
                                    ifcInfoVal.addValue("ifcmodeStr", "active");                                    
                                    break;
                                case 5:
                                    result.State = ResultState.criticalerror;
                                    resultMessage.AppendLine("--ERROR: Interface mode is passive");
                                    ifcInfoVal.addValue("ifcmode", ResultState.criticalerror);
                                    ifcInfoVal.addValue("ifcmodeStr", "passive");
                                    err = true;
                                    break;
                                case 9:
                                    result.State = ResultState.criticalerror;
                                    resultMessage.AppendLine("--ERROR: Interface mode is callback");
                                    ifcInfoVal.addValue("ifcmode", ResultState.criticalerror);
                                    ifcInfoVal.addValue("ifcmodeStr", "callback");
                                    err = true;
                                    break;
                                default:
                                    break;

                            }
                            resultMessage.AppendLine("--------Details: " + ifcDet);
                            ifcInfoVal.addValue("ifcDet", ifcDet);

                            // Columns 3 and 4 (indexes for THROUGHPUT_RX and THROUGHPUT_TX) are
                            // divided by 100 and then by 1024. For example, a raw 51200 gives 512,
                            // then 0.5, and 0.5 is what the thresholds are compared against.
                            Double throughput = Double.Parse(ifcTable[i, 3].Data.ToString());
                            Double throughputTX = Double.Parse(ifcTable[i, 4].Data.ToString());
                            throughput = throughput / 100;
                            throughputTX = throughputTX / 100;
                            throughput /= 1024;
                            throughputTX /= 1024;

                            // Measurements are multiplied back by 1024*1024 before rounding. For
                            // the raw value 51200 this stores 524288, so the stored value is
                            // raw/100*1024 rather than the compared unit.
                            result.MeasurementValues.setValue("Throughput RX", throughput * 1024 * 1024);
                            result.MeasurementValues.setValue("Throughput TX", throughputTX * 1024 * 1024);

                            // Rounding to two decimals happens only after the measurement is
                            // stored, so the threshold test and the message use the rounded value.
                            // For example, 0.125 becomes 0.13 with AwayFromZero.
                            throughput = Math.Round(throughput, 2, MidpointRounding.AwayFromZero);
                            // With a nonzero minimum, values outside [min, max] fail. With min 0
                            // only the upper bound applies, so a zero reading still passes.
                            if (minThroughputRX != 0)
                            {
                                if (throughput > maxThroughputRX || throughput < minThroughputRX)
                                {
                                    resultMessage.AppendLine("--ERROR: Average throughput RX is " + throughput.ToString() + " Mbps");
                                    ifcInfoVal.addValue("rxState", ResultState.criticalerror);
                                    result.State = ResultState.criticalerror;
                                    err = true;
                                }
                                else
                                {
                                    resultMessage.AppendLine("--OK: Average throughput RX is " + throughput.ToString() + " Mbps");
                                    ifcInfoVal.addValue("rxState", ResultState.ok);
                                }
                            }
                            else
                            {
                                if (throughput > maxThroughputRX)
                                {
                                    resultMessage.AppendLine("--ERROR: Average throughput RX is " + throughput.ToString() + " Mbps");
                                    ifcInfoVal.addValue("rxState", ResultState.criticalerror);
                                    result.State = ResultState.criticalerror;
                                    err = true;
                                }
                                else
                                {
                                    resultMessage.AppendLine("--OK: Average throughput RX is " + throughput.ToString() + " Mbps");
                                    ifcInfoVal.addValue("rxState", ResultState.ok);
                                }
                            }
                            // The numeric throughput is stored under the "...Str" key even though
                            // it is a double, not text.
                            ifcInfoVal.addValue("rxStateStr", throughput);

                            throughputTX = Math.Round(throughputTX, 2, MidpointRounding.AwayFromZero);
                            if (minThroughputTX != 0)
                            {
                                if (throughputTX > maxThroughputTX || throughputTX < minThroughputTX)
                                {
                                    resultMessage.AppendLine("--ERROR: Average throughput TX is " + throughputTX.ToString() + " Mbytes\\sec");
                                    ifcInfoVal.addValue("txState", ResultState.criticalerror);
                                    result.State = ResultState.criticalerror;
                                    err = true;
                                }
                                else
                                {
                                    resultMessage.AppendLine("--OK: Average throughput TX is " + throughputTX.ToString() + " Mbytes\\sec");
                                    ifcInfoVal.addValue("txState", ResultState.ok);
                                }
                            }
                            else
                            {
                                if (throughputTX > maxThroughputTX)
                                {
                                    resultMessage.AppendLine("--ERROR: Average throughput TX is " + throughputTX.ToString() + " Mbytes\\sec");
                                    ifcInfoVal.addValue("txState", ResultState.criticalerror);
                                    result.State = ResultState.criticalerror;
                                    err = true;
                                }
                                else
                                {
                                    resultMessage.AppendLine("--OK: Average throughput TX is " + throughputTX.ToString() + " Mbytes\\sec");
                                    ifcInfoVal.addValue("txState", ResultState.ok);
                                }
                            }
                            ifcInfoVal.addValue("txStateStr", throughputTX);

                            log4.Debug("value packetRX: " + packetTable[i, PACKETS_RX - 1].Data.ToString());
                            // Packet and error counters are parsed as long, so a non-numeric cell
                            // throws and ends the whole check through the outer catch.
                            long packetRX = long.Parse(packetTable[i, PACKETS_RX - 1].Data.ToString());
                            log4.Debug("value packetTX: " + packetTable[i, PACKETS_TX - 1].Data.ToString());
                            long packetTX = long.Parse(packetTable[i, PACKETS_TX - 1].Data.ToString());

                            log4.Debug("value errorRX: " + errTable[i, ERRORS_RXL1 - 1].Data.ToString());
                            log4.Debug("value errorRX Add1: " + errTable[i, ERRORS_RXL2 - 1].Data.ToString());
                            log4.Debug("value errorRX Add2: " + errTable[i, ERRORS_RXL3 - 1].Data.ToString());

                            log4.Debug("value errorTX: " + errTable[i, ERRORS_TX - 1].Data.ToString());
                            // RX errors are the sum of three columns (indexes 1, 2, 3 of the error
                            // table), while TX errors come from a single column at index 5.
                            long errorRX = long.Parse(errTable[i, ERRORS_RXL1 - 1].Data.ToString());
                            errorRX += long.Parse(errTable[i, ERRORS_RXL2 - 1].Data.ToString());
                            errorRX += long.Parse(errTable[i, ERRORS_RXL3 - 1].Data.ToString());
                            long errorTX = long.Parse(errTable[i, ERRORS_TX - 1].Data.ToString());
                            double ratioRX = 0;
                            // With zero packets the ratio stays 0, which avoids dividing by zero
                            // and never triggers the error-rate branch, whatever the error count.
                            if (packetRX != 0)
                            {
                                ratioRX = (double)errorRX / packetRX;
                            }
                            if (ratioRX > _ERROR_TO_SUCCESS_RATE)
                            {
                                result.State = ResultState.criticalerror;
                                err = true;
                                resultMessage.AppendLine("--ERROR: Error rate (rx side) is over 1:5000, packets send: " + packetRX.ToString() + " error packets: " + errorRX.ToString() + ",ratio: " + ratioRX.ToString());
                                var packErrRXVal = new ResultValue(ResultState.criticalerror);
                                packErrRXVal.addValue("packts", packetRX);
                                packErrRXVal.addValue("errors", errorRX);
                                packErrRXVal.addValue("ratio", ratioRX);
                                result.addValue("packErrRX", packErrRXVal);
                            }
                            Double ratioTX = 0;
                            if (packetTX != 0)
                            {
                                ratioTX = (double)errorTX / packetTX;
                            }
                            if (ratioTX > _ERROR_TO_SUCCESS_RATE)
                            {
                                err = true;
                                result.State = ResultState.criticalerror;
                                resultMessage.AppendLine("--ERROR: Error rate (tx side) is over 1:5000, packets send: " + packetTX.ToString() + " error packets: " + errorTX.ToString() + ",ratio: " + ratioTX.ToString());
                                var packErrTXVal = new ResultValue(ResultState.criticalerror);
                                packErrTXVal.addValue("packts", packetTX);
                                packErrTXVal.addValue("errors", errorTX);
                                packErrTXVal.addValue("ratio", ratioTX);
                                result.addValue("packErrTX", packErrTXVal);
                            }

                            // An interface counts as a success only if no mode, throughput or
                            // error-rate check set err. succCnt is later compared with the number
                            // of evaluated rows.
                            if (!err)
                            {
                                succCnt = succCnt + 1;
                            }
                            itemsResult.Add(ifcInfoVal);
                        }
                    }
                    // If no row matched the chosen key, no ifcInfo entry is added, and the state
                    // stays whatever it was before, even though nothing was measured.
                    if (itemsResult.Count > 0)
                    {
                        ResultValue ifcOVVal = null;
                        // Any failed row makes both the overview entry and the overall result
                        // critical. Each per-row ResultValue is attached under the same "items"
                        // name.
                        if (succCnt != itemsResult.Count)
                        {
                            result.State = ResultState.criticalerror;
                            ifcOVVal = new ResultValue(ResultState.criticalerror);
                        }
                        else
                        {
                            ifcOVVal = new ResultValue(ResultState.ok);
                        }
                        ifcOVVal.addValue("succCnt", succCnt);
                        itemsResult.ForEach(delegate(ResultValue item)
                        {
                            ifcOVVal.addValue("items", item);
                        });
                        result.addValue("ifcInfo", ifcOVVal);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Lancom Throughput , exec snmp. ", e);
                    resultMessage.AppendLine("An unknown error occured during the execution of our Lancom throughput check.");
                    result.State = ResultState.criticalerror;
                    result.addValue("unknownErr", new ResultValue(ResultState.criticalerror));
                }
            }
            // The message is written on every path, including failures, so callers always get the
            // text built so far.
            result.Message = resultMessage.ToString();
            return result;

        }

        /// <summary>
        /// Performs only the two reachability probes of the full check, each with one 10-second
        /// retry. It reports failures into the passed result and returns that same object.
        /// </summary>
        public Result initCheck(string ip, string community, Result result)
        {
            StringBuilder resultMessage = new StringBuilder();
            try
            {
                SNMP snmp = new SNMP(2);
                IPAddress target =SNMP.getIPFromHostName(ip);

               
                    if (!snmp.isDeviceOnline(target))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isDeviceOnline(target))
                        {
                            resultMessage.AppendLine("Device seems to be offline (ping failed twice)");
                            result.addValue("pingFail", new ResultValue(ResultState.criticalerror));
                            result.State = ResultState.criticalerror;
                        }
                    }
                    if (!snmp.isPossible(ip, community))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(ip, community))
                        {
                            resultMessage.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                            result.addValue("snmpFail", new ResultValue(ResultState.criticalerror));
                            result.State = ResultState.criticalerror;
                        }
                    }

                

            }
            catch (Exception e)
            {
                log4.Error("Lancom Throughput ,in special init method. ", e);
                resultMessage.AppendLine("An unknown error occured during the initialisation of our Lancom throughput check.");
                result.State = ResultState.criticalerror;
                result.addValue("unknownInitErr", new ResultValue(ResultState.criticalerror));
            }

            

            result.Message = resultMessage.ToString();
            return result;
        }


        /// <summary>
        /// Returns entries of the form "display|,|key" mapped to key. That format is what
        /// getLancomThroughputInfo splits when it receives a chosen interface.
        /// </summary>
        public Dictionary<String, String> getInterfaces(String ip, String community)
        {
            Dictionary<String, String> ifcDic = new Dictionary<String, String>();
            SNMP snmp = new SNMP(2);

            IPAddress target = null;
            try
            {
                target = SNMP.getIPFromHostName(ip);
                // A null address is only logged. The calls below then run with null, and any
                // exception they raise ends in the catch with an empty or partial dictionary.
                if (target == null)
                {
                    log4.Debug("address is null");
                }
                else
                {
                    log4.Debug("address: " + target.ToString());
                }
                string deviceOID = Lancom.initDeviceOID(target, community);
                initInterfaceNames(snmp, target, community, deviceOID);
                // Because interfaceNames is an instance field, this list also includes active
                // interfaces collected on earlier calls for the same instance.
                foreach(KeyValuePair<string, string> pair in interfaceNames)
                {
                    // Composite keys are unique because interfaceNames keys are unique, so Add
                    // does not hit a duplicate here.
                    ifcDic.Add(pair.Value + "|,|" + pair.Key, pair.Key);
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Throughput, in getInterfaces", e);
            }
            return ifcDic;
        }

        /// <summary>
        /// Adds every row whose status column is 4 to interfaceNames. Any failure is only logged
        /// and leaves the map with whatever rows were added before the error.
        /// </summary>
        private void initInterfaceNames(SNMP snmp, IPAddress targetIp, String community, String deviceOID)
        {
            try
            {
                var interfaces = snmp.getSNMPTable(targetIp, String.Format(INFO_INTERFACES, deviceOID), community);

                int cnt = interfaces.GetLength(0);
                // An empty table result triggers a second attempt that builds the table by walking
                // the subtree, starting at KEY_NAME.
                if(cnt == 0)
                {
                    interfaces = snmp.getSnmpTableViaWalk(targetIp, String.Format(INFO_INTERFACES, deviceOID), community, KEY_NAME, 7);
                    cnt = interfaces.GetLength(0);
                }
                for (int i = 0; i < cnt; i++)
                {
                    string ifKey = interfaces[i, 0].Data.ToString();
                    string ifName = interfaces[i, 4].Data.ToString();
                    int status = int.Parse(interfaces[i, 2].Data.ToString());
                    if (status == 4)
                    {
                        // The ContainsKey guard keeps repeated calls from throwing on keys that
                        // are already stored. An existing key keeps its original name.
                        if (!interfaceNames.ContainsKey(ifKey))
                        {
                            log4.Debug("Added interface " + ifKey + " , " + ifName);
                            interfaceNames.Add(ifKey, ifName);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Funcs Throughput, init InterfaceNames", e);
            }
        }
    }


    [AgentAttribute("LancomThroughputAgent", "003B9927-91FB-448e-8366-6C29945D78AE", true, Author = "Max Example", Version = "1.0", CreateDate = "13.11.2008", Category = "Network")]
    public class LancomThroughputAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(LancomThroughputAgent));
        /// <summary>
        /// One helper instance lives as long as the agent, so its interface map is shared by
        /// execute and getRemoteData.
        /// </summary>
        private LancomFuncs funcs = new LancomFuncs();

        /// <summary>
        /// Chooses between three paths: full settings run the throughput check. An ip without the
        /// other required settings runs only initCheck and returns its failure if there is one,
        /// otherwise a configuration error. Missing ip returns a configuration error directly.
        /// </summary>
        public override Result execute()
         {
            Result result = new Result("main", 100, this.Guid);
            if (this.no_arguments())
            {
                if (!this.no_arguments_init())
                {
                    try
                    {
                        string ip = Parameter["ip"];
                        // The community string defaults to "public" and is overridden only when
                        // the parameter is present and non-empty. Lookup errors are swallowed, so
                        // the default stays.
                        string com = "public";

                        try
                        {
                            if (!isParameterEmpty("community"))
                            {
                                com = Parameter["community"];
                            }
                        }catch(Exception){}

                        // dummy is the same object as result, and initCheck returns the object it
                        // was given. So a passing reachability check still leaves its state on
                        // result, which is then marked as a configuration error.
                        Result dummy = result;
                        log4.Debug("in init Result");
                        dummy = funcs.initCheck(ip, com, dummy);
                        log4.Debug("init Result: " + dummy.toJson().ToString());

                        if (dummy.State == ResultState.criticalerror)
                        {
                            return dummy;
                        }
                    }
                    catch (Exception) { }
                }
                // Reaching here means required settings are missing. The check does not run, even
                // if the device is reachable.
                result.State = ResultState.configurationerror;
                return result;
            }
            try
            {
                String ip = Parameter["ip"];
                String choicedInterface = Parameter["interface"];
                // NumberTools.convert reads "1.5" and "1,5" the same whatever the current culture.
                double throughputRX = NumberTools.convert(Parameter["throughputRX"]);
                double throughputTX = NumberTools.convert(Parameter["throughputTX"]);
                // Minimums default to 0, which the check treats as "no lower bound". They are set
                // only when the optional parameters are present.
                double minThroughputRX = 0;
                double minThroughputTX = 0;
                string com = "public";

                try
                {
                    if (!this.isParameterEmpty("minThroughputRX"))
                    {
                        minThroughputRX = NumberTools.convert(Parameter["minThroughputRX"]);
                    }

                    if (!this.isParameterEmpty("minThroughputTX"))
                    {
                        minThroughputTX = NumberTools.convert(Parameter["minThroughputTX"]);
                    }

                    if (!isParameterEmpty("community"))
                    {
                        com = Parameter["community"];
                    }
                }
                catch (Exception)
                {
                }

                // The argument order (max RX, max TX, min TX, min RX) matches the callee's
                // parameter order.
                result = funcs.getLancomThroughputInfo(ip, choicedInterface, throughputRX, throughputTX,minThroughputTX,minThroughputRX,com, result);

            }
            catch (Exception e)
            {
                log4.Error("Lancom Throughput in execute ",e);
                result.State = ResultState.criticalerror;
                result.Message = "An unknown error occured during the initialisation of our Lancom throughput check.";
                result.addValue("unknownInitErr", new ResultValue(ResultState.criticalerror));
            }

            // A summary entry mirrors the final state on the full-check path only. The early
            // returns above do not add it.
            result.addValue("summary", new ResultValue(result.State));
            
            return result;
        }



        /// <summary>
        /// Supplies the interface choice list for the configuration step. It needs the ip parameter
        /// and reports an error when that is missing or no active interfaces are found.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();

            try
            {
                String ip = "";
                string com = "public";

                if (this.isParameterEmpty("ip"))
                {
                    rd.setError("Please fill out the ip address first!");
                }
                else
                {
                    ip = Parameter["ip"];
                    
                    try
                    {
                        if (!isParameterEmpty("community"))
                        {
                            com = Parameter["community"];
                        }
                    }
                    catch (Exception)
                    {
                    }
                    log4.Debug("ip: " + ip);
                    Dictionary<string, string> itfs = funcs.getInterfaces(ip, com);

                    if (itfs.Count == 0)
                    {
                        rd.setError("No interfaces available!");
                    }
                    else
                    {
                        foreach (KeyValuePair<String, String> pair in itfs)
                        {
                            // Keys are the "display|,|key" strings and values are the raw keys,
                            // copied as returned by getInterfaces.
                            rd.addValue(pair.Key, pair.Value);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                log4.Error("Lancom Throughput getRemoteData", e);
            }
                  


            return rd;
        }

        /// <summary>
        /// Returns true when ip is missing, which means execute cannot even try the reachability
        /// check.
        /// </summary>
        public bool no_arguments_init()
        {
            if (this.isParameterEmpty("ip") )
                return true;

            return false;
        }

        /// <summary>
        /// Returns true when any of the four settings the full check needs is empty. The optional
        /// minimums and community do not count.
        /// </summary>
        public bool no_arguments()
        {
        if (this.isParameterEmpty("ip") || this.isParameterEmpty("interface") || this.isParameterEmpty("throughputTX")
            || this.isParameterEmpty("throughputRX"))
            return true;

        return false;
        }

        /// <summary>
        /// Proposes one configuration for each discovered host whose discovery data contains
        /// "LANCOM", with only the ip preset. A failure while reading discovery results is logged
        /// and returns the configurations built so far.
        /// </summary>
        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                Dictionary<String, DiscoverInfo> discResult = SNMPDiscover.getDiscoverResults();

                foreach (KeyValuePair<String, DiscoverInfo> pair in discResult)
                {
                    if (pair.Value.Data.Contains("LANCOM"))
                    {
                        AgentConfiguration conf = new AgentConfiguration(this.AgentType, "Lancom Throughput (" + pair.Key + ")", 30);
                        conf.addSetting("ip", pair.Key);
                        list.Add(conf);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Lancom Throughput isInstallable", e);
            }

            return list;
        }
    }
}
