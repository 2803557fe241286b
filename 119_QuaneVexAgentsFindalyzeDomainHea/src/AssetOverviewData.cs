/*
 * Holds issue counts by severity for an asset, for the technologies closely linked to it, and for
 * issues grouped by category. TechnologyData derives its total from its three counts, and
 * IssueTechComparer uses that total to rank technologies.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    public class AssetOverviewData
    {
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Informational { get; set; }
        public List<TechnologyData> CloselyLinkedTech { get; set; } = new List<TechnologyData>();
    }

    public class TechnologyData
    {
        public string Name { get; set; } = string.Empty;
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Informational { get; set; }
        /// <summary>
        /// Computed on each read and never stored; e.g. 2 critical, 3 warnings and 1 informational
        /// give 6.
        /// </summary>
        public int TotalIssues
        {
            get => Critical + Informational + Warnings;
        }
    }
    public class IssueOverviewData
    {
        public int Critical { get; set; }
        public int Warnings { get; set; }
        public int Informational { get; set; }
        /// <summary>
        /// Maps a category name to its issue count and starts empty.
        /// </summary>
        public Dictionary<string, int> Categories { get; set; } = new Dictionary<string, int>();
    }
}
