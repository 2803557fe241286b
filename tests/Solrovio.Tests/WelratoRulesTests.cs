using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Solrovio.BSTOL;
using Solrovio.WELRATO;
using Solrovio.WELRATO.CommandLine;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Module;
using Solrovio.WELRATO.TransferData.RequestData;
using Xunit;
using Action = Solrovio.WELRATO.TransferData.CommonData.Action;

namespace Solrovio.Tests
{
    /// <summary>
    /// Rules welraTo's jobs rest on. The full parse (ParseCommandLine) builds the default ClientId
    /// from WMI, which Mono lacks, so the parse steps that do not need it are run here: help, the
    /// scope worked out from the input files, and the input-file checks of the validator.
    /// </summary>
    public class WelratoRulesTests
    {
        [Fact]
        public void HelpWinsOverEveryOtherArgument()
        {
            var result = CommandLineParser.ParseCommandLineInternal(new[] { "-c", "Bogus", "--help" });
            Assert.True(result.HelpCalled);
            Assert.Null(result.ApplicationArguments);
        }

        [Theory]
        [InlineData(ApplicationArguments.RunMode.Scan, "p.json", null, null, ApplicationArguments.RunScope.Patch)]
        [InlineData(ApplicationArguments.RunMode.Scan, "p.json", "s.scan", null, ApplicationArguments.RunScope.PatchAndSoftware)]
        [InlineData(ApplicationArguments.RunMode.Install, null, null, "i.inst", ApplicationArguments.RunScope.Software)]
        [InlineData(ApplicationArguments.RunMode.ClearDownloads, "p.json", null, null, ApplicationArguments.RunScope.Software)]
        public void ScopeComesFromTheInputFilesGiven(ApplicationArguments.RunMode command, string patchFile, string scanFile, string installFile, ApplicationArguments.RunScope expected)
        {
            var arguments = new ApplicationArguments { Command = command, PatchActionFile = patchFile, SoftwareScanFile = scanFile, SoftwareInstallFile = installFile };
            typeof(CommandLineParser).GetMethod("DetermineRunScope", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments });
            Assert.Equal(expected, arguments.Scope);
        }

        [Fact]
        public void MissingPatchFileEndsWithMissingInputFileAndEmptyOneWithInvalidInputFile()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welrato-tests-" + Guid.NewGuid())).FullName;
            var empty = Path.Combine(dir, "empty.json");
            File.WriteAllText(empty, "");
            var validator = new CommandLineValidator(new SystemCallsProxy());
            var arguments = new ApplicationArguments { Command = ApplicationArguments.RunMode.Scan, Scope = ApplicationArguments.RunScope.Patch };

            arguments.PatchActionFile = Path.Combine(dir, "missing.json");
            Assert.Equal(ExitCode.MissingInputFile, Assert.Throws<TerminationException>(() => validator.ValidateCommandLineParameters(arguments)).ExitCode);
            arguments.PatchActionFile = empty;
            Assert.Equal(ExitCode.InvalidInputFile, Assert.Throws<TerminationException>(() => validator.ValidateCommandLineParameters(arguments)).ExitCode);
            Assert.Equal(3, (int)ExitCode.InvalidInputFile);
        }

        [Fact]
        public void ActionInThePatchFileMustMatchTheCommand()
        {
            var validator = new CommandLineValidator(new SystemCallsProxy());
            validator.ValidateCommandLineParamAndJsonActionCompliant(Action.Scan, ApplicationArguments.RunMode.Scan);
            var e = Assert.Throws<TerminationException>(() => validator.ValidateCommandLineParamAndJsonActionCompliant(Action.Download, ApplicationArguments.RunMode.Scan));
            Assert.Equal(ExitCode.InvalidInputFile, e.ExitCode);
        }

        [Fact]
        public void DownloadRequestWithoutUpdateIdsFailsValidationWhichMapsToJsonValidationError()
        {
            var file = Path.Combine(Path.GetTempPath(), "welrato-req-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{ \"Action\": \"Download\", \"Query\": \"IsInstalled=0\" }");
            var e = Assert.ThrowsAny<Exception>(() => DataUtil.DeserializeFromFile<PatchRequestData>(file, validateObject: true));
            Assert.Equal(ExitCode.JsonValidationError, ExitCodeEvaluator.DetectSpecialExitCode(e));

            File.WriteAllText(file, "{ \"Action\": \"Scan\", \"Query\": \"IsInstalled=0\" }");
            var scan = DataUtil.DeserializeFromFile<PatchRequestData>(file, validateObject: true);
            Assert.Equal(Action.Scan, scan.Action);
        }

        private class Downloader : InstallModule
        {
            public ExternalProcessResult Get(string url, string target, string checkSum, string depotUrl, string signature) =>
                DownloadFile(url, target, checkSum, depotUrl, "authDownload", signature, TimeSpan.FromDays(14), true);
        }

        [Fact]
        public void FallbackDownloadFromTheOriginalUrlCarriesNoDepotAuthorization()
        {
            // A closed port stands for a depot that is down, so both depot attempts fail and the
            // original URL is tried.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int depotPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var origin = new TcpListener(IPAddress.Loopback, 0);
            origin.Start();
            int originPort = ((IPEndPoint)origin.LocalEndpoint).Port;
            origin.Stop();

            byte[] content = Encoding.UTF8.GetBytes("setup");
            var authorizations = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + originPort + "/");
                listener.Start();
                var server = new Thread(() =>
                {
                    var context = listener.GetContext();
                    authorizations.Add(context.Request.Headers["Authorization"]);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                    context.Response.Close();
                });
                server.Start();

                string target = Path.Combine(Path.GetTempPath(), "welrato-dl-" + Guid.NewGuid(), "setup.exe");
                string checkSum = Convert.ToBase64String(SHA1.Create().ComputeHash(content));
                var result = new Downloader().Get("http://127.0.0.1:" + originPort + "/setup.exe", target, checkSum, "http://127.0.0.1:" + depotPort + "/", "Basic c2VjcmV0");
                server.Join(5000);

                Assert.True(result.Success);
                Assert.Equal(new string[] { null }, authorizations);
            }
        }
    }
}
