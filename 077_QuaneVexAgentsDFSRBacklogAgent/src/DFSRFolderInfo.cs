/*
 * Holds one DfsrReplicatedFolderConfig row as read by DFSRFuncs: the folder GUID, its name, the
 * replication group GUID that links it to a group, and whether it is enabled.
 */
using System;

namespace QuaneVex.Agents.DFSRBacklogAgent
{
    class DFSRFolderInfo
    {
        /// <summary>
        /// The folder name is matched, after WQL escaping, in the partner and local
        /// DfsrReplicatedFolderInfo queries.
        /// </summary>
        private string replicationFolderName = string.Empty;

        public string ReplicationFolderName
        {
            get { return replicationFolderName; }
            set { replicationFolderName = value; }
        }

        private bool enabled = false;

        /// <summary>
        /// Only enabled folders take part in backlog counting.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private string replicationGroupGuid = string.Empty;
        public string ReplicationGroupGuid
        {
            get { return replicationGroupGuid; }
            set { replicationGroupGuid = value; }
        }

        private string guid = string.Empty;

        public string Guid
        {
            get { return guid; }
            set { guid = value; }
        }

    }
}
