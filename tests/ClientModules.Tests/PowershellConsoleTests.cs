using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuaneVex.Powershell.Console;
using QuaneVex.Powershell.Console.Commands;
using QuaneVex.Powershell.Console.Parser;
using Xunit;

namespace ClientModules.Tests
{
    /// <summary>331: a terminal session as the server sees it, through RemotePowershell's two senders.</summary>
    public class PowershellConsoleTests : IDisposable
    {
        private readonly List<string> text = new List<string>();
        private readonly List<(TerminalCommands cmd, string data)> commands = new List<(TerminalCommands, string)>();
        private readonly RemotePowershell shell;
        private readonly string dir = Path.Combine(Path.GetTempPath(), "rps_" + Guid.NewGuid().ToString("N"));

        public PowershellConsoleTests()
        {
            Directory.CreateDirectory(dir);
            shell = new RemotePowershell("USER", null, null, t => text.Add(t), (c, d) => commands.Add((c, d)));
        }

        public void Dispose() => Directory.Delete(dir, true);

        private CommandManager manager() =>
            (CommandManager)typeof(RemotePowershell).GetField("commandManager", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(shell);

        [Fact]
        public void Every_command_is_framed_by_busy_and_ready_and_a_malformed_one_reports_an_error()
        {
            shell.receiveCommand("resize:{\"cols\":100,\"rows\":40}");
            Assert.Equal(new[] { TerminalCommands.BUSY, TerminalCommands.READY }, commands.Select(c => c.cmd).ToArray());
            var raw = (QuaneVex.Powershell.Console.Host.RemoteRawUI)shell.Host.UI.RawUI;
            Assert.Equal(100, raw.Columns);
            Assert.Equal(40, raw.Rows);

            commands.Clear();
            shell.receiveCommand("no colon here");
            Assert.Equal(new[] { TerminalCommands.BUSY, TerminalCommands.COMMAND_ERROR, TerminalCommands.READY }, commands.Select(c => c.cmd).ToArray());

            commands.Clear();
            shell.receiveCommand("unknown_verb:x");
            Assert.Equal(new[] { TerminalCommands.BUSY, TerminalCommands.READY }, commands.Select(c => c.cmd).ToArray());
        }

        [Fact]
        public void File_save_and_download_round_trip_without_credentials()
        {
            manager().initWithoutCredentials();
            var payload = new JObject { ["name"] = "'notes.txt'", ["path"] = dir, ["content"] = Convert.ToBase64String(new byte[] { 1, 2, 3 }) };
            shell.receiveCommand("file.save:" + payload);
            Assert.Contains(commands, c => c.cmd == TerminalCommands.FILE_UPLOAD_COMPLETE);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(dir, "notes.txt")));

            commands.Clear();
            shell.receiveCommand("file_download:download \"" + Path.Combine(dir, "notes.txt") + "\"");
            var sent = commands.Single(c => c.cmd == TerminalCommands.FILE_DOWNLOAD);
            var json = JObject.Parse(sent.data);
            Assert.Equal("notes.txt", (string)json["name"]);
            Assert.Equal("AQID", (string)json["content"]);
        }

        [Fact]
        public void With_credentials_a_file_is_not_written_when_the_logon_is_impossible()
        {
            manager().initWithCredentials(new SimpleImpersonation.UserCredentials("bob", "secret"));
            var payload = new JObject { ["name"] = "x.txt", ["path"] = dir, ["content"] = "AQID" };
            shell.receiveCommand("file_save:" + payload);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return; // a real LogonUser decides there
            Assert.Contains(commands, c => c.cmd == TerminalCommands.FILE_UPLOAD_FAIL);
            Assert.False(File.Exists(Path.Combine(dir, "x.txt")));
        }

        [Fact]
        public void End_closes_the_session_with_a_reason()
        {
            bool exited = false;
            shell.Exited += (s, e) => exited = true;
            shell.receiveCommand("end:{\"reason\":\"window closed\"}");
            Assert.True(exited);
            Assert.Contains(commands, c => c.cmd == TerminalCommands.END && JObject.Parse(c.data)["reason"] != null);
        }

        [Fact]
        public void An_unknown_parser_type_falls_back_to_default()
        {
            shell.ParserManager.CurrentParserType = (ParserType)42;
            Assert.Equal(ParserType.DEFAULT, shell.ParserManager.CurrentParserType);
            shell.ParserManager.CurrentParserType = ParserType.LOGON;
            Assert.Equal(ParserType.LOGON, shell.ParserManager.CurrentParserType);
        }

        [Fact]
        public void Logon_sends_the_user_name_and_masks_the_password()
        {
            shell.ParserManager.CurrentParserType = ParserType.LOGON;
            foreach (var key in new[] { "b", "o", "b", "\r" }) shell.receiveInput(key);
            Assert.Contains(commands, c => c.cmd == TerminalCommands.USERNAME && c.data == "bob");

            text.Clear();
            shell.receiveInput("p");
            shell.receiveInput("w");
            Assert.Equal(new[] { "*", "*" }, text);
        }

        [Fact]
        public void Terminal_opened_without_a_compatible_PowerShell_ends_the_session()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return; // Windows has the PowerShell engine key
            shell.receiveInput("c:terminalopened");
            Assert.Contains(text, t => t.Contains("not supported"));
            Assert.Contains(commands, c => c.cmd == TerminalCommands.END);
            Assert.DoesNotContain(commands, c => c.cmd == TerminalCommands.START);
        }

        [Theory]
        [InlineData(ParserType.PROMPT)]
        [InlineData(ParserType.SECURE_PROMPT)]
        public void Enter_in_one_session_does_not_answer_the_prompt_of_another(ParserType prompt)
        {
            var other = new RemotePowershell("USER", null, null, t => { }, (c, d) => { });
            var asking = System.Threading.Tasks.Task.Run(() => prompt == ParserType.PROMPT ? other.Host.UI.ReadLine()
                : new System.Net.NetworkCredential("", other.Host.UI.ReadLineAsSecureString()).Password);
            while (other.ParserManager.CurrentParserType != prompt) System.Threading.Thread.Sleep(10);

            shell.ParserManager.CurrentParserType = prompt;
            shell.receiveInput("\r");
            Assert.False(asking.Wait(500));

            foreach (var key in new[] { "o", "k", "\r" }) other.receiveInput(key);
            Assert.True(asking.Wait(5000));
            Assert.Equal("ok", asking.Result);
        }
    }
}
