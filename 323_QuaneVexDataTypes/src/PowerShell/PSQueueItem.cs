using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace QuaneVex.DataTypes.PowerShell {

    /// <summary>
    /// Powershell queue item.
    /// </summary>
    public class PSQueueItem {

        /// <summary>
        /// Id starts empty and is separate from JobID; a caller sets it.
        /// </summary>
        private String id = string.Empty;
        /// <summary>
        /// Powershell item's ID.
        /// </summary>
        public String Id {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// A fresh Guid is generated per instance and there is no setter, so every queue item gets
        /// its own job id, e.g. a 36-character string like "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
        /// </summary>
        private String jobID = Guid.NewGuid().ToString();
        /// <summary>
        /// Powershell job ID.
        /// </summary>
        public String JobID {
            get { return jobID; }
        }

        private String path = string.Empty;
        /// <summary>
        /// Powershell PS1 file path.
        /// </summary>
        public String Path {
            get { return path; }
            set { path = value; }
        }

        private byte[] scriptFile = null;
        /// <summary>
        /// Powershell PS1 file content.
        /// </summary>
        public byte[] ScriptFile {
            get { return scriptFile; }
            set { scriptFile = value; }
        }

        /// <summary>
        /// Starts as an empty dictionary rather than null, but the setter accepts null.
        /// </summary>
        private Dictionary<string, object> scriptArgs = new Dictionary<string, object>();
        /// <summary>
        /// Powershell script parameters.
        /// </summary>
        public Dictionary<String, object> ScriptArgs {
            get { return scriptArgs; }
            set { scriptArgs = value; }
        }

        /// <summary>
        /// Stays null until processing of the item ends and a result is assigned.
        /// </summary>
        private PSResult result = null;
        /// <summary>
        /// Result from processed powershell item. This value will be filled at the end of processing.
        /// </summary>
        public PSResult Result {
            get { return result; }
            set { result = value; }
        }

    }

}
