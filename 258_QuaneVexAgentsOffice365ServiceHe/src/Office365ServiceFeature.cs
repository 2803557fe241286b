/*
 * Carries one feature line for an impaired service, filled from an incident's feature name,
 * classification and feature group.
 */
namespace QuaneVex.Agents.Office365ServiceHealthAgent {
    public class Office365ServiceFeature {
        private string dispName = string.Empty;
        private string status = string.Empty;
        private string featureGroup = string.Empty;

        public string DispName { get => dispName; set => dispName = value; }
        public string Status { get => status; set => status = value; }
        public string FeatureGroup { get => featureGroup; set => featureGroup = value; }
    }
}
