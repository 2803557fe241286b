/*
 * Holds one service's health as read from the Graph health overview, along with the open issues
 * and feature entries that Office365ServiceFuncs attaches to it. isServiceInError then uses those
 * issues to decide whether the service counts as failing. Features and Incidents start empty
 * rather than null, unless a caller assigns null through the setters.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.Office365ServiceHealthAgent {
    public class Office365Service
    {
        private string id = string.Empty;
        private string dispName = string.Empty;
        private string overallStatus = string.Empty;
        private string overallStatusText = string.Empty;
        private List<Office365ServiceFeature> features = new List<Office365ServiceFeature>();
        /// <summary>
        /// Keyed by incident id. Issues whose status is restored, review-published or
        /// false-positive are never added here.
        /// </summary>
        private Dictionary<string, Office365ServiceIncident> incidents = new Dictionary<string, Office365ServiceIncident>();

        public string Id {
            get {
                return id;
            }

            set {
                id = value;
            }
        }
        public string DispName {
            get {
                return dispName;
            }

            set {
                dispName = value;
            }
        }

        public string OverallStatus {
            get {
                return overallStatus;
            }

            set {
                overallStatus = value;
            }
        }

        public string OverallStatusText {
            get {
                return overallStatusText;
            }

            set {
                overallStatusText = value;
            }
        }

        public List<Office365ServiceFeature> Features {
            get {
                return features;
            }

            set {
                features = value;
            }
        }

        public Dictionary<string, Office365ServiceIncident> Incidents {
            get {
                return incidents;
            }

            set {
                incidents = value;
            }
        }

        /// <summary>
        /// Returns true as soon as one attached incident has State exactly "incident", compared
        /// case-sensitively. Advisories or an empty dictionary give false: two advisories and no
        /// incident return false.
        /// </summary>
        public bool isServiceInError() {
            bool retVal = false;

            foreach (var incident in Incidents) {
                if (incident.Value.State == "incident") {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }
    }
}
