/*
 * Maps an issue record from JSON through Newtonsoft.Json attributes, which bind lower-camel JSON
 * keys to these properties. The title is a nested object that carries a locale id and locale
 * arguments naming the asset. IssueTechComparer ranks TechnologyData the same way IssueComparer
 * ranks domains: most total issues first, with ties broken by more critical issues.
 */
using Newtonsoft.Json;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    public class Issue
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// A nested object rather than a string; it stays null when the JSON omits it.
        /// </summary>
        [JsonProperty(PropertyName = "title")]
        public Title Title { get; set; }

        [JsonProperty(PropertyName = "category")]
        public string Category { get; set; }

        [JsonProperty(PropertyName = "state")]
        public string State { get; set; }

        [JsonProperty(PropertyName = "severity")]
        public string Severity { get; set; }

        /// <summary>
        /// The timestamps are kept as the raw long values from the JSON, and nothing here converts
        /// them.
        /// </summary>
        [JsonProperty(PropertyName = "createdAt")]
        public long CreatedAt { get; set; }

        [JsonProperty(PropertyName = "updatedAt")]
        public long UpdatedAt { get; set; }

        [JsonProperty(PropertyName = "lastSeenAt")]
        public long LastSeenAt { get; set; }

        [JsonProperty(PropertyName = "sequenceId")]
        public int SequenceId { get; set; }

        [JsonProperty(PropertyName = "runId")]
        public int RunId { get; set; }

        [JsonProperty(PropertyName = "autoResolve")]
        public bool AutoResolve { get; set; }

        [JsonProperty(PropertyName = "autoReopen")]
        public bool AutoReopen { get; set; }

        [JsonProperty(PropertyName = "customerId")]
        public int CustomerId { get; set; }
    }
    public class Title
    {
        [JsonProperty(PropertyName = "localeArgs")]
        public LocaleArgs TitleLocaleArgs { get; set; }

        [JsonProperty(PropertyName = "localeId")]
        public string LocaleId { get; set; }
    }
    public class LocaleArgs
    {
        [JsonProperty(PropertyName = "asset")]
        public string Asset { get; set; }
    }

    public class IssueTechComparer : System.Collections.Generic.IComparer<TechnologyData>
    {
        public int Compare(TechnologyData x, TechnologyData y)
        {
            // y.TotalIssues is compared against x.TotalIssues; for x = 4 and y = 7 the result is
            // positive, so y sorts ahead of x.
            int criticalComparison = y.TotalIssues.CompareTo(x.TotalIssues);
            if (criticalComparison == 0)
                return y.Critical.CompareTo(x.Critical);
            else
                return criticalComparison;
        }
    }
}
