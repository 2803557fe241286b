/*
 * Runs one health check of a Watchguard device over SNMP and records the findings in a
 * caller-supplied Result, both as structured ResultValue entries and as readable text built up in
 * oldMessage. getWatchguardInfo works through its steps in order: two reachability probes, then an
 * SNMP access test, and only while result.State is still OK does it read version info, five-minute
 * CPU, the IPSec tunnel count and table, the cluster members, active connections and pattern
 * dates. A breached threshold sets result.State to CriticalError. Most reads branch on isV3 to
 * choose the SNMPv3 call with user credentials or the community-based call. Exceptions that no
 * inner catch handles end in an outer catch, after which the gathered text is written to
 * result.Message.
 */
using System;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Common.SnmpWrapper;

using System.Net;
using log4net;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.WatchguardHealthAgent
{

    public class WatchguardFuncs
    {

        /// <summary>
        /// OIDs are kept as dotted strings and handed directly to the SNMP wrapper's get and table
        /// calls.
        /// </summary>
        private const string NAME = ".1.3.6.1.2.1.1.5.0";
        private const string MODEL = ".1.3.6.1.2.1.1.1.0";
        private const string LOCATION = ".1.3.6.1.2.1.1.6";
        private const string GAV_VERSION = ".1.3.6.1.4.1.3097.6.1.3";
        private const string IPS_VERSION = ".1.3.6.1.4.1.3097.6.1.4";
        private const string CPU_5_MINS = ".1.3.6.1.4.1.3097.6.3.78.0";
        private const string TUNNEL_NUMS = ".1.3.6.1.4.1.3097.6.5.1.1.0";
        /// <summary>
        /// Root of the tunnel table, which is fetched whole; the integer constants below are
        /// 1-based column numbers within each row, and 1 is subtracted from them to index the
        /// 0-based array.
        /// </summary>
        private const string TUNNEL_TABLE = ".1.3.6.1.4.1.3097.6.5.1.2";
        private const Int32 TUNNEL_IP_LOCAL_SOURCE = 2; //".1.3.6.1.4.1.3097.6.5.1.2.1.2";
        private const Int32 TUNNEL_IP_LOCAL_DESTINATION = 3; //".1.3.6.1.4.1.3097.6.5.1.2.1.3";
        private const Int32 TUNNEL_IP_LOCAL_ONE = 24; //".1.3.6.1.4.1.3097.6.5.1.2.1.24";
        private const Int32 TUNNEL_IP_REMOTE = 20;
        /// <summary>
        /// The cluster state and each member's ID, role and health are read as single values; role
        /// and state are cast to the enums below, and health is parsed as an integer and compared
        /// with 75.
        /// </summary>
        private const string CLUSTER_TABLE_STATE = ".1.3.6.1.4.1.3097.6.6.1.0";

        private const string CLUSTER_TABLE_FIRST_MEMBER_ID = ".1.3.6.1.4.1.3097.6.6.2.0";
        private const string CLUSTER_TABLE_FIRST_MEMBER_ROLE = ".1.3.6.1.4.1.3097.6.6.3.0";
        private const string CLUSTER_TABLE_FIRST_MEMBER_HEALTH = ".1.3.6.1.4.1.3097.6.6.7.0";

        private const string CLUSTER_TABLE_SECOND_MEMBER_ID = ".1.3.6.1.4.1.3097.6.6.8.0";
        private const string CLUSTER_TABLE_SECOND_MEMBER_ROLE = ".1.3.6.1.4.1.3097.6.6.9.0";
        private const string CLUSTER_TABLE_SECOND_MEMBER_HEALTH = ".1.3.6.1.4.1.3097.6.6.13.0";

        /// <summary>
        /// Thread.Sleep takes milliseconds, so these are 10 s before a single-value retry and 20 s
        /// between tunnel table attempts.
        /// </summary>
        private const int RETRYSLEEP = 10000;
        private const int RETRYSLEEPLONG = 20000;
        // OID for active connections
        private const string ACTIVE_CONNS = ".1.3.6.1.4.1.3097.6.3.80.0";
        private const string VERSION = ".1.3.6.1.4.1.3097.6.3.1.0";



        private const string GAV_SERVICE = ".1.3.6.1.4.1.3097.6.1.3.0";
        private const string IPS_SERVICE = ".1.3.6.1.4.1.3097.6.1.4.0";

        /// <summary>
        /// int.Parse results are cast directly to this enum, so a number outside the listed codes
        /// still casts and prints as the bare number.
        /// </summary>
        enum ClusterState
        {
            disabled=0,
            enabled=1
        }

        /// <summary>
        /// disabled is also the default when role reads fail, and a disabled role makes that
        /// member's health informational only.
        /// </summary>
        enum ClusterRole
        {
            disabled = 0,
            worker = 1,
            backup = 2,
            master = 3,
            idle = 4,
            standby = 5
        }
       
        /// <summary>
        /// The logger uses the agent class as its category, so both files log under the same name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(WatchguardHealthAgent));


        /// <summary>
        /// Report text for the current run; it is replaced with a fresh builder at the start of
        /// every getWatchguardInfo call and copied into result.Message at the end.
        /// </summary>
        StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// maxCPU is compared with the CPU reading after it is divided by 100, ipSecAvail is the
        /// minimum tunnel count (-1 skips tunnel checks), maxDaysPatternAge is the maximum pattern
        /// age in days (-1 skips it), and alertCluster decides whether cluster health can fail the
        /// check; the passed-in result is changed in place and returned.
        /// </summary>
        public Result getWatchguardInfo(string ip, string community,
                                        Int32 maxCPU, Int32 ipSecAvail, Int32 maxDaysPatternAge, bool isV3, string snmpUser, string authentication, string authPhrase,
                                        string encryption, string privPhrase,Int32 snmpVers, bool alertCluster,Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("Watchguard Health");
            oldMessage.AppendLine("------------------------------");

            try
            {
                SNMP snmp = null; ;
                snmp = new SNMP(snmpVers);
                snmp.Timeout = 2 * 60 * 1000;
                // Assigning a new MeasurementValues drops any measurements already on the incoming
                // result; CPU and active connections are added to it later.
                result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.CUSTOM);
                IPAddress ipAddr = null;
                // The resolved address is used by the v3 calls and the table and cluster reads,
                // while v2 single-value gets pass the original ip string.
                ipAddr = SNMP.getIPFromHostName(ip);

                // The device counts as offline only after two failed probes 5000 ms apart; a first
                // failure followed by a success lets the check go on.
                if (!snmp.isDeviceOnline(ip))
                {
                    System.Threading.Thread.Sleep(5000);
                    if (!snmp.isDeviceOnline(ip))
                    {
                        oldMessage.AppendLine("Device seems to be offline (ping failed twice..)");
                    
                        result.State = ResultState.CriticalError;
                        result.addValue("pingFail",new ResultValue(ResultState.CriticalError));
                    
                    }
                }
                // Work continues only if result.State is OK here, so a failed reachability test,
                // or a result that arrives in another state, skips every SNMP read and leaves only
                // the message text.
                if (result.State == ResultState.OK)
                {
                    // The v3 probe uses the resolved address with the fixed level "AUTHPRIV"; v2
                    // probes with the community string.
                    if (!(isV3 ? snmp.isPossible(ipAddr.ToString(), community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase) : snmp.isPossible(ip, community)))
                    {
                        result.State = ResultState.CriticalError;
                        oldMessage.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                        result.addValue("snmpFail", new ResultValue(ResultState.CriticalError));
                    
                    }
                }
                if (result.State == ResultState.OK)
                {
                    // Version, name and model are informational; if any of these reads throws, the
                    // empty catch skips adding versionInfo and the check goes on.
                    try
                    {

                        string vers = null;
                        if (isV3)
                        {
                            vers = snmp.getSNMPValueVersion3(ipAddr, VERSION, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }else
                        {
                            vers = snmp.getSNMPValue(ip, VERSION, community);
                        }
                        string name = null; ;
                        if (isV3)
                        {
                            name = snmp.getSNMPValueVersion3(ipAddr, NAME, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            name = snmp.getSNMPValue(ip, NAME, community);
                        }

                        string model = null;
                        if (isV3)
                        {
                            model = snmp.getSNMPValueVersion3(ipAddr, MODEL, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            model = snmp.getSNMPValue(ip, MODEL, community);
                        }
                        ResultValue versInfo = new ResultValue(ResultState.Info);
                        versInfo.addValue("vers",vers);
                        versInfo.addValue("name", name);
                        versInfo.addValue("model", model);
                        result.addValue("versionInfo",versInfo);

                    }
                    catch (Exception)
                    {
                    }

                    string cpuStr = string.Empty;
                    // After a first CPU read failure the code waits RETRYSLEEP and tries once
                    // more; that second attempt has no catch of its own, so a second failure falls
                    // to the outer catch and ends the whole check with unknownErr.
                    try
                    {
                        if (isV3)
                        {
                            cpuStr = snmp.getSNMPValueVersion3(ipAddr, CPU_5_MINS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            cpuStr = snmp.getSNMPValue(ip, CPU_5_MINS, community);
                        }

                    }
                    catch
                    {//retry once
                        System.Threading.Thread.Sleep(RETRYSLEEP);
                        if (isV3)
                        {
                            cpuStr = snmp.getSNMPValueVersion3(ipAddr, CPU_5_MINS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                        }
                        else
                        {
                            cpuStr = snmp.getSNMPValue(ip, CPU_5_MINS, community);
                        }
                    }
                    // The raw value is divided by 100: a reading of 4250 becomes 42.5 and passes
                    // with maxCPU 90, while 9500 becomes 95 and fails. double.Parse uses the
                    // current culture and throws on non-numeric text, which also lands in the
                    // outer catch.
                    double cpuVal = double.Parse(cpuStr) / 100;

                    ResultValue sysInfo = new ResultValue(ResultState.Info);
                    // isErr feeds only sysInfo's summaryState; cluster failures change
                    // result.State but not isErr.
                    bool isErr = false;
                    if (cpuVal > maxCPU)
                    {
                        result.State = ResultState.CriticalError;
                        isErr = true;
                        oldMessage.AppendLine("Error: CPU load is " + cpuVal.ToString() + " % ( over the last 5 mins )");
                        sysInfo.addValue("cpuStatStr", ResultState.CriticalError);
                    }
                    else
                    {
                        oldMessage.AppendLine("OK: CPU load is " + cpuVal.ToString() + " % ( over the last 5 mins )");
                        sysInfo.addValue("cpuStatStr", ResultState.OK);
                    }
                    sysInfo.addValue("cpuVal", cpuVal);
                    result.MeasurementValues.setValue("CPU 5 mins", cpuVal);

                    // An ipSecAvail of -1 skips both the tunnel count and the tunnel table
                    // listing.
                    if (ipSecAvail == -1)
                    {
                        oldMessage.AppendLine("--Skipped IPSec Tunnel check");
                        sysInfo.addValue("noIpsec", "Skipped");
                    }
                    else
                    {
                        string tunnels = string.Empty;
                        try
                        {
                            if (isV3)
                            {
                                tunnels = snmp.getSNMPValueVersion3(ipAddr, TUNNEL_NUMS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                tunnels = snmp.getSNMPValue(ip, TUNNEL_NUMS, community);
                            }
                            
                        }
                        catch
                        {//retry once
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            if (isV3)
                            {
                                tunnels = snmp.getSNMPValueVersion3(ipAddr, TUNNEL_NUMS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                tunnels = snmp.getSNMPValue(ip, TUNNEL_NUMS, community);
                            }
                        }
                        // Fewer tunnels than ipSecAvail is an error: with ipSecAvail 3, a count of
                        // 2 fails and 3 passes. int.Parse throws on non-numeric text and ends the
                        // check in the outer catch.
                        int tunnelVal = int.Parse(tunnels);
                        if (tunnelVal < ipSecAvail)
                        {
                            oldMessage.AppendLine("Error: IpSec tunnel count is " + tunnelVal.ToString());
                            result.State = ResultState.CriticalError;
                            sysInfo.addValue("tunnelStatStr", ResultState.CriticalError);
                            isErr = true;
                        }

                        else
                        {
                            sysInfo.addValue("tunnelStatStr", ResultState.OK);
                            oldMessage.AppendLine("OK: IpSec tunnel count is " + tunnelVal.ToString());
                        }
                        sysInfo.addValue("tunnelVal", tunnelVal);

                        oldMessage.AppendLine("");
                        Variable[,] snmpTable = null;
                        // Up to three table attempts are made, with a RETRYSLEEPLONG wait before
                        // each retry; if all three fail the exception is only logged at debug
                        // level and snmpTable stays null, which is then treated as zero tunnels.
                        try
                        {
                            if (isV3)
                            {
                                snmpTable = snmp.getSNMPTableViaWalkVersion3(ipAddr, TUNNEL_TABLE, community, 1, 42, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                snmpTable = snmp.getSNMPTable(ipAddr, TUNNEL_TABLE, community);
                            }
                        }
                        catch
                        {//retry
                            System.Threading.Thread.Sleep(RETRYSLEEPLONG);
                            
                            try
                            {
                                if (isV3)
                                {
                                    snmpTable = snmp.getSNMPTableViaWalkVersion3(ipAddr, TUNNEL_TABLE, community, 1, 42, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                                }
                                else
                                {
                                    snmpTable = snmp.getSNMPTable(ipAddr, TUNNEL_TABLE, community);
                                }
                            }catch
                            {
                                System.Threading.Thread.Sleep(RETRYSLEEPLONG);
                                try
                                {
                                    if (isV3)
                                    {
                                        snmpTable = snmp.getSNMPTableViaWalkVersion3(ipAddr, TUNNEL_TABLE, community, 1, 42, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                                    }
                                    else
                                    {
                                        snmpTable = snmp.getSNMPTable(ipAddr, TUNNEL_TABLE, community);
                                    }
                                }catch(Exception ex)
                                {
                                    log4.Debug("Could not retrieve tunnel table after 2 retries. ",ex);
                                }
                                


                            }
                          
                        }

                        Int32 number_of_tunnels = 0;
                        if (snmpTable != null)
                        {
                            // Rows form the first dimension of the table, one per tunnel.
                            number_of_tunnels = snmpTable.GetLength(0);

                        }

                        if (number_of_tunnels == 0)
                        {
                            result.addValue("noTunnels",new ResultValue(ResultState.Info));
                            oldMessage.AppendLine("---No tunnels found to list!");
                           
                        }
                        else
                        {
                            oldMessage.AppendLine("Tunnel Overview!");
                            oldMessage.AppendLine("--------------------------");
                            // Each row is read at fixed column indexes up to 23, so every row
                            // needs at least 24 columns; a shorter row throws
                            // IndexOutOfRangeException into the outer catch.
                            for (int i = 0; i < number_of_tunnels; i++)
                            {
                                
                                ResultValue tunnelInfo = new ResultValue(ResultState.Info);
                                string local_one = string.Empty;
                                local_one = snmpTable[i, TUNNEL_IP_LOCAL_ONE - 1].Data.ToString();
                                string local_source = snmpTable[i, TUNNEL_IP_LOCAL_SOURCE - 1].Data.ToString();
                                string local_destination = snmpTable[i, TUNNEL_IP_LOCAL_DESTINATION - 1].Data.ToString();
                                string remote = snmpTable[i, TUNNEL_IP_REMOTE - 1].Data.ToString();
                                tunnelInfo.addValue("localOne",local_one);
                                tunnelInfo.addValue("tunnelSource", local_source);
                                tunnelInfo.addValue("tunnelDestination", local_destination);
                                tunnelInfo.addValue("tunnelRemote", remote);
                                result.addValue("tunnelInfo", tunnelInfo);
                                oldMessage.AppendLine("---Local IP One: " + local_one);
                                oldMessage.AppendLine("------IP Source: " + local_source);
                                oldMessage.AppendLine("------IP Destination: " + local_destination);
                                
                            }

                        }
                    }

                    oldMessage.AppendLine("Cluster Table Overview!");
                    oldMessage.AppendLine("--------------------------");

                    // These defaults stay in place when cluster reads fail. All the reads share
                    // one try, so a failure partway through keeps the values already read and
                    // leaves the rest at these defaults.
                    string clusterMemberOneId = string.Empty;
                    string clusterMemberOneHealth = string.Empty;
                    ClusterRole clusterMemberOneRole = ClusterRole.disabled;

                    string clusterMemberTwoId = string.Empty;
                    string clusterMemberTwoHealth = string.Empty;
                    ClusterRole clusterMemberTwoRole = ClusterRole.disabled;
                    ClusterState state = ClusterState.disabled;
                    try
                    {
                        if (isV3)
                        {
                            clusterMemberOneId = snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_ID, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            clusterMemberOneHealth = snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_HEALTH, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            clusterMemberOneRole = (ClusterRole)int.Parse(snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_ROLE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));

                            clusterMemberTwoId = snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_ID, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            clusterMemberTwoHealth = snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_HEALTH, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            clusterMemberTwoRole = (ClusterRole)int.Parse(snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_ROLE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                            state = (ClusterState)int.Parse(snmp.getSNMPValueVersion3(ipAddr, CLUSTER_TABLE_STATE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase));
                        }
                        else
                        {
                            clusterMemberOneId = snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_ID, community);
                            clusterMemberOneHealth = snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_HEALTH, community);
                            clusterMemberOneRole = (ClusterRole)int.Parse(snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_FIRST_MEMBER_ROLE, community));

                            clusterMemberTwoId = snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_ID, community);
                            clusterMemberTwoHealth = snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_HEALTH, community);
                            clusterMemberTwoRole = (ClusterRole)int.Parse(snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_SECOND_MEMBER_ROLE, community));
                            state = (ClusterState)int.Parse(snmp.getSNMPValue(ipAddr, CLUSTER_TABLE_STATE, community));

                        }
                    }
                    catch (Exception)
                    {

                    }
                    // A cluster entry is added only when neither member ID is the literal text
                    // "NULL"; any other value goes on to the health evaluation.
                    if ( clusterMemberOneId.Equals("NULL") == false && clusterMemberTwoId.Equals("NULL")==false)
                    {
                        ResultState clusterMemberOneHealthState = ResultState.Info;
                        ResultState clusterMemberTwoHealthState = ResultState.Info;
                        bool isClusterOk = true;
                        try
                        {
                            // A member's health fails below 75 only when alertCluster is set and
                            // its role is not disabled: health 60 with role master gives
                            // CriticalError, 80 gives OK, and any health with role disabled gives
                            // Info. Non-numeric health makes int.Parse throw, the empty catch
                            // keeps Info, and isClusterOk is left unchanged.
                            int health = int.Parse(clusterMemberOneHealth);
                            if (alertCluster && clusterMemberOneRole != ClusterRole.disabled)
                            {
                                if (health < 75)
                                {
                                    clusterMemberOneHealthState = ResultState.CriticalError;
                                    isClusterOk = false;
                                }
                                else
                                {
                                    clusterMemberOneHealthState = ResultState.OK;
                                }
                            }
                            else
                            {
                                clusterMemberOneHealthState = ResultState.Info;
                            }

                        }
                        catch (Exception)
                        { }
                        try
                        {
                            int health = int.Parse(clusterMemberTwoHealth);
                            if (alertCluster && clusterMemberTwoRole != ClusterRole.disabled)
                            {
                                if (health < 75)
                                {
                                    clusterMemberTwoHealthState = ResultState.CriticalError;
                                    isClusterOk = false;
                                }
                                else
                                {
                                    clusterMemberTwoHealthState = ResultState.OK;
                                }
                            }
                            else
                            {
                                clusterMemberTwoHealthState = ResultState.Info;
                            }


                        }
                        catch (Exception)
                        { }

                        ResultValue clusterTableValue = null;
                        // The cluster value can be CriticalError and set result.State only when
                        // alertCluster is true; otherwise it is always Info. In every branch the
                        // message reports the first member's role as the cluster state.
                        if (alertCluster)
                        {
                            if (isClusterOk)
                            {
                                clusterTableValue = new ResultValue(ResultState.OK);
                                oldMessage.AppendLine("--OK: Cluster State is " + clusterMemberOneRole.ToString());
                            }
                            else
                            {
                                clusterTableValue = new ResultValue(ResultState.CriticalError);
                                oldMessage.AppendLine("--ERROR: Cluster State is " + clusterMemberOneRole.ToString());
                                result.State = ResultState.CriticalError;
                            }

                        }
                        else
                        {
                            clusterTableValue = new ResultValue(ResultState.Info);
                            oldMessage.AppendLine("--OK: Cluster State is " + clusterMemberOneRole.ToString());
                        }

                        
                        clusterTableValue.addValue("firstMemberID",clusterMemberOneId);
                        clusterTableValue.addValue("firstMemberHealth", clusterMemberOneHealth);
                        clusterTableValue.addValue("firstMemberRole", clusterMemberOneRole.ToString());

                        clusterTableValue.addValue("secondMemberID", clusterMemberTwoId);
                        clusterTableValue.addValue("secondMemberHealth", clusterMemberTwoHealth);
                        clusterTableValue.addValue("secondMemberRole", clusterMemberTwoRole.ToString());

                        // clusterStateStr comes from the separate state value, not from either
                        // member's role.
                        clusterTableValue.addValue("clusterStateStr", state.ToString());
                        clusterTableValue.addValue("firstMemHealthState",clusterMemberOneHealthState.ToString());
                        clusterTableValue.addValue("secondMemHealthState",clusterMemberTwoHealthState.ToString());


                        result.addValue("clusterTable",clusterTableValue);
                    }


                    // active conns
                    try
                    {


                        // Active connections are recorded only as a measurement, with no
                        // threshold; a second read failure or non-numeric text is caught by the
                        // surrounding try, so the value is left out and the check goes on.
                        string active_conns = string.Empty;
                        try
                        {
                            if (isV3)
                            {
                                active_conns = snmp.getSNMPValueVersion3(ipAddr, ACTIVE_CONNS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                active_conns = snmp.getSNMPValue(ip, ACTIVE_CONNS, community);
                            }

                        }
                        catch (Exception)
                        {//retry once
                            System.Threading.Thread.Sleep(RETRYSLEEP);
                            if (isV3)
                            {
                                active_conns = snmp.getSNMPValueVersion3(ipAddr, ACTIVE_CONNS, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                active_conns = snmp.getSNMPValue(ip, ACTIVE_CONNS, community);
                            }
                        }
                        int numberActiveConns = Int32.Parse(active_conns);
                        result.MeasurementValues.setValue("Active connections", (double)numberActiveConns);
                    }
                    catch (Exception)
                    {
                    }

                    // A maxDaysPatternAge of -1 skips both pattern age checks.
                    if (maxDaysPatternAge != -1)
                    {

                        try
                        {
                            string gav_service = string.Empty;
                            string ips_service = string.Empty;

                            if (isV3)
                            {
                                gav_service = snmp.getSNMPValueVersion3(ipAddr, GAV_SERVICE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                                ips_service = snmp.getSNMPValueVersion3(ipAddr, IPS_SERVICE, community, snmpUser, "AUTHPRIV", authentication, authPhrase, privPhrase);
                            }
                            else
                            {
                                gav_service = snmp.getSNMPValue(ip, GAV_SERVICE, community);
                                ips_service = snmp.getSNMPValue(ip, IPS_SERVICE, community);
                            }

                            // The date is taken from between the first "(" and the last character:
                            // for "abc (D)" the first Substring gives "D)" and the second drops
                            // the ")", leaving "D". With no "(", IndexOf returns -1, so the whole
                            // text is kept minus its last character. DateTime.Parse uses the
                            // current culture.
                            gav_service = gav_service.Substring(gav_service.IndexOf("(") + 1);
                            gav_service = gav_service.Substring(0, gav_service.Length - 1);

                            DateTime dtGav = DateTime.Parse(gav_service);
                            // Age is measured against local now in fractional days: with
                            // maxDaysPatternAge 7, a date 7.5 days old fails and one 6.9 days old
                            // passes.
                            if ((DateTime.Now - dtGav).TotalDays > maxDaysPatternAge)
                            {
                                isErr = true;
                                sysInfo.addValue("gavDateState", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                oldMessage.AppendLine("ERROR: GAV date is " + dtGav.ToString());
                            }
                            else
                            {
                                sysInfo.addValue("gavDateState", ResultState.OK);
                                oldMessage.AppendLine("OK: GAV date is " + dtGav.ToString());
                            }
                            sysInfo.addValue("gavDate", dtGav.ToString());

                            // The IPS date is parsed the same way; because both dates share one
                            // try, a GAV failure also skips the IPS check, and the exception is
                            // only logged at debug level.
                            ips_service = ips_service.Substring(ips_service.IndexOf("(") + 1);
                            ips_service = ips_service.Substring(0, ips_service.Length - 1);

                            DateTime dtIps = DateTime.Parse(ips_service);
                            if ((DateTime.Now - dtIps).TotalDays > maxDaysPatternAge)
                            {
                                isErr = true;
                                sysInfo.addValue("ipsDateState", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                oldMessage.AppendLine("ERROR: IPS date is " + dtIps.ToString());
                            }
                            else
                            {
                                sysInfo.addValue("ipsDateState", ResultState.OK);
                                oldMessage.AppendLine("OK: IPS date is " + dtIps.ToString());
                            }
                            sysInfo.addValue("ipsDate", dtIps.ToString());
                        }
                        catch (Exception ex)
                        {
                            log4.Debug("exception ", ex);
                        }


                    }
                    // summaryState reflects only the CPU, tunnel count and pattern date checks,
                    // through isErr.
                    if (isErr)
                    {
                        sysInfo.addValue("summaryState",ResultState.CriticalError);
                    }
                    else
                    {
                        sysInfo.addValue("summaryState", ResultState.OK);
                    }

                    // sysInfo is added only here, so an exception earlier in this block leaves it
                    // out of the result.
                    result.addValue("sysInfo",sysInfo);
                    

                }
            }
            catch (Exception ex)
            {
                // Any failure not caught earlier is logged, marks the result CriticalError and
                // adds unknownErr, while the message text gathered so far is kept.
                log4.Error("Watchguard info", ex);
                oldMessage.AppendLine("Unknown error occured while executing our Watchguard check!");
                result.State = ResultState.CriticalError;
                result.addValue("unknownErr", new ResultValue(ResultState.CriticalError));
            }
            // Setting the message after the catch means it holds the text of both completed and
            // failed runs.
            result.Message = oldMessage.ToString();
            return result;
        }
    }
}
