using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Renci.SshNet;

namespace QuaneVex.Agents.Helpers.SSHWrapper
{
    /// <summary>
    /// SSH session of the agents (FreeNAS, Nagios, Securepoint, Astaro/Sophos UTM, SSH connection
    /// check), on SSH.NET. With useShell an interactive shell is kept open, and runCommand types
    /// a line into it and returns what the shell printed; without it runCommand executes each
    /// command on its own exec channel. runCommand2 always uses an exec channel and also returns
    /// the exit code. The host key is not checked.
    /// </summary>
    public class SSH
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(SSH));

        public const int SSH_DEFAULT_PORT = 22;

        // A shell reply is complete once output has paused this long and ends in a prompt.
        private const int SHELL_QUIET_MS = 300;
        private static readonly Regex PROMPT = new Regex(@"[$#>:%]\s*$");

        private readonly bool useShell;
        private SshClient client;
        private ShellStream shell;

        /// <summary>
        /// Builds the connection; a bad host, port or key file throws here, before any connect.
        /// </summary>
        /// <param name="keyFile">OpenSSH private key, or empty for password authentication; with a
        /// key, a password is tried as its passphrase and then for password authentication</param>
        /// <param name="useShell">keep an interactive shell for runCommand</param>
        /// <param name="keyboardInteractive">also answer keyboard-interactive prompts with the
        /// password (appliances that offer no plain password authentication)</param>
        public SSH(string host, string username, string password, string keyFile, int port, bool useShell,
            bool keyboardInteractive = false)
        {
            this.useShell = useShell;
            List<AuthenticationMethod> methods = new List<AuthenticationMethod>();

            if (!string.IsNullOrEmpty(keyFile))
            {
                PrivateKeyFile key;
                if (string.IsNullOrEmpty(password))
                {
                    key = new PrivateKeyFile(keyFile);
                }
                else
                {
                    try
                    {
                        key = new PrivateKeyFile(keyFile, password);
                    }
                    catch (Exception)
                    {
                        key = new PrivateKeyFile(keyFile);
                    }
                }
                methods.Add(new PrivateKeyAuthenticationMethod(username, key));
            }

            if (!string.IsNullOrEmpty(password) || methods.Count == 0)
            {
                methods.Add(new PasswordAuthenticationMethod(username, password ?? string.Empty));
            }

            if (keyboardInteractive)
            {
                KeyboardInteractiveAuthenticationMethod kbi = new KeyboardInteractiveAuthenticationMethod(username);
                kbi.AuthenticationPrompt += (sender, e) =>
                {
                    foreach (Renci.SshNet.Common.AuthenticationPrompt prompt in e.Prompts)
                    {
                        prompt.Response = password ?? string.Empty;
                    }
                };
                methods.Add(kbi);
            }

            ConnectionInfo info = new ConnectionInfo(host, port, username, methods.ToArray());
            info.Timeout = TimeSpan.FromSeconds(30);
            client = new SshClient(info);
        }

        /// <summary>
        /// Connects and, in shell mode, opens the shell and reads its greeting. Connection and
        /// authentication errors are thrown.
        /// </summary>
        /// <returns>whether the session is connected</returns>
        public bool connect()
        {
            if (!client.IsConnected)
            {
                client.Connect();
            }

            if (useShell && shell == null)
            {
                shell = client.CreateShellStream("vt100", 1000, 1000, 0, 0, 1024 * 1024);
                readShell(5000);
            }
            return client.IsConnected;
        }

        public bool isConnected()
        {
            return client != null && client.IsConnected;
        }

        /// <summary>
        /// Runs one command. In shell mode the command is typed as a line (an empty string sends
        /// just the newline) and the shell's output, echo included, is read until it ends in a
        /// prompt or the timeout passes. Otherwise its standard output (or, when empty, its error
        /// output) is returned.
        /// </summary>
        public string runCommand(string command, int timeout)
        {
            if (useShell)
            {
                if (shell == null)
                {
                    throw new InvalidOperationException("SSH shell is not connected");
                }
                shell.WriteLine(command);
                return readShell(timeout);
            }

            object[] res = runCommand2(command, timeout);
            return (string)res[0];
        }

        /// <summary>
        /// Runs one command on its own channel.
        /// </summary>
        /// <returns>{ output (standard output, or error output when that is empty), exit code }</returns>
        public object[] runCommand2(string command, int timeout)
        {
            using (SshCommand cmd = client.CreateCommand(command))
            {
                cmd.CommandTimeout = TimeSpan.FromMilliseconds(timeout);
                string output = cmd.Execute();
                if (string.IsNullOrEmpty(output))
                {
                    output = cmd.Error ?? string.Empty;
                }
                return new object[] { output, cmd.ExitStatus };
            }
        }

        public void DisconnectAndDispose()
        {
            try
            {
                if (shell != null)
                {
                    shell.Dispose();
                }
                if (client.IsConnected)
                {
                    client.Disconnect();
                }
            }
            catch (Exception ex)
            {
                log4.Debug("SSH disconnect", ex);
            }
            finally
            {
                shell = null;
                client.Dispose();
            }
        }

        private string readShell(int timeout)
        {
            StringBuilder sb = new StringBuilder();
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch quiet = Stopwatch.StartNew();

            while (total.ElapsedMilliseconds < timeout)
            {
                if (shell.DataAvailable)
                {
                    sb.Append(shell.Read());
                    quiet.Restart();
                }
                else if (sb.Length > 0 && quiet.ElapsedMilliseconds >= SHELL_QUIET_MS && PROMPT.IsMatch(sb.ToString()))
                {
                    break;
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            return sb.ToString();
        }
    }
}
