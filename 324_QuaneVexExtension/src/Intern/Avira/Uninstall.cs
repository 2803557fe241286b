using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using QuaneVex.Extension.Command;
using QuaneVex.Extension.Handler.Avira.WMI;
using QuaneVex.Extension.Notifications;
using QuaneVex.Extension.WinApiProcess;

namespace QuaneVex.Extension.Intern.Avira
{
    /// <summary>
    /// Removes Avira with the uninstall command that Windows lists for the installed product (the
    /// entry whose DisplayName is the product name), quiet where one is given.
    /// </summary>
    class Uninstall : ICommand
    {
        static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public event EventHandler<Notification> Notification;
        public CommandState State { get; set; }

        public bool Execute()
        {
            try
            {
                string product = Product_Info.GetProductInfo().Product_Name;
                string command = null;
                foreach (string uninstallKey in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                    {
                        foreach (string name in key?.GetSubKeyNames() ?? new string[0])
                        {
                            using (RegistryKey entry = key.OpenSubKey(name))
                            {
                                if (product != null && product == entry.GetValue("DisplayName") as string)
                                {
                                    command = (entry.GetValue("QuietUninstallString") ?? entry.GetValue("UninstallString")) as string;
                                }
                            }
                        }
                    }
                }
                if (command == null)
                {
                    throw new FileNotFoundException("No uninstall entry found for " + product);
                }

                logger.Info("Starting avira uninstallation: " + command);
                var process = WrappedProcess.StartDetached(command, null);
                process.WaitForExit((uint)TimeSpan.FromMinutes(90).TotalMilliseconds);
                if (!process.HasExited())
                {
                    process.Kill();
                }
                Notification?.Invoke(this, new TextNotification(string.Format("{1}: Avira uninstallation has ended with exit code {0}.", process.ExitCode, process.ExitCode == 0 ? "OK" : "Error")));
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                logger.Error("Avira uninstallation failed with exception", ex);
                Notification?.Invoke(this, new TextNotification(string.Format("Error: Avira uninstallation failed with {0}: {1}", ex.GetType().Name, ex.Message)));
                return false;
            }
        }
    }
}
