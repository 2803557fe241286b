using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using QuaneVex.Powershell.Console.Parser;

namespace QuaneVex.Powershell.Console.Host
{
    /// <summary>
    /// The PowerShell host of a remote terminal session: what commands write goes to the
    /// channel, and what they read (Read-Host, credential and choice prompts) is typed in the
    /// browser, read through the PROMPT and SECURE_PROMPT parsers.
    /// </summary>
    internal class RemoteHost : PSHost
    {
        private readonly Guid id = Guid.NewGuid();
        private readonly RemoteHostUI ui;

        internal RemoteHost(RemotePowershell shell)
        {
            ui = new RemoteHostUI(shell);
        }

        public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
        public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;
        public override Guid InstanceId => id;
        public override string Name => "QuaneVexRemotePowershell";
        public override PSHostUserInterface UI => ui;
        public override Version Version => typeof(RemoteHost).Assembly.GetName().Version;

        public override void EnterNestedPrompt() => throw new NotSupportedException("Nested prompts are not supported by the remote terminal.");
        public override void ExitNestedPrompt() => throw new NotSupportedException("Nested prompts are not supported by the remote terminal.");
        public override void NotifyBeginApplication() { }
        public override void NotifyEndApplication() { }
        public override void SetShouldExit(int exitCode) { }
    }

    internal class RemoteHostUI : PSHostUserInterface
    {
        private readonly RemotePowershell shell;
        private readonly RemoteRawUI raw = new RemoteRawUI();

        internal RemoteHostUI(RemotePowershell shell)
        {
            this.shell = shell;
        }

        public override PSHostRawUserInterface RawUI => raw;

        /// <summary>The terminal wants CR LF; PowerShell writes LF.</summary>
        private static string crlf(string text) => (text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n");

        public override void Write(string value) => shell.sendText(crlf(value));
        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value) => shell.sendText(crlf(value));
        public override void WriteLine(string value) => shell.sendText(crlf(value) + "\r\n");
        public override void WriteErrorLine(string value) => shell.sendCommand(TerminalCommands.ERROR_RECORD, value);
        public override void WriteDebugLine(string message) => WriteLine("DEBUG: " + message);
        public override void WriteVerboseLine(string message) => WriteLine("VERBOSE: " + message);
        public override void WriteWarningLine(string message) => WriteLine("WARNING: " + message);
        public override void WriteProgress(long sourceId, ProgressRecord record) { }

        /// <summary>Reads one visible line through the PROMPT parser, then gives input back to the parser that was active.</summary>
        public override string ReadLine()
        {
            var manager = shell.ParserManager;
            ParserType before = manager.CurrentParserType;
            manager.CurrentParserType = ParserType.PROMPT;
            try
            {
                return ((PromptParser)manager.CurrentParser).waitForAnswer();
            }
            finally
            {
                manager.CurrentParserType = before;
            }
        }

        public override SecureString ReadLineAsSecureString()
        {
            var manager = shell.ParserManager;
            ParserType before = manager.CurrentParserType;
            manager.CurrentParserType = ParserType.SECURE_PROMPT;
            try
            {
                shell.sendCommand(TerminalCommands.READY);
                var answer = ((SecurePromptParser)manager.CurrentParser).waitForAnswer();
                shell.sendCommand(TerminalCommands.BUSY);
                return answer;
            }
            finally
            {
                manager.CurrentParserType = before;
            }
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            if (!string.IsNullOrEmpty(caption)) WriteLine(caption);
            if (!string.IsNullOrEmpty(message)) WriteLine(message);
            var answers = new Dictionary<string, PSObject>();
            foreach (var field in descriptions)
            {
                Write(field.Name + ": ");
                bool secure = field.ParameterTypeFullName == typeof(SecureString).FullName;
                answers[field.Name] = secure ? new PSObject(ReadLineAsSecureString()) : new PSObject(ReadLine());
            }
            return answers;
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            if (!string.IsNullOrEmpty(caption)) WriteLine(caption);
            if (!string.IsNullOrEmpty(message)) WriteLine(message);
            for (int i = 0; i < choices.Count; i++)
            {
                WriteLine(string.Format("[{0}] {1}{2}", i, choices[i].Label.Replace("&", ""), i == defaultChoice ? " (default)" : ""));
            }
            while (true)
            {
                Write("Choice: ");
                string answer = (ReadLine() ?? string.Empty).Trim();
                if (answer.Length == 0 && defaultChoice >= 0) return defaultChoice;
                if (int.TryParse(answer, out int n) && n >= 0 && n < choices.Count) return n;
                for (int i = 0; i < choices.Count; i++)
                {
                    string label = choices[i].Label;
                    int amp = label.IndexOf('&');
                    if (amp >= 0 && amp + 1 < label.Length && string.Equals(label.Substring(amp + 1, 1), answer, StringComparison.OrdinalIgnoreCase)) return i;
                    if (string.Equals(label.Replace("&", ""), answer, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            return PromptForCredential(caption, message, userName, targetName, PSCredentialTypes.Default, PSCredentialUIOptions.Default);
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName, PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            if (!string.IsNullOrEmpty(caption)) WriteLine(caption);
            if (!string.IsNullOrEmpty(message)) WriteLine(message);
            if (string.IsNullOrEmpty(userName))
            {
                Write("User: ");
                userName = ReadLine();
            }
            Write("Password for " + userName + ": ");
            return new PSCredential(userName, ReadLineAsSecureString());
        }
    }

    /// <summary>Window and buffer size follow the browser terminal (resize command); there is no local console.</summary>
    internal class RemoteRawUI : PSHostRawUserInterface
    {
        private Size size = new Size(120, 30);

        /// <summary>The terminal's size in characters as last reported (kept apart from Size, whose members only the real engine implements).</summary>
        internal int Columns { get; private set; } = 120;
        internal int Rows { get; private set; } = 30;

        internal void resize(int cols, int rows)
        {
            if (cols > 0 && rows > 0)
            {
                Columns = cols;
                Rows = rows;
                size = new Size(cols, rows);
            }
        }

        public override ConsoleColor BackgroundColor { get; set; } = ConsoleColor.Black;
        public override ConsoleColor ForegroundColor { get; set; } = ConsoleColor.Gray;
        public override Size BufferSize { get => new Size(size.Width, 9999); set => size = new Size(value.Width, size.Height); }
        public override Coordinates CursorPosition { get; set; }
        public override int CursorSize { get; set; } = 25;
        public override bool KeyAvailable => false;
        public override Size MaxPhysicalWindowSize => size;
        public override Size MaxWindowSize => size;
        public override Coordinates WindowPosition { get; set; }
        public override Size WindowSize { get => size; set => size = value; }
        public override string WindowTitle { get; set; } = "QuaneVex Remote PowerShell";

        public override void FlushInputBuffer() { }
        public override BufferCell[,] GetBufferContents(Rectangle rectangle) => throw new NotSupportedException("The remote terminal has no readable screen buffer.");
        public override KeyInfo ReadKey(ReadKeyOptions options) => throw new NotSupportedException("Single key reads are not supported by the remote terminal.");
        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill) { }
        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents) { }
        public override void SetBufferContents(Rectangle rectangle, BufferCell fill) { }
    }
}
