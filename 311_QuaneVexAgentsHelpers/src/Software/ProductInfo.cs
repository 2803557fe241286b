namespace QuaneVex.Agents.Helpers.Software
{
    /// <summary>One installed program: display name, install folder and version.</summary>
    public class ProductInfo
    {
        public string DisplayName { get; set; }
        public string InstallLocation { get; set; }
        public string VersionInfo { get; set; }
    }
}
