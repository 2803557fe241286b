/*
 * Holds proxy configuration as plain strings: mode starts as "NO" and every other setting starts
 * empty, never null.
 */
namespace ErrorReportV2.Classes
{
    public class ProxySettings
    {
        public string mode { get; set; } = "NO";
        public string url { get; set; } = "";
        public string port { get; set; } = "";
        public string user { get; set; } = "";
        public string domain { get; set; } = "";
        public string password { get; set; } = "";

        public ProxySettings()
        {
        }
    }
}
