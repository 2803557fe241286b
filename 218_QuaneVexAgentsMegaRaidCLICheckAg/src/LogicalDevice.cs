/*
 * Holds one logical device with an id, a state and a size, all as strings. Every field starts
 * null, and Size is text rather than a number.
 */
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
    public class LogicalDevice
    {
        private string deviceID;
        private string state;
        private string size;
        public string DeviceID { get => deviceID; set => deviceID = value; }
        public string State { get => state; set => state = value; }
        public string Size { get => size; set => size = value; }
    }
}
