/*
 * Carries the outcome of a management requirement check as read-write properties: an overall
 * failure flag, a reason text and four flags for specific missing or faulty items, none of which
 * is set from another here.
 */
using System.Text;

namespace QuaneVex.Agent.Common.SnmpWrapper
{
    public class ManagementRequirementResult
    {
        /// <summary>
        /// Starts as an empty builder, so reasons can be appended without creating one first.
        /// </summary>
        StringBuilder reason = new StringBuilder();

        bool requirementFailed;
        bool ipConfigMissing = false;
        bool communityError = false;
        bool svcMissing = false;
        bool snmpAgentMissing = false;

        public bool RequirementFailed { get => requirementFailed; set => requirementFailed = value; }
        public StringBuilder Reason { get => reason; set => reason = value; }
        public bool IpConfigMissing { get => ipConfigMissing; set => ipConfigMissing = value; }
        public bool CommunityError { get => communityError; set => communityError = value; }
        public bool SvcMissing { get => svcMissing; set => svcMissing = value; }
        public bool SnmpAgentMissing { get => snmpAgentMissing; set => snmpAgentMissing = value; }
    }
}
