/*
 * Holds three strings, each starting as an empty string rather than null, behind plain properties
 * that read and write them without checks.
 */
namespace QuaneVex.Agents.ExchangeCVEHealthAgent {
    public class ExchangeCVE {
        private string cves = "";
        public string Cves {
            get => cves;
            // The setter stores whatever it is given, including null, so the empty default holds
            // only until the first assignment.
            set => cves = value;
        }

        private string helpURL = "";
        public string HelpURL {
            get => helpURL;
            set => helpURL = value;
        }

        private string helpText = "";
        public string HelpText {
            get => helpText;
            set => helpText = value;
        }
    }
}
