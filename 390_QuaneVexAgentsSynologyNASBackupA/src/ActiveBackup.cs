/*
 * Holds a private list of ActiveBkpTask entries, created empty at construction.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    using System.Collections.Generic;

    public class ActiveBackup
    {
        private List<ActiveBkpTask> tasks = new List<ActiveBkpTask>();
    }
}
