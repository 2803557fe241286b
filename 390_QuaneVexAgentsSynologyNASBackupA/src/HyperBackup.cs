/*
 * Holds a private list of HyperTask entries, created empty.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.SynologyNASBackupAgent
{
    public class HyperBackup
    {
        private List<HyperTask> tasks = new List<HyperTask>();
    }
}
