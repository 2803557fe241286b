/*
 * Collects model, firmware, CPU and memory data of a NAS over SNMP. The constructor sets
 * placeholder texts and zero values. Initialize fills the properties from a prepared QnapSNMP,
 * reading QTS or older-tree OIDs according to IsQTS, and callers then read the properties.
 * Unreadable model and firmware keep their defaults, and unparseable CPU or memory values become
 * -1. A failure while reading CPU or memory leaves the zeros from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using Lextm.SharpSnmpLib;
using QuaneVex.Agent.Common.SnmpWrapper;
using log4net;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    //System Helper - Produces Value if got data
    public class SystemHelper
    {
        //OIDs
        private const string MODEL_NAME = ".1.3.6.1.2.1.1.5";
        private const string ALTERNATE_MODEL_NAME = ".1.3.6.1.2.1.1.1.0";
        private const string QNAP_FIRMWARE = ".1.3.6.1.2.1.47.1.1.1.1.9.1";
        private const string QNAP_DESCRIPTION = ".1.3.6.1.2.1.47.1.1.1.1.2.1";

        //(Ab Version 2.1)
        //QNAP OIDs für CPU-Auslastung
        private const string CPU_USAGE = ".1.3.6.1.4.1.24681.1.2.1.0";
        //QNAP OIDs für Speicher
        private const string RAM_FREE = ".1.3.6.1.4.1.24681.1.2.3.0";
        private const string RAM_TOTAL = ".1.3.6.1.4.1.24681.1.2.2.0";
        //NEW FOR ALL MODELS
        private const string CPU_USAGE_EX = ".1.3.6.1.4.1.24681.1.3.1.0";
        private const string CPU_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.1.4.3";
        private const int CPU_TABLE_EX_ID = 2;
        private const int CPU_TABLE_EX_USAGE = 3;

        //Only TVS, probably later firmwares. Since the SNMP data is buggy on TVSs, we don't use snmp for calculating the Ram usage
        private const string RAM_TOTAL_EX = ".1.3.6.1.4.1.24681.1.3.2.0";
        private const string RAM_FREE_EX = ".1.3.6.1.4.1.24681.1.3.3.0";

        //QTS OIDs
        private const string MODELLNAME_QTS = ".1.3.6.1.4.1.55062.1.12.3.0";
        private const string FIRMWARE_QTS = ".1.3.6.1.4.1.55062.1.12.6.0";
        private const string FIRMWARE_UPGRADE_QTS = ".1.3.6.1.4.1.55062.1.12.7.0";
        private const string FAN_COUNTER_QTS = ".1.3.6.1.4.1.55062.1.12.8";
        private const string FAN_TABLE_QTS = ".1.3.6.1.4.1.55062.1.12.9";
        private const int FAN_TABLE_DESCR_QTS = 2; //Cpu Fan, System Fan 1..n
        private const int FAN_TABLE_SPEED_QTS = 3; //Speed in rpm
        private const string CPU_TEMPERATURE_QTS = ".1.3.6.1.4.1.55062.1.12.10";
        private const string SYSTEM_TEMPERATURE_QTS = ".1.3.6.1.4.1.55062.1.12.11";
        private const string CPU_USAGE_QTS = ".1.3.6.1.4.1.55062.1.12.12.0";
        private const string MEM_TOTAL_QTS = ".1.3.6.1.4.1.55062.1.12.13.0";
        private const string MEM_FREE_QTS = ".1.3.6.1.4.1.55062.1.12.14.0";
        private const string MEM_AVAILABLE_QTS = ".1.3.6.1.4.1.55062.1.12.15.0";
        private const string MEM_USED_QTS = ".1.3.6.1.4.1.55062.1.12.16.0";
        private const string MEM_CACHE_QTS = ".1.3.6.1.4.1.55062.1.12.17.0";
        private const string MEM_BUFFER_QTS = ".1.3.6.1.4.1.55062.1.12.18.0";
        private const string POWER_STATE_QTS = ".1.3.6.1.4.1.55062.1.12.19.0";
        private const string UPS_STATE_QTS = ".1.3.6.1.4.1.55062.1.12.20.0";
        private const string UPTIME_QTS = ".1.3.6.1.4.1.55062.1.12.21.0";
        private const string QTSUPDATE_AVAILABLE = ".1.3.6.1.4.1.55062.1.12.7";

        /// <summary>
        /// Keeps "Unknown Firmware" when the firmware read throws.
        /// </summary>
        private string firmware;
        private string modellName;
        private string modellDescription;
        /// <summary>
        /// Starts as the constructor argument, but Initialize forces it to true for firmware
        /// exactly "4.2.0".
        /// </summary>
        private bool smartNormalAsError;

        //Ram&Cpu
        private double cpuUsage;
        private double ramUsagePerc;
        private double ramFreePerc;
        private double ramFree;
        private double ramTotal;

        /// <summary>
        /// Set only on QTS devices. It stays false on other devices and when the read throws.
        /// </summary>
        private bool qtsUpdateAvailable;
        private string qtsUpdateAvailablereRAW;

        //Filled by object calls
        public string Firmware
        {
            get { return firmware; }
            set { firmware = value; }
        }
        public string ModellName
        {
            get { return modellName; }
            set { modellName = value; }
        }
        public string ModellDescription
        {
            get { return modellDescription; }
            set { modellDescription = value; }
        }
        public bool SMARTNormalAsError
        {
            get { return smartNormalAsError; }
            set { smartNormalAsError = value; }
        }
        public double CpuUsage
        {
            get { return cpuUsage; }
            set { cpuUsage = value; }
        }
        public double RamUsagePerc
        {
            get { return ramUsagePerc; }
            set { ramUsagePerc = value; }
        }
        public double RamFreePerc
        {
            get { return ramFreePerc; }
            set { ramFreePerc = value; }
        }
        public double RamFree
        {
            get { return ramFree; }
            set { ramFree = value; }
        }
        public double RamTotal
        {
            get { return ramTotal; }
            set { ramTotal = value; }
        }
        public bool QtsUpdateAvailable
        {
            get { return qtsUpdateAvailable; }
            set { qtsUpdateAvailable = value; }
        }
        public string QtsUpdateAvailablereRAW
        {
            get { return qtsUpdateAvailablereRAW; }
            set { qtsUpdateAvailablereRAW = value; }
        }
        private static readonly ILog log = LogManager.GetLogger(typeof(GenericNASHealthAgent));

        /// <summary>
        /// The placeholder texts remain visible in the properties until Initialize overwrites them.
        /// </summary>
        public SystemHelper(bool smartNormalAsError)
        {
            this.firmware = "Unknown Firmware";
            this.modellName = "Unknown Modell";
            this.modellDescription = "Unknown Modell Description";
            this.smartNormalAsError = smartNormalAsError; 
            cpuUsage = 0.0;
            ramUsagePerc = 0.0;
            ramFreePerc = 0.0;
            ramFree = 0.0;
            ramTotal = 0.0;         
        }

        /// <summary>
        /// Throws for a null qnapSNMP, but does not check qnapSNMP.snmp. With a null client, model
        /// and firmware fall back to defaults, and the CPU read then throws out of this method.
        /// </summary>
        public void Initialize(QnapSNMP qnapSNMP)
        {
            if (qnapSNMP == null)
            {   
                throw new Exception("QNAP SNMP Object not initialized in SystemFuncs");
            }

            //Get SNMP 
            //MODELL			
            string modellNameCache = "Unknown Model";
            try
            {
                modellNameCache = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, MODEL_NAME, qnapSNMP.Community);
            }
            catch
            {
                try
                {
                    modellNameCache = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, ALTERNATE_MODEL_NAME, qnapSNMP.Community);
                }
                catch
                {
                    log.Debug("[NOT CRITICAL] GenericNAS SNMP model, will use default value.");
                }
            }
            // The check is case-sensitive. If the alternate read throws, the NoSuch reply text
            // itself becomes the model name.
            if (modellNameCache.Contains("NoSuchInstance") || modellNameCache.Contains("NoSuchObject"))
            {
                try
                {
                    modellNameCache = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, ALTERNATE_MODEL_NAME, qnapSNMP.Community);
                }
                catch (Exception e)
                {
                    log.Error("GenericNAS SNMP model", e);
                }
            }
            modellName = modellNameCache;

            //FIRMWARE
            try
            {
                // QTS devices give firmware and description from the QTS tree. Others give them
                // from entity MIB OIDs. A throw in either branch leaves the firmware and
                // description read so far.
                if (qnapSNMP.IsQTS)
                {
                    log.Debug("Checking QTS data");
                    firmware = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, FIRMWARE_QTS, qnapSNMP.Community).Trim();
                    modellDescription = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, MODELLNAME_QTS, qnapSNMP.Community).Trim();

                    
                    //firmwareUpgrade
                    try
                    {
                        log.Debug("Checking if upgrade is available");
                        qtsUpdateAvailablereRAW = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, QTSUPDATE_AVAILABLE, qnapSNMP.Community).Trim();

                        // Only a reply containing "nosuchinstance" (any case) means no update;
                        // every other reply, including empty text, counts as an update.
                        if (qtsUpdateAvailablereRAW.ToLower().Contains("nosuchinstance"))
                        {
                            qtsUpdateAvailable = false;
                        }
                        else
                        {
                            qtsUpdateAvailable = true;
                        }
                        log.Debug("Contents in upgrade-field: " + qtsUpdateAvailablereRAW);
                    }
                    catch
                    {
                        log.Debug("Upgradefield not available");
                        qtsUpdateAvailable = false;
                    }
                }
                //fill non-qts
                else
                {
                    log.Debug("Checking generic data");
                    //mbitmodelName
                    modellDescription = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, QNAP_DESCRIPTION, qnapSNMP.Community).Trim();
                    //mbitfirmware
                    firmware = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, QNAP_FIRMWARE, qnapSNMP.Community).Trim();
                }


                QNAPTools.isSpecialMIB(firmware);

                var networkActualMIBFW = new List<string> { "4.2.0" };
                if (networkActualMIBFW.Contains(firmware))
                {
                    smartNormalAsError = true;
                }
            }
            catch
            {
                //no info
            }

            //CPU
            string nasUsage = string.Empty;
            // This read sits outside any try, so an SNMP exception here propagates to the caller
            // of Initialize.
            if (!qnapSNMP.IsQTS)
            {
                nasUsage = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, CPU_USAGE, qnapSNMP.Community);
            }
            else
            {
                nasUsage = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, CPU_USAGE_QTS, qnapSNMP.Community);
            }
            // Strips a percent suffix, so "12.5 %" becomes "12.5".
            if (nasUsage.Contains("%"))
            {
                nasUsage = nasUsage.Substring(0, nasUsage.IndexOf("%")).Trim();
            }

            //Memory
            double cpuUsageParsed = 0;
            double freeMemoryParsed = 0;
            double totalMemoryParsed = 0;
            try
            {
                log.Debug("Checking nonQTS Performance Values");
                // Memory always comes from the older tree (RAM_FREE, RAM_TOTAL), whatever IsQTS
                // says. If any of these three reads throws, cpuUsage and all RAM fields keep their
                // earlier values.
                var val_cpuUsage = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, CPU_USAGE, qnapSNMP.Community); 
                var val_freeMemory = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, RAM_FREE, qnapSNMP.Community);
                var val_totalMemory = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, RAM_TOTAL, qnapSNMP.Community);

                //parse cpu
                try
                {
                    // The CPU value parsed here is the one read before this block, with its "%"
                    // removed.
                    cpuUsageParsed = DoubleParser.parseDouble(nasUsage);
                    cpuUsage = System.Math.Round(cpuUsageParsed, 1);
                }
                catch (Exception)
                {
                    log.Debug("Could not parse nasUsage! (Raw value: " + nasUsage + ")");
                    cpuUsage = -1;
                }
                
                //parse Memory
                bool ralmParseable = true;
                // Strips an "MB" suffix, so "1843.2 MB" becomes "1843.2".
                if (val_freeMemory.Contains("MB"))
                {
                    val_freeMemory = val_freeMemory.Substring(0, val_freeMemory.IndexOf("MB")).Trim();
                }
                try
                {
                    freeMemoryParsed = DoubleParser.parseDouble(val_freeMemory);
                    ramFree = System.Math.Round(freeMemoryParsed, 1);
                }
                catch (Exception Ein)
                {
                    ralmParseable = false;
                    log.Debug("Could not parse freeMemory! (Raw value: " + val_freeMemory + ")", Ein);
                    ramFree = -1;
                }

                if (val_totalMemory.Contains("MB"))
                {
                    val_totalMemory = val_totalMemory.Substring(0, val_totalMemory.IndexOf("MB")).Trim();
                }
                try
                {
                    totalMemoryParsed = DoubleParser.parseDouble(val_totalMemory);
                    ramTotal = System.Math.Round(totalMemoryParsed, 1);
                }
                catch (Exception Ein)
                {
                    ralmParseable = false;
                    log.Debug("Could not parse totalMemory! (Raw value: " + val_totalMemory + ")", Ein);
                    ramTotal = -1;
                }
                
                // For example, free 512 and total 2048 give ramFreePerc 25.0 and ramUsagePerc
                // 75.0. A total that parses to 0 is not caught here and yields an infinite or NaN
                // percentage rather than -1.
                if(ralmParseable)
                {
                    ramFreePerc = freeMemoryParsed / totalMemoryParsed * 100;
                    ramFreePerc = System.Math.Round(ramFreePerc, 1);
                    ramUsagePerc = 100 - ramFreePerc;
                    ramUsagePerc = System.Math.Round(ramUsagePerc, 1);
                }
                else
                {
                    // Both percentages become -1 if either memory value failed to parse.
                    ramFreePerc = -1;
                    ramUsagePerc = -1;
                }
            }
            catch (Exception)
            {
                //last chance
                log.Debug("Tried to read CPU/RAM-Load, but doens't work");
            }               
        }
    }
}
