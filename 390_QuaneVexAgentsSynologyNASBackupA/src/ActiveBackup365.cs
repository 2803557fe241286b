/*
 * Holds a private list of ActiveBkp365Task entries, created empty at construction.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    using System.Collections.Generic;

    public class ActiveBackup365
    {
        private List<ActiveBkp365Task> tasks = new List<ActiveBkp365Task>();
    }
}
