/*
 * Wraps SharpSnmpLib to read single values, tables and subtree walks from SNMP agents over v1, v2c
 * and v3. It also checks the local Windows SNMP service registry setup for a given hardware
 * manufacturer. Each query method turns an OID string into an identifier, sends it to Port with
 * Timeout, and makes up to RetryCount attempts. The version chosen at construction is used for
 * v1/v2c; the v3 methods always use v3. Between attempts the caller blocks on the shared
 * oSignalEvent while a helper thread sleeps five seconds and then signals it. Table methods lay
 * the flat list of walked variables out in a two-dimensional array trimmed by ResizeArray, and v3
 * methods run engine discovery before each request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Net;
using QuaneVex.Utilities;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.Win32;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Pipeline;
using log4net;
using System.Linq;
using Lextm.SharpSnmpLib.Security;

namespace QuaneVex.Agent.Common.SnmpWrapper
{
    public class SNMP
    {
        /// <summary>
        /// Shared by every instance; the error paths write the community as "***" instead of its
        /// value.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SNMP));
        /// <summary>
        /// Max repetitions passed to GetBulk-based table reads and walks, so an agent may return up
        /// to 50 successors per request. The index-based v1/v2c walk passes 3 instead.
        /// </summary>
        private const int DEFAULT_MAX_REPITION = 50;
        /// <summary>Version number for SNMP(int): v2c.</summary>
        public const int VERSION_2 = 2;
        /// <summary>Version numbers for SNMP(VERSION).</summary>
        public enum VERSION { V2 = 2 }
        /// <summary>
        /// Starts unsignalled. Each retry loop blocks on WaitOne until waitForSNMPResult sets it
        /// about five seconds later. It then calls Reset, so the next wait blocks again. There is
        /// one event per instance, so calls on the same instance from several threads share it.
        /// </summary>
        System.Threading.ManualResetEvent oSignalEvent = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// Milliseconds given to most Messenger requests and response waits. 30000 means one
        /// unanswered request can take 30 seconds before the retry logic runs.
        /// </summary>
        int timeout = 30000;
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }
        /// <summary>
        /// UDP port of the agent. Most methods read it each time they build an endpoint. The walk
        /// calls in getSNMPWalkData and getSNMPWalkDataV3 send to 161 directly.
        /// </summary>
        private int port = 161;
        public int Port
        {
            get { return port; }
            set { port = value; }
        }



        /// <summary>
        /// Keeps VersionCode's default value when the parameterless constructor is used or the
        /// number given is not 1, 2 or 3.
        /// </summary>
        private VersionCode defaultVersion;
        public SNMP()
        {
        }
        /// <summary>
        /// Maps 1, 2 and 3 to VersionCode V1, V2 and V3. The enum-taking constructors below all
        /// cast to int and end here, so Version.v2, SNMPVersion.SNMPv2c and VERSION.V2 each select
        /// V2 (v2c). Any other number leaves defaultVersion unchanged.
        /// </summary>
        public SNMP(int defaultVersion)
        {
            if (defaultVersion == 1)
                this.defaultVersion = VersionCode.V1;
            if (defaultVersion == 2)
                this.defaultVersion = VersionCode.V2;
            if (defaultVersion == 3)
                this.defaultVersion = VersionCode.V3;
        }
        /// <summary>
        /// The SnmpVersion value is cast to its number and mapped by the int constructor, so only
        /// the numbers 1, 2 and 3 select a version.
        /// </summary>
        public SNMP(QuaneVex.DataTypes.Agents.SnmpVersion defaultVersion) : this((int)defaultVersion)
        {
        }
        public SNMP(VERSION defaultVersion) : this((int)defaultVersion)
        {
        }

        /// <summary>The SNMP version by name, for the constructor: v2 means v2c.</summary>
        public enum Version { v1 = 1, v2 = 2, v3 = 3 }

        public SNMP(Version defaultVersion) : this((int)defaultVersion)
        {
        }
        /// <summary>Version numbers for SNMP(SNMPVersion).</summary>
        public enum SNMPVersion { V1 = 1, SNMPv2c = 2, SNMPv3 = 3 }
        public SNMP(SNMPVersion defaultVersion) : this((int)defaultVersion)
        {
        }
        /// <summary>
        /// Probes with the community "public".
        /// </summary>
        public bool isPossible(string target)
        {
            return isPossible(target, "public");
        }

        /// <summary>
        /// Resolves a host name or address string to a single address, which may be IPv4 or IPv6.
        /// It takes the first entry from Dns.GetHostAddresses; if that array is empty, it takes the
        /// first entry from the older GetHostByName call. Any exception, including an unknown host
        /// or an empty fallback list, is swallowed and yields null, so callers must check for null.
        /// </summary>
        public static IPAddress getIPFromHostName(string host)
        {
            IPAddress _target = null;
            try
            {
                IPAddress[] ipAddrList = Dns.GetHostAddresses(host);
                if (ipAddrList.Length != 0)
                {
                    _target = ipAddrList[0];
                }
                else
                {
                    _target = Dns.GetHostByName(host).AddressList[0];
                }
            }
            catch (Exception)
            {
                return null;
            }

            return _target;
        }

        /// <summary>
        /// Checks the Windows SNMP service registry settings and returns the outcome as a
        /// ManagementRequirementResult. Three checks run in order under the SNMP service key:
        /// permitted managers, valid communities, and the extension agent for the manufacturer.
        /// Each failed check sets flags and adds a step to dependencyMissing. Reason receives the
        /// combined instructions after all three checks. Exceptions are swallowed, and the flags
        /// set up to that point are returned.
        /// </summary>
        public ManagementRequirementResult isSNMPForManagementSoftwareValid(string manufacturer)
        {
            var managementResult = new ManagementRequirementResult();
            RegistryKey rk = null;
            try
            {
                // A missing SNMP service key means the service is not installed, and the else
                // branch writes the full install guide instead of running the three checks.
                rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SNMP");
                if (rk != null)
                {
                    StringBuilder dependencyMissing = new StringBuilder();
                    rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SNMP\\Parameters\\PermittedManagers");
                    bool pm = false;
                    if (rk != null)
                    {
                        if (rk.GetValueNames().Length == 0)
                        {
                            pm = true;
                        }
                        else
                        {
                            foreach (string valueName in rk.GetValueNames())
                            {
                                string data = rk.GetValue(valueName, "").ToString();
                                // The value data is compared, not the value name.
                                // NetworkTools.getFirstIPv4 is called again for every value
                                // compared.
                                if (data.ToLower() == "localhost" || data == "127.0.0.1" || data == NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString())
                                {
                                    pm = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        pm = false;
                    }
                    // A failure here sets IpConfigMissing and RequirementFailed. The step text is
                    // only collected now and copied into Reason after all three checks.
                    if (!pm)
                    {
                        managementResult.IpConfigMissing = true;
                        managementResult.RequirementFailed = true;
                        dependencyMissing.AppendLine("   -Configure localhost (or local ip) under snmp service security tab");
                    }
                    // Communities are stored as value names, so only the name is tested,
                    // case-insensitively, against "public". An empty or missing key fails the
                    // check.
                    rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SNMP\\Parameters\\ValidCommunities");
                    bool vc = false;
                    if (rk != null)
                    {
                        if (rk.GetValueNames().Length == 0)
                        {
                            vc = false;
                        }
                        else
                        {
                            foreach (string valueName in rk.GetValueNames())
                            {
                                if (valueName.ToLower() == "public")
                                {
                                    vc = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        vc = false;
                    }
                    if (!vc)
                    {
                        managementResult.RequirementFailed = true;
                        managementResult.CommunityError = true;
                        dependencyMissing.AppendLine("   -Configure 'public' as read community under snmp service security tab");
                    }
                    // Extension agents appear as values under this key. A value name expected for
                    // the manufacturer passes the check; an empty or missing key fails it.
                    rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\SNMP\\Parameters\\ExtensionAgents");
                    bool ea = false;
                    if (rk != null)
                    {
                        if (rk.GetValueNames().Length == 0)
                        {
                            ea = false;
                        }
                        else
                        {
                            //snmp agents via registry
                            foreach (string valueName in rk.GetValueNames())
                            {
                                // Manufacturer matching uses case-sensitive Contains, so "HP",
                                // "DELL", "FUJITSU" and "INTEL" must appear in capitals. A
                                // mixed-case string such as "Hp" matches no branch, and the check
                                // fails. Several branches can apply to one string, and the first
                                // matching value name ends the loop.
                                if (manufacturer.Contains("HP"))
                                {
                                    if (valueName == "CPQHOSTSNMP" || valueName == "CPQSERVSNMP")
                                    {
                                        ea = true;
                                        break;
                                    }
                                }
                                if (manufacturer.Contains("DELL"))
                                {
                                    if (valueName == "SysMgmtDataEngine")
                                    {
                                        ea = true;
                                        break;
                                    }
                                }
                                if (manufacturer.Contains("FUJITSU"))
                                {
                                    if (valueName == "SC_MIB" || valueName == "SC2_MIB")
                                    {
                                        ea = true;
                                        break;
                                    }
                                }
                                if (manufacturer.Contains("INTEL"))
                                {
                                    if (valueName == "smsubagent")
                                    {
                                        ea = true;
                                        break;
                                    }
                                }
                                // For this manufacturer the value data is tested instead of the
                                // name: it must contain the path fragment shown. An error while
                                // reading one value is ignored, and the loop moves on to the next
                                // value.
                                if (manufacturer.Contains("UPSMan"))
                                {
                                    try
                                    {
                                        if (rk.GetValue(valueName, string.Empty).ToString().Contains("Generex\\UPSMan"))
                                        {
                                            ea = true;
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        ea = false;
                    }
                    // A missing extension agent sets every failure flag on the result, not only
                    // SnmpAgentMissing.
                    if (!ea)
                    {
                        managementResult.SnmpAgentMissing = true;
                        managementResult.CommunityError = true;
                        managementResult.IpConfigMissing = true;
                        managementResult.SvcMissing = true;
                        managementResult.RequirementFailed = true;
                        dependencyMissing.AppendLine("   -SNMP feature of " + manufacturer + " has not been installed, Please reinstall!");
                    }
                    // Reason is filled only when a check failed: a header, the collected steps,
                    // then the restart step, which is added with Append and so has no trailing
                    // newline.
                    if (managementResult.RequirementFailed)
                    {
                        managementResult.Reason.AppendLine("SNMP service configuration is invalid");
                        managementResult.Reason.AppendLine("Follow these steps:");
                        managementResult.Reason.AppendLine(dependencyMissing.ToString());
                        managementResult.Reason.Append("   -Restart the QuaneVex services");
                    }
                }
                else
                {
                    // Only SnmpAgentMissing and RequirementFailed are set here. The numbered guide
                    // replaces the per-check steps.
                    managementResult.SnmpAgentMissing = true;
                    managementResult.RequirementFailed = true;
                    managementResult.Reason.AppendLine("SNMP service was not found on this machine!");
                    managementResult.Reason.AppendLine("Follow these steps:");
                    managementResult.Reason.AppendLine("  1. Install snmp service");
                    managementResult.Reason.AppendLine("  2. Configure localhost (or local ip) under snmp service security tab");
                    managementResult.Reason.AppendLine("  3. Configure 'public' as read community under snmp service security tab");
                    managementResult.Reason.AppendLine("  4. If SNMP feature of " + manufacturer + " has not been installed, Please reinstall!");
                    managementResult.Reason.AppendLine("  5. Restart the QuaneVex services");
                }
            }

            catch (Exception)
            {
            }
            finally
            {
                try
                {
                    if (rk != null)
                    {
                        rk.Close();
                        rk = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            // The OK line is written only when no check set RequirementFailed.
            if (!managementResult.RequirementFailed)
                managementResult.Reason.AppendLine("OK: Requirements valid!");
            return managementResult;
        }

        /// <summary>
        /// Probes the agent by reading a fixed scalar OID; any exception means false. With default
        /// settings a silent device costs four attempts of 30 seconds plus three 5-second pauses
        /// before false comes back, about 135 seconds in all.
        /// </summary>
        public bool isPossible(string target, string community)
        {
            try
            {
                getSNMPValue(target, ".1.3.6.1.2.1.1.1.0", community);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The v3 probe needs a literal IP address, because IPAddress.Parse throws on a host name,
        /// and that exception also yields false. Each attempt inside getSNMPValueVersion3 runs its
        /// own discovery exchange.
        /// </summary>
        public bool isPossible(string target, string community, string user, string secLevel,
            string authentication, string authPhrase, string privPhrase = "")
        {
            try
            {
                getSNMPValueVersion3(IPAddress.Parse(target), ".1.3.6.1.2.1.1.1.0", community, user,
                    secLevel, authentication, authPhrase, privPhrase);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends two pings five seconds apart and returns false only when both replies have a
        /// non-success status. If the first ping throws, it waits five seconds and pings again, and
        /// an exception from that second ping reaches the caller.
        /// </summary>
        public bool isDeviceOnline(IPAddress address)
        {
            try
            {
                if (sendPing(address).Status != IPStatus.Success)
                {
                    //try again
                    Thread.Sleep(5000);
                    if (sendPing(address).Status != IPStatus.Success)
                        return false;
                }
            }
            catch (Exception)
            {
                //try again
                Thread.Sleep(5000);
                try
                {
                    sendPing(address);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return true;
        }
        /// <summary>
        /// Same flow as the IPAddress overload, but Ping resolves the host name itself, so a
        /// resolution failure shows up as a ping exception.
        /// </summary>
        public bool isDeviceOnline(string address)
        {
            try
            {
                if (sendPing(address).Status != IPStatus.Success)
                {
                    //try again
                    Thread.Sleep(5000);
                    if (sendPing(address).Status != IPStatus.Success)
                        return false;
                }
            }
            catch (Exception)
            {
                //try again
                Thread.Sleep(5000);
                try
                {
                    sendPing(address);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return true;
        }
        /// <summary>
        /// A new Ping is created for each call and sent with Ping's default timeout.
        /// </summary>
        private PingReply sendPing(IPAddress address)
        {
            Ping ping = new Ping();
            return ping.Send(address);
        }

        private PingReply sendPing(string address)
        {
            Ping ping = new Ping();
            return ping.Send(address);
        }

        /// <summary>
        /// Uses the community "public".
        /// </summary>
        public string getSNMPValue(string target, string oid)
        {
            return getSNMPValue(target, oid, "public");
        }
        /// <summary>
        /// Accepts either a dotted IP string or a host name. For a name, the first address from
        /// Dns.GetHostEntry is used, which may be IPv6. Resolution errors are passed on to the
        /// caller.
        /// </summary>
        public string getSNMPValue(string target, string oid, string community)
        {
            IPAddress _target = null;
            try
            {
                if (!IPAddress.TryParse(target, out _target))
                    _target = Dns.GetHostEntry(target).AddressList[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return getSNMPValue(_target, oid, community);
        }


        /// <summary>
        /// Uses the community "public".
        /// </summary>
        public string getSNMPValue(IPAddress targetIp, string oid)
        {
            return getSNMPValue(targetIp, oid, "public");
        }
        /// <summary>
        /// Main v1/v2c get of one value, returned as text. The OID string is trimmed, one leading
        /// dot is dropped, and each dotted part is parsed as uint. For example ".1.3.6.1.2.1.1.1.0"
        /// becomes the nine numbers 1, 3, 6, 1, 2, 1, 1, 1, 0.
        /// </summary>
        public string getSNMPValue(IPAddress targetIp, string oid, string community)
        {

            // With an empty OID the trimming is skipped. Split then yields one empty part,
            // uint.Parse fails, and the parse-error path throws.
            if (oid != string.Empty)
            {
                oid = oid.Trim();
                if (oid[0] == '.')
                    oid = oid.Substring(1, oid.Length - 1);
            }

            string[] oids = null;
            uint[] numeric_oids = null;

            Lextm.SharpSnmpLib.Variable result, variable;

            try
            {
                // A non-numeric or negative part, or a double dot such as "1..3", makes uint.Parse
                // throw. The error is logged and rethrown as a plain Exception carrying only the
                // message.
                oids = oid.Split('.');
                numeric_oids = new uint[oids.Length];
                for (int oid_index = 0; oid_index < oids.Length; oid_index++)
                {
                    numeric_oids[oid_index] = uint.Parse(oids[oid_index]);
                }
            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP parse error {0}", oid);
                log4.Error(ex);
                throw new Exception(ex.Message);
            }


            variable = new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(numeric_oids));
            result = null;
            // The bound is inclusive, so RetryCount 3 gives four attempts, i from 0 to 3. A reply
            // with at least one variable ends the loop. An empty variable list without an
            // exception leaves result null and moves on to the next attempt.
            for (int i = 0; i <= RetryCount; i++)
            {
                
                // A new thread sleeps and signals oSignalEvent while this thread blocks on
                // WaitOne, so each later attempt starts about 5000 ms after the previous one
                // ended.
                if (i > 0)
                {
                    Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                    _t.Start();
                    oSignalEvent.WaitOne(); //system will be block here till signal set
                    oSignalEvent.Reset();    //reset back after use
                }

                try
                {

                    // The endpoint and community are rebuilt on each attempt from the current port
                    // field and the community argument.
                    var target = new IPEndPoint(targetIp, port);

                    var comm = new OctetString(community);
                    // Messenger.Get sends one get request for the single variable and waits up to
                    // timeout milliseconds. A timeout or error response arrives as an exception
                    // and is handled below.
                    var variables = new List<Variable>(Lextm.SharpSnmpLib.Messaging.Messenger.Get(defaultVersion, target, comm, new List<Variable> { variable }, timeout));
                    if (variables.Count >= 1)
                        result = variables[0];
                }

                catch (Exception ex)
                {
                    // Only the last attempt throws; its message names the OID but not the target.
                    // From the second attempt on, earlier failures are logged at debug level.
                    if (i == RetryCount)
                    {
                        log4.ErrorFormat("SNMP request error. target: {0} - community: {1} - oid: {2}", targetIp.ToString(), "***", variable);
                        log4.Error(ex);
                        throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
                    }
                    else
                    {
                        if (i > 0)
                            log4.DebugFormat("RETRY ||-|| SNMP request error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), variable, i);
                        result = null;
                    }
                }
                if (result != null)
                    break;

            }
            if (result != null && result.Data.ToString().ToLower() == "NoSuchInstance")
                throw new Exception("no data for this oid available");

            // No reply after all attempts, or a reply with null data, gives an empty string rather
            // than an exception, so an empty string can mean either case.
            if (result == null || result.Data == null)
                return string.Empty;
            return result.Data.ToString();
        }


        /// <summary>
        /// Uses the same parsing and retry scheme as getSNMPValue, but returns the ISnmpData
        /// itself, so callers keep the SNMP type. It makes exactly RetryCount attempts (i &lt;
        /// RetryCount), and the last failing attempt throws.
        /// </summary>
        public ISnmpData getSNMPValueRAW(IPAddress targetIp, string oid, string community)
        {

            if (oid != string.Empty)
            {
                oid = oid.Trim();
                if (oid[0] == '.')
                    oid = oid.Substring(1, oid.Length - 1);
            }

            string[] oids = null;
            uint[] numeric_oids = null;

            Lextm.SharpSnmpLib.Variable result, variable;

            try
            {
                oids = oid.Split('.');
                numeric_oids = new uint[oids.Length];
                for (int oid_index = 0; oid_index < oids.Length; oid_index++)
                {
                    numeric_oids[oid_index] = uint.Parse(oids[oid_index]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


           

            variable = new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(numeric_oids));
            result = null;
            for (int i = 0; i < RetryCount; i++)
            {
                // wait a few seconds before trying it again
                if (i > 0)
                {
                    Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                    _t.Start();
                    oSignalEvent.WaitOne(); //system will be block here till signal set
                    oSignalEvent.Reset();    //reset back after use
                }
                try
                {
                    IPEndPoint target = new IPEndPoint(targetIp, port);

                    var comm = new Lextm.SharpSnmpLib.OctetString(community);

                    // The debug lines around the request show how many variables came back on each
                    // attempt.
                    log4.Debug("Var-OID:");
                    var variables = new List<Variable>(Lextm.SharpSnmpLib.Messaging.Messenger.Get(defaultVersion, target, comm, new List<Variable> { variable }, timeout));
                    log4.Debug("Value count: " + variables.Count.ToString());
                    if (variables.Count >= 1)
                        result = variables[0];
                    // When no variable was returned, continue skips the break check and goes to
                    // the next attempt after the usual pause.
                    if (result == null)
                        continue;
                }

                catch (Exception ex)
                {
                    if (i == RetryCount - 1)
                    {
                        log4.ErrorFormat("SNMP request error. target: {0} - community: {1} - oid: {2}", targetIp.ToString(), "***", variable);
                        log4.Error(ex);
                        throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
                    }
                    else
                    {
                        if (i > 0)
                            log4.DebugFormat("RETRY ||-|| SNMP RAW request error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), variable, i);
                        result = null;
                    }

                }

                if (result != null)
                    break;
            }
            if (result != null && result.Data.ToString().ToLower() == "NoSuchInstance")
                throw new Exception("no data for this oid available");

            return result.Data;
        }

        /// <summary>
        /// Reads a table with Messenger.GetTable, passing max repetitions 50, and returns it as a
        /// two-dimensional Variable array. The OID string is parsed by ObjectIdentifier, and a
        /// parse error is rethrown carrying only its message.
        /// </summary>
        public Variable[,] getSNMPTable(IPAddress targetIp, string oid, string community)
        {
            ObjectIdentifier _oId = null;
            try
            {
                _oId = new ObjectIdentifier(oid);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // Starts as a 0-by-0 array, so with RetryCount 0 the loop never runs and callers still
            // get an empty, non-null result.
            Variable[,] result = new Variable[0, 0];
            for (int i = 0; i < RetryCount; i++)
            {
                // wait a few seconds before trying it again
                if (i > 0)
                {
                    Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                    _t.Start();
                    oSignalEvent.WaitOne(); //system will be block here till signal set
                    oSignalEvent.Reset();    //reset back after use
                }
                try
                {
                    result = Lextm.SharpSnmpLib.Messaging.Messenger.GetTable(defaultVersion,
                        new IPEndPoint(targetIp, port), new OctetString(community), _oId, timeout, DEFAULT_MAX_REPITION);
                    // An empty table is retried only while RetryOnEmptyTableResult is true;
                    // otherwise the empty result is returned at once. Any non-empty table ends the
                    // loop.
                    if (result.GetLength(0) == 0 && retryOnEmptyTableResult)
                        continue;
                    else
                        break;
                }
                catch (Exception ex)
                {
                    if (i == RetryCount - 1)
                    {
                        // The message thrown here appends the full exception text, including its
                        // stack trace, unlike the single-value methods.
                        throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " ) Ex:" + ex.ToString());
                    }
                        
                    else
                    {
                        if (i > 0)
                        {
                            log4.DebugFormat("RETRY ||-|| SNMP table error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), _oId, i);
                            log4.Debug("Exception for RETRY", ex);
                        }
                        continue;
                    }
                }
            }


            return result;
        }

        /// <summary>
        /// Sends one GetNext request and returns the data of the first variable in the reply as
        /// text. That is the value stored at the next OID after the given one, not that OID's name.
        /// There are no retries, the timeout is fixed at 1000 ms and the request id is 0. The OID
        /// is not trimmed before the leading dot is removed.
        /// </summary>
        public string getNext(IPAddress targetIP, string oid, string community)
        {
            if (oid != string.Empty && oid[0] == '.')
                oid = oid.Substring(1, oid.Length - 1);

            string[] oids = null;
            uint[] numeric_oids = null;

            try
            {
                oids = oid.Split('.');
                numeric_oids = new uint[oids.Length];
                for (int oid_index = 0; oid_index < oids.Length; oid_index++)
                {
                    numeric_oids[oid_index] = uint.Parse(oids[oid_index]);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }


         
            var variable = new Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(numeric_oids));
            // GetResponse throws if no reply arrives within 1000 ms, and that exception reaches
            // the caller unchanged.
            Lextm.SharpSnmpLib.Messaging.ISnmpMessage reply = new GetNextRequestMessage(0, defaultVersion, new OctetString(community),new List<Variable> { variable })
            .GetResponse(1000, new IPEndPoint(targetIP, port));
            return reply.Scope.Pdu.Variables[0].Data.ToString();
        }

        /// <summary>
        /// Runs on the helper thread started by every retry loop: it sleeps 5000 ms and then
        /// releases the waiting caller through oSignalEvent.
        /// </summary>
        private void waitForSNMPResult()
        {
            Thread.Sleep(5000);
            {
                oSignalEvent.Set();
            }
        }

        /// <summary>
        /// Uses the community "public".
        /// </summary>
        public Variable[,] getSnmpTableViaWalk(IPAddress targetIp, string oid)
        {
            return getSnmpTableViaWalk(targetIp, oid, "public");
        }

        /// <summary>
        /// Walks the subtree under oid and lays the results out as a table. Other versions than v1
        /// use BulkWalk with max repetitions 50. The walk list is placed in an array by the last
        /// two components of each OID and then trimmed with ResizeArray. A failure on the last
        /// attempt rethrows the original exception.
        /// </summary>
        public Variable[,] getSnmpTableViaWalk(IPAddress targetIp, string oid, string community)
        {
            Variable[,] result = null;
            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }

                    WalkMode mode = WalkMode.WithinSubtree;
                    IList<Variable> result_list = new List<Variable>();
                    ObjectIdentifier oid_var = new ObjectIdentifier(oid);
                    IPEndPoint target = new IPEndPoint(targetIp, port);
                    //all versions below 2c does not support GetBulk messagen, use the simple walk instead
                    if (defaultVersion == VersionCode.V1)
                        Lextm.SharpSnmpLib.Messaging.Messenger.Walk(DefaultVersion, target, new OctetString(community), oid_var, result_list, timeout, mode);
                    else
                        Lextm.SharpSnmpLib.Messaging.Messenger.BulkWalk(DefaultVersion, target, new OctetString(community), oid_var, result_list, timeout, DEFAULT_MAX_REPITION, mode, null, null);
                    // Allocated square, with the walk count on both sides as an upper bound, then
                    // shrunk once the real extent is known.
                    result = new Variable[result_list.Count, result_list.Count];
                    int col_index = 0; int row_index = 0;
                    int lastColIndex = -1; int lastRowIndex = -1;
                    //get the index of the last instance of the oid
                    foreach (Variable var in result_list)
                    {
                        uint[] oid_array = var.Id.ToNumerical();
                        // Placement uses the last OID component and the one before it. Take
                        // entries ending 1.1, 1.2, 2.1, 2.2 (second-last, then last). The first
                        // entry sets the baselines and lands at [0,0]. Entry 1.2 has a larger last
                        // component, so col_index becomes 1 and it lands at [1,0].
                        int current_col_index = (int)oid_array[oid_array.GetLength(0) - 1];
                        int current_row_index = (int)oid_array[oid_array.GetLength(0) - 2];
                        if (lastColIndex == -1) lastColIndex = current_col_index - 1;
                        if (lastRowIndex == -1) lastRowIndex = current_row_index - 1;
                        // Continuing the example: 2.1 changes the second-last component, which
                        // resets col_index to 0 and lands it at [0,1]. Then 2.2 raises col_index
                        // to 1 and lands at [1,1]. The second index is always the second-last
                        // component minus one.
                        if (lastColIndex < current_col_index - 1) col_index++;
                        if (lastRowIndex != current_row_index - 1) col_index = 0;
                        row_index = current_row_index - 1;
                        lastRowIndex = current_row_index - 1;
                        result[col_index, current_row_index - 1] = var;

                    }
                    // In that example row_index and col_index both end at 1. ResizeArray therefore
                    // gets cols 2 and rows 2 and keeps the top-left 2-by-2 block of the 4-by-4
                    // array. An empty walk leaves a 0-by-0 array, which is retried while
                    // RetryOnEmptyTableResult is true.
                    if (result.GetLength(0) != 0)
                        ResizeArray(ref result, row_index + 1, col_index + 1);
                    if (result.GetLength(0) == 0 && retryOnEmptyTableResult)
                        continue;
                    else
                        break;
                }
                catch (Exception ex)
                {
                    // Earlier failures are retried, with a debug log from the second attempt on.
                    // The last failure escapes as the original exception.
                    if (i == RetryCount - 1)
                        throw ex;
                    else
                    {
                        if (i > 0)
                            log4.DebugFormat("RETRY ||-|| SNMP table walk error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), oid, i);
                        continue;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Table walk that knows the index layout. Each row is identified by the last indexCount
        /// OID components, and each column by the component just before them, so multi-part indexes
        /// work. tableElements fixes the column count. Errors that escape the retry loop are logged
        /// at debug level and swallowed, so the method returns the current result instead of
        /// throwing.
        /// </summary>
        public Variable[,] getSnmpTableViaWalk(IPAddress targetIP, string oid, string community, int indexCount, int tableElements)
        {
            IList<Variable> result_list = new List<Variable>();
            // The initial shape is 0 rows by tableElements columns; it is returned unchanged when
            // the walk never produced results.
            Variable[,] result = new Variable[0, tableElements];
            try
            {

                for (int i = 0; i < RetryCount; i++)
                {

                    // wait a few seconds before trying it again
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }
                    try
                    {
                        // The list is recreated on each attempt, so a partial list from a failed
                        // attempt does not carry into the next one.
                        result_list = new List<Variable>();
                        WalkMode mode = WalkMode.WithinSubtree;
                        ObjectIdentifier oid_var = new ObjectIdentifier(oid);
                        IPEndPoint target = new IPEndPoint(targetIP, port);
                        // Uses the same v1 Walk versus BulkWalk split as the simple table walk,
                        // but each bulk request asks for 3 repetitions.
                        if (defaultVersion == VersionCode.V1)
                            Lextm.SharpSnmpLib.Messaging.Messenger.Walk(DefaultVersion, target, new OctetString(community), oid_var, result_list, timeout, mode);
                        else
                            Lextm.SharpSnmpLib.Messaging.Messenger.BulkWalk(DefaultVersion, target, new OctetString(community), oid_var, result_list, timeout, 3, mode, null, null);
                        // One row is allocated per walked variable, an upper bound on the number
                        // of distinct indexes, before trimming.
                        result = new Variable[result_list.Count, tableElements];
                        log4.Debug("WalkData count for IP/OID " + targetIP.ToString() + "/" + oid + ":" + result_list.Count.ToString());
                    }
                    catch (Exception ex)
                    {
                        // A walk failure on the last attempt throws, but the outer handler catches
                        // it, logs it at debug level and returns the current result.
                        if (i == RetryCount - 1)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 1", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                        else
                        {
                            if (i > 0)
                                log4.DebugFormat("RETRY ||-|| SNMP table walk with indexes, Walk error. target: {0} -  oid: {1}, in Retry {2}", targetIP.ToString(), oid, i);
                        }
                    }
                    try
                    {
                        // With results, placement runs and the array is cut to
                        // existingIndexes.Count rows by tableElements columns. With none, the
                        // attempt is repeated while RetryOnEmptyTableResult is true; otherwise
                        // break returns the initial empty shape.
                        if (result_list.Count > 0)
                        {
                            // Maps each distinct index string to a row number;
                            // getExistingIndexesFromWalk decides which row each one gets.
                            Dictionary<string, int> existingIndexes = getExistingIndexesFromWalk(result_list, indexCount);
                            // process all the results
                            foreach (Variable var in result_list)
                            {
                                string index = getIndexFromOID(var.Id, indexCount);
                                // the value of the last uint is the index of the column where the value belongs
                                // because (every column starts with 1) we need to reduce it with 1 so we can use it as array index
                                int column_index = (int)var.Id.ToNumerical()[var.Id.ToNumerical().Length - indexCount - 1];
                                // The value goes to [row of its index, column - 1]. A column of 0
                                // or above tableElements throws IndexOutOfRangeException; the
                                // handler below logs it and moves on to the next attempt.
                                result[existingIndexes[index], column_index - 1] = var;
                            }
                            if (result_list.Count == 0)
                            {
                                result = new Variable[0, 0];
                                if (retryOnEmptyTableResult)
                                    continue;
                            }
                            else
                                ResizeArray(ref result, tableElements, existingIndexes.Count);
                        }
                        else
                            if (retryOnEmptyTableResult)
                            continue;
                        // Reached after a successful placement, or after an empty walk when
                        // retries on empty results are off.
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (i == RetryCount)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 2", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                        else
                        {
                            if (i > 0)
                                log4.DebugFormat("RETRY ||-|| SNMP table walk with indexes error. target: {0} -  oid: {1}, in Retry {2}", targetIP.ToString(), oid, i);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SNMP Walk via Index error", ex);
            }
            return result;
        }

        /// <summary>
        /// Gives each distinct index string the position in walkData where it first appears. In a
        /// column-by-column walk over rows 5, 7 and 9, the first column supplies them at positions
        /// 0, 1 and 2, so they map to rows 0, 1 and 2. Later columns repeat those keys without
        /// adding entries, because ContainsKey skips duplicates.
        /// </summary>
        private Dictionary<string, int> getExistingIndexesFromWalk(IList<Variable> walkData, int indexCount)
        {
            Dictionary<string, int> distinctIndexes = new Dictionary<string, int>();
            string currentIndex = string.Empty;
            int listIndex = 0;
            foreach (Variable var in walkData)
            {
                // currentIndex is set once, from the first entry. Later entries equal to it are
                // skipped, and all others go through the ContainsKey test.
                if (currentIndex == string.Empty)
                {
                    currentIndex = getIndexFromOID(var.Id, indexCount);
                    distinctIndexes.Add(currentIndex, listIndex);
                }
                else
                {
                    string index = getIndexFromOID(var.Id, indexCount);
                    if (currentIndex != index)
                    {
                        if (!distinctIndexes.ContainsKey(index))
                            distinctIndexes.Add(index, listIndex);
                        index = currentIndex;
                    }
                }
                listIndex++;
            }
            return distinctIndexes;
        }

        // get the index from the oid to be able to assign it to the right value
        private string getIndexFromOID(ObjectIdentifier oid, int indexCount)
        {
            string returnValue = string.Empty;
            uint[] oidArray = oid.ToNumerical();
            for (int i = oidArray.Length - indexCount; i < oidArray.Length; i++)
            {
                returnValue += oidArray[i].ToString();
                returnValue += ".";
            }
            // Removes the final dot added by the loop; there is nothing to remove when indexCount
            // is 0.
            if (returnValue.EndsWith("."))
                returnValue = returnValue.Substring(0, returnValue.Length - 1);
            return returnValue;
        }

        /// <summary>
        /// Builds a rows-by-cols array from the top-left block of original; note that cols comes
        /// before rows in the parameters. Array.Copy treats both arrays as flat row-major storage,
        /// so row r is copied from offset r times original's width to offset r times cols. For
        /// example, original 6-by-3 with rows 2 and cols 3 copies flat elements 0-2 and 3-5.
        /// Callers pass sizes within original's bounds.
        /// </summary>
        private void ResizeArray(ref Variable[,] original, int cols, int rows)
        {
            var newArray = new Variable[rows, cols];
            int minRows = rows;
            minRows = 0;
            for (; minRows < rows; minRows++)
                Array.Copy(original, minRows * original.GetLength(1), newArray, minRows * cols, cols);
            original = newArray;
        }
        /// <summary>
        /// Version used for the v1/v2c requests and walks. Setting it affects later calls on this
        /// instance; the v3 methods do not read it.
        /// </summary>
        public VersionCode DefaultVersion { get => defaultVersion; set => defaultVersion = value; }

        /// <summary>
        /// When true, table reads that come back empty are repeated like failures. An empty table
        /// then costs up to RetryCount attempts plus the 5-second pauses between them.
        /// </summary>
        private bool retryOnEmptyTableResult = true;
        public bool RetryOnEmptyTableResult
        {
            get { return retryOnEmptyTableResult; }
            set { retryOnEmptyTableResult = value; }
        }
        /// <summary>
        /// Attempts per request for most methods; getSNMPValue makes one more because its loop
        /// bound is inclusive. With 0, the table and walk methods send nothing and return their
        /// initial results, while getSNMPValue still makes one attempt.
        /// </summary>
        private int retryCount = 3;
        public int RetryCount
        {
            get { return retryCount; }
            set { retryCount = value; }
        }

        /// <summary>
        /// Privacy algorithm for the v3 methods. DES, AES, AES192 and AES256 pick that provider
        /// whatever the security level. Default uses DES only when the level includes privacy, and
        /// no encryption otherwise.
        /// </summary>
        SNMPV3Encryption encryptionV3 = SNMPV3Encryption.Default;
        public SNMPV3Encryption EncryptionV3
        {
            get { return encryptionV3; }
            set { encryptionV3 = value; }
        }


        /// <summary>
        /// v3 get of one OID, returned as text. On each attempt it maps secLevel to SharpSnmpLib
        /// levels, builds the authentication and privacy providers, runs engine discovery and sends
        /// a GetRequest as user. The reply's error status must be zero. The matching variable's
        /// data is returned, or an empty string when none matched. The community is not sent; v3
        /// uses the user name.
        /// </summary>
        public string getSNMPValueVersion3(IPAddress targetIp, string oid, string community, 
            string user, string secLevel, string authentication, string authPhrase, string privPhrase = "")
        {

            if (oid != string.Empty && oid[0] == '.')
                oid = oid.Substring(1, oid.Length - 1);

            string[] oids = null;
            uint[] numeric_oids = null;

            Lextm.SharpSnmpLib.Variable result = null, variable;

            try
            {
                oids = oid.Split('.');
                numeric_oids = new uint[oids.Length];
                for (int oid_index = 0; oid_index < oids.Length; oid_index++)
                {
                    numeric_oids[oid_index] = uint.Parse(oids[oid_index]);
                }
            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP parse error {0}", oid);
                log4.Error(ex);
                throw new Exception(ex.Message);
            }


       
            variable = new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(numeric_oids));

            // Starts as noAuthNoPriv, and a secLevel string that matches none of the three names
            // keeps that level. Matching is case-insensitive, so "authPriv" and "AUTHPRIV" are
            // treated alike.
            Lextm.SharpSnmpLib.Levels securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
            

            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }

                    var target = new IPEndPoint(targetIp, port);

                    var comm = new OctetString(community);
                    if (secLevel.ToUpperInvariant() == "NOAUTHNOPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                    }
                    else if (secLevel.ToUpperInvariant() == "AUTHNOPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication;
                    }
                    else if(secLevel.ToUpperInvariant() == "AUTHPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication |
                            Lextm.SharpSnmpLib.Levels.Privacy;
                        log4.Debug("using authPriv");
                    }

                    // 3. Making a GET request => get the data from the device
                    var v = ((securityLevel & Levels.Authentication) == Levels.Authentication) ? GetAuthenticationProviderByName(authentication, authPhrase) : DefaultAuthenticationProvider.Instance;
                    // The authentication provider v comes from GetAuthenticationProviderByName
                    // only when the level includes authentication. An unknown name there throws
                    // ArgumentException, which counts as a failed attempt. Each privacy provider
                    // wraps v and takes privPhrase as its phrase.
                    Lextm.SharpSnmpLib.Security.IPrivacyProvider p;
                    switch (EncryptionV3)
                    {
                        case SNMPV3Encryption.DES:
                            // When the platform's crypto lacks DES, the BouncyCastle sample
                            // provider is built with the same phrase and authentication provider
                            // instead. The AES cases below fall back the same way, guided by
                            // AESPrivacyProviderBase.IsSupported.
                            if (DESPrivacyProvider.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                    new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAESPrivacyProvider(
                                   new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES192:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AES192PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAES192PrivacyProvider(
                                    new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES256:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AES256PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAES256PrivacyProvider(
                                     new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.Default:
                        default:
                            // For Default, encryption is added only when the level includes
                            // privacy, so authNoPriv and noAuthNoPriv requests are sent with
                            // DefaultPrivacyProvider.
                            if ((securityLevel & Levels.Privacy) == Levels.Privacy)
                            {
                                if (DESPrivacyProvider.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                            }
                            else
                            {
                                p = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(v);
                            }
                            break;
                    }
                    // Discovery request: the agent's report supplies the engine values the real
                    // request must carry. It waits up to timeout and counts as part of the
                    // attempt, so a silent agent fails here.
                    var report = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(Lextm.SharpSnmpLib.SnmpType.GetRequestPdu).GetResponse(timeout, target);


                    
                    // The request takes the next message and request ids from Messenger, the user
                    // name as security name, provider p and the discovery report. GetResponse
                    // waits up to timeout for the reply.
                    var reply = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                        new OctetString(user), new List<Variable> { variable }, p, Messenger.MaxMessageSize, report)
                        .GetResponse(timeout, target);
                    // A non-zero error status is logged together with the whole reply and then
                    // thrown, so it is retried like a timeout.
                    if (reply.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        log4.Error("SNMP v3 response failed, " + target.Address + " response: " + reply);
                        throw new Exception("Error occured in snmp v3 response");

                    }
                    // Only the variable whose Id equals the requested OID is kept. A reply without
                    // it leaves result null, and the loop tries again.
                    foreach (Lextm.SharpSnmpLib.Variable returnVar in reply.Pdu().Variables)
                    {
                        if(returnVar != null)
                            if(returnVar.Id == variable.Id)
                            {
                                if (returnVar.Data.ToString().ToLower() == "NoSuchInstance")
                                    throw new Exception("no data for this oid available");

                                result = returnVar;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // On the last attempt, the OID is logged with the community masked and a
                    // generic message is thrown; the original exception goes only to the debug
                    // log.
                    if (i == RetryCount - 1)
                    {
                        log4.ErrorFormat("SNMP v3 request error. target: {0} - community: {1} - oid: {2}",
                            targetIp.ToString(), "***", variable);
                        log4.Debug(ex);
                        throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
                    }
                    else
                    {
                        if (i > 0)
                        {
                            log4.DebugFormat("RETRY ||-|| SNMP v3 request error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), oid, i);
                            log4.Debug(ex);
                        }

                        result = null;
                    }

                }
                if(result != null)
                    break;
            }
            if (result != null && result.Data.ToString().ToLower() == "NoSuchInstance")
                throw new Exception("no data for this oid available");
            // No matching variable after all attempts gives an empty string, as in getSNMPValue.
            if (result == null || result.Data == null)
                return string.Empty;
            return result.Data.ToString();
        }

        /// <summary>
        /// Same flow as getSNMPValueVersion3, but it returns the ISnmpData so the SNMP type is
        /// kept, and returns null rather than an empty string when nothing matched.
        /// </summary>
        public Lextm.SharpSnmpLib.ISnmpData getSNMPValueRAWVersion3(IPAddress targetIp, string oid, string community, 
            string user, string secLevel, string authentication, string authPhrase, string privPhrase = "")
        {

            if (oid != string.Empty && oid[0] == '.')
                oid = oid.Substring(1, oid.Length - 1);

            string[] oids = null;
            uint[] numeric_oids = null;

            Lextm.SharpSnmpLib.Variable result = null, variable;

            // The numeric parse here only validates the OID; the request variable below is built
            // from the string form.
            try
            {
                oids = oid.Split('.');
                numeric_oids = new uint[oids.Length];
                for (int oid_index = 0; oid_index < oids.Length; oid_index++)
                {
                    numeric_oids[oid_index] = uint.Parse(oids[oid_index]);
                }
            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP parse error {0}", oid);
                log4.Error(ex);
                throw new Exception(ex.Message);
            }


            // ObjectIdentifier parses the string itself, after the leading dot was already removed
            // above.
            variable = new Lextm.SharpSnmpLib.Variable(new Lextm.SharpSnmpLib.ObjectIdentifier(oid));

            Lextm.SharpSnmpLib.Levels securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;


            for (int i = 0; i < RetryCount; i++)
            {
                try
                {
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }

                    var target = new IPEndPoint(targetIp, port);

                    var comm = new OctetString(community);
                    if (secLevel.ToUpperInvariant() == "NOAUTHNOPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                    }
                    else if (secLevel.ToUpperInvariant() == "AUTHNOPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication;
                    }
                    else if (secLevel.ToUpperInvariant() == "AUTHPRIV")
                    {
                        securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication |
                            Lextm.SharpSnmpLib.Levels.Privacy;
                        log4.Debug("using authPriv");
                    }

                    // 3. Making a GET request => get the data from the device
                    var v = ((securityLevel & Levels.Authentication) == Levels.Authentication) ? GetAuthenticationProviderByName(authentication, authPhrase) : DefaultAuthenticationProvider.Instance;
                    Lextm.SharpSnmpLib.Security.IPrivacyProvider p;
                    switch (EncryptionV3)
                    {
                        case SNMPV3Encryption.DES:
                            if (DESPrivacyProvider.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                    new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAESPrivacyProvider(
                                   new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES192:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AES192PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAES192PrivacyProvider(
                                    new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.AES256:
                            if (AESPrivacyProviderBase.IsSupported)
                            {
                                p = new Lextm.SharpSnmpLib.Security.AES256PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            else
                            {
                                p = new Samples.BouncyCastle.BouncyCastleAES256PrivacyProvider(
                                     new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                            }
                            break;
                        case SNMPV3Encryption.Default:
                        default:
                            if ((securityLevel & Levels.Privacy) == Levels.Privacy)
                            {
                                if (DESPrivacyProvider.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                            }
                            else
                            {
                                p = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(v);
                            }
                            break;
                    }
                    var report = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(Lextm.SharpSnmpLib.SnmpType.GetRequestPdu).GetResponse(timeout, target);
                    var reply = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId,
                        new OctetString(user), new List<Variable> { variable }, p, Messenger.MaxMessageSize, report)
                        .GetResponse(timeout, target);
                    if (reply.Pdu().ErrorStatus.ToInt32() != 0)
                    {
                        log4.Error("SNMP v3 response failed, " + target.Address + " response: " + reply);
                        throw new Exception("Error occured in snmp v3 response");

                    }
                    foreach (Lextm.SharpSnmpLib.Variable returnVar in reply.Pdu().Variables)
                    {
                        if (returnVar != null)
                            if (returnVar.Id == variable.Id)
                            {
                                if (returnVar.Data.ToString().ToLower() == "NoSuchInstance")
                                    throw new Exception("no data for this oid available");

                                result = returnVar;
                            }
                    }
                }
                catch (Exception ex)
                {
                    if (i == RetryCount - 1)
                    {
                        log4.ErrorFormat("SNMP v3 request error. target: {0} - community: {1} - oid: {2}",
                            targetIp.ToString(), "***", variable);
                        log4.Debug(ex);
                        throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
                    }
                    else
                    {
                        // Unlike the text variant, every failed attempt before the last is logged
                        // at debug level, including the first.
                        log4.DebugFormat("RETRY ||-|| SNMP v3 request error. target: {0} -  oid: {1}, in Retry {2}", targetIp.ToString(), oid, i);
                        log4.Debug(ex);
                        result = null;
                    }

                }
                if (result != null)
                    break;
            }
            if (result != null && result.Data.ToString().ToLower() == "NoSuchInstance")
                throw new Exception("no data for this oid available");
            if (result == null || result.Data == null)
                return null;
            return result.Data;
        }


        /// <summary>
        /// v3 table walk that knows the index layout. It places values by row and column exactly as
        /// the v1/v2c index walk does. Each attempt builds v3 providers, runs discovery and calls
        /// BulkWalk with the user name and max repetitions 50. Only an attempt that produced
        /// results breaks out. Exceptions that escape the loop are logged and rethrown with a
        /// generic message, whereas the v1/v2c variant returns its result instead.
        /// </summary>
        public Variable[,] getSNMPTableViaWalkVersion3(IPAddress targetIP, string oid, string community, int indexCount, int tableElements, 
            string user, string secLevel, string authentication, string authPhrase, string privPhrase = "")
        {
            IList<Variable> result_list = new List<Variable>();
            Variable[,] result = new Variable[0, tableElements];
            try
            {

                for (int i = 0; i < RetryCount; i++)
                {

                    // wait a few seconds before trying it again
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }
                    try
                    {

                        WalkMode mode = WalkMode.WithinSubtree;
                        ObjectIdentifier oid_var = new ObjectIdentifier(oid);
                        IPEndPoint target = new IPEndPoint(targetIP, port);
                        Lextm.SharpSnmpLib.Levels securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                        // Uses the same case-insensitive secLevel mapping as the v3 get; the debug
                        // lines trace the authPriv path.
                        if (secLevel.ToUpperInvariant() == "NOAUTHNOPRIV")
                        {
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                        }
                        else if (secLevel.ToUpperInvariant() == "AUTHNOPRIV")
                        {
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication;
                        }
                        else if (secLevel.ToUpperInvariant() == "AUTHPRIV")
                        {
                            log4.Debug("in AUTHPRIV");
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication |
                                Lextm.SharpSnmpLib.Levels.Privacy;
                            log4.Debug("LEvel: " + securityLevel.ToString());
                        }


                        var v = ((securityLevel & Levels.Authentication) == Levels.Authentication) ? GetAuthenticationProviderByName(authentication, authPhrase) : DefaultAuthenticationProvider.Instance;
                        Lextm.SharpSnmpLib.Security.IPrivacyProvider p;
                        // Provider selection matches the v3 get: a fixed algorithm when
                        // EncryptionV3 names one, otherwise DES only for levels that include
                        // privacy.
                        switch (EncryptionV3)
                        {
                            case SNMPV3Encryption.DES:
                                if (DESPrivacyProvider.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAESPrivacyProvider(
                                       new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES192:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AES192PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAES192PrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES256:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AES256PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAES256PrivacyProvider(
                                         new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.Default:
                            default:
                                if ((securityLevel & Levels.Privacy) == Levels.Privacy)
                                {
                                    if (DESPrivacyProvider.IsSupported)
                                    {
                                        p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                    }
                                    else
                                    {
                                        p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                            new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                    }
                                }
                                else
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(v);
                                }
                                break;
                        }
                        var report = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(Lextm.SharpSnmpLib.SnmpType.GetRequestPdu).GetResponse(timeout, target);
                        // BulkWalk receives the discovery report and privacy provider, so each
                        // GetBulk in the walk carries the discovered engine values and the chosen
                        // security.
                        Lextm.SharpSnmpLib.Messaging.Messenger.BulkWalk(VersionCode.V3, target, new OctetString(user), oid_var, result_list, timeout, DEFAULT_MAX_REPITION, mode, p, report);
                        result = new Variable[result_list.Count, tableElements];
                    }
                    catch (Exception ex)
                    {
                        // Earlier walk failures fall through to the placement step. On the last
                        // attempt the thrown exception reaches the outer handler and is rethrown
                        // with the OID in its message.
                        if (i == RetryCount - 1)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 1", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                    }
                    try
                    {
                        if (result_list.Count > 0)
                        {
                            // Rows come from existingIndexes and columns from the component before
                            // the index, as in the v1/v2c index walk. A bad column throws; the
                            // catch below moves to the next attempt, or on the last attempt ends
                            // in the outer handler.
                            Dictionary<string, int> existingIndexes = getExistingIndexesFromWalk(result_list, indexCount);
                            // process all the results
                            foreach (Variable var in result_list)
                            {
                                string index = getIndexFromOID(var.Id, indexCount);
                                // the value of the last uint is the index of the column where the value belongs
                                // because (every column starts with 1) we need to reduce it with 1 so we can use it as array index
                                int column_index = (int)var.Id.ToNumerical()[var.Id.ToNumerical().Length - indexCount - 1];
                                result[existingIndexes[index], column_index - 1] = var;
                            }
                            if (result_list.Count == 0)
                            {
                                result = new Variable[0, 0];
                            }
                            else
                                ResizeArray(ref result, tableElements, existingIndexes.Count);
                            // Because this break sits inside the non-empty branch, an empty walk
                            // always goes round again, whatever RetryOnEmptyTableResult says.
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (i == RetryCount - 1)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 2", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                        else
                        {
                            if (i > 0)
                                log4.DebugFormat("RETRY ||-|| SNMP table v3 walk with indexes error. target: {0} -  oid: {1}, in Retry {2}", targetIP.ToString(), oid, i);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP walk bulk error V3. target: {0} - community: {1} - oid: {2}", targetIP.ToString(), "***", oid);
                log4.Error(ex);
                throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
            }
            return result;
        }

        /// <summary>
        /// Flat v2c subtree walk that returns the raw variable list in walk order. It uses port
        /// 161, a 50000 ms timeout and VersionCode.V2 regardless of Port, Timeout and
        /// DefaultVersion. The first walk that completes breaks out, even with zero results. A
        /// failure on the last attempt is caught by the outer handler, logged and rethrown with a
        /// generic message.
        /// </summary>
        public List<Variable> getSNMPWalkData(IPAddress targetIP, string community, string oid)
        {
            List<Variable> result_list = new List<Variable>();
            try
            {

                for (int i = 0; i < RetryCount; i++)
                {

                    // wait a few seconds before trying it again
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }
                    try
                    {
                        Lextm.SharpSnmpLib.Messaging.Messenger.BulkWalk(VersionCode.V2, new IPEndPoint(targetIP, 161), 
                            new OctetString(community), new ObjectIdentifier(oid), result_list, 50000, DEFAULT_MAX_REPITION, WalkMode.WithinSubtree, null, null);
                        break;

                    }
                    catch (Exception ex)
                    {
                        if (i == RetryCount - 1)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 2", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                        else
                        {
                            if (i > 0)
                                log4.DebugFormat("RETRY ||-|| SNMP table v3 walk with indexes error. target: {0} -  oid: {1}, in Retry {2}", targetIP.ToString(), oid, i);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP walk bulk error V3. target: {0} - community: {1} - oid: {2}", targetIP.ToString(), "***", oid);
                log4.Error(ex);
                throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
            }
            return result_list;
        }

        /// <summary>
        /// v3 subtree walk returning the flat variable list. It always uses port 161 and a 50
        /// second timeout. The user name is passed where the community goes.
        /// </summary>
        public List<Variable> getSNMPWalkDataV3(IPAddress targetIP, string oid, string community, 
            string user, string secLevel, string authentication, string authPhrase, string privPhrase)
        {
            List<Variable> result_list = new List<Variable>();
            try
            {

                for (int i = 0; i < RetryCount; i++)
                {

                    // wait a few seconds before trying it again
                    if (i > 0)
                    {
                        Thread _t = new Thread(new ThreadStart(this.waitForSNMPResult));
                        _t.Start();
                        oSignalEvent.WaitOne(); //system will be block here till signal set
                        oSignalEvent.Reset();    //reset back after use
                    }
                    try
                    {
                        var oid_var = new ObjectIdentifier(oid);
                        IPEndPoint target = new IPEndPoint(targetIP, port);
                        Lextm.SharpSnmpLib.Levels securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                        if (secLevel.ToUpperInvariant() == "NOAUTHNOPRIV")
                        {
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable;
                        }
                        else if (secLevel.ToUpperInvariant() == "AUTHNOPRIV")
                        {
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication;
                        }
                        else if (secLevel.ToUpperInvariant() == "AUTHPRIV")
                        {
                            log4.Debug("in AUTHPRIV");
                            securityLevel = Lextm.SharpSnmpLib.Levels.Reportable | Lextm.SharpSnmpLib.Levels.Authentication |
                                Lextm.SharpSnmpLib.Levels.Privacy;
                            log4.Debug("LEvel: " + securityLevel.ToString());
                        }


                        // The security level and both providers are chosen exactly as in
                        // getSNMPValueVersion3.
                        var v = ((securityLevel & Levels.Authentication) == Levels.Authentication) ? GetAuthenticationProviderByName(authentication, authPhrase) : DefaultAuthenticationProvider.Instance;
                        Lextm.SharpSnmpLib.Security.IPrivacyProvider p;
                        switch (EncryptionV3)
                        {
                            case SNMPV3Encryption.DES:
                                if (DESPrivacyProvider.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAESPrivacyProvider(
                                       new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES192:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AES192PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAES192PrivacyProvider(
                                        new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.AES256:
                                if (AESPrivacyProviderBase.IsSupported)
                                {
                                    p = new Lextm.SharpSnmpLib.Security.AES256PrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                else
                                {
                                    p = new Samples.BouncyCastle.BouncyCastleAES256PrivacyProvider(
                                         new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                }
                                break;
                            case SNMPV3Encryption.Default:
                            default:
                                if ((securityLevel & Levels.Privacy) == Levels.Privacy)
                                {
                                    if (DESPrivacyProvider.IsSupported)
                                    {
                                        p = new Lextm.SharpSnmpLib.Security.DESPrivacyProvider(new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                    }
                                    else
                                    {
                                        p = new Samples.BouncyCastle.BouncyCastleDESPrivacyProvider(
                                            new Lextm.SharpSnmpLib.OctetString(privPhrase), v);
                                    }
                                }
                                else
                                {
                                    p = new Lextm.SharpSnmpLib.Security.DefaultPrivacyProvider(v);
                                }
                                break;
                        }
                        // Discovery goes to target, which is built from Port, and waits Timeout.
                        // The walk below uses its own endpoint and timeout.
                        var report = Lextm.SharpSnmpLib.Messaging.Messenger.GetNextDiscovery(Lextm.SharpSnmpLib.SnmpType.GetRequestPdu).GetResponse(timeout, target);
                        Lextm.SharpSnmpLib.Messaging.Messenger.BulkWalk(VersionCode.V3, new IPEndPoint(targetIP, 161), new OctetString(user), new ObjectIdentifier(oid), result_list, 50000, DEFAULT_MAX_REPITION, WalkMode.WithinSubtree, p, report);
                        // The first walk that completes ends the loop, even when the subtree is
                        // empty.
                        break;

                    }
                    catch (Exception ex)
                    {
                        if (i == RetryCount - 1)
                        {
                            log4.Error("SNMP Function in Agents.Common, getNewWalkMethod 2", ex);
                            throw new Exception("No SNMP results could be obtained from target");
                        }
                        else
                        {
                            if (i > 0)
                                log4.DebugFormat("RETRY ||-|| SNMP table v3 walk with indexes error. target: {0} -  oid: {1}, in Retry {2}", targetIP.ToString(), oid, i);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                log4.ErrorFormat("SNMP walk bulk error V3. target: {0} - community: {1} - oid: {2}", targetIP.ToString(), "***", oid);
                log4.Error(ex);
                throw new Exception("Device doesn't support snmp or the given oid ( " + oid + " )");
            }
            return result_list;
        }


        /// <summary>
        /// Returns an IAuthenticationProvider based on the specified name.
        /// </summary>
        /// <param name="authentication"></param>
        /// <param name="phrase"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private static Lextm.SharpSnmpLib.Security.IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            // Names are compared case-insensitively: "md5", "sha" (SHA-1) and "sha256", and the
            // phrase is passed to the chosen provider. A null name throws NullReferenceException
            // and any other name throws ArgumentException; the v3 callers treat either one as a
            // failed attempt.
            if (authentication.ToUpperInvariant() == "MD5")
            {
                return new Lextm.SharpSnmpLib.Security.MD5AuthenticationProvider(new Lextm.SharpSnmpLib.OctetString(phrase));
            }
            // Reached only when the name is not MD5, so the debug trace shows the names that go on
            // to the SHA checks.
            log4.Debug("authentication:" + authentication);
            if (authentication.ToUpperInvariant() == "SHA")
            {
                log4.Debug("using SHA1");
                return new Lextm.SharpSnmpLib.Security.SHA1AuthenticationProvider(new Lextm.SharpSnmpLib.OctetString(phrase));
            }
            if (authentication.ToUpperInvariant() == "SHA256")
            {
                log4.Debug("using SHA256");
                return new Lextm.SharpSnmpLib.Security.SHA256AuthenticationProvider(new Lextm.SharpSnmpLib.OctetString(phrase));
            }

            throw new ArgumentException("unknown name", "authentication");
        }
    }
}
