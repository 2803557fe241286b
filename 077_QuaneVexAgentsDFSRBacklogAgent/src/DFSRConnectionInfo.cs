/*
 * Holds one DfsrConnectionConfig row as read by DFSRFuncs: the connection and replication group
 * GUIDs, the enabled and inbound flags, and the partner host name. String fields start empty and
 * the flags start false until the WMI values are copied in.
 */
using System;

namespace QuaneVex.Agents.DFSRBacklogAgent
{
    class DFSRConnectionInfo
    {
        private string connectionReplicationGroupGuid = string.Empty;
        public string ReplicationGroupGuid
        {
            get { return connectionReplicationGroupGuid; }
            set { connectionReplicationGroupGuid = value; }
        }

        private bool enabled = false;
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// True when the partner sends to this host. This flag decides which side supplies the
        /// version vector and which side counts the backlog.
        /// </summary>
        private bool inbound = false;
        public bool Inbound
        {
            get { return inbound; }
            set { inbound = value; }
        }

        private string guid = string.Empty;
        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        /// <summary>
        /// Stored trimmed and used to build the partner's remote WMI path.
        /// </summary>
        private string partnerName = string.Empty;
        public string PartnerName
        {
            get { return partnerName; }
            set { partnerName = value; }
        }
        
    }
}
