/*
 * Starts a command line on a remote machine through WMI and waits for it to end.
 * ExecuteRemoteProcessWMI connects to the host's ROOT\CIMV2 namespace with impersonation and calls
 * Win32_Process.Create. It stores the new process id in the public ProcessId field, then polls
 * once per second for that id until the process is gone or the time budget runs out. Every
 * failure, the timeout included, is rethrown wrapped in a plain Exception that names the machine
 * and command line and keeps the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace QuaneVex.RemoteInstall.Installer
{
    public class ProcessWMI
    {
        /// <summary>
        /// 0 until a Create call succeeds; afterwards it holds the last started id.
        /// </summary>
        public uint ProcessId;

        public ProcessWMI()
        {
            ProcessId = 0;
        }

        public void ExecuteRemoteProcessWMI(string remoteComputerName, string arguments, int WaitTimeInSeconds)
        {
            string localInstallNoteDomainUser = string.Empty;
            try
            {
                ConnectionOptions options = new System.Management.ConnectionOptions();
                // Impersonate runs the remote calls under the caller's identity, and
                // EnablePrivileges enables the caller's privileges for these calls.
                options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                options.EnablePrivileges = true;

                System.Management.ManagementScope scope =
                    new System.Management.ManagementScope(String.Format(@"\\{0}\ROOT\CIMV2",
                                                        remoteComputerName));
                try
                {
                    scope.Connect();
                }
                catch (Exception managEx)
                {
                    // Wraps the connect failure. The outer catch wraps it again, so callers see
                    // two layers.
                    throw new Exception("Management Connect to remote machine " + remoteComputerName + " as user " +
                        localInstallNoteDomainUser + " failed with the following error " + managEx.Message);
                }

                ObjectGetOptions objectgetOptions = new ObjectGetOptions();
                ManagementPath managementPath = new System.Management.ManagementPath("Win32_Process");

                using (ManagementClass processClass = new System.Management.ManagementClass(scope,
                                                 managementPath, objectgetOptions))
                {
                    using (ManagementBaseObject inParams =
                        processClass.GetMethodParameters("Create"))
                    {
                        inParams["CommandLine"] = arguments;
                        using (ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null))
                        {
                            // A non-zero returnValue from Create means the process did not start;
                            // zero means processId holds the new process.
                            if ((uint)outParams["returnValue"] != 0)
                            {
                                throw new Exception("Error while starting process " + arguments + " creation returned an exit code of " +
                                    outParams["returnValue"] + ". It was launched as " + localInstallNoteDomainUser +
                                    " on " + remoteComputerName);
                            }
                            else
                            {
                                ProcessId = (uint)outParams["processId"];
                            }
                        }
                    }
                }

                // Built once from ProcessId after Create, so each poll looks for that one id.
                SelectQuery processQuery = new SelectQuery("Select * from Win32_Process Where ProcessId = " + ProcessId);
                int WaitTime = 0;
                bool waitMode = true;
                while (waitMode)
                {
                    // Sleeps before each query, so the first check comes a second after start.
                    // With WaitTimeInSeconds 3, the loop queries after 1, 2 and 3 seconds and
                    // throws TimeoutException on the fourth pass before querying; a value of 0
                    // throws on the first pass.
                    Thread.Sleep(1000); // Wait some seconds a least a first
                    WaitTime++;
                    if (WaitTime > WaitTimeInSeconds)
                    {
                        throw new TimeoutException(".Net Framework install took too long");
                    }
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, processQuery))
                    {

                        using (ManagementObjectCollection processList = searcher.Get())
                        {
                            // No row means the process has exited, which ends the wait normally.
                            if (processList.Count == 0)
                            {
                                waitMode = false;
                            }
                            else
                            {
                                foreach (ManagementObject process in processList)
                                {
                                    try
                                    {
                                        // A row with a different command line is treated as the id
                                        // now belonging to another process, so the wait ends. A
                                        // missing CommandLine makes ToString throw; that is
                                        // ignored and polling goes on.
                                        if (process.Properties["CommandLine"].Value.ToString() != arguments)
                                        {
                                            waitMode = false; // if something other process is running and we only find if via the process ID
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        // ignore and wait until the process stop, thats correct estimate
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // TimeoutException and every other failure arrive here and become a plain
                // Exception, so callers see the timeout only as the inner exception. The message
                // adds the machine, the command line and the stack trace text.
                throw new Exception(string.Format(
                        "Execute process failed Machinename {0}, ProcessName {1}, RunAs {2}, Error is {3}, Stack trace {4}",
                        remoteComputerName, arguments, localInstallNoteDomainUser, ex.Message, ex.StackTrace),
                    ex);
            }
        }
    }
}
