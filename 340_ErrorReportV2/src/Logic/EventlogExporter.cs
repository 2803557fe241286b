using System.Diagnostics;
using System.IO;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// Puts the Windows event logs into the report folder ("eventlog" subfolder, .evtx files as
    /// UnifyLogic names them); NoGuiExecutor and ReportStep2Create call Export(folder) while gathering
    /// the report. It uses wevtutil, so it works on Windows only; elsewhere the failure reaches the
    /// caller's catch, which logs it.
    /// </summary>
    public static class EventlogExporter
    {
        private static readonly string[] LOGS = { "Application", "System", "QuaneVex Client History" };

        public static void Export(string folder)
        {
            string target = Path.Combine(folder, "eventlog");
            Directory.CreateDirectory(target);
            foreach (string logName in LOGS)
            {
                var info = new ProcessStartInfo("wevtutil.exe",
                    $"epl \"{logName}\" \"{Path.Combine(target, logName + ".evtx")}\" /ow:true")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(info))
                {
                    process.WaitForExit(60000);
                }
            }
        }
    }
}
