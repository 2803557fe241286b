using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Utilities;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace QuaneVex.Client.Container.RemoteExecution.ExecutionInformation
{
    /// <summary>
    /// Reports whether the remote-support service is installed and, if so, its ID; it never
    /// launches the setup program.
    /// </summary>
    internal class PcVisitCheckInformation : QuaneVex.Interfaces.RemoteExecution.IExecutionInformation
    {
        private const string NAME_EXE = "pcvisit_RemoteHost_15_Setup.exe";
        private const string SERVICE_NAME = "caloa agent service 1.5";
        private readonly static ILog log4 = LogManager.GetLogger(typeof(PcVisitCheckInformation));
        private string tmpPath;
        private QuaneVex.Interfaces.Result.IExecutionResult result;
        private DateTime startedAt;

        public PcVisitCheckInformation()
        {
            log4.Info("using pcvisit check");
            this.tmpPath = System.IO.Path.GetTempPath();
        }

        private bool isInstalled()
        {
            ServiceController sc = null;
            try
            {
                // The service name must match exactly, including case.
                sc = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == SERVICE_NAME);
                if (sc == null)
                {
                    throw new Exception("pcvisit_not_installed");
                }
                log4.Debug("pcvisit is installed");
                return true;
            }
            catch (Exception)
            {
                log4.Debug("pcvisit is currently not installed");
                return false;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                sc = null;
            }
        }

        public int Timeout
        {
            get
            {
                // Ten minutes (600,000 ms).
                return 600000;
            }
        }

        public bool Timedout
        {
            get
            {
                if (this.startedAt == default(DateTime))
                {
                    this.startedAt = DateTime.UtcNow;
                }
                DateTime now = DateTime.UtcNow;

                return this.startedAt.AddMilliseconds(this.Timeout) < now;
            }
        }

        public bool IsService
        {
            get
            {
                return false;
            }
        }

        public bool AdministratorRequired
        {
            get
            {
                return false;
            }
        }

        public bool ValidCredentialsRequired
        {
            get
            {
                return false;
            }
        }

        public string Path
        {
            get
            {
                return this.tmpPath;
            }
        }

        public string Name
        {
            get
            {
                return NAME_EXE;
            }
        }

        public string Args
        {
            get
            {
                return string.Empty;
            }
        }

        public QuaneVex.Interfaces.Result.IExecutionResult Result
        {
            get
            {
                return this.result;
            }
            set
            {
                if (this.result == null)
                {
                    this.result = value;
                }
            }
        }

        public bool HasResult
        {
            get
            {
                if (this.result != null)
                {
                    return true;
                }
                if (this.Timedout)
                {
                    this.result = new Result(false, "timeout");
                    return true;
                }
                return false;
            }
        }

        public bool ExecRequired
        {
            get
            {
                // No process is ever started; exec goes straight to initResult.
                return false;
            }
        }

        public bool WaitForFinish
        {
            get
            {
                return true;
            }
        }

        public bool fullfillRequirements()
        {
            // When the service is not installed this returns false, and startProgram then records
            // requirements_not_fullfilled, which takes priority over the ID result.
            return isInstalled();
        }

        public bool initResult()
        {
            bool installed = isInstalled();
            string supporterId = string.Empty;

            log4.Debug("creating pcvisit installed result");
            if (installed)
            {
                supporterId = OsInformation.Instance.readPcvisitId();
                if (!string.IsNullOrEmpty(supporterId))
                {
                    // allow gateway to connect if needed
                    log4.Debug("wait for supporterId and connect");
                    // The ID is read a second time after a 2 s pause so that a connection being
                    // set up can settle; if the first read was empty, it is read again at once
                    // with no pause.
                    System.Threading.Thread.Sleep(2000);
                }

                supporterId = OsInformation.Instance.readPcvisitId();
            }



            JArray data = new JArray();
            JObject pcvisit = new JObject();

            // supporterId must always be present
            pcvisit.Add("pcvisitId", supporterId);
            data.Add(pcvisit);

            // Assigned directly, bypassing the first-wins setter, so this replaces any earlier
            // result, timeout included; it reports success even when the service is not installed.
            this.result = new Result(true, null, data);

            return installed;
        }

        public bool reset()
        {
            // no requirements
            return true;
        }
    }
}
