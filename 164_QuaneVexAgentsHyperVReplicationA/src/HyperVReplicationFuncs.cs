using QuaneVex.Agents.Helpers.PowerShell;
using QuaneVex.Agents.Helpers.Windows.Server.WindowsPowerShell;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Agents.ResultValueTypes;
using QuaneVexPowershell;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.Agents.HyperVReplicationAgent {
    public class HyperVReplicationFuncs {

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(HyperVReplicationAgent));

        private int emptyCount = 0;
        private int problemCount = 0;

        private const string SPLIT_STRING = "|,|";

 
        private List<string> ignoredVMs = new List<string>();

        private List<string> getIgnoredVMsList(string vmString) {
            string[] parts;      
            if (vmString.Contains(SPLIT_STRING)) {
                parts = vmString.Split(new string[1] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else {
                parts = new string[1] { vmString };
            }
            return new List<string>(parts);
        }
    }
}
