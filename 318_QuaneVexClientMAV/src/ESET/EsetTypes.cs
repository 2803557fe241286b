using System;
using System.Collections.Generic;

namespace QuaneVex.Client.MAV.ESET
{
    /// <summary>Protection modules agent 209 switches through ManagedESET.updateComponentState.</summary>
    public enum ESETComponent
    {
        OAS_RealTime,
        OAS_DeviceControl,
        OAS_MailChecker,
        OAS_WebChecker,
        OAS_GuardNetwork,
        OAS_IDS
    }

    /// <summary>Notification kinds agent 209 switches through ManagedESET.updateNotifications.</summary>
    public enum ESETNotification
    {
        BrowserAlerts
    }

    /// <summary>One detection of the ESET threat log (Result of the product info).</summary>
    public class ESETVirusEntry
    {
        public string Name { get; set; } = string.Empty;
        public string File { get; set; } = string.Empty;
        public string Process { get; set; } = string.Empty;
        public DateTime TimeOccured { get; set; } = DateTime.MinValue;
        public string ActionTaken { get; set; } = string.Empty;

        /// <summary>Empty when the action succeeded.</summary>
        public string ActionError { get; set; } = string.Empty;

        /// <summary>The threat was cleaned, deleted or quarantined without error.</summary>
        public bool IsHandled { get; set; }
    }

    /// <summary>
    /// The installed ESET product as ManagedESET.getESETProductInfo reads it. Defaults mean
    /// "unknown": ExpirationDate MinValue makes agent 209 activate, LastSuccessFullUpdate MinValue
    /// starts its two-hour grace.
    /// </summary>
    public class EsetProductInfo
    {
        public string ProductName { get; set; } = string.Empty;
        public string ProductVersion { get; set; } = string.Empty;
        public DateTime ExpirationDate { get; set; } = DateTime.MinValue;
        public DateTime LastSuccessFullUpdate { get; set; } = DateTime.MinValue;
        public bool RebootRequired { get; set; }

        public bool OnAccessActive { get; set; }
        public bool DeviceProtectActive { get; set; }
        public bool MailProtectActive { get; set; }
        public bool WebProtectActive { get; set; }
        public bool GuardNetworkScanActive { get; set; }
        public bool IDSActive { get; set; }

        public List<ESETVirusEntry> VirusEntries { get; set; } = new List<ESETVirusEntry>();

        /// <summary>Protection status id of the product: 0 ok, 1 attention (warning), 2 security risk.</summary>
        public int AlertStatus { get; set; }

        /// <summary>Texts of the active protection-status messages.</summary>
        public List<string> AlertIds { get; set; } = new List<string>();
    }
}
