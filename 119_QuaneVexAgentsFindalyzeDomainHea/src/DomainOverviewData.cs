/*
 * Holds severity counts for a domain and its closely linked domains, plus the time of the last
 * run, which stays DateTime.MinValue until it is set. IssueComparer orders DomainData by total
 * issues, most first, and breaks ties by critical count, most first.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    public class DomainOverviewData
    {
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Informational { get; set; }
        public DateTime LastRun { get; set; } = DateTime.MinValue;
        public List<DomainData> CloselyLinkedDomains { get; set; } = new List<DomainData>();
    }

    public class DomainData
    {
        public string Name { get; set; } = string.Empty;
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Informational { get; set; }
        public int TotalIssues
        {
            get => Critical + Informational + Warnings;
        }
    }

    public class IssueComparer : System.Collections.Generic.IComparer<DomainData>
    {
        public int Compare(DomainData x, DomainData y)
        {
            // The arguments are swapped (y against x) so that larger totals sort first; with equal
            // totals of 5 and critical counts of 2 and 1, the domain with 2 comes first.
            int criticalComparison = y.TotalIssues.CompareTo(x.TotalIssues);
            if (criticalComparison == 0)
                return y.Critical.CompareTo(x.Critical);
            else
                return criticalComparison;
        }
    }
}
