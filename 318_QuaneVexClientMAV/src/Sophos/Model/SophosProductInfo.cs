using System;

namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>Components ManagedSophos.updateComponent can switch through the endpoint settings API.</summary>
    public enum SophosComponent
    {
        tamperProtection = 0
    }

    /// <summary>The local Sophos endpoint's state read from the registry (ManagedSophos.getESETProductInfo).</summary>
    public class SophosProductInfo
    {
        public string ProductVersion { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public DateTime LastSuccessFullUpdate { get; set; } = DateTime.MinValue;
        public bool RebootRequired { get; set; }
        public int ControllerAppDetections { get; set; }
        public int MalwareDetected { get; set; }
        public int PuaDetected { get; set; }
        public int SuspiciousBehaviorDetected { get; set; }
        public int SuspiciousFileDetected { get; set; }
        public int InfectionHealth { get; set; }
    }
}
