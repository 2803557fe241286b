/*
 * Holds one event entry: its full message text, the time it was written and a severity number. The
 * class is internal to its assembly.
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
    class EventData
    {
        private string fullMsg = string.Empty;
        /// <summary>
        /// DateTime.MinValue and the -1 severity act as defaults that mark an entry whose time or
        /// severity was never filled in.
        /// </summary>
        private DateTime eventWritten = DateTime.MinValue;
        private int severity = -1;

        public string FullMsg { get => fullMsg; set => fullMsg = value; }
        public DateTime EventWritten { get => eventWritten; set => eventWritten = value; }
        public int Severity { get => severity; set => severity = value; }
    }
}
