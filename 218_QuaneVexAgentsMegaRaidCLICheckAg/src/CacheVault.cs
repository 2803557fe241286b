/*
 * Holds one cache vault reading: a temperature, a status and a replace-needed flag stored as text.
 * Both strings start empty rather than null; the temperature starts at 0.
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
    public class CacheVault
    {
        int temperature;
        string status = String.Empty;
        /// <summary>
        /// Kept as a string, like the battery flag of the same name, so callers test it by text.
        /// </summary>
        string batteryReplaceNeeded = String.Empty;

        public int Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }

        public string BatteryReplaceNeeded
        {
            get
            {
                return batteryReplaceNeeded;
            }

            set
            {
                batteryReplaceNeeded = value;
            }
        }
    }
}
