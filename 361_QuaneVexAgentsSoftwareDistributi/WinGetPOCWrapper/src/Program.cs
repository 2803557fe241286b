using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace WinGetPOCWrapper
{
    class Program
    {
        /// <summary>
        /// Runs winget of the logged-on user with the given command ("install ...", "upgrade",
        /// "list", ...) and writes its console output to wingetout.txt beside the program, where
        /// SoftwareDistributionAgent reads it.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                string arguments = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
                // The plain queries are run the way the agent runs them itself without a user.
                if (arguments == "upgrade" || arguments == "list")
                {
                    arguments += " --source winget";
                }
                arguments += " --accept-source-agreements";

                string wingetPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");

                Process p = new Process();
                p.StartInfo = new ProcessStartInfo(wingetPath, arguments);
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(850);
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wingetout.txt"), output);
                return p.ExitCode;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
        }
    }
}
