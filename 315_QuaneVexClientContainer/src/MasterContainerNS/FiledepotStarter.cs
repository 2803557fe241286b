using System;
using System.Diagnostics;

namespace QuaneVex.Client.Container.MasterContainerNS
{
    /// <summary>
    /// Starts the file depot program as a child process and reports its pid (0 when it could not
    /// be started) and how it was started.
    /// </summary>
    public class FiledepotStarter
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FiledepotStarter));

        public int start(string filepath, string args, string workingDirectory, EventHandler exited, out string startType)
        {
            startType = "process";
            try
            {
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo(filepath, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = workingDirectory },
                    EnableRaisingEvents = true
                };
                process.Exited += exited;
                process.Start();
                return process.Id;
            }
            catch (Exception e)
            {
                log4.Error("can not start filedepot " + filepath, e);
                return 0;
            }
        }
    }
}
