/*
 * Plain data holder for one open alert ticket read from the remote ticket list; the fetch code
 * fills every property from the ticket JSON, and the check and remote-data code read them to build
 * report lines, result values and keys.
 */
namespace QuaneVex.Agents.NetworkBoxCloudReputationAgent {
    using System;

    public class BoxAlert {
        private string boxId = string.Empty;
        /// <summary>
        /// Holds DateTime.MinValue until the fetch code sets the parsed update time; its ToString
        /// text becomes part of the ignore and remote-data keys.
        /// </summary>
        private DateTime updated = DateTime.MinValue;
        private string id = string.Empty;
        private string status = string.Empty;
        private string subject = string.Empty;
        private string user = string.Empty;

        public string BoxId {
            get {
                return this.boxId;
            }
            set {
                this.boxId = value;
            }
        }
        public DateTime Updated {
            get {
                return this.updated;
            }
            set {
                this.updated = value;
            }
        }
        public string Id {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }
        public string Status {
            get {
                return this.status;
            }
            set {
                this.status = value;
            }
        }
        public string Subject {
            get {
                return this.subject;
            }
            set {
                this.subject = value;
            }
        }
        public string User {
            get {
                return this.user;
            }
            set {
                this.user = value;
            }
        }
    }
}
