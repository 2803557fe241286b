/*
 * Records one state change of an issue: the event, the old and new state, and when it happened.
 * The strings start empty, and created starts at DateTime.MinValue.
 */
using System;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    public class IssueEvent
    {
        public string Id { get; set; } = string.Empty;
        public string IssueID { get; set; } = string.Empty;
        public string IssueTitle { get; set; } = string.Empty;
        public string IssueTitleInfo { get; set; } = string.Empty;
        public string Event { get; set; } = string.Empty;
        public string OldState { get; set; } = string.Empty;
        public string NewState { get; set; } = string.Empty;
        public DateTime created { get; set; } = DateTime.MinValue;
    }
}
