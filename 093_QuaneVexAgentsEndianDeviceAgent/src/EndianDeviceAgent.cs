/*
 * Checks disk usage of one named storage entry on a network device over SNMP and turns it into an
 * agent result; it also lists every storage entry as JSON. execute reads the device, threshold and
 * ip parameters and resolves the host. It then calls EndianDeviceFuncs.getEndianDeviceInformation,
 * which pings the device, probes SNMP, reads the storage table through getStorageInformation and
 * compares the named entry's usage with the threshold. getList resolves the host the same way and
 * calls getStorageDevicesAsJson, which reuses getStorageInformation to build key/label pairs.
 * Failures become a CRITICAL result or a one-element JSON error array.
 */
using QuaneVex.Agent.Generics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;
using System.Net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Enums;
using Lextm.SharpSnmpLib;
using log4net;
using Newtonsoft.Json.Linq;


namespace QuaneVex.Agents.EndianDeviceAgent
{
    [AgentAttribute("EndianDeviceAgent", "58223601-AA76-4082-B5A6-128A64EDDF01", false, Version = "1.0", CreateDate = "21.05.2011", Author = "Alex Example", Category = "Operating System")]
    public class EndianDeviceAgent : GenericAgent
    {
        /// <summary>
        /// One helper instance per agent object, used by both execute and getList; it keeps no
        /// state of its own between calls.
        /// </summary>
        EndianDeviceFuncs funcs = new EndianDeviceFuncs();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianDeviceAgent));

        /// <summary>
        /// Execute the agent logic.
        /// </summary>
        /// <returns></returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            //Result Message Key --------List
            //                  | main
            //                  |

            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, base.Guid);


            // If any of the three required parameters is empty, no device is contacted and the
            // result is returned as UNKNOWN.
            if (this.no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }

            //set parameters
            double percentUsed = 90;
            // These defaults only matter when parsing stops early; a successful read overwrites
            // both.
            string device = "/var/log";

            MeasurementValues mv = new MeasurementValues(MeasurementUnit.PERCENT);
            IPAddress targetIP = null;

            // Any failure here marks the result CRITICAL, and the state check below then skips the
            // device query. An example is a host name whose DNS lookup returns no addresses, which
            // makes the [0] index throw.
            try
            {
                //set parameter from generic agent interface
                Double.TryParse(base.Parameter["percentUsed"], out percentUsed);
                // A literal address is used as is; anything else is treated as a host name and the
                // first resolved address is taken.
                if (!IPAddress.TryParse(base.Parameter["ip"], out targetIP))
                {
                    targetIP = Dns.GetHostAddresses(base.Parameter["ip"])[0];
                }
                // Double.TryParse leaves percentUsed at 0 when the text is not a number, so a bad
                // threshold does not throw. Every entry with usage above 0 % is then reported as
                // critical.
                mv = new MeasurementValues(percentUsed, MeasurementUnit.PERCENT);
                device = base.Parameter["device"];
            }
            catch (Exception ex)
            {
                log4.Error("Endian Free Space parameters", ex);
                result.Message = "Error while reading the parameters";
                result.State = ResultState.CRITICAL;
            }

            // Only runs the device check when parameter reading succeeded; otherwise the parameter
            // error message and state are returned.
            if (result.State != ResultState.CRITICAL)
            {
                try
                {
                    // The helper takes the result object, adds state and values to it, and returns
                    // the same object.
                    result = funcs.getEndianDeviceInformation(targetIP, device, percentUsed, result);
                    if(result.MeasurementValues != null)
                    {
                        MeasurementValues mvResult = result.MeasurementValues;
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Endian Free Space action", ex);
                    result.Message = "Failed to read storage information";
                    result.State = ResultState.CRITICAL;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the selection list of storage entries for the given ip as a JSON array string;
        /// the information argument is not read.
        /// </summary>
        public override string getList(string information)
        {
            string result = string.Empty;

            try
            {
                //set parameter from generic agent interface
                IPAddress targetIP;
                if (!IPAddress.TryParse(base.Parameter["ip"], out targetIP))
                {
                    targetIP = Dns.GetHostAddresses(base.Parameter["ip"])[0];
                }

                result = funcs.getStorageDevicesAsJson(targetIP);
            }
            catch (Exception ex)
            {
                log4.Error("Endian Free Space getList storage", ex);
                // On failure the caller still gets a valid JSON array, with one entry that has an
                // empty key and the error text as its label.
                return "[" + keyLabelToJson("","Failed to read storage information") + "]";
            }

            return result;
        }

        /// <summary>
        /// Returns true when device, percentUsed or ip is empty, which execute maps to an UNKNOWN
        /// result.
        /// </summary>
        public bool no_arguments()
        {
            if (this.isParameterEmpty("device") || this.isParameterEmpty("percentUsed") || this.isParameterEmpty("ip"))
            {
                return true;
            }
            return false;
        }
    }

    public class EndianDeviceFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so entries from this helper share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianDeviceAgent));

        private const int USED_SPACE_PERCENT = 90;

        /// <summary>
        /// Root of the storage table read with an SNMP table walk; the column numbers below are
        /// 1-based positions within each row.
        /// </summary>
        private const string HR_STORAGE_TABLE = ".1.3.6.1.2.1.25.2.3";
        private const int STOR_DESC = 3;
        private const int STOR_ALLOC_UNIT = 4;
        private const int STOR_SIZE = 5;
        private const int STOR_USED = 6;

        /// <summary>
        /// One row of the storage table after conversion: description, used and total size as
        /// byte-based units, and usage in percent rounded to one decimal.
        /// </summary>
        struct StorageClass
        {
            public string desc;
            public GenericUnit storUsed;
            public GenericUnit storSize;
            public double percentUsed;
        }

        /// <summary>
        /// Placeholders: {0} is the description, {1} the size, {2} the used amount and {3} the
        /// percentage, so the percentage appears first in the text.
        /// </summary>
        private const string STOR_MSG_ERROR = "Storage ({0}) is low, Usage: {3} % Size: {1}, Used: {2}";
        private const string STOR_MSG = "Storage ({0}) is OK, Usage : {3}% Size: {1}, Used: {2}";

        /// <summary>
        /// Fills the given result for one device name. It sets CRITICAL when the device fails two
        /// ping attempts or two SNMP probes, when the storage table cannot be read, when no entry
        /// matches, or when any matching entry exceeds maxPercentUsed. customMessage collects the
        /// lines describing each outcome.
        /// </summary>
        public QuaneVex.DataTypes.Agents.Result getEndianDeviceInformation(IPAddress targetIp, string deviceName, double maxPercentUsed, QuaneVex.DataTypes.Agents.Result result)
        {
            StringBuilder customMessage = new StringBuilder();
            SNMP sn;
            List<StorageClass> storageItems = new List<StorageClass>();
            customMessage.AppendLine("********Endian Device Check**********");

            try
            {
                sn = new SNMP(2);
                sn = new SNMP(2);
                sn.Timeout = 15000;

                // Each check is tried twice, and the device counts as unreachable only when both
                // attempts fail.
                if(!sn.isDeviceOnline(targetIp) && !sn.isDeviceOnline(targetIp))
                {
                    result.State = ResultState.CRITICAL;
                    customMessage.AppendLine("Endian device with ip " + targetIp + " is not reachable");
                    result.addValue("pingFail", new ResultValue(ResultState.CRITICAL));
                }

                if(!sn.isPossible(targetIp.ToString()) && !sn.isPossible(targetIp.ToString()))
                {
                    result.State = ResultState.CRITICAL;
                    customMessage.AppendLine("Endian device with ip " + targetIp + " was not reachable via SNMP");
                    result.addValue("snmpFail", new ResultValue(ResultState.OK));
                }

                // The table is read even after a failed reachability check. If it then throws, the
                // catch block adds unknownErr on top of the earlier failure values.
                storageItems = getStorageInformation(targetIp, sn);
            }
            catch (Exception ex)
            {
                log4.Error("Endian Free Space getStorageInfo", ex);
                result.State = ResultState.CRITICAL;
                customMessage.AppendLine("Could not read storage information");
                result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
            }

            // The usage evaluation runs only while the state is still OK, so any earlier failure
            // skips it.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // An empty list means no table row had a description containing "/".
                    if (storageItems.Count == 0)
                    {
                        result.State = ResultState.CRITICAL;
                        ResultValue errVal = new ResultValue(ResultState.CRITICAL);
                        result.addValue("noDevFound", errVal);
                        customMessage.AppendLine("No devices found.");
                    }
                    else
                    {
                        // The measurement series carries the threshold, and each matching entry
                        // adds its usage percentage to it under "<description> in Percent".
                        result.MeasurementValues = new MeasurementValues(maxPercentUsed, MeasurementUnit.PERCENT);
                        List<ResultValue> devValLst = new List<ResultValue>();
                        int succCnt = 0;
                        foreach (StorageClass found in storageItems)
                        {
                            log4.Debug("deviceName: " + found.desc + " , check: " + deviceName);
                            ResultValue devVal = null;

                            // Matching is an exact, case-sensitive string comparison against the
                            // description. Several rows with the same description are each
                            // evaluated and counted.
                            if (found.desc.Equals(deviceName))
                            {
                                result.MeasurementValues.setValue(found.desc + " in Percent", found.percentUsed);

                                // The comparison is strict: with a threshold of 90, an entry at
                                // 90.0 % stays OK and one at 90.1 % is critical.
                                if (maxPercentUsed < found.percentUsed)
                                {
                                    result.State = ResultState.CRITICAL;
                                    devVal = new ResultValue(ResultState.CRITICAL);

                                    // Picks display units: if the size is 0 when given in
                                    // gigabytes, both size and used are shown in megabytes. If
                                    // only the used amount is 0 in gigabytes, size is shown in
                                    // gigabytes and used in megabytes. Otherwise both are shown in
                                    // gigabytes.
                                    if (found.storSize.getAsGByte().Equals(0))
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG_ERROR, found.desc, found.storSize.ToString(MeasurementUnit.Megabyte), found.storUsed.ToString(MeasurementUnit.Megabyte), found.percentUsed));
                                    }
                                    else if (found.storUsed.getAsGByte().Equals(0))
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG_ERROR, found.desc, found.storSize.ToString(MeasurementUnit.Gigabyte), found.storUsed.ToString(MeasurementUnit.Megabyte), found.percentUsed));
                                    }
                                    else
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG_ERROR, found.desc, found.storSize.ToString(MeasurementUnit.Gigabyte), found.storUsed.ToString(MeasurementUnit.Gigabyte), found.percentUsed));
                                    }
                                    log4.Debug("--ERROR: Device " + deviceName + " storage to high! (" + found.percentUsed + "% used)");
                                }
                                else
                                {
                                    devVal = new ResultValue(ResultState.OK);
                                    succCnt++;

                                    if (found.storSize.getAsGByte().Equals(0))
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG, found.desc, found.storSize.ToString(MeasurementUnit.Megabyte), found.storUsed.ToString(MeasurementUnit.Megabyte), found.percentUsed));
                                    }
                                    else if (found.storUsed.getAsGByte().Equals(0))
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG, found.desc, found.storSize.ToString(MeasurementUnit.Gigabyte), found.storUsed.ToString(MeasurementUnit.Megabyte), found.percentUsed));
                                    }
                                    else
                                    {
                                        customMessage.AppendLine(string.Format(STOR_MSG, found.desc, found.storSize.ToString(MeasurementUnit.Gigabyte), found.storUsed.ToString(MeasurementUnit.Gigabyte), found.percentUsed));
                                    }
                                    log4.Debug("--OK: Device " + deviceName + " storage is OK! (" + found.percentUsed + "% used)");
                                }
                                // The stored size and used values are always in megabytes,
                                // whatever units the message text used.
                                devVal.addValue("size", found.storSize.ToString(MeasurementUnit.Megabyte)); 
                                devVal.addValue("device", deviceName);
                                devVal.addValue("used", found.storUsed.ToString(MeasurementUnit.Megabyte));
                                devVal.addValue("usedPerc", found.percentUsed);
                                devValLst.Add(devVal);
                            }
                        }
                        // When no entry matches the requested device, no "device" value is added
                        // and the state is set to critical.
                        if (devValLst.Count > 0)
                        {
                            ResultValue devOOVal = null;
                            if (succCnt == devValLst.Count)
                            {
                                devOOVal = new ResultValue(ResultState.OK);
                            }else
                            {
                                devOOVal = new ResultValue(ResultState.CRITICAL);
                            }
                            devOOVal.addValue("succCnt", succCnt);
                            // Each per-entry value is attached to the summary under the same key,
                            // items.
                            devValLst.ForEach(items => {
                                devOOVal.addValue("items", items);
                            });
                            result.addValue("device", devOOVal);
                        }
                        else
                        {
                            result.State = ResultState.CRITICAL;
                            result.addValue("noDevFound", new ResultValue(ResultState.CRITICAL));
                            customMessage.AppendLine("Device " + deviceName + " not found.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log4.Error("Endian Device calculate Storage", ex);
                    customMessage.AppendLine("Could not read storage information.");
                    result.State = ResultState.CRITICAL;
                    result.addValue("unknownErr", new ResultValue(ResultState.CRITICAL));
                }
            }

            return result;
        }

        /// <summary>
        /// Get a list of StorageClass items via SNMP.
        /// </summary>
        /// <param name="targetIp">IPAddress target of the device</param>
        /// <param name="snmp">SNMP Object</param>
        /// <returns>throw Exception if something went wrong.</returns>
        private List<StorageClass> getStorageInformation(IPAddress targetIp, SNMP snmp)
        {
            // The passed SNMP object is replaced by a fresh one here, so its earlier settings do
            // not apply to this read.
            try
            {
                snmp = new SNMP();
                snmp.DefaultVersion = VersionCode.V1;
                if (!snmp.isDeviceOnline(targetIp))
                {
                    // This exception is caught just below and rethrown with the same message,
                    // after it has been logged.
                    throw new Exception("Device seems to be offline.");
                }
            }
            catch (Exception ex)
            {
                log4.Error("Endian Free Space getList", ex);
                throw new Exception("Device seems to be offline.");
            }

            Variable[,] HRStORTable = null;
            List<StorageClass> storageList = new List<StorageClass>();

            try
            {
                HRStORTable = snmp.getSNMPTable(targetIp, HR_STORAGE_TABLE, "public");
                int l = HRStORTable.GetLength(0);
                log4.Debug("Device length " + l);
                
                // Each row's cells are addressed by column number minus one, because the table
                // array is zero-based.
                for (int i = 0; i < l; i++)
                {
                    try
                    {
                        string desc = HRStORTable[i, STOR_DESC - 1].Data.ToString();
                        if (desc.Contains("/"))
                        {
                            int sUnit = Int32.Parse(HRStORTable[i, STOR_ALLOC_UNIT - 1].Data.ToString());
                            long storUsed = Int64.Parse(HRStORTable[i, STOR_USED - 1].Data.ToString());
                            long sSize = Int64.Parse(HRStORTable[i, STOR_SIZE - 1].Data.ToString());

                            // The table reports size and usage in allocation units, so both are
                            // multiplied by the unit size in bytes. Example: unit 4096, size
                            // 1,000,000 and used 250,000 give 4,096,000,000 and 1,024,000,000
                            // bytes.
                            GenericUnit _storUsed = new GenericUnit(Convert.ToInt64(storUsed * sUnit), MeasurementUnit.Byte);
                            GenericUnit _sSiz = new GenericUnit(Convert.ToInt64(sSize * sUnit), MeasurementUnit.Byte);

                            // A size of zero yields 0 % rather than a division by zero; otherwise
                            // used divided by size times 100, which is 25 in the example above.
                            double percent = (double)_sSiz.getAsByte() == 0 ? 0 : (((double)(_storUsed.getAsByte()) / (double)_sSiz.getAsByte()) * 100);
                            // Rounds to one decimal through decimal, with Math.Round's default
                            // midpoint-to-even rule, e.g. 33.333 becomes 33.3.
                            percent = (double)Math.Round((decimal)percent, 1);
                            StorageClass ids = new StorageClass();
                            ids.desc = desc;
                            ids.storSize = _sSiz;
                            ids.storUsed = _storUsed;
                            ids.percentUsed = percent;

                            log4.Debug("Device found : " + ids.desc + " , " + ids.storSize.ToString(MeasurementUnit.Kilobyte) + " , " + ids.percentUsed + " %");
                            storageList.Add(ids);
                        }
                    }
                    catch (Exception ex)
                    {
                        log4.Error("Endian Free Space table " + i, ex);
                        // A single bad row aborts the whole read. The outer catch then logs it
                        // again and throws the same message.
                        throw new Exception("Could not read storage information.");
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("Endian Free Space table ", ex);
                throw new Exception("Could not read storage information.");
            }

            return storageList;
        }

        /// <summary>
        /// Returns a JSON array with one object per storage entry: the description as key and the
        /// usage percentage as label. On any failure it returns a one-element array whose label is
        /// the exception message.
        /// </summary>
        public string getStorageDevicesAsJson(IPAddress targetIP)
        {
            string result = string.Empty;
            SNMP sn = new SNMP(2);

            try
            {
                List<StorageClass> storageItems = getStorageInformation(targetIP, sn);

                // Both checks return the same "No devices found" entry; in practice the list is
                // never null, because getStorageInformation either returns a list or throws.
                if (storageItems == null) { return "["+keyLabelToJson("", "No devices found")+"]"; }

                if (storageItems.Count == 0) { return "["+keyLabelToJson("", "No devices found") +"]"; }

                result = "[";

                foreach (StorageClass found in storageItems)
                {
                    // The percentage is converted with the current culture, so the label may use a
                    // comma as its decimal separator.
                    result += keyLabelToJson(found.desc, found.percentUsed.ToString());
                    result += ",";
                }

                // Removes the trailing comma left after the last entry; the list cannot be empty
                // here, so at least one comma is present.
                result = result.Substring(0, result.Length - 1);
                result += "]";
            }
            catch (Exception ex)
            {
                log4.Error("Endian Device getList funcs", ex);
                // Because getStorageInformation throws with its own messages, the label here is
                // typically "Device seems to be offline." or "Could not read storage
                // information.".
                return "[" + keyLabelToJson("", ex.Message.ToString()) + "]";
            }

            return result;
        }

        /// <summary>
        /// Replaces the Json-creation due to special characters causing errors
        /// </summary>
        /// <param name="key">key or id to differentiate the inputs</param>
        /// <param name="label">corresponds to the data sent of the of the JSON file</param>
        /// <returns></returns>
        protected string keyLabelToJson(string key, string label)
        {
            // JObject escapes quotes, backslashes and control characters in both values.
            // ToString() writes indented JSON, so each object spans several lines inside the
            // hand-built array.
            var json = new JObject();

            json.Add("key", key);
            json.Add("label", label);

            return json.ToString();
        }
    }
}
