/*
 * Holds three quota values for an Exchange mailbox database as doubles, passed in together through
 * the constructor and readable or replaceable afterwards through properties.
 */
namespace QuaneVex.Agents.ExchangeMailboxInfoAgent
{
    class ExchangeDatabaseQuota
    {
        /// <summary>
        /// The -1 initializers never survive construction, because the only constructor assigns all
        /// three fields.
        /// </summary>
        double prohibitSendQuota = -1;
        double issueWarningQuota = -1;
        double prohibitSendReceiveQuota = -1;

        public ExchangeDatabaseQuota(double prohibitSendQuota, double issueWarningQuota, double prohibitSendReceiveQuota)
        {
            this.issueWarningQuota = issueWarningQuota;
            this.prohibitSendQuota = prohibitSendQuota;
            this.prohibitSendReceiveQuota = prohibitSendReceiveQuota;
        }


        /// <summary>
        /// Setters store any double unchecked, including negatives or NaN.
        /// </summary>
        public double ProhibitSendQuota { get => prohibitSendQuota; set => prohibitSendQuota = value; }
        public double IssueWarningQuota { get => issueWarningQuota; set => issueWarningQuota = value; }
        public double ProhibitSendReceiveQuota { get => prohibitSendReceiveQuota; set => prohibitSendReceiveQuota = value; }
    }
}
