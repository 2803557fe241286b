/*
 * Runs a health check of one Proxmox node through its JSON API and writes the outcome into a
 * Result supplied by the caller: a plain-text report in Message, ResultValue trees for each area,
 * and a few percentage measurements. getProxmoxNodeInfo first probes the credentials with
 * testLogin. Only if the result state is still OK does it fetch node details and compare CPU,
 * load, RAM, disk, Ceph, online state, storages, ZFS pools, certificates and pending updates
 * against the given limits. Each failed check sets the state to Unknown and adds an ERROR line,
 * and each passing check adds an OK line. Two filter helpers decide which pending packages count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    public partial class ProxmoxNodeFuncs
    {
        /// <summary>
        /// Composite format template where {0} is the host and {1} the port. It already ends with a
        /// slash, so API sub-paths are appended directly after formatting.
        /// </summary>
        private String BASE_API_URL = "https://{0}:{1}/api2/json/";
        /// <summary>
        /// Static logger shared by all instances and registered under the ProxmoxNodeHealthAgent
        /// type rather than this class, so entries from here appear under that logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ProxmoxNodeHealthAgent));

        /// <summary>
        /// Fills and returns the same Result it receives. The check sections run only if
        /// result.State equals OK after the login phase, so the caller must pass a result whose
        /// state starts as OK. Limits are compared with a strict greater-than, so a value equal to
        /// its limit passes. maxZFSPoolUsage of -1 turns the pool usage limit off, and
        /// updateSelection "none" skips the update section.
        /// </summary>
        public Result getProxmoxNodeInfo(string ip, int port, string username, string tokenID, string apiToken,
            string selectedNode, string ignoredDisksRaw, string updateSelection, string updateOrigin,
            int maxCPUUsage, double max5MLoad, int maxRAMUsage, int maxHDUsage, int maxZFSPoolUsage, Result result)
        {
            // Every step appends to this builder, and the whole text becomes result.Message at the
            // end, whichever path was taken.
            StringBuilder overviewBuilder = new StringBuilder();
            overviewBuilder.AppendLine("Proxmox Node Health Overview");
            overviewBuilder.AppendLine("--------------------------------------------");

            // Created before any network call, so the result carries a percentage measurement
            // container even when login or node retrieval fails and no values are set.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Percentage);
            // Parsed outside both try blocks, so an exception from the parser reaches the caller
            // instead of being turned into an Unknown result.
            var ignoredDisks = OCCRemoteListParser.parseRemoteList(ignoredDisksRaw);

            try
            {
                // An OK login leaves result.State untouched. Only the two failure outcomes change
                // it, and that is what gates the node checks below.
                AuthResult authRes = testLogin(ip, port, username, tokenID, apiToken);
                if (authRes == AuthResult.Unauthorized)
                {
                    // A 401 from the API is recorded under credErr, so the caller can tell
                    // rejected credentials apart from an unreachable API.
                    result.addValue("credErr", new ResultValue(ResultState.Unknown));
                    result.State = ResultState.Unknown;

                    overviewBuilder.AppendLine("--ERROR: The login to the Proxmox API has failed! Please make sure the username/realm/tokenID/token combination is correct!");
                }
                else if (authRes == AuthResult.Unknown)
                {
                    // Unknown covers every other login failure, such as no HTTP response at all or
                    // an error status other than 401, so the message points at the address and
                    // port.
                    result.addValue("apiErr", new ResultValue(ResultState.Unknown));
                    result.State = ResultState.Unknown;

                    overviewBuilder.AppendLine("--ERROR: The login to the Proxmox API has failed! Please make sure the ip/port combination is correct!");
                }
            }
            catch (Exception ex)
            {
                // Logs the exception and marks the result Unknown with an unknownInitErr marker,
                // which makes the check phase below skip entirely.
                log4.Error("Could not login into proxmox API", ex);
                overviewBuilder.AppendLine("--ERROR: An unknown error occured during the initialisation of our ProxMox node health check!");
                result.State = ResultState.Unknown;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            try
            {
                // Gate for all checks: any login failure above set the state to Unknown, so
                // control goes straight to writing the message.
                if (result.State == ResultState.OK)
                {
                    // The node object holds the system figures plus the storage, ZFS, certificate
                    // and update collections used below.
                    var node = getNodeDetails(ip, port, username, tokenID, apiToken, selectedNode);
                    overviewBuilder.AppendLine("--Check on node " + node.Name);

                    // check if node information are available
                    if (String.IsNullOrEmpty(node.Version))
                    {
                        // An empty version is taken as the sign that the node data could not be
                        // read, so none of the other checks run on it.
                        result.addValue("apiNodeErr", new ResultValue(ResultState.Unknown));
                        result.State = ResultState.Unknown;

                        overviewBuilder.AppendLine("--ERROR: We could not retrieve the node information from the Proxmox API!");
                    }
                    else
                    {
                        // Collects all system-level values under one Info-state entry. Its
                        // sub-states (cpuState, loadState and so on) record each check separately,
                        // and isSummaryError notes whether any of them failed.
                        ResultValue resVal = new ResultValue(ResultState.Info);
                        bool isSummaryError = false;

                        // version
                        overviewBuilder.AppendLine("--INFO: current version is " + node.Version);
                        resVal.addValue("version", node.Version);
                        resVal.addValue("node", node.Name);

                        // cpu/usage
                        if (node.CpuUsage > maxCPUUsage)
                        {
                            // Usage above the limit fails and usage equal to it passes. With
                            // maxCPUUsage 80, a usage of 80 is OK while 80.5 is an error.
                            resVal.addValue("cpuState", ResultState.Unknown);
                            isSummaryError = true;
                            result.State = ResultState.Unknown;
                            overviewBuilder.AppendLine("--ERROR: CPU usage is " + node.CpuUsage);
                        }
                        else
                        {
                            resVal.addValue("cpuState", ResultState.OK);
                            overviewBuilder.AppendLine("--OK: CPU usage is " + node.CpuUsage);
                        }
                        // load
                        if (node.LoadAVG > max5MLoad)
                        {
                            // Same strict comparison for the load average, here against the double
                            // limit max5MLoad.
                            resVal.addValue("loadState", ResultState.Unknown);
                            isSummaryError = true;
                            result.State = ResultState.Unknown;
                            overviewBuilder.AppendLine("--ERROR: 5 min load is " + node.LoadAVG);
                        }
                        else
                        {
                            resVal.addValue("loadState", ResultState.OK);
                            overviewBuilder.AppendLine("--OK: 5 min load is " + node.LoadAVG);
                        }

                        // The raw figures are stored whether the checks passed or failed.
                        resVal.addValue("5minLoad", node.LoadAVG);
                        resVal.addValue("cpuLoad", node.CpuUsage);

                        // ram
                        double usedGBs = Math.Round(node.RamUsed / 1024d / 1024d / 1024d, 1);
                        // Both RAM figures are divided by 1024 three times and rounded to one
                        // decimal, so 8589934592 becomes 8.0. The pass/fail test uses
                        // node.RamUsage, not these rounded numbers.
                        double totalGBs = Math.Round(node.RamTotal / 1024d / 1024d / 1024d, 1);
                        if (node.RamUsage > maxRAMUsage)
                        {
                            resVal.addValue("ramState", ResultState.Unknown);
                            isSummaryError = true;
                            result.State = ResultState.Unknown;
                            overviewBuilder.AppendLine("--ERROR: RAM usage is " + node.RamUsage + " ( " + usedGBs + " / " + totalGBs + " GB )");
                        }
                        else
                        {
                            resVal.addValue("ramState", ResultState.OK);
                            overviewBuilder.AppendLine("--OK: RAM usage is " + node.RamUsage + " ( " + usedGBs + " / " + totalGBs + " GB )");
                        }

                        resVal.addValue("ramUsage", node.RamUsage);
                        resVal.addValue("ramUsed", usedGBs);
                        resVal.addValue("ramTotal", totalGBs);

                        // hd
                        double usedHDsGBs = Math.Round(node.HDUsed / 1024d / 1024d / 1024d, 1);
                        // Disk figures use the same conversion and one-decimal rounding as RAM,
                        // while the pass/fail test again uses the HDUsage percentage.
                        double totalHDsGBs = Math.Round(node.HDTotal / 1024d / 1024d / 1024d, 1);
                        if (node.HDUsage > maxHDUsage)
                        {
                            resVal.addValue("hdState", ResultState.Unknown);
                            isSummaryError = true;
                            result.State = ResultState.Unknown;
                            overviewBuilder.AppendLine("--ERROR: HD usage is " + node.HDUsage + " ( " + usedHDsGBs + " / " + totalHDsGBs + " GB )");
                        }
                        else
                        {
                            resVal.addValue("hdState", ResultState.OK);
                            overviewBuilder.AppendLine("--OK: HD usage is " + node.HDUsage + " ( " + usedHDsGBs + " / " + totalHDsGBs + " GB )");
                        }

                        resVal.addValue("hdUsage", node.HDUsage);
                        resVal.addValue("hdUsed", usedHDsGBs);
                        resVal.addValue("hdTotal", totalHDsGBs);

                        // measurement values
                        result.MeasurementValues.setValue("cpu usage %", node.CpuUsage);
                        // The "5m load %" measurement is filled with node.LoadAVG.
                        result.MeasurementValues.setValue("5m load %", node.LoadAVG);
                        // These four measurements are set only on this path, so a failed login or
                        // an empty node version leaves the measurement container empty.
                        result.MeasurementValues.setValue("ram usage %", node.RamUsage);
                        result.MeasurementValues.setValue("HD usage %", node.HDUsage);

                        // ceph
                        if (node.CephStatus.Health != "HEALTH_UNKNOWN")
                        {
                            // Any health other than exactly HEALTH_OK, such as HEALTH_WARN, is an
                            // error. When Ceph reports HEALTH_UNKNOWN the whole block is skipped
                            // and no Ceph keys are added.
                            if (node.CephStatus.Health != "HEALTH_OK")
                            {
                                resVal.addValue("ceptState", ResultState.Unknown);
                                result.State = ResultState.Unknown;
                                isSummaryError = true;
                                overviewBuilder.AppendLine("--ERROR: CEPH state is " + node.CephStatus.Health);
                            }
                            else
                            {
                                resVal.addValue("ceptState", ResultState.OK);
                                overviewBuilder.AppendLine("--OK: CEPH state is " + node.CephStatus.Health);
                            }

                            // The raw health text is stored for both the OK and the error branch.
                            resVal.addValue("ceptHealth", node.CephStatus.Health);
                        }

                        // node status
                        if (node.State != "online")
                        {
                            // Only the exact lowercase string online passes. Any other value,
                            // including an empty one, is an error.
                            result.State = ResultState.Unknown;
                            isSummaryError = true;
                            overviewBuilder.AppendLine("--ERROR: State is " + node.State);
                            resVal.addValue("onlState", ResultState.Unknown);
                        }
                        else
                        {
                            overviewBuilder.AppendLine("--OK: State is " + node.State);
                            resVal.addValue("onlState", ResultState.OK);
                        }
                        resVal.addValue("onlStateStr", node.State);

                        // Records the combined outcome of the system checks above. Ceph and online
                        // state count toward it, but storages, pools, certificates and updates
                        // checked later do not.
                        if (isSummaryError)
                        {
                            result.State = ResultState.Unknown;
                            resVal.addValue("summaryState", ResultState.Unknown);
                        }
                        else
                        {
                            resVal.addValue("summaryState", ResultState.OK);
                        }
                        // Added once, after all system checks, so the entry holds every sub-state.
                        result.addValue("sysSumm", resVal);

                        // Storages
                        if (node.Storages.Count > 0)
                        {

                            // A blank line and a heading separate this section in the text report,
                            // and each later section starts the same way.
                            overviewBuilder.AppendLine("");
                            overviewBuilder.AppendLine("Storage Overview");
                            overviewBuilder.AppendLine("---------------------------------");

                            // Only storages that are not ignored are collected, so storages.Count
                            // can be smaller than node.Storages.Count.
                            List<ResultValue> storages = new List<ResultValue>();
                            int storageSuccessCounter = 0;
                            foreach (NodeStorage stor in node.Storages)
                            {
                                // A storage whose path is in the ignore list is skipped entirely:
                                // it gets no report line, no entry and has no effect on the state.
                                if (!ignoredDisks.Contains(stor.Path))
                                {
                                    ResultValue storRes = null;

                                    // Both OK and PASSED count as healthy. Any other health text,
                                    // including an empty one, is an error.
                                    if (stor.Health != "OK" && stor.Health != "PASSED")
                                    {
                                        storRes = new ResultValue(ResultState.Unknown);
                                        result.State = ResultState.Unknown;
                                        overviewBuilder.AppendLine("--ERROR: Storage " + stor.Path + " is in state " + stor.Health);
                                    }
                                    else
                                    {
                                        storageSuccessCounter++;
                                        storRes = new ResultValue(ResultState.OK);
                                        overviewBuilder.AppendLine("--OK: Storage " + stor.Path + " is in state " + stor.Health);
                                    }

                                    storRes.addValue("path", stor.Path);
                                    storRes.addValue("stateStr", stor.Health);
                                    storRes.addValue("type", stor.Type);
                                    storRes.addValue("model", stor.Model);
                                    storRes.addValue("serial", stor.Serial);

                                    storages.Add(storRes);
                                }
                            }

                            // If every storage was ignored, no storages entry is added at all.
                            if (storages.Count > 0)
                            {
                                ResultValue storOVVal = null;
                                // The section fails if any collected storage failed. For example,
                                // three storages where one is ignored, one PASSED and one FAILED
                                // give two entries with succCnt 1, so the section is Unknown.
                                if (storageSuccessCounter != storages.Count)
                                {
                                    result.State = ResultState.Unknown;
                                    storOVVal = new ResultValue(ResultState.Unknown);
                                }
                                else
                                {
                                    storOVVal = new ResultValue(ResultState.OK);
                                }

                                storOVVal.addValue("succCnt", storageSuccessCounter);
                                // Each per-storage entry is added separately under the shared key
                                // items, one call per entry.
                                storages.ForEach(item => storOVVal.addValue("items", item));
                                result.addValue("storages", storOVVal);
                            }
                        }

                        // ZFS Pools
                        if (node.ZFSPools.Count > 0)
                        {
                            overviewBuilder.AppendLine("");
                            overviewBuilder.AppendLine("ZFS Pool Overview");
                            overviewBuilder.AppendLine("---------------------------------");
                            // A pool counts as successful only on its own health, filesystem
                            // status and usage. Raid and disk problems below change result.State
                            // but not this counter.
                            List<ResultValue> zfsPools = new List<ResultValue>();
                            int zfsPoolSuccessCounter = 0;
                            log4.Debug("ZFS Pools: " + node.ZFSPools.Count);
                            foreach (NodeZFSPool zfs in node.ZFSPools)
                            {
                                ResultValue zfsRes = null;
                                bool hasZFSErrors = false;

                                log4.Debug("Raid Count " + zfs.ZFSRaids.Count);
                                log4.Debug("Disk Count " + zfs.ZFSDisks.Count);

                                // Pool health must be exactly ONLINE. DEGRADED or any other value
                                // fails the pool.
                                if (zfs.Health != "ONLINE")
                                {
                                    zfsRes = new ResultValue(ResultState.Unknown);
                                    result.State = ResultState.Unknown;
                                    hasZFSErrors = true;

                                    overviewBuilder.AppendLine("--ERROR: Pool " + zfs.Name + " is in state " + zfs.Health);
                                }
                                else
                                {
                                    zfsRes = new ResultValue(ResultState.OK);
                                    overviewBuilder.AppendLine("--OK: Pool " + zfs.Name + " is in state " + zfs.Health);
                                }

                                // The filesystem status must equal this exact sentence. Any other
                                // text, including an empty string, is a pool error.
                                if (zfs.FileSystemStatus != "No known data errors")
                                {
                                    hasZFSErrors = true;
                                    zfsRes.addValue("fsStatus", ResultState.Unknown);
                                    result.State = ResultState.Unknown;

                                    overviewBuilder.AppendLine("--ERROR: Pool " + zfs.Name + " filesystem status: " + zfs.FileSystemStatus);
                                }
                                else
                                {
                                    zfsRes.addValue("fsStatus", ResultState.OK);
                                    overviewBuilder.AppendLine("--OK: Pool " + zfs.Name + " filesystem status: " + zfs.FileSystemStatus);
                                }

                                // A limit of -1 disables the usage check: the usage is reported as
                                // Info and cannot fail the pool. Otherwise usage above the limit
                                // fails; with a limit of 80, usage 81 is an error and 80 is OK.
                                if (maxZFSPoolUsage == -1)
                                {
                                    overviewBuilder.AppendLine("--INFO: Pool " + zfs.Name + " usage : " + zfs.Usage + "%");
                                    zfsRes.addValue("usageStatus", ResultState.Info);
                                }
                                else if (zfs.Usage > maxZFSPoolUsage)
                                {
                                    hasZFSErrors = true;
                                    zfsRes.addValue("usageStatus", ResultState.Unknown);
                                    result.State = ResultState.Unknown;

                                    overviewBuilder.AppendLine("--ERROR: Pool " + zfs.Name + " usage : " + zfs.Usage + "%");
                                }
                                else
                                {
                                    zfsRes.addValue("usageStatus", ResultState.OK);
                                    overviewBuilder.AppendLine("--OK: Pool " + zfs.Name + " usage : " + zfs.Usage + "%");
                                }

                                zfsRes.addValue("usagePerc", zfs.Usage);

                                // The pool counts as successful only if none of the three
                                // pool-level checks set hasZFSErrors.
                                if (!hasZFSErrors)
                                {
                                    zfsPoolSuccessCounter++;
                                }

                                zfsRes.addValue("name", zfs.Name);
                                zfsRes.addValue("fsStateStr", zfs.FileSystemStatus);
                                zfsRes.addValue("stateStr", zfs.Health);
                                // parse raids
                                try
                                {
                                    // Each raid gets the state check and the three error counters.
                                    // An entry is built for every raid but kept only when
                                    // something failed.
                                    foreach (NodeZFSDisk raid in zfs.ZFSRaids)
                                    {
                                        bool isChildError = false;
                                        // Created without a state of its own; the sub-states carry
                                        // the outcome.
                                        ResultValue childErrorRes = new ResultValue();
                                        if (raid.State != "ONLINE")
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("elState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Raid " + raid.Name + " is in state " + raid.State);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("elState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Raid " + raid.Name + " is in state " + raid.State);
                                        }
                                        childErrorRes.addValue("elStateStr", raid.State);

                                        if (raid.ReadErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("readErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Read errors: " + raid.ReadErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("readErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Read errors: " + raid.ReadErrors);
                                        }
                                        childErrorRes.addValue("readErrCnt", raid.ReadErrors);

                                        if (raid.WriteErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("writeErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Write errors: " + raid.WriteErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("writeErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Write errors: " + raid.WriteErrors);
                                        }
                                        childErrorRes.addValue("writeErrCnt", raid.WriteErrors);

                                        if (raid.ChecksumErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("chksumErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Checksum errors: " + raid.ChecksumErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("chksumErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Checksum errors: " + raid.ChecksumErrors);
                                        }
                                        childErrorRes.addValue("name", raid.Name);
                                        childErrorRes.addValue("chksumErrCnt", raid.ChecksumErrors);


                                        if (isChildError)
                                        {
                                            // Failed raids are added to result itself under
                                            // failedElements, not to the pool entry, so failures
                                            // from all pools end up in one flat list.
                                            result.addValue("failedElements", childErrorRes);
                                        }
                                    }

                                    // Disks get the same checks, and a failing disk is also added
                                    // to the top-level failedElements list.
                                    foreach (NodeZFSDisk disk in zfs.ZFSDisks)
                                    {
                                        bool isChildError = false;
                                        ResultValue childErrorRes = new ResultValue();
                                        if (disk.State != "ONLINE")
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("elState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Disk " + disk.Name + " is in state " + disk.State);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("elState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Disk " + disk.Name + " is in state " + disk.State);
                                        }
                                        childErrorRes.addValue("elStateStr", disk.State);

                                        if (disk.ReadErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("readErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Read errors: " + disk.ReadErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("readErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Read errors: " + disk.ReadErrors);
                                        }
                                        childErrorRes.addValue("readErrCnt", disk.ReadErrors);

                                        if (disk.WriteErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("writeErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Write errors: " + disk.WriteErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("writeErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Write errors: " + disk.WriteErrors);
                                        }
                                        childErrorRes.addValue("writeErrCnt", disk.WriteErrors);

                                        if (disk.ChecksumErrors > 0)
                                        {
                                            result.State = ResultState.Unknown;
                                            childErrorRes.addValue("chksumErrState", ResultState.Unknown);
                                            isChildError = true;
                                            overviewBuilder.AppendLine("--ERROR: Checksum errors: " + disk.ChecksumErrors);
                                        }
                                        else
                                        {
                                            childErrorRes.addValue("chksumErrState", ResultState.OK);
                                            overviewBuilder.AppendLine("--OK: Checksum errors: " + disk.ChecksumErrors);
                                        }
                                        childErrorRes.addValue("name", disk.Name);
                                        childErrorRes.addValue("chksumErrCnt", disk.ChecksumErrors);

                                        if (isChildError)
                                        {
                                            result.addValue("failedElements", childErrorRes);
                                        }
                                    }
                                }
                                catch (Exception drex)
                                {
                                    // An exception while walking raids or disks is only logged.
                                    // The pool entry is still added below, and the checks already
                                    // done keep their effect on the state.
                                    log4.Error("Could not get disk details", drex);
                                }


                                // The pool entry is added whatever the outcome. Storages differ
                                // here, because ignored ones are left out.
                                zfsPools.Add(zfsRes);
                            }

                            if (zfsPools.Count > 0)
                            {
                                ResultValue zfsOVVal = null;
                                // Same rule as for storages: the section is Unknown unless every
                                // pool passed its pool-level checks.
                                if (zfsPoolSuccessCounter != zfsPools.Count)
                                {
                                    result.State = ResultState.Unknown;
                                    zfsOVVal = new ResultValue(ResultState.Unknown);
                                }
                                else
                                {
                                    zfsOVVal = new ResultValue(ResultState.OK);
                                }

                                // succCnt holds the number of passing pools, which can be compared
                                // with the number of items added next.
                                zfsOVVal.addValue("succCnt", zfsPoolSuccessCounter);
                                zfsPools.ForEach(item => zfsOVVal.addValue("items", item));
                                result.addValue("zfsPools", zfsOVVal);
                            }
                        }


                        // Certificates
                        if (node.Certs.Count > 0)
                        {
                            overviewBuilder.AppendLine("");
                            overviewBuilder.AppendLine("Certificate Overview");
                            overviewBuilder.AppendLine("---------------------------------");

                            List<ResultValue> certs = new List<ResultValue>();
                            int certSuccessCounter = 0;
                            foreach (NodeCertificates cert in node.Certs)
                            {
                                ResultValue certRes = null;
                                // Days left are measured against the current local time, and an
                                // expired certificate gives a negative span.
                                TimeSpan ts = cert.ExpiresAt - DateTime.Now;

                                // Fewer than 20 days left is an error: 19.6 days fails and 20.0
                                // passes. daysLeft stores the span rounded to one decimal, so
                                // 19.64 is stored as 19.6.
                                if (ts.TotalDays < 20)
                                {
                                    certRes = new ResultValue(ResultState.Unknown);
                                    result.State = ResultState.Unknown;
                                    overviewBuilder.AppendLine("--ERROR: Certificate " + cert.FileName + " expiration date " + cert.ExpiresAt.ToString());
                                }
                                else
                                {
                                    certSuccessCounter++;
                                    certRes = new ResultValue(ResultState.OK);
                                    overviewBuilder.AppendLine("--OK: Certificate " + cert.FileName + " expiration date " + cert.ExpiresAt.ToString());
                                }

                                certRes.addValue("name", cert.FileName);
                                certRes.addValue("expiresAt", cert.ExpiresAt.ToString());
                                certRes.addValue("daysLeft", Math.Round(ts.TotalDays, 1));

                                certs.Add(certRes);
                            }


                            if (certs.Count > 0)
                            {
                                ResultValue certOVVal = null;
                                // Any certificate within 20 days of expiry makes the whole
                                // certificate section Unknown.
                                if (certSuccessCounter != certs.Count)
                                {
                                    result.State = ResultState.Unknown;
                                    certOVVal = new ResultValue(ResultState.Unknown);
                                }
                                else
                                {
                                    certOVVal = new ResultValue(ResultState.OK);
                                }

                                certOVVal.addValue("succCnt", certSuccessCounter);
                                certs.ForEach(item => certOVVal.addValue("items", item));
                                result.addValue("certificates", certOVVal);
                            }
                        }

                        // Updates
                        if (updateSelection != "none")
                        {
                            // Any selection other than none enables this section, while none skips
                            // update reporting entirely.
                            overviewBuilder.AppendLine("");
                            overviewBuilder.AppendLine("Update Overview");
                            overviewBuilder.AppendLine("---------------------------------");

                            int foundUpdatesCounter = 0;
                            foreach (NodeUpdate update in node.Updates)
                            {
                                // An update counts only if it passes both filters. Each one that
                                // counts sets the result to Unknown and adds one updates entry per
                                // package.
                                if (isUpdateCategoryRelevant(update.Priority, updateSelection)
                                && isUpdateOriginRelevant(update.Origin, updateOrigin))
                                {
                                    foundUpdatesCounter++;
                                    result.State = ResultState.Unknown;

                                    ResultValue versionRes = new ResultValue();
                                    overviewBuilder.AppendLine("--ERROR: Update " + update.PackageName + " found! ");
                                    overviewBuilder.AppendLine("--------> Old version: " + update.OldVersion);
                                    overviewBuilder.AppendLine("--------> New version: " + update.NewVersion);
                                    overviewBuilder.AppendLine("--------> Priority: " + update.Priority);

                                    versionRes.addValue("packageName", update.PackageName);
                                    versionRes.addValue("oldVersion", update.OldVersion);
                                    versionRes.addValue("newVersion", update.NewVersion);
                                    versionRes.addValue("priority", update.Priority);
                                    result.addValue("updates", versionRes);
                                }
                            }


                            // The noUpdates OK marker is added only when no update passed the
                            // filters, which includes an empty node.Updates.
                            if (foundUpdatesCounter == 0)
                            {
                                overviewBuilder.AppendLine("--OK: No (non-optional) updates found!");
                                result.addValue("noUpdates", new ResultValue(ResultState.OK));
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the check phase stops it at that point. Lines and values added
                // so far stay, and the result is marked Unknown with unknownErr.
                log4.Error("Could not execute proxmox API logic", ex);
                overviewBuilder.AppendLine("--ERROR: An unknown error occured during the execution of our ProxMox node health check!");
                result.State = ResultState.Unknown;
                result.addValue("unknownErr", new ResultValue(result.State));
            }

            // Both phases catch their exceptions, so the report text is written before returning
            // in every case except an exception from the ignore list parser.
            result.Message = overviewBuilder.ToString();
            return result;
        }

        /// <summary>
        /// Maps the selected minimum priority to the update priorities that count. optional accepts
        /// every update, standard accepts standard, important and required, important accepts
        /// important and required, and required accepts only required. For example, selection
        /// important with an update of priority standard returns false.
        /// </summary>
        private bool isUpdateCategoryRelevant(string currentCat, string catSelection)
        {
            bool isRelevant = false;

            switch (catSelection)
            {
                case "optional":
                    isRelevant = true;
                    break;
                case "standard":
                // default shares this branch, so an unrecognised or null selection behaves like
                // standard.
                default:
                    if (currentCat == "standard" || currentCat == "important" || currentCat == "required")
                    {
                        isRelevant = true;
                    }
                    break;
                case "important":
                    if (currentCat == "important" || currentCat == "required")
                    {
                        isRelevant = true;
                    }
                    break;
                case "required":
                    if (currentCat == "required")
                    {
                        isRelevant = true;
                    }
                    break;
            }

            return isRelevant;
        }

        /// <summary>
        /// The selection all, and any unrecognised or null selection, accept every origin. Proxmox
        /// and Debian accept only updates whose origin is that exact string, case included.
        /// </summary>
        private bool isUpdateOriginRelevant(string currentOrigin, string originSelection)
        {
            bool isRelevant = false;

            switch (originSelection)
            {
                case "all":
                default:
                    isRelevant = true;
                    break;
                case "Proxmox":
                    if (currentOrigin == "Proxmox")
                    {
                        isRelevant = true;
                    }
                    break;
                case "Debian":
                    if (currentOrigin == "Debian")
                    {
                        isRelevant = true;
                    }
                    break;
            }
            return isRelevant;
        }

        /// <summary>
        /// Sends a GET to the API root with the token header. It returns OK if a success response
        /// arrives; the body is opened but never read. A 401 gives Unauthorized, and any other HTTP
        /// error, a failure without a response or any other exception leaves the result Unknown.
        /// </summary>
        private AuthResult testLogin(string host, int port, string username, string tokenID, string apiToken)
        {
             AuthResult res = AuthResult.Unknown;
            try
            {
                string requestUrl = string.Format(BASE_API_URL, host, port);

                var request = (HttpWebRequest)WebRequest.Create(requestUrl);
                request.Method = "GET";

                var auth = "Authorization";
                // Token header in the form PVEAPIToken=username!tokenID=apiToken.
                var value = "PVEAPIToken=" + username + "!" + tokenID + "=" + apiToken;

                request.Headers.Add(auth, value);
                // GetResponse throws a WebException for error status codes, so reaching this block
                // means the request succeeded.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        res = AuthResult.OK;
                    }
                }
            }
            catch (WebException exc)
            {
                log4.Debug("WebException while logging in", exc);
                // Response is null when no HTTP answer arrived, as with a connection or name
                // resolution failure, and then the result stays Unknown.
                if (exc.Response != null)
                {
                    if (((HttpWebResponse)exc.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        res = AuthResult.Unauthorized;
                    }
                    // The error body is read only for debug logging and does not change the
                    // outcome.
                    using (var stream = new StreamReader(exc.Response.GetResponseStream()))
                    {
                        var errorTxt = stream.ReadToEnd();

                        log4.Debug("Response from login error: " + errorTxt);
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Debug("Exception while logging in", ex);
            }

            return res;
        }

        /// <summary>
        /// Returns the response body for BASE_API_URL plus subURL. On an HTTP error the error body
        /// is returned instead, so callers can receive error JSON rather than the expected data.
        /// With no response at all the result is an empty string. Only WebException is caught, so
        /// other exceptions reach the caller.
        /// </summary>
        private string executeGETWebRequest(string ip, int port, string user, string tID, string apiToken, string subURL)
        {
            string result = String.Empty;
            try
            {
                // subURL is appended after formatting, so braces inside it are never treated as
                // format placeholders.
                string requestUrl = string.Format(BASE_API_URL, ip, port) + subURL;

                var request = (HttpWebRequest)WebRequest.Create(requestUrl);
                request.Method = "GET";

                var auth = "Authorization";
                var value = "PVEAPIToken=" + user + "!" + tID + "=" + apiToken;

                request.Headers.Add(auth, value);

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        result = stream.ReadToEnd();
                    }
                }
            }
            catch (WebException exc)
            {
                log4.Debug("---ERROR while executing GET: " + exc.ToString());
                if (exc.Response != null)
                {
                    using (var stream = new StreamReader(exc.Response.GetResponseStream()))
                    {
                        result = stream.ReadToEnd();
                        log4.Debug("JSON for " + subURL + ": " + result);
                    }
                }
            }

            return result;
        }
    }
}
