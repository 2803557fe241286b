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
}
