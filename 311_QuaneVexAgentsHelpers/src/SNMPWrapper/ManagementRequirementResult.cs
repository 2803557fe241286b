/*
 * Holds the outcome of a management requirement check: an overall failure flag, reason text and
 * four flags for specific missing items. Nothing here sets them.
 */
using System.Text;

namespace QuaneVex.Agents.Helpers.SNMPWrapper
{
    public class ManagementRequirementResult
    {
        /// <summary>
        /// Initialized so callers can append to Reason without creating a builder first.
        /// </summary>
        private StringBuilder reason = new StringBuilder();
        private bool requirementFailed;
        private bool ipConfigMissing;
        private bool communityError;
        private bool svcMissing;
        private bool snmpAgentMissing;

        public bool RequirementFailed { get => requirementFailed; set => requirementFailed = value; }
        public StringBuilder Reason { get => reason; set => reason = value; }
        public bool IpConfigMissing { get => ipConfigMissing; set => ipConfigMissing = value; }
        public bool CommunityError { get => communityError; set => communityError = value; }
        public bool SvcMissing { get => svcMissing; set => svcMissing = value; }
        public bool SnmpAgentMissing { get => snmpAgentMissing; set => snmpAgentMissing = value; }
    }
}
