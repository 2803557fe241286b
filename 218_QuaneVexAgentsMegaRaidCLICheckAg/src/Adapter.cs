/*
 * Holds the state of one RAID controller as plain data: an id, product name and status, counters
 * for degraded, failed, offline and critical devices and for memory errors, a battery-failure
 * flag, and lists of physical devices, logical devices, batteries, cache vaults and energy packs.
 * There is no logic here; every property reads and writes its field directly, so all counts and
 * lists hold only what a caller assigns or adds.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Sockets;

using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Agents.RemoteActions;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;

using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Helpers;

using QuaneVex.Agents.Helpers.funcs;
namespace QuaneVex.Agents.MegaRaidCLICheckAgent
{
    public class Adapter
    {
        private int id;
        private String productName;
        /// <summary>
        /// The counters start at 0 and are never computed here, so a value of zero can mean either
        /// that nothing was counted or that the counter was never set.
        /// </summary>
        private int degradedCount;
        private int failedCount;
        private int offlineCount;
        private int criticalCount;
        private int correctableMemoryErrors;
        private int uncorrectableMemoryErrors;
        /// <summary>
        /// Each list starts empty rather than null, so callers can Add to it at once; a setter can
        /// still replace it with null.
        /// </summary>
        private List<PhysicalDevice> pdDevices = new List<PhysicalDevice>();
        private List<LogicalDevice> lgDevices = new List<LogicalDevice>();
        private List<Battery> batteries = new List<Battery>();
        /// <summary>
        /// Starts false, so a controller with no battery data reports no battery failure unless a
        /// caller sets it.
        /// </summary>
        private bool bbuFailed;
        /// <summary>
        /// Starts as an empty string, not null, so it can be read or concatenated before any status
        /// is assigned.
        /// </summary>
        private string status = String.Empty;
        private List<CacheVault> cacheVaults=new List<CacheVault>();
        private List<EnergyPack> energyPacks=new List<EnergyPack>();

        public int Id { get => id; set => id = value; }
        public string ProductName { get => productName; set => productName = value; }
        public int DegradedCount { get => degradedCount; set => degradedCount = value; }
        public int FailedCount { get => failedCount; set => failedCount = value; }
        public int OfflineCount { get => offlineCount; set => offlineCount = value; }
        public int CriticalCount { get => criticalCount; set => criticalCount = value; }
        public int CorrectableMemoryErrors { get => correctableMemoryErrors; set => correctableMemoryErrors = value; }
        public int UncorrectableMemoryErrors { get => uncorrectableMemoryErrors; set => uncorrectableMemoryErrors = value; }
        public List<PhysicalDevice> PdDevices { get => pdDevices; set => pdDevices = value; }
        public List<LogicalDevice> LgDevices { get => lgDevices; set => lgDevices = value; }
        public List<Battery> Batteries { get => batteries; set => batteries = value; }
        public bool BbuFailed { get => bbuFailed; set => bbuFailed = value; }
        public string Status { get => status; set => status = value; }
        public List<CacheVault> CacheVaults { get => cacheVaults; set => cacheVaults = value; }
        public List<EnergyPack> EnergyPacks { get => energyPacks; set => energyPacks = value; }
    }
}
