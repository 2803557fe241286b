using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
    /// <summary>
    /// The reading half of the Proxmox API calls, each answered as {"data": ...}: nodes, and for one
    /// node its status, disks/list, disks/zfs (with each pool's zpool status), certificates/info,
    /// apt/update and ceph/status.
    /// </summary>
    public partial class ProxmoxNodeFuncs
    {
        /// <summary>The "data" of a GET below the API root; null when the answer holds none (an error body, no answer).</summary>
        private JToken getData(string ip, int port, string user, string tID, string apiToken, string subURL)
        {
            try
            {
                return JObject.Parse(executeGETWebRequest(ip, port, user, tID, apiToken, subURL))["data"];
            }
            catch (Exception ex)
            {
                log4.Debug("No data for " + subURL, ex);
                return null;
            }
        }

        private static IEnumerable<JToken> items(JToken data)
        {
            return data as JArray ?? new JArray();
        }

        /// <summary>The nodes keyed by node name.</summary>
        public Dictionary<string, BaseNode> getNodes(string ip, int port, string username, string tokenID, string apiToken)
        {
            var nodes = new Dictionary<string, BaseNode>();
            foreach (JToken n in items(getData(ip, port, username, tokenID, apiToken, "nodes")))
            {
                string name = (string)n["node"] ?? string.Empty;
                nodes[name] = new BaseNode { ID = (string)n["id"] ?? string.Empty, Name = name, State = (string)n["status"] ?? "Unknown" };
            }
            return nodes;
        }

        /// <summary>The node's disks, device path to model, for the selection of ignored disks.</summary>
        public Dictionary<string, string> getDisks(string ip, int port, string username, string tokenID, string apiToken, string selectedNode)
        {
            var disks = new Dictionary<string, string>();
            foreach (NodeStorage s in getStorages(ip, port, username, tokenID, apiToken, selectedNode))
                disks[s.Path] = s.Model;
            return disks;
        }

        private List<NodeStorage> getStorages(string ip, int port, string username, string tokenID, string apiToken, string node)
        {
            return items(getData(ip, port, username, tokenID, apiToken, "nodes/" + node + "/disks/list")).Select(d => new NodeStorage
            {
                Path = (string)d["devpath"] ?? string.Empty, Health = (string)d["health"] ?? string.Empty, Type = (string)d["type"] ?? string.Empty,
                Model = (string)d["model"] ?? string.Empty, Serial = (string)d["serial"] ?? string.Empty
            }).ToList();
        }

        /// <summary>
        /// Everything the health check reads about one node. A node the API doesn't answer for keeps
        /// an empty Version, which the caller reports; the optional parts (ceph, ZFS, certificates,
        /// updates) stay at their defaults where the node has none.
        /// </summary>
        private Node getNodeDetails(string ip, int port, string username, string tokenID, string apiToken, string selectedNode)
        {
            var node = new Node { Name = selectedNode };
            BaseNode baseNode;
            if (getNodes(ip, port, username, tokenID, apiToken).TryGetValue(selectedNode, out baseNode))
            {
                node.ID = baseNode.ID;
                node.State = baseNode.State;
            }

            JToken status = getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/status");
            if (status is JObject)
            {
                // pveversion reads "pve-manager/8.1.4/ec5affc9e41f1d79"; cpu is a fraction of all cores; loadavg holds the 1, 5 and 15 min loads.
                node.Version = ((string)status["pveversion"] ?? string.Empty).Split('/').Skip(1).FirstOrDefault() ?? string.Empty;
                node.CpuUsage = Math.Round(((double?)status["cpu"] ?? 0) * 100, 1);
                node.LoadAVG = (status["loadavg"] as JArray)?.Count > 1 ? (double)status["loadavg"][1] : 0;
                node.RamUsed = (double?)status["memory"]?["used"] ?? 0;
                node.RamTotal = (double?)status["memory"]?["total"] ?? 0;
                node.HDUsed = (double?)status["rootfs"]?["used"] ?? 0;
                node.HDTotal = (double?)status["rootfs"]?["total"] ?? 0;
            }

            node.Storages = getStorages(ip, port, username, tokenID, apiToken, selectedNode);

            node.Certs = items(getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/certificates/info")).Select(c => new NodeCertificates
            {
                FileName = (string)c["filename"] ?? string.Empty,
                ExpiresAt = c["notafter"] != null ? DateTimeOffset.FromUnixTimeSeconds((long)c["notafter"]).LocalDateTime : DateTime.MinValue
            }).ToList();

            node.Updates = items(getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/apt/update")).Select(u => new NodeUpdate
            {
                PackageName = (string)u["Package"] ?? string.Empty, OldVersion = (string)u["OldVersion"] ?? string.Empty, NewVersion = (string)u["Version"] ?? string.Empty,
                Priority = (string)u["Priority"] ?? string.Empty, Origin = (string)u["Origin"] ?? string.Empty
            }).ToList();

            // A node without ceph answers with an error body: the health stays HEALTH_UNKNOWN and is not checked.
            string ceph = (string)getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/ceph/status")?["health"]?["status"];
            if (!string.IsNullOrEmpty(ceph))
                node.CephStatus.Health = ceph;

            foreach (JToken p in items(getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/disks/zfs")))
            {
                var pool = new NodeZFSPool { Name = (string)p["name"] ?? string.Empty, Health = (string)p["health"] ?? "HEALTH_UNKNOWN", Size = (long?)p["size"] ?? 0, Allocation = (long?)p["alloc"] ?? 0 };
                JToken detail = getData(ip, port, username, tokenID, apiToken, "nodes/" + selectedNode + "/disks/zfs/" + pool.Name);
                if (detail != null)
                {
                    pool.FileSystemStatus = (string)detail["errors"] ?? pool.FileSystemStatus;
                    addZFSChildren(pool, detail["children"]);
                }
                node.ZFSPools.Add(pool);
            }
            return node;
        }

        /// <summary>
        /// Walks the pool's vdev tree: leaves (leaf = 1) are disks, the others raids (mirror-0, raidz1-0 ...);
        /// the entry named after the pool itself is only walked through.
        /// </summary>
        private void addZFSChildren(NodeZFSPool pool, JToken children)
        {
            foreach (JToken c in items(children))
            {
                var el = new NodeZFSDisk
                {
                    Name = (string)c["name"] ?? string.Empty, State = (string)c["state"] ?? "UNKNOWN",
                    ReadErrors = (long?)c["read"] ?? 0, WriteErrors = (long?)c["write"] ?? 0, ChecksumErrors = (long?)c["cksum"] ?? 0
                };
                if (((int?)c["leaf"] ?? 0) == 1)
                    pool.ZFSDisks.Add(el);
                else if (el.Name != pool.Name)
                    pool.ZFSRaids.Add(el);
                addZFSChildren(pool, c["children"]);
            }
        }
    }
}
