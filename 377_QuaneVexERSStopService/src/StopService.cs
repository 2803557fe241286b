/*
 * Stops one Windows service picked by a short type code on the command line and, if it does not
 * reach Stopped in time, kills its worker processes by name. Main picks the type code, and the
 * constructor maps it to a service name and hands a ServiceController to stopService, which falls
 * back to killProcess on any error. A one-shot timer started first kills every process named
 * StopService after 45 seconds, which caps the run even if a stop or kill hangs.
 */
using log4net;
using log4net.Config;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;

namespace QuaneVex.ERS.StopService
{
    internal class StopService
    {
        /// <summary>
        /// Must exceed WAIT_FOR_SERVICE_STOP plus the 5 second wait per killed process; for example
        /// 30 s + 2 × 5 s = 40 s still ends before the 45 s timer.
        /// </summary>
        private const int WAIT_BEFORE_KILL = 45000;
        private const int WAIT_FOR_SERVICE_STOP = 30000;
        private const string TYPE_CAC = "cc";
        private const string TYPE_MAC = "mac";
        private const string TYPE_ERS = "ers";
        private const string NAME_CAC = "CCService";
        private const string NAME_MAC = "MACService";
        private const string NAME_ERS = "SE3Recovery";
        private const string PROCESS_CAC = "ClientAgentContainerService";
        private const string PROCESS_MAC = "MasterAgentContainerService";
        private const string PROCESS_ERS = "EmergencyRecoveryService";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(StopService));
        private Timer killTimer;

        /// <summary>
        /// The timer is armed before the type code is checked, so it runs even when the code is
        /// unknown and the constructor returns early.
        /// </summary>
        private StopService(string serviceType)
        {
            log4.Debug("begin stop service");
            initKillService();

            string serviceToStop;
            // Comparisons are ordinal and case-sensitive, so "CC" or "Mac" fall into the
            // unknown-type branch.
            if (serviceType.Equals(TYPE_CAC))
            {
                serviceToStop = NAME_CAC;
            }
            else if (serviceType.Equals(TYPE_MAC))
            {
                serviceToStop = NAME_MAC;
            }
            else if (serviceType.Equals(TYPE_ERS))
            {
                serviceToStop = NAME_ERS;
            }
            else
            {
                log4.ErrorFormat("unkown service type {0}", serviceType);
                return;
            }

            try
            {
                log4.InfoFormat("search service {0}", serviceToStop);
                // Errors from reaching the service, for example a name with no installed service,
                // land in the catch below instead of ending the program.
                using (ServiceController sc = new ServiceController(serviceToStop))
                {
                    stopService(sc);
                }
            }
            catch (Exception e)
            {
                log4.Error("have not been able to stop service");
                log4.Error(e);
            }

            log4.InfoFormat("finished stop service {0}", serviceToStop);
        }

        private void initKillService()
        {
            // Due time WAIT_BEFORE_KILL with period Timeout.Infinite makes the callback fire once;
            // the Timer is kept in a field, which keeps a reference to it.
            killTimer = new Timer(delegate (object b) {
                killProcess("StopService");
            }, null, WAIT_BEFORE_KILL, Timeout.Infinite);
        }

        private void stopService(ServiceController ctlr)
        {
            string serviceName = ctlr.ServiceName;

            // A running service with CanStop false also takes the else branch, so its "already
            // stopped" message is not always literal.
            if (ctlr.Status != ServiceControllerStatus.Stopped && ctlr.CanStop)
            {
                log4.InfoFormat("stop service {0}", serviceName);
                try
                {
                    ctlr.Stop();
                    // On timeout WaitForStatus throws, and that exception, like one from Stop,
                    // leads to the kill fallback.
                    ctlr.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(WAIT_FOR_SERVICE_STOP));
                    log4.InfoFormat("stopped service {0}", serviceName);
                }
                catch (Exception ex)
                {
                    log4.ErrorFormat("stop service {0} failed", serviceName);
                    log4.Error(ex);

                    // wenn der Service nicht innerhalb der gesetzten Zeit stoppt, den jeweiligen Prozess beenden
                    log4.WarnFormat("will try to kill processes of service {0}", serviceName);
                    // Maps the service name back to its process name; a name outside these three
                    // kills nothing.
                    if (ctlr.ServiceName.Equals(NAME_MAC))
                    {
                        killProcess(PROCESS_MAC);
                    }
                    else if (ctlr.ServiceName.Equals(NAME_CAC))
                    {
                        killProcess(PROCESS_CAC);
                    }
                    else if (ctlr.ServiceName.Equals(NAME_ERS))
                    {
                        killProcess(PROCESS_ERS);
                    }
                    log4.WarnFormat("service {0} has been killed", serviceName);
                }
            }
            else
            {
                log4.InfoFormat("service {0} can not be stopped. It is already stopped.", serviceName);
            }
        }

        private void killProcess(string processName)
        {
            // Takes the process name without the ".exe" extension and can return several matches,
            // and each one is killed in turn.
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length < 1)
            {
                log4.InfoFormat("no process {0} found", processName);
                return;
            }

            log4.InfoFormat("{0} processes {1} found", processes.Length, processName);
            foreach (var p in processes)
            {
                log4.InfoFormat("kill process {0} {1}", p.Id, processName);
                try
                {
                    p.Kill();
                    // Kill only requests termination, so a bounded wait checks that the process
                    // really exited.
                    if (!p.WaitForExit(5000))
                    {
                        log4.WarnFormat("{0} process kill timeouted; process maybe still running;", processName);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("killing the process failed", e);
                }
                finally
                {
                    try
                    {
                        // Disposal sits in finally so each Process handle is released whether the
                        // kill worked or threw.
                        p.Dispose();
                    }
                    catch
                    {
                        //do nothing
                    }
                }
            }
        }

        static void Main(string[] args)
        {
            // init log4net
            XmlConfigurator.Configure();

            try
            {
                // Zero arguments, or more than one, fall back to the "cc" type.
                if (args.Length == 1)
                {
                    new StopService(args[0]);
                }
                else
                {
                    new StopService(TYPE_CAC);
                }
            }
            catch (Exception e)
            {
                log4.Error("", e);
            }
        }
    }
}
