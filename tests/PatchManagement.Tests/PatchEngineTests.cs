using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes.Domain;
using QuaneVex.PatchManagement;
using QuaneVex.PatchManagement.Jobs;
using QuaneVex.Utilities;
using Xunit;

namespace PatchManagement.Tests
{
    /// <summary>
    /// One class, so its tests run one after the other: they share the welrato folder beside the
    /// test assembly (a script stands in for welrato.exe there and records its command line) and the
    /// marker files in the data folder.
    /// </summary>
    public class PatchEngineTests
    {
        private readonly TestLink link = new TestLink();
        private readonly PatchManager manager;
        private readonly string welrato = PathTools.getWelratoPath();

        public PatchEngineTests()
        {
            manager = new PatchManager(link, new ClientContainerProperties { ContainerId = "c1" });
            Directory.CreateDirectory(welrato);
            string script = Path.Combine(welrato, "welrato.exe");
            File.WriteAllText(script, "#!/bin/sh\nd=$(dirname \"$0\")\nprintf '%s' \"$*\" > \"$d/args.txt\"\nexit $(cat \"$d/exitcode\" 2>/dev/null || echo 0)\n");
            File.Delete(Path.Combine(welrato, "exitcode"));
            File.Delete(Path.Combine(welrato, "args.txt"));
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        }

        private List<JToken> progress(string jobId) =>
            link.Posts.Where(p => p.Key.EndsWith("/c1/job/" + jobId + "/progress")).Select(p => p.Value).ToList();

        private static JObject job(string jobId, string type, object meta = null, object required = null) =>
            JObject.FromObject(new { jobId, jobType = type, meta = meta ?? new { cmd = "-c Scan -j " + jobId }, required = required ?? new object[0] });

        [Fact]
        public void ShutdownRunFetchesJobsRunsWelratoAndUploadsTheScan()
        {
            File.WriteAllText(Path.Combine(welrato, "Patch[j1].json"), "{\"updates\":[\"KB1\"]}");
            link.Jobs = new JArray(job("j1", "SCAN_WINDOWS", new { cmd = "-c Scan -j j1 -o \"{welratoPath}\"" }), job("j9", "NO_SUCH_JOB"));

            manager.run(PatchContext.SHUTDOWN);

            Assert.True(File.Exists(PatchManager.SIGNAL_RECEIVED));
            Assert.Equal(PatchManager.DEFAULT_PATCH_URL + "/c1/job?context&force&sessionId", link.Gets.Single());
            Assert.Equal("-c Scan -j j1 -o " + welrato, File.ReadAllText(Path.Combine(welrato, "args.txt")));
            List<JToken> p = progress("j1");
            Assert.Equal(new[] { "JOB_START", "SCAN_START", "SCAN_PROGRESS", "JOB_FINISH" }, p.Select(t => (string)t["type"]));
            Assert.True((bool)p.Last()["success"]);
            Assert.Equal(manager.getSessionId(), (string)p[0]["sessionId"]);
            var upload = link.Posts.Single(x => x.Key == PatchManager.DEFAULT_PATCH_URL + "/c1/job/j1/scanWindows");
            Assert.Equal("KB1", (string)upload.Value["updates"][0]);
            Assert.Empty(progress("j9"));
            File.Delete(PatchManager.SIGNAL_RECEIVED);
        }

        [Theory]
        [InlineData("DOWNLOAD", "DownloadJob")]
        [InlineData("SCAN_WINDOWS", "ScanJob")]
        [InlineData("SCAN_THIRD_PARTY", "ScanJob")]
        [InlineData("INSTALL", "InstallJob")]
        [InlineData("DOWNLOAD_WELRATO", "DownloadWelrato")]
        [InlineData("REBOOT_NOTIFY", "RebootNotifyJob")]
        [InlineData("FORCE_REBOOT", "ForceRebootJob")]
        [InlineData("download", "EmptyJob")]
        [InlineData(null, "EmptyJob")]
        public void JobFactoryMapsJobTypesAndFallsBackToEmptyJob(string type, string expected)
        {
            var meta = new { cmd = "-c Download -j j3", source = "http://127.0.0.1/a.msi", destination = "{downloadPath}/a.msi", maxCacheSeconds = 60,
                             delayMinutes = 10, requiredBootTimeMinutes = 5, delayOptionsMinutes = new[] { 10, 60 } };
            Job created = new JobFactory(manager).createJob(job("j3", type, meta));
            Assert.Equal(expected, created.GetType().Name);
            if (expected == "EmptyJob")
            {
                Assert.Equal(EmptyJob.EMPTY_JOB, created.JobId);
                Assert.False(created.execute());
                Assert.Empty(link.Posts);
            }
            else
            {
                Assert.Equal("j3", created.JobId);
            }
        }

        [Fact]
        public void RequirementsCheckerChecksFileExistsAgeAndHash()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pm-req-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string fresh = Path.Combine(dir, "fresh.bin"), old = Path.Combine(dir, "old.bin");
            File.WriteAllText(fresh, "abc");
            File.WriteAllText(old, "abc");
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-2));
            string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"; // SHA-256 of "abc"

            Func<object[], bool> check = reqs =>
            {
                var checker = new RequirementsChecker(new ScanJob(job("j4", "SCAN_WINDOWS"), manager, ScanJob.scanJobType.SCAN_WINDOWS), manager);
                checker.parseRequirements(JArray.FromObject(reqs));
                return checker.check();
            };

            Assert.True(check(new object[] { new { type = "FILE_EXISTS", file = fresh }, new { type = "FILE_AGE", file = fresh, maxSeconds = 3600 },
                                             new { type = "FILE_HASH", file = fresh, hash = sha } }));
            Assert.Equal(new[] { "REQUIREMENT_FILE_EXISTS", "REQUIREMENT_FILE_EXISTS", "REQUIREMENT_FILE_AGE", "REQUIREMENT_FILE_EXISTS", "REQUIREMENT_FILE_HASH" },
                progress("j4").Select(t => (string)t["type"]));

            Assert.False(check(new object[] { new { type = "FILE_EXISTS", file = Path.Combine(dir, "missing") } }));
            Assert.False(check(new object[] { new { type = "FILE_AGE", file = old, maxSeconds = 3600 } }));
            Assert.False(check(new object[] { new { type = "FILE_AGE", file = fresh } }));                // no maxSeconds: 0
            Assert.False(check(new object[] { new { type = "FILE_HASH", file = fresh, hash = sha.ToUpperInvariant() } }));
            Assert.False(check(new object[] { new { file = fresh } }));                                   // no type: parse failed
            Assert.True(check(new object[] { new { type = "SOMETHING_NEW", file = fresh } }));           // unknown type: skipped
            Assert.Equal(4, progress("j4").Skip(5).Count(t => !(bool)t["success"]));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InstallJobBuildsTheWelratoCommandLineWithFileDepotAndReportsItsExitCode()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var depot = new HttpListener();
            depot.Prefixes.Add("http://127.0.0.1:" + port + "/");
            depot.Start();
            new Thread(() =>
            {
                HttpListenerContext ctx = depot.GetContext();
                byte[] body = System.Text.Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath == "/status" ? "filedepot running" : "?");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }) { IsBackground = true }.Start();
            link.FileDepot = "http://127.0.0.1:" + port;
            File.WriteAllText(Path.Combine(welrato, "exitcode"), "7");

            var meta = new { cmd = "-c Install -j j5 {filedepot}", downloadMethod = "FILEDEPOT_AND_DIRECT", patchactionfile = new { updates = new[] { "KB2" } } };
            Job install = new JobFactory(manager).createJob(job("j5", "INSTALL", meta));
            Assert.False(install.execute());
            depot.Stop();

            string args = File.ReadAllText(Path.Combine(welrato, "args.txt"));
            string actionFile = Path.Combine(Path.GetTempPath(), "patchActionFile.json");
            Assert.StartsWith("-c Install -j j5 --FileDepotUrl=" + link.FileDepot + " --patchactionfile:" + actionFile + " --UseFileDepotFallback=true --DownloadRoute=authDownload --AuthHeader=", args);
            Assert.Equal("KB2", (string)JObject.Parse(File.ReadAllText(actionFile))["updates"][0]);
            JToken finish = progress("j5").Single(t => (string)t["type"] == "INSTALL_FINISH");
            Assert.False((bool)finish["success"]);
            Assert.Equal("WELRATO_FAILED", (string)finish["meta"]["errorCode"]);
            Assert.Equal(7, (int)finish["meta"]["welratoExitCode"]);
        }

        [Fact]
        public void InstallJobWaitsMaxExecTimeMinutesForWelrato()
        {
            File.WriteAllText(Path.Combine(welrato, "welrato.exe"), "#!/bin/sh\nsleep 8\n");
            JObject json = job("j6", "INSTALL", new { cmd = "-c Install -j j6", downloadMethod = "DIRECT_ONLY" });
            json["maxExecTime"] = 1;

            Assert.True(new JobFactory(manager).createJob(json).execute());
            Assert.True((bool)progress("j6").Single(t => (string)t["type"] == "INSTALL_FINISH")["success"]);
        }

        [Fact]
        public void MarkAsDoneWritesTheExecutionMarkerAndClearsTheShutdownSignals()
        {
            // The names the update splash (337's Program/UpdateRunner) and the notifier jobs use.
            Assert.Equal(PathTools.getDataFolder("suEnabled.force"), PatchManager.FORCEDSHUTDOWN);
            Assert.Equal(PathTools.getDataFolder("suSplashRequired.signal"), PatchManager.SPLASH_REQUIRED);
            Assert.Equal(PathTools.getDataFolder("patchRun.done"), PatchManager.EXECUTION_MARKER);
            Directory.CreateDirectory(PathTools.getDataFolder());
            File.WriteAllText(PatchManager.FORCEDSHUTDOWN, "");
            File.WriteAllText(PatchManager.SPLASH_REQUIRED, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));

            PatchManager.markAsDone();

            Assert.StartsWith("done ", File.ReadAllText(PatchManager.EXECUTION_MARKER));
            Assert.False(File.Exists(PatchManager.FORCEDSHUTDOWN));
            Assert.False(File.Exists(PatchManager.SPLASH_REQUIRED));
            File.Delete(PatchManager.EXECUTION_MARKER);
        }
    }
}
