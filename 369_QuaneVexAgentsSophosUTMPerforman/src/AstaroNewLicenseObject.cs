/*
 * Pairs a license name with its expiry date, both given to the constructor and replaceable later
 * through the setters.
 */
using System;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent {
    public class AstaroNewLicenseObject {
       private string name;
       private DateTime expiryDate;
        /// <summary>
        /// There is no parameterless constructor, so callers must give both values. A null name is
        /// stored as is.
        /// </summary>
        public AstaroNewLicenseObject(string name, DateTime expiryDate) {
            this.name = name;
            this.expiryDate = expiryDate;
        }

        public string Name {
            get {
                return name;
            }

            set {
                name = value;
            }
        }

        public DateTime ExpiryDate {
            get {
                return expiryDate;
            }

            set {
                expiryDate = value;
            }
        }
    }
}
