using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security;
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Powershell.Console.Commands;
using QuaneVex.Powershell.Console.Host;
using QuaneVex.Powershell.Console.Parser;

namespace QuaneVex.Powershell.Console
{
    /// <summary>
    /// One remote PowerShell terminal session: the host class the parsers and commands are
    /// written against (it is their ICommunicatonChannel and IPowershellExecutor).
    ///
    /// The connection to the server is the caller's: it hands over two senders (terminal text,
    /// terminal commands) and feeds what arrives into receiveInput (keystrokes and pasted text)
    /// and receiveCommand ("verb:payload" control messages). A session starts when the terminal
    /// reports "c:terminalopened" (PRE_CONNECT parser), logs on in the given context
    /// ("SYSTEM": local system, "ENTRAID": app registration, any other: a typed or given local
    /// account through WinRM), then runs each entered line in its runspace.
    /// </summary>
    public class RemotePowershell : ICommunicatonChannel, IPowershellExecutor
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RemotePowershell));
        private static readonly Uri LOCAL_WSMAN = new Uri("http://localhost:5985/wsman");
        private const string SHELL_URI = "http://schemas.microsoft.com/powershell/Microsoft.PowerShell";

        private readonly Action<string> textSender;
        private readonly Action<TerminalCommands, string> commandSender;
        private readonly RemoteHost host;
        private readonly CommandManager commandManager;
        private readonly object runLock = new object();

        private Runspace runspace;
        private PowerShell running;
        private string currentPath = string.Empty;

        /// <param name="context">"SYSTEM", "ENTRAID" or another context (log on with a local account)</param>
        /// <param name="username">account to log on directly, or null to ask for it</param>
        /// <param name="password">its password, or null</param>
        /// <param name="sendText">sends terminal text to the server</param>
        /// <param name="sendCommand">sends a terminal command with its payload (null for none) to the server</param>
        public RemotePowershell(string context, string username, SecureString password, Action<string> sendText, Action<TerminalCommands, string> sendCommand)
        {
            Context = context ?? string.Empty;
            this.username = username;
            this.password = password;
            textSender = sendText ?? throw new ArgumentNullException(nameof(sendText));
            commandSender = sendCommand ?? throw new ArgumentNullException(nameof(sendCommand));
            host = new RemoteHost(this);
            commandManager = new CommandManager(this);
            ParserManager = new ParserManager(this, commandManager);
            ParserManager.CurrentParserType = ParserType.PRE_CONNECT;
        }

        /// <summary>Raised once the session is over (END sent); the caller closes its connection.</summary>
        public event EventHandler Exited;

        public string Context { get; }
        internal string username;
        internal SecureString password;

        public PSHost Host => host;
        public ParserManager ParserManager { get; }
        public bool IsOpen => runspace != null;

        #region input from the server

        /// <summary>Keystrokes or pasted text for the active parser.</summary>
        public void receiveInput(string message)
        {
            ParserManager.parse(message);
        }

        /// <summary>A control message "verb:payload" (file_save, file_edit, file_download, end, resize, switch_user).</summary>
        public void receiveCommand(string message)
        {
            commandManager.handle(message);
        }

        #endregion

        #region ICommunicatonChannel

        public void sendText(string text) => textSender(text ?? string.Empty);

        public void sendText(string text, params object[] args) => sendText(args == null || args.Length == 0 ? text : string.Format(text, args));

        public void sendTextLine(string text) => sendText((text ?? string.Empty) + "\r\n");

        public void sendTextLine(string text, params object[] args) => sendText((args == null || args.Length == 0 ? text : string.Format(text, args)) + "\r\n");

        public void sendNewLine() => sendText("\r\n");

        public void sendCommand(TerminalCommands command) => commandSender(command, null);

        public void sendCommand(TerminalCommands command, string extraData) => commandSender(command, extraData);

        public void showPrompt()
        {
            LastPrompt = "PS " + CurrentPath + "> ";
            sendText(LastPrompt);
        }

        public int LastPromptLength => LastPrompt?.Length ?? 0;

        public string LastPrompt { get; private set; } = string.Empty;

        #endregion

        #region IPowershellExecutor

        public string CurrentPath => currentPath;

        /// <summary>Runspace of the service account (context SYSTEM); file commands run unimpersonated.</summary>
        public void createRunspace()
        {
            openRunspace(RunspaceFactory.CreateRunspace(host));
            commandManager.initWithoutCredentials();
        }

        /// <summary>
        /// Runspace of the given account: a WinRM session to this machine with its credentials
        /// (why PRE_CONNECT asks for the WinRM service); file commands impersonate the same account.
        /// Throws when the logon fails.
        /// </summary>
        public void createRunspace(string username, SecureString password)
        {
            var connection = new WSManConnectionInfo(LOCAL_WSMAN, SHELL_URI, new PSCredential(username, password ?? new SecureString()));
            openRunspace(RunspaceFactory.CreateRunspace(host, connection));
            commandManager.initWithCredentials(new SimpleImpersonation.UserCredentials(username, plain(password)));
        }

        /// <summary>
        /// Local runspace signed in to Microsoft Graph with the app registration's client secret;
        /// the sign-in failing throws, which the Entra ID logon parser counts as a failed try.
        /// </summary>
        public void createRunspaceWithEntraId(string clientId, string tenantId, string clientSecret)
        {
            openRunspace(RunspaceFactory.CreateRunspace(host));
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = runspace;
                ps.AddScript("param($c, $t, $s) $cred = New-Object System.Management.Automation.PSCredential($c, (ConvertTo-SecureString $s -AsPlainText -Force)); Connect-MgGraph -TenantId $t -ClientSecretCredential $cred -NoWelcome -ErrorAction Stop")
                  .AddArgument(clientId).AddArgument(tenantId).AddArgument(clientSecret);
                ps.Invoke();
                if (ps.HadErrors)
                {
                    string reason = ps.Streams.Error.Count > 0 ? ps.Streams.Error[0].ToString() : "Entra ID sign-in failed";
                    closeRunspace();
                    throw new InvalidOperationException(reason);
                }
            }
            commandManager.initWithoutCredentials();
        }

        private void openRunspace(Runspace created)
        {
            closeRunspace();
            try
            {
                created.Open();
            }
            catch
            {
                created.Dispose();
                throw;
            }
            runspace = created;
            refreshPath();
        }

        /// <summary>
        /// Runs one line through Out-Default, so output reaches the terminal as the console would
        /// show it. "Switch-User" ends the runspace and starts the logon again; an empty line
        /// (what Ctrl+C sends) stops the command still running.
        /// </summary>
        public void executeCommand(string cmd, object input)
        {
            if (cmd == "Switch-User")
            {
                switchUser();
                return;
            }
            if (string.IsNullOrWhiteSpace(cmd))
            {
                running?.Stop();
                return;
            }
            if (runspace == null)
            {
                sendCommand(TerminalCommands.ERROR_RECORD, "No PowerShell session is open.");
                return;
            }

            lock (runLock)
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript(cmd);
                    ps.Commands.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);
                    ps.AddCommand("Out-Default");
                    running = ps;
                    try
                    {
                        if (input != null) ps.Invoke(new[] { input });
                        else ps.Invoke();
                    }
                    catch (RuntimeException e)
                    {
                        sendCommand(TerminalCommands.ERROR_RECORD, e.ErrorRecord?.ToString() ?? e.Message);
                    }
                    catch (Exception e)
                    {
                        sendCommand(TerminalCommands.ERROR_RECORD, e.Message);
                    }
                    finally
                    {
                        running = null;
                    }
                }
                refreshPath();
            }
        }

        private void refreshPath()
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    ps.AddScript("$PWD.ProviderPath");
                    var result = ps.Invoke();
                    if (result.Count > 0 && result[0] != null) currentPath = result[0].ToString();
                }
            }
            catch (Exception e)
            {
                log4.Debug("Could not read the current path", e);
            }
        }

        public CommandCompletion tabCompletion(string input, int cursorPos)
        {
            if (runspace == null) return null;
            lock (runLock)
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Runspace = runspace;
                    return CommandCompletion.CompleteInput(input, cursorPos, null, ps);
                }
            }
        }

        /// <summary>Ends the session: closes the runspace, tells the server (END with a reason) and raises Exited.</summary>
        public void exit()
        {
            closeRunspace();
            var reason = new JObject { ["reason"] = "Session closed" };
            sendCommand(TerminalCommands.END, reason.ToString());
            Exited?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        /// <summary>Closes the runspace for a user change; the terminal stays connected for the next logon.</summary>
        internal void exitForUserChange()
        {
            closeRunspace();
            username = null;
            password = null;
        }

        private void switchUser()
        {
            exitForUserChange();
            ParserManager.ClearCachedParsers();
            ParserManager.CurrentParserType = ParserType.PRE_CONNECT;
            ((PreConnectParser)ParserManager.CurrentParser).parse("Switch-User");
        }

        private void closeRunspace()
        {
            var r = runspace;
            runspace = null;
            currentPath = string.Empty;
            if (r == null) return;
            try
            {
                running?.Stop();
                r.Close();
                r.Dispose();
            }
            catch (Exception e)
            {
                log4.Debug("Closing the runspace", e);
            }
        }

        /// <summary>The terminal's new size in characters.</summary>
        internal void resize(int cols, int rows)
        {
            ((RemoteRawUI)host.UI.RawUI).resize(cols, rows);
        }

        /// <summary>"dsregcmd /status" reports AzureAdJoined : YES.</summary>
        internal bool isEntraIdJoined()
        {
            try
            {
                var info = new ProcessStartInfo("dsregcmd", "/status") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var p = Process.Start(info))
                {
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    foreach (var line in output.Split('\n'))
                    {
                        var parts = line.Split(':');
                        if (parts.Length == 2 && parts[0].Trim() == "AzureAdJoined") return parts[1].Trim().Equals("YES", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("dsregcmd failed", e);
            }
            return false;
        }

        private static string plain(SecureString secure)
        {
            if (secure == null) return string.Empty;
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
