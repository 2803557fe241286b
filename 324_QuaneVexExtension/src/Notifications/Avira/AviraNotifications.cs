using System;
using System.Linq;
using System.Management;
using QuaneVex.Extension.Avira;

namespace QuaneVex.Extension.Notifications.Avira
{
    /// <summary>The Avira connect setup ended with an exit code other than success.</summary>
    public class AviraConnectWarning : TextNotification
    {
        public int Code { get; set; }

        public AviraConnectWarning(string text) : base(text) { }
    }

    /// <summary>The Avira licence was renewed; it now runs until the given expiration.</summary>
    public class LicenseUpdatedNotification : Notification
    {
        public string LicenseExpiration { get; }

        public LicenseUpdatedNotification(string licenseExpiration) { LicenseExpiration = licenseExpiration; }

        public override string ToString() => "Avira license updated, expires " + LicenseExpiration;
    }

    /// <summary>A setting was written (Success) or not; ActiveValue is what Avira holds afterwards, Code its return code.</summary>
    public class SetConfigNotification : Notification
    {
        public AviraConfigKeys Key { get; }
        public bool Success { get; }
        public string TargetValue { get; }
        public string ActiveValue { get; set; }
        public int Code { get; }

        public SetConfigNotification(AviraConfigKeys key, bool success, string targetValue, int code)
        {
            Key = key;
            Success = success;
            TargetValue = targetValue;
            Code = code;
        }

        public override string ToString() => string.Format("{0}: Avira setting {1} = '{2}' (active '{3}', code {4})", Success ? "OK" : "Error", Key, TargetValue, ActiveValue, Code);
    }

    /// <summary>Avira started a scan with the given profile.</summary>
    public class AviraScanStarted : Notification
    {
        public string Profile { get; }

        public AviraScanStarted(string profile) { Profile = profile; }

        public override string ToString() => "Avira scan started with profile " + Profile;
    }

    /// <summary>
    /// An event of Avira's WMI class Event_Notification: which module, what kind, the action and up to
    /// seven parameters (for a detection the virus name, source, category ...).
    /// </summary>
    public class Event_Notification : Notification
    {
        public Module Module_ID { get; }
        public EventType Event_Type { get; }
        public uint Action_ID { get; }
        public string Event_Date { get; }
        public string P1 { get; }
        public string P2 { get; }
        public string P3 { get; }
        public string P4 { get; }
        public string P5 { get; }
        public string P6 { get; }
        public string P7 { get; }

        public Event_Notification(ManagementBaseObject e)
        {
            Module_ID = (Module)Convert.ToUInt32(e["Module_ID"]);
            Event_Type = (EventType)Convert.ToUInt32(e["Event_Type"]);
            Action_ID = Convert.ToUInt32(e["Action_ID"]);
            Event_Date = e["Event_Date"] as string;
            P1 = e["P1"] as string;
            P2 = e["P2"] as string;
            P3 = e["P3"] as string;
            P4 = e["P4"] as string;
            P5 = e["P5"] as string;
            P6 = e["P6"] as string;
            P7 = e["P7"] as string;
        }

        /// <summary>For example "Avira Updater ERROR A:12-The update failed ...".</summary>
        public override string ToString() => string.Format("Avira {0} {1} A:{2}-{3}", Module_ID, Event_Type, Action_ID,
            string.Join(" ", new[] { P1, P2, P3, P4, P5, P6, P7 }.Where(p => !string.IsNullOrEmpty(p))));
    }
}
