/*
 * Collects a health report for a storage node over SNMP and returns it as one AgentResult.
 * getNetmailSecureStorHealth first checks the address format, reachability and basic SNMP access,
 * and only when all three pass does it read, in order, the node state, cluster state and capacity,
 * the volume table and the error table. Each of these sections has its own try block, so a failing
 * section adds a "not available" line and sets IsError but does not stop the later ones. Every
 * reading is written twice: as human-readable lines in re.Message and as keys in the json field,
 * which is appended to the message as text at the end. Percentages go into MValues, and any non-OK
 * state, usage above 90 %, over-licensed capacity or a non-zero error count sets IsError.
 */
using log4net;
using Lextm.SharpSnmpLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Linq;
using System.Net;

namespace QuaneVex.Agents.NetMailSecureStorAgent
{
    class NetmailSecureStorFuncs
    {
        /// <summary>
        /// SNMP object identifiers read as single values; the trailing .0 is the standard SNMP
        /// instance suffix for a scalar.
        /// </summary>
        private const string SYSTEM_NAME = ".1.3.6.1.4.1.27912.1.2.1.1.0";
        private const string CASTOR_STATE = ".1.3.6.1.4.1.24659.1.20.0";
        private const string CLUSTER_AVAIL_GB = ".1.3.6.1.4.1.24659.1.41.1.0";
        private const string CLUSTER_CAP_GB = ".1.3.6.1.4.1.24659.1.41.2.0";
        private const string CLUSTER_CAP_GB_LIC = ".1.3.6.1.4.1.24659.1.41.4.0";
        private const string CLUSTER_STATE = ".1.3.6.1.4.1.24659.1.41.3.0";
        private const string CASTOR_ERRORS = ".1.3.6.1.4.1.24659.1.32.0";
        /// <summary>
        /// Table roots, unlike the scalars above they have no .0 suffix; the error table is read
        /// with getSNMPTable and the volume table by walking.
        /// </summary>
        private const string CASTOR_ERR_TABLE = ".1.3.6.1.4.1.24659.1.33";
        private const int C_ERR_TIMESTAMP = 1;
        private const int C_ERR_MSG = 2;
        /// <summary>
        /// The column constants below are one-based: the array index used for a column is the
        /// constant minus one, e.g. DRIVE_STATE 10 is read at index 9 and DRIVE_USED_CAP_MB 4 at
        /// index 3.
        /// </summary>
        private const string VOL_TABLE = ".1.3.6.1.4.1.24659.1.31";
        private const int DRIVE_NAME = 1;
        private const int DRIVE_STATE = 10;
        private const int DRIVE_MAX_CAP_MB = 3;
        private const int DRIVE_USED_CAP_MB = 4;
        /// <summary>
        /// Shared by all sections of one call; each section adds a single top-level key (IP,
        /// Castor, Cluster, Volumes, EventInfo), and the object is printed into the message at the
        /// end.
        /// </summary>
        private JObject json;

        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetMailSecureStorAgent));

        /// <summary>
        /// Builds the result step by step: the availability checks decide whether any device data
        /// is read, and every later section only adds lines and sets IsError, never clears it.
        /// </summary>
        public AgentResult getNetmailSecureStorHealth(string ip, string community)
        {
            AgentResult re = new AgentResult();
            re.MValues = new MeasurementValues(MeasurementUnit.ehInformation);

            IPAddress address = null;

            SNMP snmp = new SNMP(2);
            snmp.Timeout = 10000;

            // Check Device availability, like online, snmp works..
            try
            {



                // The checks are chained with else-if, so only the first failing check adds its
                // message and the later, slower SNMP probes are skipped.
                if (!IPAddress.TryParse(ip, out address))
                {
                    re.IsError = true;
                    re.Message.AppendLine("IP Address has not the correct format");
                }
                else if (!snmp.isDeviceOnline(address))
                {
                    re.Message.AppendLine("Device seems to be offline");
                    re.IsError = true;
                }
                else if (!snmp.isPossible(address.ToString(), community))
                {
                    re.IsError = true;
                    re.Message.AppendLine("Standard information from snmp could not be received. Please make sure snmp is working properly. Other possible reasons could be networking problems.");
                }

                // When parsing failed, address is still null, so this Add throws and is swallowed,
                // and json then has no IP key.
                try
                {
                    json = new JObject();
                    json.Add("IP", address.ToString());
                }
                catch (Exception) { }
            }
            catch (Exception e)
            {
                log4.Error("NetMailStoreAgent checkAvailability", e);
                re.Message.AppendLine("NetMail Secure device could not be contacted. Please make sure the ip is correct and snmp is activated.");
                re.IsError = true;
            }

            // Everything seems seems to be OK

            if (!re.IsError)
            {


                #region NetMailStore State
                // Node state section: the value at CASTOR_STATE is turned into a message line and
                // an OK or BAD entry under "Castor".
                try
                {
                    JObject states = null;
                    JObject state = null;
                    try
                    {
                        states = new JObject();
                        state = new JObject();
                    }
                    catch (Exception) { }

                    // The switch below compares this string case-sensitively, unlike the cluster
                    // and volume checks, which lower-case first.
                    string castorState = snmp.getSNMPValue(address, CASTOR_STATE, community);

                    // Only "ok" and "idle" count as healthy; "retiring", "retired", "mounting" and
                    // any other value set IsError, and the default case reports the raw value,
                    // e.g. "degraded" gives "Castor State BAD: degraded".
                    switch (castorState)
                    {
                        case "ok":
                            re.Message.AppendLine("Castor State OK: Operating normally");
                            try
                            {
                                state.Add("OK", "Operating normally");
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                        case "retiring":
                            re.IsError = true;
                            re.Message.AppendLine("Castor State BAD: Retiring node");
                            try
                            {
                                state.Add("BAD", "Retiring node");
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                        case "retired":
                            re.IsError = true;
                            re.Message.AppendLine("Castor State BAD: Node has retired and is no longer processing");
                            try
                            {
                                state.Add("BAD", "Node has retired and is no longer processing");
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                        case "idle":
                            re.Message.AppendLine("Castor State OK: Operational but in power saving mode");
                            try
                            {
                                state.Add("OK", "Operational but in power saving mode");
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                        case "mounting":
                            re.IsError = true;
                            re.Message.AppendLine("Castor State BAD: volumes in the node are not yet fully mounted");
                            try
                            {
                                state.Add("BAD", "volumes in the node are not yet fully mounted");
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                        default:
                            re.IsError = true;
                            re.Message.AppendLine("Castor State BAD: " + castorState);
                            try
                            {
                                state.Add("BAD", castorState);
                                states.Add("Castor State", state);
                            }
                            catch (Exception) { }
                            break;
                    }
                    try
                    {
                        json.Add("Castor", states);
                    }
                    catch (Exception) { }
                }
                catch (Exception e)
                {
                    log4.Error("NetMailStoreAgent castor state ", e);
                    re.Message.AppendLine("Castor State BAD: not available");
                    re.IsError = true;
                }

                #endregion

                #region Cluster Size
                // Cluster section: the state, the capacity figures and the derived usage
                // percentage, reported under "Cluster" and as the "Cluster Usage" measurement.
                try
                {
                    JObject clusterSize = null;
                    JObject status = null;
                    try
                    {
                        clusterSize = new JObject();
                        status = new JObject();
                    }
                    catch (Exception) { }

                    re.Message.AppendLine("");
                    re.Message.AppendLine("Cluster Information");
                    re.Message.AppendLine("-----------------------------");

                    // A null return here makes ToLower throw, which ends the section through its
                    // catch with "Cluster Info: not available".
                    string clusterState = snmp.getSNMPValue(address, CLUSTER_STATE, community);

                    // Case-insensitive: "OK", "Idle" and similar are healthy, and any other text
                    // is reported as an error.
                    if (clusterState.ToLower() != "ok" && clusterState.ToLower() != "idle")
                    {
                        re.Message.AppendLine("Cluster State ERROR: " + clusterState);
                        re.IsError = true;
                        try
                        {
                            status.Add("BAD", clusterState);
                            clusterSize.Add("Status", status);
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        re.Message.AppendLine("Cluster State OK: Operating normally");
                        try
                        {
                            status.Add("OK", "Operating normally");
                            clusterSize.Add("Status", status);
                        }
                        catch (Exception) { }
                    }

                    // Int64.Parse throws on empty or non-numeric SNMP text; the section catch then
                    // handles it, so no cluster usage measurement is set.
                    long availGB = Int64.Parse(snmp.getSNMPValue(address, CLUSTER_AVAIL_GB, community));
                    long clusterCapGB = Int64.Parse(snmp.getSNMPValue(address, CLUSTER_CAP_GB, community));
                    long licensedCapGB = Int64.Parse(snmp.getSNMPValue(address, CLUSTER_CAP_GB_LIC, community));

                    // Usage is derived from free space, not from a used counter, e.g. 250 GB
                    // available of 1000 GB gives 100 - 25 = 75.0 %. With a capacity of 0 the
                    // double division yields infinity or NaN instead of throwing.
                    double percUsage = 100.0 - (((double)availGB / (double)clusterCapGB) * 100.0);
                    percUsage = Math.Round(percUsage, 1);

                    try
                    {
                        clusterSize = new JObject();
                        clusterSize.Add("Usage", percUsage);
                        clusterSize.Add("gbAvailable", availGB);
                        clusterSize.Add("gbCapacity", clusterCapGB);
                        clusterSize.Add("gbCapLicensed", licensedCapGB);
                    }
                    catch (Exception) { }

                    // The comparison is on the rounded value and is strict, so 90.04 rounds to
                    // 90.0 and is still reported as OK, while 90.06 rounds to 90.1 and is an
                    // error.
                    if (percUsage > 90.0)
                    {
                        re.IsError = true;
                        re.Message.AppendLine("Cluster Usage is too high: " + percUsage.ToString()
                            + " % ( Available: " + availGB.ToString() + " GB )");

                        try
                        {
                            status = new JObject();
                            status.Add("BAD", "too high");
                            clusterSize.Add("Status", status);
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        re.Message.AppendLine("Cluster Usage is OK: " + percUsage.ToString()
                            + " % ( Available: " + availGB.ToString() + " GB )");
                        try
                        {
                            status = new JObject();
                            status.Add("OK", "");
                            clusterSize.Add("Status", status);
                        }
                        catch (Exception) { }
                    }

                    // Only raw capacity is compared, not usage, e.g. 1200 GB capacity against 1000
                    // GB licensed sets IsError.
                    if (clusterCapGB > licensedCapGB)
                    {
                        re.IsError = true;
                        re.Message.AppendLine("Error: More Cluster capacity used than licensed ( "
                            + clusterCapGB.ToString() + " GB used, " + licensedCapGB.ToString() + " GB licensed");
                    }
                    try
                    {
                        json.Add("Cluster", clusterSize);
                    }
                    catch (Exception) { }

                    // Replaces the MValues set at the start; the volume section below adds its
                    // values to this same object. If this section fails before this line, the
                    // earlier empty object is used instead.
                    re.MValues = new MeasurementValues(MeasurementUnit.ehInformation);
                    re.MValues.setValue("Cluster Usage", percUsage);
                }
                catch (Exception e)
                {
                    log4.Error("NetMailStoreAgent cluster size", e);
                    re.Message.AppendLine("Cluster Info: not available");
                    re.IsError = true;
                }

                #endregion ClusterSize

                #region VolumeUsage
                // Volume section: one row per volume from a table walk, each giving a state, a
                // usage percentage, a "Volume" measurement and a JSON entry.
                try
                {
                    re.Message.AppendLine("");
                    re.Message.AppendLine("Volume Information");
                    re.Message.AppendLine("-----------------------------");
                    // Returns a two-dimensional array with one row per volume; the indexes below
                    // follow the one-based column constants minus one.
                    Variable[,] volTable = snmp.getSnmpTableViaWalk(address, VOL_TABLE, community,
                    	DRIVE_NAME, 13);

                    int anzDrives = volTable.GetLength(0);
                    log4.Debug("length of drives: " + anzDrives.ToString());
                    JArray volumes = null;
                    try
                    {
                        volumes = new JArray();
                    }
                    catch (Exception) { }

                    for (int i = 0; i < anzDrives; i++)
                    {
                        // A failure on the first row is rethrown to the section catch ("Drive
                        // Info: not available"); a failure on a later row only ends the loop, so
                        // the volumes already read are kept.
                        try
                        {
                            JObject status = null;

                            string volName = volTable[i, 0].Data.ToString();
                            string state = volTable[i, 9].Data.ToString();

                            if (state.ToLower() != "ok" && state.ToLower() != "idle")
                            {
                                re.IsError = true;
                                re.Message.AppendLine("Volume " + volName + " is BAD: " + state);
                                try
                                {
                                    status = new JObject();
                                    status.Add("BAD", state);
                                }
                                catch (Exception) { }
                            }
                            else
                            {
                                re.Message.AppendLine("Volume " + volName + " State OK: Operating normally");
                                try
                                {
                                    status = new JObject();
                                    status.Add("OK", "Operating normally");
                                }
                                catch (Exception) { }
                            }

                            // Volume figures are in megabytes, unlike the cluster figures above,
                            // which are in gigabytes.
                            long volUsed = Int64.Parse(volTable[i, 3].Data.ToString());
                            // Only netmail store, as this is done in megabytes, netmail secure in gb, in the cluster state! 
                            long volSize = Int64.Parse(volTable[i, 2].Data.ToString());

                            // Usage here comes from the used counter, e.g. 450 MB used of 1000 MB
                            // gives 45.0 %; a size of 0 gives infinity or NaN rather than an
                            // exception.
                            double drivePerc = ((double)volUsed / (double)volSize) * 100.0;
                            drivePerc = Math.Round(drivePerc, 1);

                            if (drivePerc > 90.0)
                            {
                                re.IsError = true;
                                re.Message.AppendLine("Volume Usage is too high: " + drivePerc.ToString()
                                    + " % ( Used: " + volUsed.ToString() + " MB )");
                            }
                            else
                            {
                                re.Message.AppendLine("Volume Usage is OK: " + drivePerc.ToString()
                                    + " % ( Used: " + volUsed.ToString() + " MB )");
                            }

                            // The key is "Volume" plus the name with no separator, e.g.
                            // "Volumev1"; the same name in two rows would write the same key
                            // twice.
                            re.MValues.setValue("Volume" + volName, drivePerc);
                            try
                            {
                                JObject volume = new JObject();
                                volume.Add("Name", volName);
                                volume.Add("PercentUsed", drivePerc);
                                volume.Add("MBAvailable", volUsed);
                                volume.Add("MBMaxCapacity", volSize);
                                volume.Add("Status", status);
                                volumes.Add(volume);
                            }
                            catch (Exception) { }
                        }
                        catch (Exception ex)
                        {
                            if (i == 0)
                            {
                                throw ex;
                            }
                            break;
                        }
                    }
                    try
                    {
                        json.Add("Volumes", volumes);
                    }
                    catch (Exception) { }
                }
                catch (Exception e)
                {
                    log4.Error("NetMailStoreAgent drive state", e);
                    re.Message.AppendLine("Drive Info: not available");
                    re.IsError = true;
                }
                #endregion VolumeUsage

                #region Events
                // These headings are written even when the error count cannot be read, so the
                // catch line then appears under them.
                re.Message.AppendLine("");
                re.Message.AppendLine("Event information");
                re.Message.AppendLine("-----------------------------");
                // Errors
                try
                {
                    // Only the count is read first; the error table is fetched only when the count
                    // is positive.
                    int errors = Int32.Parse(snmp.getSNMPValue(address, CASTOR_ERRORS, community));
                    JArray events = null;
                    try
                    {
                        events = new JArray();
                    }
                    catch (Exception) { }
                    // A positive count sets IsError on its own, whatever the table then contains.
                    if (errors > 0)
                    {
                        re.IsError = true;

                        Variable[,] errTable = snmp.getSNMPTable(address, CASTOR_ERR_TABLE, community);
                        int anz = errTable.GetLength(0);

                        for (int i = 0; i < anz; i++)
                        {
                            // Column 0 holds the timestamp and column 1 the message, matching
                            // C_ERR_TIMESTAMP and C_ERR_MSG minus one.
                            string timestamp = errTable[i, 0].Data.ToString();
                            string msg = errTable[i, 1].Data.ToString();

                            re.Message.AppendLine("Msg: " + msg + " , from " + timestamp);
                            try
                            {
                                JObject jsonEvent = new JObject();
                                jsonEvent.Add("message", msg);
                                jsonEvent.Add("date", timestamp);
                                events.Add(jsonEvent);
                            }
                            catch (Exception) { }
                        }
                    }
                    else
                    {
                        re.Message.AppendLine("No errors found");
                    }
                    // EventInfo is written even with zero errors, then holding the count 0 and an
                    // empty events array.
                    try
                    {
                        JObject eventInfo = new JObject();
                        eventInfo.Add("errorEventCount", errors);
                        eventInfo.Add("events", events);
                        json.Add("EventInfo", eventInfo);
                    }
                    catch (Exception) { }
                }
                catch (Exception e)
                {
                    log4.Error("NetMailStoreAgent Error Table", e);
                    re.Message.AppendLine("Cluster Errors: not available");
                    re.IsError = true;
                }
                #endregion Events
            }


            // The JSON is separated from the text report by blank lines; JObject.ToString produces
            // indented JSON.
            try
            {
                re.Message.AppendLine(Environment.NewLine + Environment.NewLine + Environment.NewLine
                        + Environment.NewLine + Environment.NewLine);
                re.Message.AppendLine(json.ToString());
            }
            catch (Exception) { }
            // The caller relies on IsError to choose the event type and on MValues for the
            // reported measurements.
            return re;
        }


    }
}
