using System.IO;
using System.Net;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// Downloads and unpacks one hotfix. Its callers (NoGuiExecutor, HotfixStep2Install,
    /// RollbackFunctions, UnifyLogic) build it from the installation root and a hotfix number, download
    /// the hotfix zip with downloadHotfix(path) (a failed download surfaces as WebException), then unzip
    /// it into getAgentsPath(). The zip is taken from the share that publishes the hotfix list
    /// (RollbackFunctions.downloadHotfixInfoFile), as &lt;number&gt;.zip; the agents path is the client
    /// service folder (CCService), as UPnPHandler.getAgentsPath reads it.
    /// </summary>
    public class HotfixHandler
    {
        private const string HOTFIX_URL = "https://cloud.example/public.php/dav/files/SHARE_TOKEN/{0}.zip";

        private readonly string installationRoot;
        private readonly string hotfixNumber;

        public HotfixHandler(string installationRoot, string hotfixNumber)
        {
            this.installationRoot = installationRoot;
            this.hotfixNumber = hotfixNumber == null ? "" : hotfixNumber.Trim();
        }

        public void downloadHotfix(string saveFilePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(saveFilePath)));
            using (var client = new WebClient())
            {
                client.DownloadFile(string.Format(HOTFIX_URL, hotfixNumber), saveFilePath);
            }
        }

        public string getAgentsPath()
        {
            return new ProcessHandler("CCService").ServiceFolder + @"\";
        }
    }
}
