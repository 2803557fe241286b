/*
 * Lets a click on a form item fetch a device spy tool into the newest version folder under the
 * service directory, and then launch it. The click handler builds the target folder from the
 * SE3Recovery handler's ServiceFolder and calls downloadFile, which skips files that already
 * exist. If the download fails, it tries once more after a pause. It starts the executable only if
 * the file is then present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using ErrorReportV2.Logic;
using log4net;

namespace ErrorReportV2.UserControls
{
    /// <summary>
    /// Interaktionslogik für UPNPDevices.xaml
    /// </summary>
    public partial class UPNPDevices : UserControl
    {     
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keyed by the Services enum, with each ProcessHandler built from its member's name; the
        /// click handler reads the SE3Recovery entry to locate the install.
        /// </summary>
        private readonly Dictionary<Services, ProcessHandler> _processesDictionary = new Dictionary<Services, ProcessHandler>()
        {
            { Services.CCservice, new ProcessHandler(Services.CCservice.ToString()) },
            { Services.MACService, new ProcessHandler(Services.MACService.ToString()) },
            { Services.SE3Recovery, new ProcessHandler(Services.SE3Recovery.ToString()) }
        };

        public UPNPDevices()
        {
            InitializeComponent();
        }

        private async void FormItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            log.Info("Starting Device Spy");
                      
            // Goes one level above the SE3Recovery ServiceFolder and appends a service subfolder;
            // the trailing backslash lets folder and file names be concatenated directly.
            var baseTargetpath = Directory.GetParent(_processesDictionary[Services.SE3Recovery].ServiceFolder) + "\\service\\";

            var dir = new DirectoryInfo(baseTargetpath);

            var baseUrl = "https://tools.vendor.example/download/tools/";
            var fileName = "DeviceSpy.exe";
            
            // Sorted by name in descending string order, so with folders 1.0 and 1.2 the target is
            // 1.2; at least one subfolder must exist, since dirLast[0] throws on an empty list.
            var dirLast = dir.GetDirectories().OrderByDescending(d => d.Name).ToList();
            var targetPath = baseTargetpath + dirLast[0].Name + "\\";
            
            var url = new Uri(uriString: baseUrl + fileName);

            try
            {
                // A first failure is retried once after a 25-second wait; a second failure is
                // logged and rethrown wrapped with the same message.
                downloadFile(url: url, targetPath: targetPath, fileName: fileName);
            }
            catch
            {
                log.Debug("Retry to download deviceSpy");
                await Task.Delay(25000);
                try
                {
                    downloadFile(url: url, targetPath: targetPath, fileName: fileName);
                }
                catch (Exception ex)
                {
                    log.Error("Error while starting device spy tool", ex);
                    throw new Exception(ex.Message, ex);
                }
            }
            

            // Reached after either attempt succeeds, including when the file was already there and
            // no download happened.
            if (File.Exists(targetPath + fileName))
            {
                ProcessStartInfo objIPInfo = new ProcessStartInfo()
                {
                    FileName = targetPath + fileName
                };
                Process objPingProcess = new Process()
                {
                    StartInfo = objIPInfo
                };

                if (objPingProcess.Start())
                {
                    log.Debug("device spy tool started");
                }
            }
        }

        private enum Services
        {
            CCservice,
            MACService,
            SE3Recovery
        }

        /// <summary>
        /// Downloads only when targetPath + fileName is missing, so an existing copy is reused and
        /// never replaced; targetPath must end with a separator.
        /// </summary>
        private void downloadFile(Uri url, string targetPath, string fileName)
        {
            if (!File.Exists(targetPath + fileName))
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadFile(url, targetPath + fileName);
                }
            }
        }
    }   
}
