using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.Threading;

namespace QuaneVex.RemoteInstall.Installer
{
    /// <summary>
    /// Runs msiexec, wmic and sc on the target through a one-off scheduled task named
    /// "QuaneVex Installer" that runs as SYSTEM.
    /// </summary>
    class RemoteTaskInstallerStrategy : InstallerStrategy
    {
        public RemoteTaskInstallerStrategy(Installer context) : base(context) { }

        public override Result installFramework()
        {
            return Result.False;
        }

        public override Result installVendor()
        {
            ExecAction[] actions = {
                new ExecAction("msiexec", "-q -i c:\\" + installer.jobId + "_vendor.msi", null),
            };

            runTask(actions);

            return lastRunSucceeded() ? Result.True : Result.False;
        }

        public override Result installCore()
        {
            ExecAction[] actions = {
                new ExecAction("msiexec", "-q -i c:\\" + installer.jobId + "_quanevex.msi", null),
            };

            runTask(actions);

            return lastRunSucceeded() ? Result.True : Result.False;
        }

        public override Result uninstall()
        {
            ExecAction[] actions = {
                new ExecAction("wmic", "product where \"name='Vendor.QuaneVex'\" call uninstall /nointeractive", null),
                new ExecAction("wmic", "product where \"name='QuaneVex'\" call uninstall /nointeractive", null)
            };

            runTask(actions);

            return Result.True;
        }

        public override Result enableService(string serviceName)
        {
            ExecAction[] actions = {
                new ExecAction("sc", "config ccservice start=auto", null),
                new ExecAction("sc", "config SE3Recovery start=auto", null)
            };

            runTask(actions);
            return Result.True;
        }

        public override Result startService(string serviceName)
        {
            ExecAction[] actions = {
                new ExecAction("sc", "start ccservice", null),
                new ExecAction("sc", "start SE3Recovery", null)
            };

            runTask(actions);
            return Result.True;
        }

        /// <summary>
        /// The shared task is removed only here, so every earlier step reuses and overwrites the
        /// same task definition.
        /// </summary>
        public override Result cleanUp()
        {
            using (TaskService ts = new TaskService(installer.host, null, null, (string)null, false))
            {
                ts.RootFolder.DeleteTask("QuaneVex Installer", false);
            }
            return Result.True;
        }

        private bool lastRunSucceeded()
        {
            using (TaskService ts = new TaskService(installer.host, null, null, (string)null, false))
            {
                Task task = ts.GetTask("QuaneVex Installer");
                // msiexec returns 1641 and 3010 when the install succeeded and a restart is due.
                return task != null && (task.LastTaskResult == 0 || task.LastTaskResult == 1641 || task.LastTaskResult == 3010);
            }
        }

        /// <summary>
        /// Registers the actions as the task, starts it at once and waits while it reports Running.
        /// </summary>
        private void runTask(ExecAction[] actions)
        {
            using (TaskService ts = new TaskService(installer.host, null, null, (string)null, false))
            {
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = "QuaneVex Installer";
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.Priority = ProcessPriorityClass.High;
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // A TimeTrigger is attached so the task has a trigger; the task is then started
                // explicitly with Run.
                TimeTrigger tt = new TimeTrigger();
                td.Triggers.Add(tt);

                foreach (ExecAction action in actions)
                {
                    td.Actions.Add(action);
                }

                // CreateOrUpdate replaces the definition from the previous step under the same
                // name.
                ts.RootFolder.RegisterTaskDefinition(@"QuaneVex Installer", td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount, null);

                RunningTask rt = ts.RootFolder.Tasks["QuaneVex Installer"].Run();

                int i = 0;
                TaskState state = TaskState.Unknown;
                // The loop polls at least 5 times, about 2.5 seconds, so a task that has not yet
                // reached Running is not taken as finished. After that it continues only while the
                // state is Running.
                while (state == TaskState.Running || i < 5)
                {
                    try
                    {
                        state = rt.State;
                    }
                    catch (Exception)
                    {

                    }

                    Thread.Sleep(500);

                    try
                    {
                        rt.Refresh();
                    }
                    catch (Exception)
                    {

                    }

                    i++;
                }
            }
        }
    }
}
