using System.Collections.Generic;
using QuaneVex.Agent.Common.SnmpWrapper;

namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Base of agents that wait for SNMP traps: action() registers the agent with the process-wide
    /// trap listener (SNMPTrapSingleton); each received variable whose OID matches an entry of
    /// OidList (exact, or a prefix ending in "*") calls callTrapReceived.
    /// </summary>
    public abstract class GenericSNMPTrapAgent : GenericAgent
    {
        protected List<string> oidList = new List<string>();

        public List<string> OidList => oidList;

        public override void action()
        {
            SNMPTrapSingleton.Instance.addSNMPTrapAgent(this);
        }

        public abstract void callTrapReceived(SNMPTrapInformation trap, string raisedOid);
    }
}
