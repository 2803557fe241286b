/*
 * Hosts the single Windows service under the service control manager and, if starting it throws,
 * writes the exception message to a report file next to the executable.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;

namespace proxyConfigLocalSystem
{
    static class Program
    {
       

        static void Main(string[] args)
        {

            string serviceFileName = Assembly.GetExecutingAssembly().ManifestModule.Name;
            // The report path swaps the module file name inside the assembly's full path, so
            // C:\svc\app.exe gives C:\svc\ErrorReport.logon in the same folder.
            string errorReportFile = Assembly.GetExecutingAssembly().Location.Replace(serviceFileName, "ErrorReport.logon");
            try
            {
                        
                    ServiceBase[] ServicesToRun;
                        

                        ServicesToRun = new ServiceBase[]
                        {
                            new ProxyConfService()
                        
                        };


                
                    // Run blocks while the service is running and returns once it stops.
                    ServiceBase.Run(ServicesToRun);
                
            }
            catch (Exception e)
            {
                // Only the message text is saved, as ASCII, and it replaces any earlier report.
                File.WriteAllText(errorReportFile, e.Message, Encoding.ASCII);
                FileInfo fi = new FileInfo(errorReportFile);
            }
        }

    }
}
