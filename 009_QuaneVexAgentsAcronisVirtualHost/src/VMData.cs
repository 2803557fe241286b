/*
 * Plain holder for one VM row from the CLI listing: five string properties, each defaulting to an
 * empty string and filled in getVMs from the tab-separated fields.
 */
namespace QuaneVex.Agents.AcronisVirtualHostAgent
{
    public class VMData
    {
        string gUID = string.Empty;
        public string GUID
        {
            get { return gUID; }
            set { gUID = value; }
        }

        string name = string.Empty;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        string ip = string.Empty;
        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        string backupState = string.Empty;
        /// <summary>
        /// Compared against "ok" and "warning" in the backup check; any other text counts as a
        /// failure.
        /// </summary>
        public string BackupState
        {
            get { return backupState; }
            set { backupState = value; }
        }

        string executionState = string.Empty;
        public string ExecutionState
        {
            get { return executionState; }
            set { executionState = value; }
        }
    }
}
