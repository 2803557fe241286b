/*
 * Polls one server over SNMP and turns each value it reads into an OK, ERROR or INFO line of a
 * text report and into a nested JSON document, returning both in one AgentResult.
 * getNetmailArchiveHealth first parses the address and checks that the device answers. Only if
 * that leaves IsError unset does it run seven sections in a fixed order: diagnostics, worker
 * nodes, the EDIR_ table, the GW_ post offices, the EX_ values, the data provider and licensing.
 * Each section has its own try/catch, so a failed read or parse ends only that section, and most
 * sections build their JSON part locally and attach it to the shared json field at their end.
 * IsError is only ever set to true, never cleared, so any failed check marks the whole result; the
 * JSON text is appended below the report last.
 */
using System;
using System.Net;
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using Newtonsoft.Json.Linq;
using System.IO;

namespace QuaneVex.Agents.NetmailArchiveHealthAgent
{
    /// <summary>
    /// Analyse attributes and helpers for the NetmailArchiveHealthAgent.
    /// </summary>
    class NetmailArchiveFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type rather than this helper class, so these entries
        /// appear under the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailArchiveHealthAgent));
        /// <summary>
        /// The JSON document for the current call. It is replaced with a new object near the start
        /// of each call and filled section by section. Calls on one instance therefore must not
        /// overlap, and a call whose address fails to parse never replaces it.
        /// </summary>
        private JObject json;

        // Clustering information
        private const string D_CLUSTER_NAME = ".1.3.6.1.4.1.27912.1.1.1.1";
        /// <summary>
        /// These cluster values and the diagnostics below are scalar OIDs, each read with one
        /// getSNMPValue call. Most are then parsed with int.Parse and cast to SimpleStatus or
        /// AdvancedStatus.
        /// </summary>
        private const string D_CLUSTER_NUMBER = ".1.3.6.1.4.1.27912.1.1.1.2";
        private const string D_NODE_TYPE = ".1.3.6.1.4.1.27912.1.1.1.3";
        private const string D_NODE_STATUS = ".1.3.6.1.4.1.27912.1.1.1.4";

        // Diagnositcs
        private const string D_NODE_TEMP_FREE = ".1.3.6.1.4.1.27912.1.1.1.11";
        private const string D_NODE_TEMP_TOTAL = ".1.3.6.1.4.1.27912.1.1.1.12";
        private const string D_NODE_TEMP_PERCENTFREE = ".1.3.6.1.4.1.27912.1.1.1.13";
        private const string D_NODE_LOGDB_ACCESS = ".1.3.6.1.4.1.27912.1.1.1.14";
        private const string D_NODE_IDX_ACCESS = ".1.3.6.1.4.1.27912.1.1.1.19";
        private const string D_NODE_IDX_SEARCH = ".1.3.6.1.4.1.27912.1.1.1.20";
        private const string D_NODE_IDX_SEARCH_TIME = ".1.3.6.1.4.1.27912.1.1.1.21";
        private const string D_NODE_LOCATION_ACCESS = ".1.3.6.1.4.1.27912.1.1.1.23";
        private const string D_NODE_DEVICE_ACCESS = ".1.3.6.1.4.1.27912.1.1.1.24";
        private const string D_CLUSTER_TRIGGER_CNT = ".1.3.6.1.4.1.27912.1.1.1.5";
        private const string D_CLUSTER_QUEUEDJOB_CNT = ".1.3.6.1.4.1.27912.1.1.1.6";
        private const string D_CLUSTER_RUNNINGJOB_CNT = ".1.3.6.1.4.1.27912.1.1.1.7";
        private const string D_CLUSTER_TOTALJOB_CNT = ".1.3.6.1.4.1.27912.1.1.1.8";

        // E-Directory
        private const string EDIR_TABLE = ".1.3.6.1.4.1.27912.1.1.2.4.1";
        /// <summary>
        /// These are column numbers within EDIR_TABLE. The loop reads each column at the array
        /// index one lower, for example the address at index 1 for EDIR_IP = 2, and the login
        /// status at index 9 for EDIR_LAST_LOGIN = 10.
        /// </summary>
        private const int EDIR_IP = 2;
        private const int EDIR_LAST_LOGIN = 10;
        private const int EDIR_LAST_LOG_TIME = 11;

        // Groupwise
        private const string GW_TEST_ACCOUNT = ".1.3.6.1.4.1.27912.1.1.3.1";
        private const string GW_POST_OFFICE_TABLE = ".1.3.6.1.4.1.27912.1.3.5.1";
        /// <summary>
        /// These are column numbers of the post-office table. The loop reads each at the index one
        /// lower: name at 1, IP at 2, the SOAP and OAPI ports at 3 and 4, their login states at 5
        /// and 6, and their times at 8 and 9.
        /// </summary>
        private const int GW_POST_OFFICE_NAME = 2;
        private const int GW_POST_OFFICE_IP = 3;
        private const int GW_POST_OFFICE_PORTSOAP = 4;
        private const int GW_POST_OFFICE_PORTOAPI = 5;
        private const int GW_POST_OFFICE_LAST_LOG_SOAP = 6;
        private const int GW_POST_OFFICE_LAST_LOG_OAPI = 7;
        private const int GW_POST_OFFICE_LAST_PING = 8;
        private const int GW_POST_OFFICE_LAST_LOG_SOAP_TIME = 9;
        private const int GW_POST_OFFICE_LAST_LOG_OAPI_TIME = 10;

        // exchange
        private const string EX_SERVER = ".1.3.6.1.4.1.27912.1.1.4.1";
        private const string EX_VERS = ".1.3.6.1.4.1.27912.1.1.4.2";
        private const string EX_AUTO_DISC = ".1.3.6.1.4.1.27912.1.1.4.3";
        private const string EX_USER_ACCESS = ".1.3.6.1.4.1.27912.1.1.4.3";
        private const string EX_PS_URL_ACCESS = ".1.3.6.1.4.1.27912.1.1.4.6";

        // Data Provider
        private const string DP_URL = ".1.3.6.1.4.1.27912.1.1.5.1";
        private const string DP_CURRENT_CONN_TCP = ".1.3.6.1.4.1.27912.1.1.5.2";
        private const string DP_ACTIVE_SESSIONS_HTTP = ".1.3.6.1.4.1.27912.1.1.5.4";
        private const string DP_UPTIME = ".1.3.6.1.4.1.27912.1.1.5.5";
        private const string DP_MAX_CONN_OPEN = ".1.3.6.1.4.1.27912.1.1.5.10";
        private const string DP_STATUS_ANALYTICS = ".1.3.6.1.4.1.27912.1.1.5.16";
        private const string DP_STATUS_STUBBING = ".1.3.6.1.4.1.27912.1.1.5.17";
        private const string DP_TIMEOUT = ".1.3.6.1.4.1.27912.1.1.5.18";

        // Licensing
        private const string LIC_VALID = ".1.3.6.1.4.1.27912.1.1.7.1";
        private const string LIC_STATUS = ".1.3.6.1.4.1.27912.1.1.7.2";
        private const string LIC_TABLE = ".1.3.6.1.4.1.27912.1.1.7.4.1";
        /// <summary>
        /// These are column numbers of the license feature table, read at indexes 1 to 5 (one lower
        /// each): name, maximum users, expiry date text, validity flag and LicenseStatus value.
        /// </summary>
        private const int LIC_FEATURE_NAME = 2;
        private const int LIC_MAX_USERS = 3;
        private const int LIC_EXPIRY_DATE = 4;
        private const int LIC_FEATURE_VALID = 5;
        private const int LIC_FEATURE_STATUS = 6;

        // Worker Nodes
        private const string WORKER_VERSION = ".1.3.6.1.4.1.27912.1.1.1.27.1";
        private const string WORKER_TABLE = ".1.3.6.1.4.1.27912.1.1.1.28.1";
        /// <summary>
        /// These are column numbers of the worker table, read at indexes 1 to 4: URL, status (0
        /// means down), priority kept as text, and thread count parsed as int.
        /// </summary>
        private const int WORKER_URL = 2;
        private const int WORKER_STATUS = 3;
        private const int WORKER_PRIO = 4;
        private const int WORKER_THREADS = 5;

        /// <summary>
        /// Get all parameters of a server with the SNMP protocol and store them within a result class
        /// </summary>
        /// <param name="ip">The ip of the server which has to be analyzed</param>
        /// <param name="ignoreSearch">Search is disabled YES NO?</param>
        /// <returns>Returns the health information of the measured server. The measurement values will be contained within a
        /// separate class.</returns>
        public AgentResult getNetmailArchiveHealth(string ip, bool ignoreSearch) {

            // The report starts empty of errors. Every later check can only set IsError to true,
            // so the returned flag is the OR of all checks that ran.
            AgentResult ar = new AgentResult {
                MValues = new MeasurementValues( MeasurementUnit.PERCENTAGE)
            };
            IPAddress ipAdr = null;
            // One wrapper instance serves every query of this call, and its Timeout is set before
            // the first request.
            SNMP snp = new SNMP(1);
            snp.Timeout = 10000;

            try {
                ar.Message.AppendLine("Netmail Archive Overview");
                ar.Message.AppendLine("--------------------------------------");

                ipAdr = IPAddress.Parse(ip);

                // When the device is offline, the community check below is not attempted. Both
                // failure branches fall through to the JSON initialisation, so an unreachable
                // device still ends with an empty object, printed as {} at the end.
                if (!snp.isDeviceOnline(ipAdr)) {
                    ar.Message.AppendLine("Device seems to be offline");
                    ar.IsError = true;
                }
                else if (!snp.isPossible(ipAdr.ToString(), "public")) {
                    ar.IsError = true;
                    ar.Message.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                }

                try {
                    json = new JObject();
                } catch (Exception ex) {
                    log4.Error("Netmail--json init", ex);
                }
            }
            catch (Exception ex) {
                log4.Error("NetMailArchive checkAvailability", ex);
                ar.Message.AppendLine("NetMail Archive device could not be contacted. Please make sure the ip is correct and snmp is activated.");
                ar.IsError = true;
            }

            // The sections run only when the reachability checks passed. Each later section runs
            // even if an earlier one failed, because each catches its own exceptions.
            if (!ar.IsError) {
                // --------- CLUSTERING AND DIAGNOSTICS
                try {
                    JObject diagnostics = null;

                    try {
                        // JObject.Add throws when a key already exists. On the freshly created
                        // json this key is new, so the empty catch only guards the first use.
                        json.Add("IP", ipAdr.ToString());
                    } catch (Exception ex) { }

                    ar.Message.AppendLine("  --Diagnostics");
                    string clusterName = snp.getSNMPValue(ipAdr, D_CLUSTER_NAME);
                    string clusterNodes = snp.getSNMPValue(ipAdr, D_CLUSTER_NUMBER);
                    string clusterType = snp.getSNMPValue(ipAdr, D_NODE_TYPE);
                    // Casting an int to an enum does not validate it. A number outside
                    // SimpleStatus passes through, is treated as not ERROR below, and ToString
                    // prints the bare number.
                    SimpleStatus clusterStatus = (SimpleStatus) int.Parse( snp.getSNMPValue(ipAdr, D_NODE_STATUS) );

                    // The JSON writes are wrapped separately so that a failure building
                    // diagnostics is only logged and does not stop the report lines that follow.
                    try {
                        diagnostics = new JObject();
                        diagnostics.Add("Cluster-Name", clusterName);
                        diagnostics.Add("Cluster-Node-Count", clusterNodes);
                        diagnostics.Add("Cluster-Type", clusterType);
                        diagnostics.Add("Node-Status", clusterStatus.ToString());
                    } catch (Exception ex) {
                        log4.Error("Netmail--clusterdiag init1", ex);
                    }

                    ar.Message.AppendLine("    -Cluster name: "+clusterName);
                    ar.Message.AppendLine("    -Number of nodes: "+clusterNodes);
                    ar.Message.AppendLine("    -Type of cluster: " + clusterType);
                    if (clusterStatus == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Node status is "+clusterStatus.ToString());
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Node status is " + clusterStatus.ToString());
                    }

                    // The percentage-free value drives the threshold check. The gigabyte figures
                    // are only echoed as text. For example, 9 gives an ERROR line and 10 gives OK.
                    int freeTemp = int.Parse( snp.getSNMPValue(ipAdr, D_NODE_TEMP_PERCENTFREE));
                    string freeTempGig = snp.getSNMPValue(ipAdr, D_NODE_TEMP_FREE);
                    string freeTempTotallGig = snp.getSNMPValue(ipAdr, D_NODE_TEMP_TOTAL);

                    if (freeTemp < 10) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Only "+freeTemp.ToString()+"  % free temp space available ( "+freeTempGig+" of "+freeTempTotallGig+" GB )");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Still " + freeTemp.ToString() + " % free temp space available ( " + freeTempGig + " of " + freeTempTotallGig + " GB )");
                    }

                    // The log database, admin port and search port flags each count as failed only
                    // when equal to SimpleStatus.ERROR. Any other value yields an OK line.
                    SimpleStatus logDB = (SimpleStatus) int.Parse(snp.getSNMPValue(ipAdr, D_NODE_LOGDB_ACCESS));

                    if (logDB == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Access to LOG DB has failed");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Access to LOG DB was successfull");
                    }

                    SimpleStatus indexPort = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, D_NODE_IDX_ACCESS));

                    if (indexPort == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Access to admin port has failed");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Access to admin port was successfull");
                    }

                    SimpleStatus searchPort = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, D_NODE_IDX_SEARCH));

                    if (searchPort == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Access to search port has failed");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Access to search port was successfull");
                    }

                    // Any value other than ALL_SUCCESSFULL is an error. SOME_SUCCESSFULL gets the
                    // "Some" wording, and every other value, including unknown numbers, gets the
                    // "All(!)" wording. The device check below follows the same rule.
                    AdvancedStatus locaAcess = (AdvancedStatus)int.Parse(snp.getSNMPValue(ipAdr, D_NODE_LOCATION_ACCESS));

                    if (locaAcess != AdvancedStatus.ALL_SUCCESSFULL) {
                        ar.IsError = true;
                        if (locaAcess == AdvancedStatus.SOME_SUCCESSFULL)
                            ar.Message.AppendLine("      -ERROR: Some locations could not connect");
                        else
                            ar.Message.AppendLine("      -ERROR: All(!) locations could not connect");
                    }
                    else {
                         ar.Message.AppendLine("      -OK: All locations could connect successfully");
                    }

                    AdvancedStatus deviceAccess = (AdvancedStatus)int.Parse(snp.getSNMPValue(ipAdr, D_NODE_DEVICE_ACCESS));

                    if (deviceAccess != AdvancedStatus.ALL_SUCCESSFULL) {
                        ar.IsError = true;
                        if (deviceAccess == AdvancedStatus.SOME_SUCCESSFULL)
                            ar.Message.AppendLine("      -ERROR: Some devices could not connect");
                        else
                            ar.Message.AppendLine("      -ERROR: All(!) devices could not connect");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: All devices could connect successfully");
                    }

                    // If diagnostics was never created, these Adds throw a NullReferenceException
                    // that is only logged here. The report lines above are unaffected.
                    try {
                        diagnostics.Add("Temp-PercentFree", freeTemp);
                        diagnostics.Add("Log-Db", logDB.ToString());
                        diagnostics.Add("Admin-Port", indexPort.ToString());
                        diagnostics.Add("Search-Port", searchPort.ToString());
                        diagnostics.Add("Location-Connectivity", locaAcess.ToString());
                        diagnostics.Add("Device-Connectivity", deviceAccess.ToString());

                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--clusterdiag adding more", ex);
                    }

                    // The four counters are parsed with int.Parse. A non-numeric reply throws to
                    // the section catch, which skips the attach at the end, so the "Diagnostics"
                    // key never reaches json.
                    int trigg = int.Parse(snp.getSNMPValue(ipAdr, D_CLUSTER_TRIGGER_CNT));
                    ar.Message.AppendLine("    -Cluster triggers: " + trigg);

                    int queuedJobs = int.Parse(snp.getSNMPValue(ipAdr, D_CLUSTER_QUEUEDJOB_CNT));
                    ar.Message.AppendLine("    -Cluster queued jobs: " + queuedJobs.ToString());

                    int totalJobs = int.Parse(snp.getSNMPValue(ipAdr, D_CLUSTER_TOTALJOB_CNT));
                    ar.Message.AppendLine("    -Cluster total jobs: " + totalJobs.ToString());

                    int runningJobs = int.Parse(snp.getSNMPValue(ipAdr, D_CLUSTER_RUNNINGJOB_CNT));
                    ar.Message.AppendLine("    -Node running jobs: " + runningJobs.ToString());

                    try {
                        // Cluster Triggers
                        // Cluster Queued Jobs
                        // Cluser Total Jobs
                        // Node Running jobs

                        diagnostics.Add("Cluster-Triggers", trigg);
                        diagnostics.Add("Cluster-Queued-Jobs", queuedJobs);
                        diagnostics.Add("Cluster-Total-Jobs", totalJobs);
                        diagnostics.Add("Node-Running-Jobs", runningJobs);

                        // The diagnostics object is attached only after all counters are read. A
                        // failure anywhere earlier in this section leaves json with just the "IP"
                        // key from this part.
                        json.Add("Diagnostics", diagnostics);
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--clusterdiag adding more and more, also adding to json", ex);
                    }
                }
                catch (Exception ex) {
                    // Any failed SNMP read or parse in the diagnostics section lands here and
                    // counts as a health error. Report lines already written stay in the message.
                    log4.Error("NetmailArchive, get diagnostics OIDS", ex);
                    ar.Message.AppendLine("Diagnostic information was not available!");
                    ar.IsError = true;
                }

                // Worker Nodes
                try {
                    JArray workersArray = null;
                    JObject nodeObj = new JObject();
                    try {
                        workersArray = new JArray();
                        nodeObj = new JObject();
                    } catch (Exception ex) {
                        log4.Error("Netmail--init workerNode Array", ex);
                    }


                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --Worker Nodes");
                    
                    string version = snp.getSNMPValue(ipAdr, WORKER_VERSION);
                    ar.Message.AppendLine("      -Version: "+version);

                    // GetLength(0) is the row count. Each row is read at indexes 1 to 4, and a
                    // non-numeric status or thread count aborts the remaining workers through the
                    // section catch.
                    Variable[,] data = snp.getSnmpTableViaWalk(ipAdr, WORKER_TABLE, "public", 1, 5);
                    int countWorkers = data.GetLength(0);

                    if (countWorkers == 0) {
                        ar.Message.AppendLine("    -INFO: no worker nodes found!");
                    }
                    else {
                        for (int row = 0; row< countWorkers; row++) {
                            string url = data[row, 1].Data.ToString();
                            int status = int.Parse(data[row, 2].Data.ToString());
                            string prio = data[row, 3].Data.ToString();
                            int threads = int.Parse( data[row, 4].Data.ToString());


                            ar.Message.AppendLine("--Check on worker "+url);

                            // Only the exact value 0 counts as down, and every other value is
                            // reported as up. The JSON state at the node object uses the same
                            // test.
                            if (status == 0) {
                                ar.IsError = true;
                                ar.Message.AppendLine("      -ERROR: Worker is down");
                            }
                            else {
                                ar.Message.AppendLine("      -OK: Worker is up");
                            }

                            ar.Message.AppendLine("      -Info: "+threads.ToString()+" active threads");

                            try {
                                JObject node = new JObject();
                                node.Add("url", url);
                                if (status == 0) {
                                    node.Add("workerState", "down");
                                }
                                else {
                                    node.Add("workerState", "up");
                                }
                                node.Add("prio", prio);
                                node.Add("activeThreads", threads);

                                // Each worker node is added to the array only after all its fields
                                // are set. A failure building one node drops just that node and is
                                // logged.
                                workersArray.Add(node);

                            }
                            catch (Exception ex) {
                                log4.Error("Netmail--add worker status to workers", ex);
                            }
                        }
                    }

                    // The workers array and the version are attached even when no rows were found,
                    // so this key is present with an empty array in that case. Failures here are
                    // silently ignored.
                    try {
                        nodeObj.Add("Workers", workersArray);
                        nodeObj.Add("Version", version);
                        json.Add("WorkerInfo", nodeObj);
                    } catch (Exception ex) {

                    }
                    
                } catch (Exception ex) {
                    // A failure in the worker section is reported as unavailable but does not set
                    // IsError, unlike the diagnostics, directory, data provider and license
                    // sections.
                    log4.Error("NetmailArchive, worker OIDS", ex);
                    ar.Message.AppendLine("Worker Node information was not available!");
                }

                // --------- EDIRECTORY
                try {
                    JArray arr = null;

                    try {
                        arr = new JArray();
                    } catch (Exception ex) {
                        log4.Error("Netmail--init edir Array", ex);
                    }

                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --eDirectory");

                    // The table rows are read at indexes 1, 9 and 10, that is, the IP, the login
                    // status and the last-login text.
                    Variable[,] data = snp.getSnmpTableViaWalk(ipAdr, EDIR_TABLE, "public", 1, 12);
                    int rows = data.GetLength(0);

                    if (rows == 0) {
                        ar.Message.AppendLine("    -INFO: no eDir entries found!");
                    }
                    else {
                        for (int row = 0; row < rows; row++) {
                            string ipadr = data[row, 1].Data.ToString();
                            SimpleStatus loginstatus = (SimpleStatus)int.Parse(data[row, 9].Data.ToString());
                            string lastLogin = data[row, 10].Data.ToString();

                            // Here the test is inverted compared with most checks: only
                            // SimpleStatus.OK passes, so any other value, including unknown
                            // numbers, counts as a failed login.
                            if (loginstatus != SimpleStatus.OK) {
                                ar.IsError = true;
                                ar.Message.AppendLine("      -ERROR: Last login has failed on " + lastLogin);
                            }
                            else {
                                ar.Message.AppendLine("      -OK: Last login was successfull on " + lastLogin);
                            }

                            try {
                                JObject obj = new JObject();
                                obj.Add("IP", ipadr);
                                obj.Add("Last-State", loginstatus.ToString());
                                obj.Add("Last-Time", lastLogin);

                                arr.Add(obj);
                            }
                            catch (Exception ex) {
                                log4.Error("Netmail--adding item to jarray", ex);
                            }
                        }
                        // The directory array is attached only when at least one row exists, so an
                        // empty table leaves the "eDirectory" key out of json.
                        try {
                            json.Add("eDirectory", arr);
                        }
                        catch (Exception ex) {
                            log4.Error("Netmail--adding jarray to json", ex);
                        }
                    }
                }
                catch (Exception ex) {
                    // A failed directory query counts as a health error and is reported with an
                    // ERROR line.
                    log4.Error("NetmailArchive, E-directory OIDS", ex);
                    ar.Message.AppendLine("    -ERROR: eDirecotory information was not available!");
                    ar.IsError = true;
                }
                // --------- GROUPWISE
                try {

                    JObject gw = null;
                    JArray postoff = null;

                    try {
                        gw = new JObject();
                        postoff = new JArray();
                    } catch (Exception ex) {
                        log4.Error("Netmail--init groupwise stuff", ex);
                    }

                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --GroupWise");

                    // The test-account value is echoed and stored as text without any pass or fail
                    // check.
                    string postOffice = snp.getSNMPValue(ipAdr, GW_TEST_ACCOUNT);
                    ar.Message.AppendLine("    -Test account: " + postOffice);

                    try {
                        gw.Add("Test-Account", postOffice);
                    } catch (Exception ex) {
                        log4.Error("Netmail--groupwise test", ex);
                    }

                    // This table is fetched with getSNMPTable rather than the walk used elsewhere.
                    // Zero rows gives an INFO line, and the loop below simply does not run.
                    Variable[,] data = snp.getSNMPTable(ipAdr, GW_POST_OFFICE_TABLE, "public");
                    int rows = data.GetLength(0);

                    if (rows == 0) {
                        ar.Message.AppendLine("    -INFO: no post offices found!");
                    }

                    for (int row = 0; row < rows; row++) {
                        string postName = data[row,1].Data.ToString();
                        string postIp = data[row, 2].Data.ToString();

                        ar.Message.AppendLine("    -Post office: " + postName+" ( "+postIp+" )");

                        string postPortSoap = data[row, 3].Data.ToString();
                        string postPortOAPI = data[row, 4].Data.ToString();
                        // The login states for both ports count as failed only when equal to
                        // SimpleStatus.ERROR. The port numbers and timestamps are kept as the raw
                        // text from the table.
                        SimpleStatus postTestSOAP = (SimpleStatus) int.Parse( data[row, 5].Data.ToString());
                        string dateSOAP = data[row, 8].Data.ToString();
                        SimpleStatus postTestOAPI = (SimpleStatus)int.Parse(data[row, 6].Data.ToString());
                        string dateOAPI = data[row, 9].Data.ToString();

                        if (postTestSOAP == SimpleStatus.ERROR) {
                            ar.IsError = true;
                            ar.Message.AppendLine("      -ERROR: Login failed on SOAP ( "+postPortSoap+" ) at "+dateSOAP);
                        }
                        else {
                            ar.Message.AppendLine("      -OK: Login success on SOAP ( " + postPortSoap + " ) at " + dateSOAP);
                        }

                        if (postTestOAPI == SimpleStatus.ERROR) {
                            ar.IsError = true;
                            ar.Message.AppendLine("      -ERROR: Login failed on OAPI ( " + postPortOAPI + " ) at " + dateOAPI);
                        }
                        else {
                            ar.Message.AppendLine("      -OK: Login success on OAPI ( " + postPortOAPI + " ) at " + dateOAPI);
                        }

                        try {
                            JObject post = new JObject();
                            post.Add("Name", postName);
                            post.Add("IP", postIp);
                            post.Add("LoginSOAP", postTestSOAP.ToString());
                            post.Add("LoginOAPI", postTestOAPI.ToString());
                            post.Add("PortSOAP", postPortSoap); 
                            post.Add("PortOAPI", postPortOAPI);
                            post.Add("Last-Date-OAPI", dateOAPI);
                            post.Add("Last-Date-SOAP", dateSOAP);

                            postoff.Add(post);
                        }
                        catch (Exception ex) {
                            log4.Error("Netmail--groupwise adding postoffices", ex);
                        }
                    }

                    // The post-office array is attached even when it is empty, unlike the
                    // directory and license sections, so "GroupWise" is present whenever this
                    // point is reached.
                    try {
                        gw.Add("Post-Offices", postoff);
                        json.Add("GroupWise", gw);
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--groupwise adding to json", ex);
                    }
                }
                catch (Exception ex) {
                    // A failure in this section only adds an INFO line and leaves IsError
                    // untouched.
                    log4.Error("NetmailArchive, GroupWise OIDS", ex);
                    ar.Message.AppendLine("    -INFO: GroupWise information was not available!");
                }

                // --------- EXCHANGE
                try {
                    JObject exchange = null;

                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --Exchange");

                    try {
                        exchange = new JObject();
                    } catch (Exception ex) {
                        log4.Error("Netmail--init exchange", ex);
                    }

                    string exchangeServer = snp.getSNMPValue(ipAdr, EX_SERVER);
                    string exchangeVersion = snp.getSNMPValue(ipAdr, EX_VERS);
                    // A disabled auto-discovery flag sets IsError even though its report line is
                    // labelled INFO.
                    SimpleStatus exautoDisc = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, EX_AUTO_DISC));

                    if (exautoDisc == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -INFO: Auto-Discovery is disabled");
                    }
                    else {
                        ar.Message.AppendLine("      -INFO: Auto-Discovery is enabled");
                    }

                    SimpleStatus exupAccess = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, EX_AUTO_DISC));

                    if (exupAccess == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: Admin//Impersonation connectivity has failed");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: Admin//Impersonation was successfull");
                    }

                    // Like the other flags here, only SimpleStatus.ERROR counts as failed, and any
                    // other value produces the OK line.
                    SimpleStatus psURLaccess = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, EX_PS_URL_ACCESS));

                    if (psURLaccess == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("      -ERROR: PowerShell URL connectivity has failed");
                    }
                    else {
                        ar.Message.AppendLine("      -OK: PowerShell URL was successfull");
                    }

                    // The AutoDiscover key is written as "on" or "off" text, while the other two
                    // flags are stored as their enum names.
                    try {
                        exchange.Add("Server", exchangeServer);
                        exchange.Add("Version", exchangeVersion);
                        if (exautoDisc == SimpleStatus.ERROR) {
                            ar.IsError = true;
                            exchange.Add("AutoDiscover", "off");
                        }
                        else {
                            exchange.Add("AutoDiscover", "on");
                        }

                        exchange.Add("Admin-Connectivity", exupAccess.ToString());
                        exchange.Add("PowerShell-Connectivity", psURLaccess.ToString());

                        json.Add("Exchange", exchange);
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--adding stuff to exchange, then to json", ex);
                    }

                }
                catch (Exception ex) {
                    // A failure in this section is reported but does not set IsError.
                    log4.Error("NetmailArchive, Exchange OIDS", ex);
                    ar.Message.AppendLine("Exchange information was not available!");
                }
                // --------- DATA PROVIDER
                try {
                    JObject dataProvider = null;

                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --Data Provider");

                    try {
                        dataProvider = new JObject();
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--init DataProv", ex);
                    }

                    // All eight values are read and parsed before any line is written. One
                    // non-numeric reply therefore skips every INFO line of this section and goes
                    // straight to the catch.
                    string dpURL = snp.getSNMPValue(ipAdr, DP_URL);
                    int dpCurrTCP = int.Parse(snp.getSNMPValue(ipAdr, DP_CURRENT_CONN_TCP));
                    int dpCurrHTTP = int.Parse(snp.getSNMPValue(ipAdr, DP_ACTIVE_SESSIONS_HTTP));
                    int dpUptime = int.Parse(snp.getSNMPValue(ipAdr, DP_UPTIME));
                    int dpMaxOpenConnections = int.Parse(snp.getSNMPValue(ipAdr, DP_MAX_CONN_OPEN));
                    SimpleStatus dpAnalytics = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, DP_STATUS_ANALYTICS));
                    SimpleStatus dpStubbling = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, DP_STATUS_STUBBING));
                    int dpTimeout = int.Parse(snp.getSNMPValue(ipAdr, DP_TIMEOUT));

                    ar.Message.AppendLine("    -INFO: Url is "+dpURL);
                    // The uptime and timeout are shown in seconds as the raw integers received,
                    // with no conversion.
                    ar.Message.AppendLine("    -INFO: Uptime since " + dpUptime.ToString() + " seconds");
                    ar.Message.AppendLine("    -INFO: Timeout is set to " + dpTimeout.ToString() + " seconds");
                    ar.Message.AppendLine("    -INFO: " + dpCurrTCP.ToString() + " current tcp connections");
                    ar.Message.AppendLine("    -INFO: " + dpCurrHTTP.ToString() + " active http sessions");
                    ar.Message.AppendLine("    -INFO: " + dpMaxOpenConnections.ToString() + " maximum opened connections");

                    // When ignoreSearch is true, only the analytics and stubbing checks are
                    // skipped, so they neither write lines nor set IsError. Their values are still
                    // stored in the JSON below.
                    if (!ignoreSearch) {
                        if (dpAnalytics == SimpleStatus.ERROR) {
                            ar.IsError = true;
                            ar.Message.AppendLine("      -ERROR: Status-Analytics is not running");
                        }
                        else {
                            ar.Message.AppendLine("      -OK: Status-Analytics is running");
                        }

                        if (dpStubbling == SimpleStatus.ERROR) {
                            ar.IsError = true;
                            ar.Message.AppendLine("      -ERROR: Status-Stubbling is not running");
                        }
                        else {
                            ar.Message.AppendLine("      -OK: Status-Stubbling is running");
                        }
                    }

                    try {
                        dataProvider.Add("URL", dpURL);
                        dataProvider.Add("Current-TCP", dpCurrTCP);
                        dataProvider.Add("Current-HTTP", dpCurrHTTP);
                        dataProvider.Add("Uptime", dpUptime);
                        dataProvider.Add("Timeout", dpTimeout);
                        dataProvider.Add("Max-Open-Connections", dpMaxOpenConnections);
                        dataProvider.Add("Status-Analytics", dpAnalytics.ToString());
                        dataProvider.Add("Status-Stubbling", dpStubbling.ToString());
                        // The data provider object is attached only when every Add succeeded. A
                        // failure is logged and the key is left out.
                        json.Add("DataProvider", dataProvider);
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--adding all stuff DataProv, then to json", ex);
                    }
                }
                catch (Exception ex) {
                    log4.Error("NetmailArchive, Data provider OIDS", ex);
                    ar.Message.AppendLine("Data provider information was not available!");
                    // A failure in this section counts as a health error.
                    ar.IsError = true;
                }

                // --------- LICENSE
                try {
                    JObject license = null;
                    JArray feats = null;
                    SimpleStatus lic_valid;
                    LicenseStatus lic_status;

                    try {
                        license = new JObject();
                        feats = new JArray();
                    }
                    catch (Exception ex) {
                        log4.Error("Netmail--init license array", ex);
                    }

                    ar.Message.AppendLine();
                    ar.Message.AppendLine("  --License Overview");

                    // The global validity flag and the global status are checked independently.
                    // Validity fails only on SimpleStatus.ERROR, while status fails on any value
                    // other than LicenseStatus.VALID.
                    lic_valid = (SimpleStatus)int.Parse(snp.getSNMPValue(ipAdr, LIC_VALID));
                    lic_status = (LicenseStatus)int.Parse(snp.getSNMPValue(ipAdr, LIC_STATUS));

                    if (lic_valid == SimpleStatus.ERROR) {
                        ar.IsError = true;
                        ar.Message.AppendLine("    -ERROR: License is invalid");
                    }
                    else {
                        ar.Message.AppendLine("    -OK: License is valid");
                    }

                    if (lic_status != LicenseStatus.VALID) {
                        ar.IsError = true;
                        ar.Message.AppendLine("    -ERROR: License status is " + lic_status.ToString());
                    }
                    else {
                        ar.Message.AppendLine("    -OK: License status is OK");
                    }

                    try {

                        if (lic_valid  == SimpleStatus.ERROR) {

                            ar.IsError = true;
                            license.Add("Global-License-Validity", "invalid");
                        } else
                            license.Add("Global-License-Validity", "valid");

                        license.Add("Global-License-Status", lic_status.ToString());

                    } catch (Exception ex) {
                        log4.Error("Netmail--add global status to license", ex);
                    }

                    // One row per licensed feature. The debug line records the row count, and zero
                    // rows gives an INFO line and no "License" key in json.
                    Variable[,] data = snp.getSnmpTableViaWalk(ipAdr, LIC_TABLE, "public", 1, 6);
                    int rows = data.GetLength(0);
                    log4.Debug("FOUND "+rows.ToString()+" feature informations..");

                    if (rows == 0) {
                        ar.Message.AppendLine("    -INFO: no feature information found");
                    }
                    else {
                        for (int row = 0; row< rows; row++) {

                            string featname = data[row, 1].Data.ToString();
                            int maxusers = int.Parse( data[row, 2].Data.ToString());
                            string featDate = data[row, 3].Data.ToString();
                            log4.Debug("featname: " + featname);
                            log4.Debug("featDate RAW: " + featDate);
                            
                            // The feature flag and status use the same pass rules as the global
                            // values above, so one feature can produce two ERROR lines.
                            SimpleStatus featValid = (SimpleStatus) int.Parse(data[row, 4].Data.ToString() );
                            LicenseStatus featStatus = (LicenseStatus) int.Parse( data[row, 5].Data.ToString() );

                            ar.Message.AppendLine("    -Feature: "+featname+" ( "+maxusers.ToString()+" max users )");

                            if (featValid == SimpleStatus.ERROR) {
                                ar.IsError = true;
                                ar.Message.AppendLine("      -ERROR: License is invalid");
                            }
                            else {
                                ar.Message.AppendLine("      -OK: License is valid");
                            }

                            if (featStatus != LicenseStatus.VALID) {
                                ar.IsError = true;
                                ar.Message.AppendLine("      -ERROR: License status is " + featStatus.ToString());
                            }
                            else {
                                ar.Message.AppendLine("      -OK: License status is OK");
                            }

                            // DateTime.Parse uses the current culture. If it throws, the fallback
                            // parses the text as an invariant short date (month/day/year). If that
                            // also fails, the exception ends the whole license section through the
                            // outer catch.
                            DateTime dt = DateTime.MinValue;
                            try {
                                dt = DateTime.Parse(featDate);
                            }
                            catch (Exception ex) {
                                dt = DateTime.ParseExact(featDate, "d", System.Globalization.CultureInfo.InvariantCulture);
                            }

                            // The remaining days are rounded to a whole number and negatives are
                            // clamped to 0. For example, 12.6 days ahead gives 13 and an ERROR
                            // warning, 45.4 gives 45 and OK, and a date 3 days past gives 0 and
                            // "Expired". A date less than half a day ahead also rounds to 0 and is
                            // reported as expired.
                            double days = Math.Round((dt - DateTime.Now).TotalDays, 0);
                            if (days < 0)
                                days = 0;

                            if (days < 30) {
                                ar.IsError = true;
                                if (days == 0)
                                    ar.Message.AppendLine("      -ERROR: Expired at " + featDate);
                                else
                                    ar.Message.AppendLine("      -ERROR: Expiration on " + featDate + " ( only " + days.ToString() + " days left )");
                            }
                            else
                                ar.Message.AppendLine("      -OK: Expiration on " + featDate + " ( still " + days.ToString() + " days left )");

                            try {
                                JObject feat = new JObject();
                                feat.Add("Name", featname);
                                feat.Add("MaxUsers", maxusers);
                                if (featValid == SimpleStatus.ERROR) {
                                    feat.Add("Validity", "invalid");
                                } else
                                    feat.Add("Validity", "valid");
                                
                                feat.Add("Status", featStatus.ToString());
                                feat.Add("ExpiryDate", featDate);
                                feat.Add("daysLeft", days.ToString());
                                // The JSON key differs by branch: a feature under 30 days gets
                                // "isExpiredOrSoon" = "Yes", and the others get
                                // "isExpiredOrWarning" = "No". daysLeft is stored as text.
                                if (days < 30) {
                                    feat.Add("isExpiredOrSoon", "Yes");
                                } else
                                    feat.Add("isExpiredOrWarning", "No");

                                feats.Add(feat);

                            } catch (Exception ex) {
                                log4.Error("Netmail--add feature status to license", ex);
                            }
                        }

                        // Features and the license object are attached only when the table had
                        // rows. A zero-row table leaves out the global license values as well.
                        try {
                            license.Add("Features", feats);
                            json.Add("License", license);
                        } catch (Exception ex) {
                            log4.Error("Netmail--add features to license , and license to json", ex);
                        }
                    }
                }
                catch (Exception ex) {
                    // Any failed read, parse or date conversion in the license section counts as a
                    // health error.
                    log4.Error("NetmailArchive, license OIDS", ex);
                    ar.Message.AppendLine("License information was not available!");
                    ar.IsError = true;
                }
            }

            try {
                // The JSON follows the report after a block of blank lines. If json is null, which
                // can happen on a first call whose address failed to parse, ToString throws and
                // the catch below only logs it.
                ar.Message.AppendLine(Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine + Environment.NewLine);
                ar.Message.AppendLine(json.ToString());
                // The JSON text goes to the log at error level, whatever the health outcome.
                log4.Error("Json Netmail Archive Output:"+json.ToString());
            }
            catch (Exception ex) {
                log4.Error("Netmail--append json to message", ex);
            }
            return ar;
        }
    }
}
