namespace QuaneVex.Snmp.Discover.Properties
{
    /// <summary>
    /// The program's resources. VendorDB is the MAC-prefix to vendor table, tab-separated lines
    /// "prefix\t...\tvendor"; Resources.resx holds it empty, so devices without SNMP are reported
    /// without a vendor.
    /// </summary>
    internal static class Resources
    {
        private static readonly System.Resources.ResourceManager resourceManager =
            new System.Resources.ResourceManager("QuaneVex.Snmp.Discover.Properties.Resources", typeof(Resources).Assembly);

        internal static string VendorDB
        {
            get { return resourceManager.GetString("VendorDB") ?? string.Empty; }
        }
    }
}
