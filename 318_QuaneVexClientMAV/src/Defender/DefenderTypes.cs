using System;
using System.Collections.Generic;

namespace QuaneVex.Client.MAV.Defender
{
    /// <summary>Defender settings agent 211 switches through ManagedWindowsDefender.updateComponent.</summary>
    public enum DefenderComponent
    {
        RealTimeProtection,
        MailGuard,
        CloudProtection,
        PUAdetection,
        RansomwareProtection
    }

    /// <summary>One threat detection of Defender (MSFT_MpThreatDetection joined with MSFT_MpThreat).</summary>
    public class DefenderVirusEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Process { get; set; } = string.Empty;
        public DateTime TimeOccured { get; set; } = DateTime.MinValue;
        public string ActionTaken { get; set; } = string.Empty;
        public string AdditionalActionInfo { get; set; } = string.Empty;
        public bool IsHandled { get; set; }
    }

    /// <summary>Defender's state from MSFT_MpComputerStatus and MSFT_MpPreference.</summary>
    public class DefenderProductInfo
    {
        /// <summary>The antimalware service and the antivirus engine are on.</summary>
        public bool isEnabled { get; set; }
        public string ProductVersion { get; set; } = string.Empty;
        public DateTime LastSuccessFullUpdate { get; set; } = DateTime.MinValue;
        public bool AvModuleActive { get; set; }
        public bool AsModuleActive { get; set; }
        public bool RealTimeProtectionActive { get; set; }
        public bool OnAccessActive { get; set; }
        public bool MailGuardActive { get; set; }
        public bool isCloudEnabled { get; set; }
        public bool PuaActive { get; set; }
        public bool RansomwareActive { get; set; }
        public bool TamperProtected { get; set; }

        /// <summary>Active (not yet handled) detections.</summary>
        public List<DefenderVirusEntry> VirusEntries { get; set; } = new List<DefenderVirusEntry>();
    }
}
