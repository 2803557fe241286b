/*
 * Gathers the health of an Areca RAID controller over SNMP and turns it into Result values plus a
 * readable text report. getArecaRaidHealth first checks reachability and SNMP access, each retried
 * once after a pause. Only if the incoming Result is still OK does it read device info and then
 * walk the RAID set, volume set, fan and temperature tables in that order. Each table row becomes
 * an item with its own state, and each section gets an aggregate whose state is OK only when every
 * row passed; a failing row also sets the overall state to ERROR. The text built in a
 * StringBuilder along the way becomes the result message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.ArecaRAIDSnmpAgent
{
    class ArecaRaidFuncs
    {
        private const string Power_TABLE = ".1.3.6.1.4.1.18928.1.2.2.1.7";
        private const int POWER_DESC = 2;
        private const int POWER_STATE = 3;

        /// <summary>
        /// Logs under the agent class's type rather than this helper's, so messages from both
        /// classes share one logger.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(ArecaRAIDSnmpAgent));

        /// <summary>
        /// minFree is a percentage threshold (-1 turns that check off), maxFanValue and
        /// maxTempValue are upper limits a reading must not exceed, and alertFanZero also flags a
        /// fan reading of 0. The passed result is changed and returned; the data sections run only
        /// if its state is still OK after the checks, so a result entering in another state gets
        /// only the checks and the report.
        /// </summary>
        public Result getArecaRaidHealth(string ip, int port, string community,int minFree, int maxFanValue, int maxTempValue,bool alertFanZero, Result result)
        {
            StringBuilder consoleOutput = new StringBuilder();

            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.State);

            consoleOutput.AppendLine("Areca Raid Health Overview");
            consoleOutput.AppendLine("----------------------------------------------------");
            // Port and Timeout are set on the wrapper before any request, so every check, get and
            // table walk below uses them.
            SNMP snmp = new SNMP(SNMP.VERSION_2);


            snmp.Port = port;
            snmp.Timeout = 30000;
            // Resolved once here and used only for the table walks, while the checks and scalar
            // gets take the host string. This call sits outside the try, so anything it throws
            // goes up to execute's catch.
            System.Net.IPAddress ipAddress = SNMP.getIPFromHostName(ip);

            try
            {
                // A failed ping is retried once after ten seconds; two failures record pingFail
                // and ERROR but do not skip the SNMP access check, which can add another
                // ten-second wait.
                if (!snmp.isDeviceOnline(ip))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        consoleOutput.AppendLine("Device seems to be offline (ping failed twice)");
                        result.addValue("pingFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
                //check if snmp is configured
                if (!snmp.isPossible(ip, community))
                {
                    // Same single retry as the ping check: a device without working SNMP costs a
                    // ten-second pause and a second attempt before snmpFail is recorded.
                    System.Threading.Thread.Sleep(10000);
                    if (!snmp.isPossible(ip, community))
                    {
                        consoleOutput.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled and provide us with walk data from the system");
                        result.addValue("snmpFail", new ResultValue(ResultState.ERROR));
                        result.State = ResultState.ERROR;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception in either check is logged and reported as unknownInitErr; the state
                // becomes ERROR, so no data section runs.
                log4.Error("Areca Raid, funcs, unknown init error", e);
                consoleOutput.AppendLine("An unknown error occured during the initialisation of our Areca Raid check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
                result.State = ResultState.ERROR;
            }

            //only proceed if no error occured
            if(result.State == ResultState.OK)
            {
                // Any exception in the sections below ends every later section; values already
                // added stay on the result.
                try
                {
                    // Each get asks for one scalar value; the four values are stored and printed
                    // as strings with no check of their content.
                    const string VENDOR_NAME_OID = ".1.3.6.1.4.1.18928.1.2.1.1.0";
                    string vendorName = snmp.getSNMPValue(ip, VENDOR_NAME_OID, community);

                    const string FIRMWARE_OID = ".1.3.6.1.4.1.18928.1.2.1.4.0";
                    string firmware = snmp.getSNMPValue(ip, FIRMWARE_OID, community);

                    const string SYSNAME_OID = ".1.3.6.1.2.1.1.1.0";
                    string sysname = snmp.getSNMPValue(ip, SYSNAME_OID, community);

                    const string MODELNUMBER_OID = ".1.3.6.1.4.1.18928.1.2.1.2.0";
                    string modelNumber = snmp.getSNMPValue(ip, MODELNUMBER_OID, community);

                    // Device info gets state MISSING and is never judged here, so it does not
                    // change result.State.
                    ResultValue devInfo = new ResultValue(ResultState.MISSING);
                    devInfo.addValue("vendorName", vendorName);
                    devInfo.addValue("firmware", firmware);
                    devInfo.addValue("systemName", sysname);
                    devInfo.addValue("modelNumber", modelNumber);

                    result.addValue("devInfo", devInfo);

                    consoleOutput.AppendLine("Device Info");
                    consoleOutput.AppendLine("--Vendor Name: " + vendorName);
                    consoleOutput.AppendLine("--Firmware: " + firmware);
                    consoleOutput.AppendLine("--System Name: " + sysname);
                    consoleOutput.AppendLine("--Model Number: " + modelNumber);
                    consoleOutput.AppendLine();

                    consoleOutput.AppendLine("");
                    consoleOutput.AppendLine("Raid Overview");
                    consoleOutput.AppendLine("----------------------------------------------------");

                    // Column constants are 1-based column numbers of the walked table; each read
                    // subtracts 1 to index the zero-based column dimension of the returned array,
                    // e.g. RAID_NAME 2 reads column 1.
                    const string RAID_TABLE = ".1.3.6.1.4.1.18928.1.2.4.1";
                    const int RAID_NAME = 2;
                    const int RAID_DISKS = 3;
                    const int RAID_STATE = 4;
                    const int RAID_TOTAL_CAPACITY = 5;
                    const int RAID_FREE_CAPACITY = 6;

                    Variable[,] table = null;
                    List<ResultValue> raidItems = new List<ResultValue>();

                    table = snmp.getSNMPTable(ipAddress, RAID_TABLE, community);

                    // Rows are the first dimension of the returned array; a table with no rows
                    // skips the loop and ends in missingRaid below.
                    int rowCntRaid = table.GetLength(0);
                    int succRows = 0;

                    for (int i = 0; i < rowCntRaid; i++)
                    {
                        ResultValue raidItem = new ResultValue();

                        bool succ = true;
                        // Data.ToString gives the text form of each SNMP value, and the numeric
                        // columns are parsed from that text.
                        string name = table[i, RAID_NAME - 1].Data.ToString();
                        string numDisks = table[i, RAID_DISKS - 1].Data.ToString();
                        string state = table[i, RAID_STATE - 1].Data.ToString();
                        // Capacities are parsed as int and held as double so the division below is
                        // not integer division; text that is not a whole number makes int.Parse
                        // throw and ends in unknownErr.
                        double totalCap = (int.Parse(table[i, RAID_TOTAL_CAPACITY - 1].Data.ToString()));
                        double freeCap = (int.Parse(table[i, RAID_FREE_CAPACITY - 1].Data.ToString()));

                        //get values in gb
                        totalCap = Math.Round(totalCap / 1024, 2);
                        // freePerc is computed from the already rounded values: raw total 2048 and
                        // free 512 give 2.0 and 0.5, and freePerc is Math.Round(0.25, 4) * 100 =
                        // 25.
                        freeCap = Math.Round(freeCap / 1024, 2);

                        //get free % 
                        double freePerc = Math.Round((freeCap / totalCap), 4) * 100;

                        consoleOutput.AppendLine("--RAID NAME: " + name);
                        raidItem.addValue("name", name);


                        // Any state text containing "normal", in any case, counts as healthy; any
                        // other text fails the set and sets the overall state to ERROR at once.
                        if (state.ToLower().Contains("normal"))
                        {
                            consoleOutput.AppendLine("----OK: Raid state is" + state);
                            raidItem.addValue("raidState", ResultState.OK);
                        }
                        else
                        {
                            result.State = ResultState.ERROR;
                            consoleOutput.AppendLine("----ERROR: Raid state is " + state);
                            raidItem.addValue("raidState", ResultState.ERROR);
                            succ = false;
                        }
                        raidItem.addValue("raidStateStr", state);

                        raidItem.addValue("diskNumber", numDisks);

                        //check if free is below minfree
                        if(minFree == -1)
                        {
                            // With -1 the state is MISSING and succ is untouched, so capacity
                            // cannot fail the set.
                            raidItem.addValue("freePercState", ResultState.MISSING);
                        }
                        else if (freePerc > minFree)
                        {
                            // Free must be strictly above minFree: with minFree 20, 25% passes
                            // while exactly 20% fails. A capacity failure marks only the row here;
                            // the overall ERROR follows from the aggregate below.
                            consoleOutput.AppendLine("----OK: Free Capacity is " + freePerc.ToString() + "%");
                            raidItem.addValue("freePercState", ResultState.OK);
                        }
                        else
                        {
                            consoleOutput.AppendLine("----ERROR: Free Capacity is " + freePerc.ToString() + "%");
                            raidItem.addValue("freePercState", ResultState.ERROR);
                            succ = false;
                        }
                        raidItem.addValue("totalCap", totalCap);
                        raidItem.addValue("freeCap", freeCap);
                        raidItem.addValue("freePerc", freePerc);


                        //set sum state
                        if (succ)
                        {
                            // succRows counts rows that passed both the state and the capacity
                            // test; the aggregate compares it with the row count.
                            raidItem.addValue("summaryState", ResultState.OK);
                            succRows++;
                        }
                        else
                        {
                            raidItem.addValue("summaryState", ResultState.ERROR);
                        }
                        raidItems.Add(raidItem);
                    }

                    consoleOutput.AppendLine();

                    if (raidItems.Count > 0)
                    {
                        ResultValue raid = null;
                        // One failed row is enough: 3 sets with succRows 2 give an ERROR aggregate
                        // and an overall ERROR, while succCnt still reports 2.
                        if (succRows != raidItems.Count)
                        {
                            raid = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }
                        else
                        {
                            raid = new ResultValue(ResultState.OK);
                        }
                        raidItems.ForEach(item => raid.addValue("items", item));
                        raid.addValue("succCnt", succRows);
                        result.addValue("raid", raid);
                    }
                    else
                    {
                        // An empty RAID table is itself an error, recorded as missingRaid.
                        ResultValue missingRaid = new ResultValue(ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        result.addValue("missingRaid", missingRaid);
                    }

                    consoleOutput.AppendLine("");
                    consoleOutput.AppendLine("Volume Overview");
                    consoleOutput.AppendLine("----------------------------------------------------");

                    // Volume rows are read from columns 2, 3, 5 and 11 only.
                    const string VOLUMESET_TABLE = ".1.3.6.1.4.1.18928.1.2.5.1";
                    const int VOLUME_RAID_LEVEL = 11;
                    const int VOLUME_NAME = 2;
                    const int VOLUME_RAID_NAME = 3;
                    const int VOLUME_CAPACITY = 4;
                    const int VOLUME_STATE = 5;
                    const int VOLUME_PROGRESS = 6;

                    table = null;
                    List<ResultValue> volumeItems = new List<ResultValue>();

                    table = snmp.getSNMPTable(ipAddress, VOLUMESET_TABLE, community);

                    rowCntRaid = table.GetLength(0);
                    // succRows must be reset here; otherwise it would still hold the RAID count
                    // and skew the volume aggregate.
                    succRows = 0;

                    for (int i = 0; i < rowCntRaid; i++)
                    {
                        ResultValue raidItem = new ResultValue();

                        string name = table[i, VOLUME_NAME - 1].Data.ToString();
                        string raidName = table[i, VOLUME_RAID_NAME - 1].Data.ToString();
                        string volumeLvl = table[i, VOLUME_RAID_LEVEL - 1].Data.ToString();
                        string volState = table[i, VOLUME_STATE - 1].Data.ToString();

                        consoleOutput.AppendLine("--Volume NAME: " + name);
                        raidItem.addValue("name", name);
                        raidItem.addValue("lvl", volumeLvl);
                        raidItem.addValue("raidName", raidName);


                        // Volumes use the same "normal" substring test as RAID sets, but a failing
                        // volume only marks its item; the overall ERROR comes from the aggregate
                        // below.
                        if (volState.ToLower().Contains("normal"))
                        {
                            raidItem.addValue("volState", ResultState.OK);
                            consoleOutput.AppendLine("-----OK: Volume state is " + volState);
                            succRows++;
                        }
                        else
                        {
                            raidItem.addValue("volState", ResultState.ERROR);
                            consoleOutput.AppendLine("-----ERROR: Volume state is " + volState);
                        }
                        raidItem.addValue("stateStr", volState);

                        volumeItems.Add(raidItem);
                    }

                    if (volumeItems.Count > 0)
                    {
                        ResultValue volumeOOVal = null;
                        if (succRows == volumeItems.Count)
                        {
                            volumeOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            volumeOOVal = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }

                        volumeItems.ForEach(items => volumeOOVal.addValue("items", items));
                        volumeOOVal.addValue("succCnt", succRows);
                        result.addValue("volume", volumeOOVal);
                    }
                    else
                    {
                        // As with RAID sets, an empty volume table is reported as missingVolume
                        // and ERROR.
                        ResultValue missingVolume = new ResultValue(ResultState.ERROR);
                        result.State = ResultState.ERROR;
                        result.addValue("missingVolume", missingVolume);
                    }
                    consoleOutput.AppendLine();

                    consoleOutput.AppendLine("");
                    consoleOutput.AppendLine("Fan Overview");
                    consoleOutput.AppendLine("----------------------------------------------------");

                    const string FAN_TABLE = ".1.3.6.1.4.1.18928.1.2.2.1.9";
                    const int FAN_DESC = 2;
                    const int FAN_STATE = 3;

                    table = null;
                    List<ResultValue> fanItems = new List<ResultValue>();

                    table = snmp.getSNMPTable(ipAddress, FAN_TABLE, community);

                    rowCntRaid = table.GetLength(0);
                    // Reset again so the fan aggregate counts only fan rows.
                    succRows = 0;

                    for (int i = 0; i < rowCntRaid; i++)
                    {
                        ResultValue item = new ResultValue();

                        string name = table[i, FAN_DESC - 1].Data.ToString();
                        // The fan reading must parse as an int; anything else throws, ends the
                        // check in unknownErr and skips the temperature section.
                        int value = int.Parse(table[i, FAN_STATE - 1].Data.ToString());

                        consoleOutput.AppendLine("--FAN NAME: " + name);

                        // Fails when the reading exceeds maxFanValue or, if alertFanZero is set,
                        // when it is 0: with maxFanValue 5000, a reading of 5200 fails, and 0
                        // fails only with the flag set.
                        if ((value > maxFanValue) || (value == 0 && alertFanZero))
                        {
                            item.addValue("fanStateStr", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            consoleOutput.AppendLine("----ERROR: Fan Value is to high or zero " + value.ToString());
                        }
                        else
                        {
                            item.addValue("fanStateStr", ResultState.OK);
                            consoleOutput.AppendLine("----OK: Fan Value is ok" + value.ToString());

                            succRows++;
                        }
                        item.addValue("name", name);
                        item.addValue("fanValue", value);
                        fanItems.Add(item);
                    }

                    // Unlike the RAID and volume tables, an empty fan table adds no entry and
                    // leaves the state unchanged.
                    if (fanItems.Count > 0)
                    {
                        ResultValue fanOOVal = null;
                        if (succRows == fanItems.Count)
                        {
                            fanOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            fanOOVal = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }

                        fanItems.ForEach(items => fanOOVal.addValue("items", items));
                        fanOOVal.addValue("succCnt", succRows);
                        result.addValue("fan", fanOOVal);
                    }

                    consoleOutput.AppendLine();

                    consoleOutput.AppendLine("");
                    consoleOutput.AppendLine("Temp Overview");
                    consoleOutput.AppendLine("----------------------------------------------------");

                    const string TEMP_TABLE = ".1.3.6.1.4.1.18928.1.2.2.1.10";
                    const int TEMP_DESC = 2;
                    const int TEMP_VALUE = 3;

                    table = null;
                    List<ResultValue> tempItems = new List<ResultValue>();

                    table = snmp.getSNMPTable(ipAddress, TEMP_TABLE, community);

                    rowCntRaid = table.GetLength(0);
                    succRows = 0;

                    for (int i = 0; i < rowCntRaid; i++)
                    {
                        ResultValue item = new ResultValue();

                        string name = table[i, TEMP_DESC - 1].Data.ToString();
                        int value = int.Parse(table[i, TEMP_VALUE - 1].Data.ToString());

                        consoleOutput.AppendLine("--Temp NAME: " + name);

                        // Strictly greater fails: with execute's default limit of 60, a reading of
                        // 60 passes and 61 fails.
                        if (value > maxTempValue)
                        {
                            item.addValue("tempStateStr", ResultState.ERROR);
                            result.State = ResultState.ERROR;
                            consoleOutput.AppendLine("----ERROR: Temp Value is to high " + value.ToString());
                        }
                        else
                        {
                            item.addValue("tempStateStr", ResultState.OK);
                            consoleOutput.AppendLine("----OK: Temp Value is ok" + value.ToString());

                            succRows++;
                        }
                        item.addValue("name", name);
                        item.addValue("tempValue", value);
                        tempItems.Add(item);
                    }

                    // As with fans, an empty temperature table adds nothing and leaves the state
                    // unchanged.
                    if (tempItems.Count > 0)
                    {
                        ResultValue tempOOVal = null;
                        if (succRows == tempItems.Count)
                        {
                            tempOOVal = new ResultValue(ResultState.OK);
                        }
                        else
                        {
                            tempOOVal = new ResultValue(ResultState.ERROR);
                            result.State = ResultState.ERROR;
                        }

                        tempItems.ForEach(items => tempOOVal.addValue("items", items));
                        tempOOVal.addValue("succCnt", succRows);
                        result.addValue("temp", tempOOVal);
                    }
                }
                catch (Exception ex)
                {
                    // Values added before the exception stay on the result, and only the exception
                    // message is logged, at debug level.
                    result.addValue("unknownErr", new ResultValue(ResultState.ERROR));
                    result.State = ResultState.ERROR;
                    log4.Debug("--ERROR in get Areca Raid: " + ex.Message);
                }
            }

            // The report replaces any message already on the result, so the caller gets the
            // collected text even when a section failed.
            result.Message = consoleOutput.ToString();
            return result;
        }
    }
}
