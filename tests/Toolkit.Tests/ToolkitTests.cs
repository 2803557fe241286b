using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using CommandLine;
using ErrorReportV2;
using ErrorReportV2.Classes;
using QuaneVex.Utilities;
using Xunit;

namespace Toolkit.Tests
{
    public class ToolkitCliTests
    {
        private static Options parse(params string[] args)
        {
            Options parsed = null;
            new Parser(s => s.HelpWriter = null).ParseArguments<Options>(args).WithParsed(o => parsed = o);
            return parsed;
        }

        [Fact]
        public void ProxyCommandCarriesSixSettingsSplitOnCommas()
        {
            Options o = parse("-n", "-c", "proxy", "-s", "CUSTOM,proxy.local,3128,bob,CORP,pw", "-o");
            Assert.True(o.Nogui);
            Assert.Equal("proxy", o.Command);
            Assert.Equal(new[] { "CUSTOM", "proxy.local", "3128", "bob", "CORP", "pw" }, o.Settings.ToArray());
            Assert.True(o.Overwrite);
        }

        [Fact]
        public void NoguiAndCommandAreRequiredAndTheClientsRollbackOptionIsUnknown()
        {
            Assert.Null(parse("-c", "report"));
            // 315 ToolkitTask sends "-c rollback -r <id>"; this toolkit has no -r, so parsing fails.
            Assert.Null(parse("-n", "-c", "rollback", "-r", "5"));
        }
    }

    public class ProxySettingsFileTests : IDisposable
    {
        private readonly string configDir = PathTools.getConfigPath();
        private readonly bool existed;

        public ProxySettingsFileTests()
        {
            existed = Directory.Exists(configDir);
            Directory.CreateDirectory(configDir);
        }

        public void Dispose()
        {
            foreach (string f in new[] { "se3_mac.conf", "se3_cc.conf" })
                File.Delete(Path.Combine(configDir, f));
            if (!existed) Directory.Delete(configDir, true);
        }

        /// <summary>
        /// NoGuiExecutor.SaveProxySettings (and MainWindow's save) write the six proxy keys with
        /// writeProperty(key, value, true) into se3_mac.conf and se3_cc.conf in the config folder;
        /// the client reads them back by the same keys. NoGuiExecutor itself can't be built off
        /// Windows (its ProcessHandler fields look the services up in the SCM), so the same calls
        /// are made here on the same files.
        /// </summary>
        [Fact]
        public void ProxySettingsSavedAsTheToolkitDoesReadBackAndKeepOtherLines()
        {
            File.WriteAllLines(Path.Combine(configDir, "se3_mac.conf"), new[] { "servletUrl=https://config.example/", "proxyType=NO" });
            var settings = new ProxySettings { mode = "CUSTOM", url = "proxy.local", port = "3128", user = "bob", domain = "CORP", password = "pw" };

            foreach (string file in new[] { "se3_mac.conf", "se3_cc.conf" })
            {
                var writer = new PropertyReader(file);
                writer.writeProperty("proxyType", settings.mode, true);
                writer.writeProperty("proxyUrl", settings.url, true);
                writer.writeProperty("proxyPort", settings.port, true);
                writer.writeProperty("proxyDomain", settings.domain, true);
                writer.writeProperty("proxyUser", settings.user, true);
                writer.writeProperty("proxyPassword", settings.password, true);
            }

            foreach (string file in new[] { "se3_mac.conf", "se3_cc.conf" })
            {
                var reader = new PropertyReader(file);
                Assert.Equal("CUSTOM", reader.readProperty("proxyType"));
                Assert.Equal("proxy.local", reader.readProperty("proxyUrl"));
                Assert.Equal("3128", reader.readProperty("proxyPort"));
                Assert.Equal("CORP", reader.readProperty("proxyDomain"));
                Assert.Equal("bob", reader.readProperty("proxyUser"));
                Assert.Equal("pw", reader.readProperty("proxyPassword"));
            }
            Assert.Equal("https://config.example/", new PropertyReader("se3_mac.conf").readProperty("servletUrl"));
            Assert.Single(File.ReadAllLines(Path.Combine(configDir, "se3_mac.conf")), l => l.StartsWith("proxyType="));
        }

        [Fact]
        public void WriteWithoutOverwriteKeepsAValueAndDeleteRemovesIt()
        {
            var reader = new PropertyReader("se3_mac.conf");
            reader.writeProperty("filedepotUpdateDisable", "true", true);
            reader.writeProperty("filedepotUpdateDisable", "false", false);
            Assert.Equal("true", reader.readProperty("filedepotUpdateDisable"));
            reader.deleteProperty("filedepotUpdateDisable");
            Assert.Null(reader.readProperty("filedepotUpdateDisable"));
        }
    }

    public class ProxyConfigCliTests
    {
        private static readonly Assembly cli = Assembly.Load("QuaneVex.ProxyConfig.CLI");
        // The CLI writes its result beside its own executable.
        private static readonly string resultFile = Path.Combine(Path.GetDirectoryName(cli.Location), "proxyResult.txt");

        private static void runCli(params string[] args)
        {
            Type program = cli.GetType("QuaneVex.ProxyConfig.CLI.Program");
            program.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        [Fact]
        public void CustomProxyTestGoesThroughTheProxyAndWritesOneLinePerUrl()
        {
            File.Delete(resultFile);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var requests = new List<string>();
            var proxy = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            string line = reader.ReadLine();
                            lock (requests) requests.Add(line);
                            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                            byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            proxy.Start();
            try
            {
                runCli("--proxyType", "CUSTOM", "--proxyUrl", "127.0.0.1", "--proxyPort", port.ToString());
            }
            finally
            {
                listener.Stop();
            }

            string[] lines = File.ReadAllLines(resultFile);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Url: https://config.monitoring.example/ Status: Forbidden", lines[0]);
            Assert.StartsWith("Url: https://queue.monitoring.example/ Status: Forbidden", lines[1]);
            Assert.StartsWith("Url: https://push.monitoring.example/ Status: Forbidden", lines[2]);
            lock (requests) Assert.Contains("CONNECT config.monitoring.example:443 HTTP/1.1", requests);
        }

        [Fact]
        public void AnUnknownProxyTypeWritesNoResult()
        {
            File.Delete(resultFile);
            runCli("--proxyType", "SOCKS");
            Assert.False(File.Exists(resultFile));
        }
    }

    public class WelratoPathTests : IDisposable
    {
        // The same folder GeneralHelper looks in: the service folder under Program Files (x86).
        private readonly string serviceDir = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "QuaneVex", "service"));
        private readonly bool existed;

        public WelratoPathTests()
        {
            existed = Directory.Exists(Path.GetDirectoryName(serviceDir));
        }

        public void Dispose()
        {
            foreach (string version in new[] { "9.0", "10.0" })
                Directory.Delete(Path.Combine(serviceDir, version), true);
            if (!existed) Directory.Delete(Path.GetDirectoryName(serviceDir), true);
        }

        [Fact]
        public void TheWelratoFolderOfTheHighestVersionIsReturned()
        {
            Directory.CreateDirectory(Path.Combine(serviceDir, "9.0", "welrato"));
            Directory.CreateDirectory(Path.Combine(serviceDir, "10.0", "welrato"));

            Assert.Equal(Path.Combine(serviceDir, "10.0", "welrato"), Path.GetFullPath(ErrorReportV2.Logic.GeneralHelper.getSEWelratoPath()));
        }
    }

    public class UploaderTests
    {
        [Fact]
        public void AnAnswerWithoutTheSuccessSpanFailsTheUpload()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "report");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var share = new Thread(() =>
            {
                try
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        int length = 0;
                        string line;
                        while (!string.IsNullOrEmpty(line = reader.ReadLine()))
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                        reader.ReadBlock(new char[length], 0, length);
                        // The share's page when it refuses the file: a result without the success span.
                        string page = "<html><body><div class=\"dz-preview-result\"><span class=\"text-danger\">File type not allowed</span></div></body></html>";
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n" + page);
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            share.Start();

            var uploader = new ErrorReportV2.Logic.Uploader();
            typeof(ErrorReportV2.Logic.Uploader).GetField("baseURl", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(uploader, new Uri("http://127.0.0.1:" + port + "/"));
            try
            {
                Assert.Throws<Exception>(() => uploader.upload(file));
            }
            finally
            {
                listener.Stop();
                File.Delete(file);
            }
        }
    }
}
