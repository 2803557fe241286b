/*
 * Holds one open service-health issue read from Graph. It is used to decide whether its service is
 * failing and to fill the incident and feature values of the report. Every string starts empty,
 * and RelevantTime starts at DateTime.MinValue until parsed.
 */
using System;

namespace QuaneVex.Agents.Office365ServiceHealthAgent {
    public class Office365ServiceIncident {
        private string title = string.Empty;
        private string svcName = string.Empty;
        /// <summary>
        /// Holds the issue's classification. isServiceInError compares it with "incident", and the
        /// report treats "advisory" as Info.
        /// </summary>
        private string state = string.Empty;
        /// <summary>
        /// Holds the issue's progress status, which keeps restored, reviewed and false-positive
        /// issues out of a service's Incidents.
        /// </summary>
        private string stateStr = string.Empty;
        private string id = string.Empty;
        /// <summary>
        /// Set from the end time when present, otherwise from the last modification time.
        /// </summary>
        private DateTime relevantTime = DateTime.MinValue;
        private string featureName = string.Empty;
        private string featureGroup = string.Empty;

        public string Title {
            get {
                return title;
            }

            set {
                title = value;
            }
        }

        public string SvcName {
            get {
                return svcName;
            }

            set {
                svcName = value;
            }
        }
        public string State {
            get {
                return state;
            }

            set {
                state = value;
            }
        }

        public string StateStr {
            get {
                return stateStr;
            }

            set {
                stateStr = value;
            }
        }

        public string Id {
            get {
                return id;
            }

            set {
                id = value;
            }
        }


        public DateTime RelevantTime {
            get {
                return relevantTime;
            }

            set {
                relevantTime = value;
            }
        }


        public string FeatureName {
            get {
                return featureName;
            }

            set {
                featureName = value;
            }
        }

        public string FeatureGroup {
            get {
                return featureGroup;
            }

            set {
                featureGroup = value;
            }
        }
    }
}
