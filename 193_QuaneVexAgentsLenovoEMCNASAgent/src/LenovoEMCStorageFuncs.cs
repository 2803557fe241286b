/*
 * Runs the SNMPv3 health check of the NAS in stages and records each finding twice: as a value on
 * the passed-in Result and as a line in a text report that becomes Result.Message. The first stage
 * chooses the encryption, pings the device and tests SNMP access, retrying each once after ten
 * seconds. Later stages run only while State is still OK. The second stage reads the device name,
 * description and RAID status, then walks the disk table. A non-normal RAID or disk state, an
 * empty disk table or any caught exception sets the whole result to FAILURE.
 */
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.LenovoEMCNASAgent
{
    public class LenovoEMCStorageFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LenovoEMCStorageFuncs));

        //OIDs
        private const String DEV_DESC = ".1.3.6.1.4.1.11369.10.1.1.0";
        private const String DEV_NAME = ".1.3.6.1.4.1.11369.10.1.2.0";

        private const String RAID_STATUS = ".1.3.6.1.4.1.11369.10.4.1.0";

        //Disk Indices
        private const String DISK_TABLE = ".1.3.6.1.4.1.11369.10.4.3";
        private const int DISK_ID = 2;
        private const int DISK_STATUS = 4;

        //Temperature Indices
        private const String TEMP_TABLE = ".1.3.6.1.4.1.11369.10.6.2";
        private const int TEMP_NAME = 2;
        private const int TEMP_VALUE = 3;

        //Backup Indices
        private const String BKUP_TABLE = ".1.3.6.1.4.1.11369.10.3.1";
        private const int BKUP_CLIENT = 2;
        private const int BKUP_STATUS = 3;

        /// <summary>
        /// The method may lower State to FAILURE but never sets it back to OK, and it overwrites
        /// Message with the report just before returning the same Result.
        /// </summary>
        public Result getEMCStorageResult(string host, string community, string securityLevel, string user, string authPhrase, string privPhrase, string authentication, string encryption, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("LenovoEMC NAS  Overview");
            sb.AppendLine("------------------------------------------------");

            SNMP snmp = new SNMP(3);
            snmp.Timeout = 25000;

            IPAddress address = null;
            try
            {
                // STATE is only applied when the caller has not already attached measurement
                // values.
                if (result.MeasurementValues == null)
                    result.MeasurementValues = new MeasurementValues(MeasurementUnit.STATE);

                // Matching is exact and case-sensitive: "AES" selects AES, while "aes" or any
                // unknown name falls through to Default.
                switch (encryption)
                {
                    case "DES":
                        snmp.EncryptionV3 = SNMPV3Encryption.DES;
                        break;
                    case "AES":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES;
                        break;
                    case "AES192":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES192;
                        break;
                    case "AES256":
                        snmp.EncryptionV3 = SNMPV3Encryption.AES256;
                        break;
                    case "Default":
                    default:
                        snmp.EncryptionV3 = SNMPV3Encryption.Default;
                        break;
                }

                address = SNMP.getIPFromHostName(host);
                // One failed ping is not trusted. The check is repeated after 10 seconds
                // (Thread.Sleep takes milliseconds), and only a second failure marks the device
                // offline.
                if (!snmp.isDeviceOnline(address))
                {
                    Thread.Sleep(10000);
                    if (!snmp.isDeviceOnline(address))
                    {
                        sb.AppendLine("Device seems to be offline (ping failed twice)!");
                        result.addValue("pingFail", new ResultValue(ResultState.FAILURE));
                        result.State = ResultState.FAILURE;
                    }
                }

                // The SNMP access test is skipped if the ping stage failed. It also retries once,
                // so the sleeps can add up to 20 seconds in one run.
                if (result.State == ResultState.OK)
                {
                    if (!snmp.isPossible(host, community, user, securityLevel, authentication, authPhrase, privPhrase))
                    {
                        Thread.Sleep(10000);
                        if (!snmp.isPossible(host, community, user, securityLevel, authentication, authPhrase, privPhrase))
                        {
                            sb.AppendLine("Standard SNMP requests have failed... Please make sure snmp is enabled, snmpv3 is correctly configured and provide us with walk data from the system!");
                            result.addValue("snmpv3Fail", new ResultValue(ResultState.FAILURE));
                            result.State = ResultState.FAILURE;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // If resolving the host throws, address stays null, but State becomes FAILURE, so
                // the read stage below never uses it.
                log4.Error("LenovoEMC Health, init funcs", e);
                result.State = ResultState.FAILURE;
                sb.AppendLine("An unknown error occured during the initalisation of our LenovoEMC NAS health check");
                result.addValue("unknownInitErr", new ResultValue(ResultState.FAILURE));
            }

            // Reached with State OK only when both the ping test and the SNMP test passed without
            // an exception.
            if (result.State == ResultState.OK)
            {
                try
                {
                    // Starts as UNKNOWN and collects name, description and RAID state as
                    // sub-values. It is added as prodInfo only after the RAID status has been
                    // read.
                    ResultValue producInfo = new ResultValue(ResultState.UNKNOWN);

                    string devDesc = snmp.getSNMPValueVersion3(address, DEV_DESC,
                        community, user, securityLevel, authentication, authPhrase, privPhrase);
                    string devName = snmp.getSNMPValueVersion3(address, DEV_NAME,
                       community, user, securityLevel, authentication, authPhrase, privPhrase);

                    sb.AppendLine("--Description: " + devDesc);
                    sb.AppendLine("--Name: " + devName);
                    producInfo.addValue("name", devName);
                    producInfo.addValue("desc", devDesc);

                    string raidStatus = snmp.getSNMPValueVersion3(address, RAID_STATUS,
                        community, user, securityLevel, authentication, authPhrase, privPhrase);
                    // The comparison ignores case, so "Normal" counts as OK, while any other text
                    // such as "degraded" fails the whole result. A null reply throws here and ends
                    // up as unknownErr in the outer catch, and in that case prodInfo is not added.
                    if (raidStatus.ToLower() == "normal")
                    {
                        producInfo.addValue("raidState", ResultState.OK);
                        sb.AppendLine("--OK: RAID status is " + raidStatus);
                    }
                    else
                    {
                        result.State = ResultState.FAILURE;
                        producInfo.addValue("raidState", ResultState.FAILURE);
                        sb.AppendLine("--ERROR: RAID status is " + raidStatus);
                    }
                    producInfo.addValue("raidStateStr", raidStatus);
                    result.addValue("prodInfo", producInfo);

                    //Disk State
                    try
                    {
                        sb.AppendLine();
                        sb.AppendLine("DISK Overview");
                        sb.AppendLine("------------------------------------");

                        // Errors during the walk are caught by the inner catch and reported as
                        // diskErr, while prodInfo, already added, stays in the result.
                        Lextm.SharpSnmpLib.Variable[,] diskInfo = snmp.getSNMPTableViaWalkVersion3(address, DISK_TABLE,
                            community, 1, DISK_STATUS, user, securityLevel, authentication, authPhrase, privPhrase);


                        int diskCount = diskInfo.GetLength(0);
                        // An empty table counts as a failure, not as a healthy device with nothing
                        // to report.
                        if (diskCount == 0)
                        {
                            result.addValue("noDisks", new ResultValue(ResultState.FAILURE));
                            result.State = ResultState.FAILURE;

                            sb.AppendLine("--ERROR: No disks found!");
                        }
                        else
                        {
                            for (int i = 0; i < diskCount; i++)
                            {
                                // Each row is one disk; offset 1 is read as its name and offset 3
                                // as its status.
                                string name = diskInfo[i, 1].Data.ToString();

                                string status = diskInfo[i, 3].Data.ToString();

                                ResultValue diskValue = null;
                                // As with RAID, a case-insensitive "normal" means OK. One bad disk
                                // sets FAILURE, but the loop goes on, so every disk is still
                                // reported.
                                if (status.ToLower() == "normal")
                                {
                                    diskValue = new ResultValue(ResultState.OK);
                                    sb.AppendLine("--OK: " + name + " has state " + status);

                                }
                                else
                                {
                                    result.State = ResultState.FAILURE;
                                    diskValue = new ResultValue(ResultState.FAILURE);
                                    sb.AppendLine("--ERROR: " + name + " has state " + status);
                                }

                                diskValue.addValue("name", name);
                                diskValue.addValue("diskStateStr", status);
                                // Every disk is added under the same key, diskInfo, once per row.
                                result.addValue("diskInfo", diskValue);


                                sb.AppendLine();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Debug("LenovoEMC Health, disk funcs", e);
                        result.State = ResultState.FAILURE;
                        sb.AppendLine("An unknown error occured during the processing of disk information");
                        result.addValue("diskErr", new ResultValue(ResultState.FAILURE));
                    }
                }
                catch (Exception e)
                {
                    log4.Debug("LenovoEMC Health, exec funcs", e);
                    result.State = ResultState.FAILURE;
                    sb.AppendLine("An unknown error occured during the execution of our LenovoEMC NAS health check");
                    result.addValue("unknownErr", new ResultValue(ResultState.FAILURE));
                }

            }

            // Reached whatever the outcome of the stages, so the report holds lines from failed
            // stages as well as passed ones.
            result.Message = sb.ToString();

            return result;
        }
    }
}
