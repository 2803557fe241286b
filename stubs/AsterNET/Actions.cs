// Stand-in for AsterNET's manager actions (AsterNET.Manager.Action): the fields of one AMI action packet.
using System.Collections.Generic;

namespace AsterNET.Manager.Action
{
    public abstract class ManagerAction
    {
        /// <summary>The "Action:" name.</summary>
        public abstract string Action { get; }

        /// <summary>Further "Key: Value" lines of the packet.</summary>
        public virtual IDictionary<string, string> Fields { get { return new Dictionary<string, string>(); } }
    }

    /// <summary>Runs a CLI command; the answer is a CommandResponse with the output lines.</summary>
    public class CommandAction : ManagerAction
    {
        public string Command { get; set; }

        public CommandAction(string command) { Command = command; }

        public override string Action { get { return "Command"; } }

        public override IDictionary<string, string> Fields { get { return new Dictionary<string, string> { { "Command", Command } }; } }
    }

    /// <summary>Lists the SIP peers: one PeerEntry event each, then PeerlistComplete.</summary>
    public class SIPPeersAction : ManagerAction
    {
        public override string Action { get { return "SIPpeers"; } }
    }
}
