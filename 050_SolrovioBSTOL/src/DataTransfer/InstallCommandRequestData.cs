/*
 * Data contract for an install request naming a job, a client, the identities to install and an
 * opaque client state string.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Solrovio.BSTOL.DataTransfer
{
    [DataContract]
    public class InstallCommandRequestData
    {
        #region Properties

        [DataMember]
        public String JobId { get; set; }
        [DataMember]
        public String ClientId { get; set; }
        [DataMember]
        public String[] Identities { get; set; }
        [DataMember]
        public String ClientState { get; set; }

        #endregion
        #region override

        /// <summary>
        /// Logs counts instead of contents: for example, three identities and an empty ClientState
        /// give "Identities=&lt;3&gt;|ClientState=&lt;-1&gt;", while an empty array gives 0 and a
        /// null one gives -1.
        /// </summary>
        public override string ToString()
        {
            return String.Format("JobId='{0}'|ClientId='{1}'|Identities=<{2}>|ClientState=<{3}>", this.JobId, this.ClientId, this.Identities == null? -1 : this.Identities.Length, string.IsNullOrEmpty(this.ClientState) ? -1 : this.ClientState.Length);
        }

        #endregion
    }
}
