/*
 * Runs as a Windows service that, when started, launches another program from its own folder. The
 * first start argument names that program relative to the service folder, and the remaining
 * arguments become its command line. The resolved path must stay inside the service folder before
 * anything is launched. OnStart then waits by reading the child's standard output to the end, and
 * afterwards releases the process object. Any error is logged through log4net and then handed to
 * the stop routine.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;

namespace proxyConfigLocalSystem
{
	public class ProxyConfService : ServiceBase
	{
        /// <summary>
        /// The logger is named after this class, so log4net configuration can target it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Process proxyConfigLocalSystem;

        /// <summary>
        /// Class constructor: Initialize service
        /// </summary>
        public ProxyConfService()
        {
            
            // Initialize Process object
            this.proxyConfigLocalSystem = new Process();
            // Announce that the service can stop
            this.CanStop = true;
        }

        /// <summary>
        /// Start routine
        /// </summary>
        protected override void OnStart(string[] args)
        {

            try
            {
               

                // Starting with no arguments throws here. The catch below logs that and stops.
                log.DebugFormat("start Service {0}", args[0]);


                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().Location);
                // The builder's path is escaped, so unescaping turns %20 back into spaces before
                // the path is used.
                string sExecPath = Uri.UnescapeDataString(uri.Path);
                string sBaseDir = Path.GetDirectoryName(Path.GetFullPath(sExecPath));
                string[] sExecArgs = new string[args.Length];
                int index = 0;
                // Arguments after the first move down one place. For example,
                // {"tool.exe","-a","b"} puts "-a" and "b" at the front of sExecArgs.
                for (int i = 1; i < args.Length; i++)
                {
                    sExecArgs[index] = args[i];
                    index++;
                }
                // The service's own file name in its path is replaced by args[0]. With the service
                // in C:\svc, "sub\tool.exe" gives C:\svc\sub\tool.exe. GetFullPath then resolves
                // any ".." segments before the check.
                sExecPath = sExecPath.Replace(Assembly.GetExecutingAssembly().ManifestModule.Name, args[0]);
                sExecPath = Path.GetFullPath(sExecPath);
                if (!IsInsideFolder(sBaseDir, sExecPath))
                {
                    throw new ArgumentException("Program is not located in the service folder: " + args[0]);
                }

                log.DebugFormat("Execution path: {0}", sExecPath);

                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = sExecPath,
                    Arguments = string.Join(" ", sExecArgs),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    
                };
                log.Debug("program will start");
                proxyConfigLocalSystem = Process.Start(startInfo);

                log.Debug("program running");

                
                log.Debug("program will read a text");
                string strOutput = string.Empty;
                // ReadToEnd blocks OnStart until the child closes its output, so the service start
                // does not finish before that. The text that is read is discarded.
                using (StreamReader sOutput = proxyConfigLocalSystem.StandardOutput)
                {
                    log.Debug("program read");
                    sOutput.ReadToEnd();
                    log.Debug("program read over");
                }

                // Close releases the Process object's resources without ending the child.
                proxyConfigLocalSystem.Close();
                log.Debug("program closed");
            }
            catch (Exception e)
            {
                log.Error("error" + e.Message);
                this.OnStop();

            }

        }

        /// <summary>
        /// Stop routine
        /// </summary>
        protected override void OnStop()
        {
            
            int i = 0;
            log.Debug("service on Stop" + i++);

        }

        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            // A trailing separator is added so that C:\svc does not match C:\svc2\x.exe. The
            // comparison ignores case, as Windows paths do. The length test rejects a path equal
            // to the folder itself.
            string root = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && fullPath.Length > root.Length;
        }

        protected override void Dispose(bool disposing)
        {

        }

    }
}
