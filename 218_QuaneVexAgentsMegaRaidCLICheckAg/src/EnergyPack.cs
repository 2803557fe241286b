/*
 * Holds an energy pack's status and temperature as auto-properties with explicit defaults.
 */
using System;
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
    public class EnergyPack
    {
        public string Status { get; set; } = String.Empty;
        /// <summary>
        /// Starts at -1, so a pack whose temperature was never set can be told apart from a real
        /// reading of 0.
        /// </summary>
        public int Temperature { get; set; } = -1;
    }
}
