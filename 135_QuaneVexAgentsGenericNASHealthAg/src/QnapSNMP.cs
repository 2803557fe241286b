/*
 * Describes one SNMP device and the client used to reach it. The constructor resolves the address
 * and stores the settings. Initialize then builds the SNMP client with long timeouts, checks
 * reachability and SNMP access, each with one delayed retry, and detects whether the device
 * exposes the QTS tree. LunHelper and SystemHelper read the public snmp field, Ip, Community and
 * IsQTS afterwards, so Initialize has to run before they are called.
 */
using System;
using System.Linq;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers.SNMPDiscover;
using QuaneVex.Agent.Common.SnmpWrapper;
using Lextm.SharpSnmpLib;
using log4net;
using System.Net;
using QuaneVex.Agent;
using System.Threading;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    public class QnapSNMP
    {
        //OIDs
        private const string QNAP_FIRMWARE = ".1.3.6.1.2.1.47.1.1.1.1.9.1";
        /// <summary>
        /// The same firmware OID that SystemHelper reads on QTS devices; here a non-error reply is
        /// taken as proof of QTS.
        /// </summary>
        private const string FIRMWARE_QTS = ".1.3.6.1.4.1.55062.1.12.6.0";

        private string community;
        private IPAddress ip;
        private int snmpVers;

        private bool available;
        private bool pingable;
        private bool isQTS;

        /// <summary>
        /// Null until Initialize assigns it, and set back to null if the outer catch in Initialize
        /// runs.
        /// </summary>
        public SNMP snmp;
        private bool initialized;
        
        public string Community
        {
            get { return community; }
            set { community = value; }
        }
        public IPAddress Ip
        {
            get { return ip; }
        }
        public int SnmpVers
        {
            get { return snmpVers; }
            set { snmpVers = value; }
        }
        public bool Available
        {
            get { return available; }
        }
        public bool Pingable
        {
            get { return pingable; }
        }
        public bool IsQTS
        {
            get { return isQTS; }
            set { isQTS = value; }
        }
        public bool Initialized
        {
            get { return initialized; }
            set { initialized = value; }
        }

        private static readonly ILog log = LogManager.GetLogger(typeof(GenericNASHealthAgent));

        /// <summary>
        /// Constructor only saves vars
        /// call initialize to fill object with data!
        /// </summary>
        public QnapSNMP(string ipOrHost, int snmpVers, string community = "public")
        {
            this.ip = SNMP.getIPFromHostName(ipOrHost);
            this.snmpVers = snmpVers;
            this.community = community;

            pingable = false;
            available = false;
            initialized = false;
        }

        /// <summary>
        /// Available is true only when the device answered both the online check and the SNMP
        /// access check, each allowed one retry after 10 seconds. Initialized becomes true even
        /// when the device is unavailable.
        /// </summary>
        public void Initialize()
        {
            try
            {
                try
                {
                    //init var
                    SNMP config = new SNMP(snmpVers);
                    config.Timeout = 1000 * 50; //50sec
                    config.RetryCount = 3; //QNAP's take a very long time to answer in any case
                    // LunHelper later sets this to false on this same client object.
                    config.RetryOnEmptyTableResult = true;

                    snmp = config;
                    //init available
                    if (!config.isDeviceOnline(ip))
                    {
                        //Verzögtierte anzeige beachten
                        System.Threading.Thread.Sleep(10 * 1000);
                        if (!config.isDeviceOnline(ip))
                        {
                            pingable = false;
                        }
                        else
                        {
                            pingable = true;
                        }
                    }
                    else
                    {
                        pingable = true;
                    }

                    // SNMP access is tested only for a reachable device; otherwise available stays
                    // false.
                    if (pingable)
                    {
                        if (!config.isPossible(ip.ToString(), community))
                        {
                            System.Threading.Thread.Sleep(10 * 1000);
                            if (!config.isPossible(ip.ToString(), community))
                            {
                                available = false;
                            }
                            else
                            {
                                available = true;
                            }
                        }
                        else
                        {
                            available = true;
                        }
                    }
                    else
                    {
                        available = false;
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only clears available. QTS detection still runs and
                    // initialized still becomes true.
                    log.Debug("Exception while initializing qnap/nas. -> Not available ", ex);
                    available = false;
                }

                //Try to find out if device is QTS
                this.isQTS = CheckIfQTS(this.ip, snmpVers, this.community);

                initialized = true;
            }
            catch (Exception e)
            {
                // Reached only if something outside the inner try throws. snmp is cleared, and
                // initialized stays false.
                log.Debug("Could not initialize qnap/nas-snmp", e);
                snmp = null;
            }
        }

        /// <summary>
        /// Uses its own SNMP client with default settings, not the configured timeout and retries.
        /// Any reply not containing "nosuchinstance" or "nosuchobject" (any case) counts as QTS,
        /// and exceptions count as not QTS.
        /// </summary>
        private bool CheckIfQTS(IPAddress ip, int snmpVers, string community = "public")
        {
            bool isQTS = false;

            SNMP snmpTest = new SNMP(snmpVers);
            try
            {
                log.Debug("Just peeking for the new QTS OIDs");
                string bufferResult = snmpTest.getSNMPValue(ip, FIRMWARE_QTS, community).Trim();
                log.Debug("BufferResult for Firmware QTS " + bufferResult + "||");
                if (!bufferResult.ToLower().Contains("nosuchinstance") && !bufferResult.ToLower().Contains("nosuchobject"))
                {
                    isQTS = true;
                    log.Debug("Detected QTS");
                }
            }
            catch
            {
                log.Debug("Nope, no QTS OIDs available");
                isQTS = false;
            }

            // A second probe, on another OID in the QTS tree, runs only when the firmware probe
            // was negative.
            if (!isQTS)  //just to ckeck - mbit-files than may know when we're QTS
            {
                try
                {
                    string bufferResult = snmpTest.getSNMPValue(ip, ".1.3.6.1.4.1.55062.1.10.2.1.1.1", community);

                    if (!bufferResult.ToLower().Contains("nosuchinstance") && !bufferResult.ToLower().Contains("nosuchobject"))
                    {
                        isQTS = true;
                        log.Debug("Detected QTS by disk status");
                    }
                }
                catch (Exception)
                {
                    log.Debug("Nope, no QTS disk OIDs available");
                    isQTS = false;
                }
            }

            return isQTS;
        }
    }
}
