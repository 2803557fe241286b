/*
 * Handles the first events from a newly opened terminal. It checks for a usable PowerShell and,
 * outside the ENTRAID context, a running WinRM service, then switches the shared ParserManager to
 * the matching logon parser. A terminal-opened event leads to Entra ID logon, to a direct login
 * with credentials held by the shell, to a system user login, or to an interactive prompt,
 * depending on the shell's context and stored credentials. A Switch-User message goes straight to
 * the interactive logon prompt. A failed check prints a message and tells the shell to exit.
 */
using log4net;
using QuaneVex.Powershell.Console.Properties;
using System;
using System.Management.Automation;

namespace QuaneVex.Powershell.Console.Parser
{
    /// <summary>
    /// PreConnect parser is used when terminal gets opened
    /// </summary>
    internal class PreConnectParser : BaseParserModule
    {
        private RemotePowershell shell;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(PreConnectParser));

        public PreConnectParser(RemotePowershell shell) : base(shell, shell)
        {
            this.shell = shell;
        }
        public override void parse(string message)
        {
            // The compatibility check runs for every message; when it fails, it has already asked
            // the shell to exit.
            if (!isCompatible())
            {
                return;
            }

            // Each accepted message first sends the connected text, the START command with this
            // assembly's version, and a new line.
            channel.sendTextLine(Resources.CONNECTED);
            channel.sendCommand(TerminalCommands.START, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            channel.sendNewLine();      //Firefox needs newline, doesn't work otherwise

            if (message == "Switch-User")
            {
                log4.Info("Change user command received.");
                shell.ParserManager.CurrentParserType = ParserType.LOGON;
                ((LogonParser)shell.ParserManager.CurrentParser).askForLogin();
            }
            else if (message.ToLower() == "c:terminalopened")
            {
                log4.Info("Terminal opened event reveived.");
                // The ENTRAID context requires an Entra ID joined machine before its credential
                // prompts are shown.
                if (shell.Context == "ENTRAID")
                {
                    if (!shell.isEntraIdJoined())
                    {
                        log4.Error("Machine is not Entra ID joined. Cannot use ENTRAID context.");
                        shell.sendTextLine(Resources.ENTRAID_NOT_JOINED);
                        shell.exit();
                        return;
                    }

                    // For Entra ID we need client_secret, client_id and tenant_id
                    shell.ParserManager.CurrentParserType = ParserType.ENTRAID_LOGON;
                    ((EntraIdLogonParser)shell.ParserManager.CurrentParser).askForCredentials();
                    return;
                }
                else
                {
                    shell.ParserManager.CurrentParserType = ParserType.LOGON;
                    var logonParser = (LogonParser)shell.ParserManager.CurrentParser;
                    // Stored credentials take priority over the SYSTEM context; without either,
                    // the user is prompted.
                    if (!string.IsNullOrEmpty(shell.username) && this.shell.password != null)
                    {
                        log4.InfoFormat("Using provided credentials for user: {0}", shell.username);
                        logonParser.parseDirectLogin(shell.username, this.shell.password);
                    }
                    else if (shell.Context == "SYSTEM")
                    {
                        logonParser.processNoUserLogin();
                    }
                    else
                    {
                        logonParser.askForLogin();
                    }
                }
            }
            else
            {
                log4.ErrorFormat("Unknown event recveived: {0}", message);
            }
        }

        private bool isCompatible()
        {
            const string REG_PATH = @"SOFTWARE\Microsoft\PowerShell\3\PowerShellEngine";

            bool isCompatible = false;
            bool isOutdated = false;
            string powerShellVersion = "";

            try
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REG_PATH))
                {
                    // If the key is missing, regKey?. makes the whole expression null, the check
                    // is skipped, and isCompatible stays false.
                    var version = regKey?.GetValue("PSCompatibleVersion", "").ToString();
                    if (version != null)
                    {
                        // Matching is by substring. Any compatible value that lacks "5.1" is
                        // flagged as outdated, so "4.0" passes with a warning while "5.1" passes
                        // without one.
                        if (version.Contains("3.0") || version.Contains("4.0") || version.Contains("5.0") || version.Contains("5.1") || version.Contains("6.0"))
                        {
                            isCompatible = true;
                            if (!version.Contains("5.1"))
                            {
                                isOutdated = true;
                            }
                        }
                    }
                    powerShellVersion = regKey?.GetValue("PowerShellVersion", "").ToString();
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not read Powershell Version", e);
                isCompatible = false;
            }

            // When no version string was found, the PowerShell 1 engine key is read; this value is
            // used only in log lines and messages.
            if (String.IsNullOrEmpty(powerShellVersion))
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine"))
                {
                    powerShellVersion = regKey?.GetValue("PowerShellVersion", "").ToString();
                }
            }

            log4.InfoFormat("The installed Powershell is version: {0}", powerShellVersion);

            if (!isCompatible)
            {
                shell.sendTextLine(Resources.POWERSHELL_NOT_COMPATIBLE, powerShellVersion);
                shell.exit();
                return false;
            }

            bool winRMIsAvailable = false;

            // A missing WinRM service throws here and is logged, and winRMIsAvailable then stays
            // false.
            try
            {
                using (System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("WinRM"))
                {
                    winRMIsAvailable = sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
                }
            }
            catch (Exception e)
            {
                log4.Error("Service WinRM does not exist.", e);
            }

            // WinRM is required only outside the ENTRAID context.
            if ((!winRMIsAvailable) && (shell.Context != "ENTRAID"))
            {
                shell.sendTextLine(Resources.WINRM_NOT_AVAILABLE);
                shell.exit();
                return false;
            }

            // An outdated version still continues, after the version and a notice are printed.
            if (isOutdated)
            {
                shell.sendNewLine();
                shell.sendTextLine(Resources.SHELL_VERSION, powerShellVersion);
                shell.sendTextLine(Resources.SHELL_OUTDATED);
                shell.sendNewLine();
            }

            return true;
        }

        private System.Security.SecureString ConvertToSecureString(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException("str");
            }

            var securePwd = new System.Security.SecureString();
            foreach (char c in str)
            {
                securePwd.AppendChar(c);
            }
            securePwd.MakeReadOnly();

            return securePwd;
        }
    }
}
