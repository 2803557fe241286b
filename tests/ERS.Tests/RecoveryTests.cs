using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using log4net.Appender;
using log4net.Config;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using Xunit;

namespace ERS.Tests {
    /// <summary>
    /// Drives the service's internal Local class (one recovery tick) on the real data folder
    /// (CommonApplicationData/QuaneVex3; /usr/share/QuaneVex3 under Mono) and reads the steps it
    /// takes from the executor's "starting process" log lines.
    /// </summary>
    public class RecoveryTests {
        static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3");
        static readonly Type LocalType = typeof(QuaneVex.ERS.EmergencyRecoveryService.EmergencyRecoveryService).Assembly
            .GetType("QuaneVex.ERS.EmergencyRecoveryService.Local");
        static readonly MemoryAppender Log = new MemoryAppender();

        /// <summary>
        /// Revive files a client left behind would add their own restarts to each tick.
        /// </summary>
        public RecoveryTests() {
            Directory.CreateDirectory(Data);
            foreach (var stray in Directory.GetFiles(Data, "*.revive")) File.Delete(stray);
        }

        static RecoveryTests() {
            BasicConfigurator.Configure(Log);
            Directory.CreateDirectory(Path.Combine(Data, "update"));
        }

        // Local is internal with private members: reflection is the only way in.
        static object Run(string method) {
            object local = Activator.CreateInstance(LocalType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, new object[] { int.MaxValue }, null);
            return LocalType.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(local, null);
        }

        static string Tick() {
            Log.Clear();
            Run("recovery");
            return string.Join("|", Log.GetEvents().Select(e => Regex.Match(e.RenderedMessage, @"^starting process .*?([^/]+\.exe .*)$"))
                .Where(m => m.Success).Select(m => m.Groups[1].Value));
        }

        const string Restart = "StopService.exe cc|StopService.exe mac|{0}|StartService.exe mac|StartService.exe cc";

        [Theory]
        [InlineData("service.maintenance", "", "StopService.exe cc|StopService.exe mac", true)]
        [InlineData("service.update", "42", @"..\QuaneVexUpdater.exe 42", false)]
        [InlineData("service.update", "not a number", null, false)]
        [InlineData("update/update_available", "/nonexistent/update/folder", "UpdaterAction.exe update", false)]
        [InlineData("service_erstest.revive", "", "StopService.exe erstest|StartService.exe erstest", true)]
        public void MarkerFileLeadsToItsAction(string marker, string content, string expected, bool markerStays) {
            string file = Path.Combine(Data, marker);
            File.WriteAllText(file, content);
            try {
                if (expected != null && (marker.EndsWith(".update") || marker.EndsWith("_available")))
                    expected = string.Format(Restart, expected);
                Assert.Equal(expected ?? "", Tick());
                Assert.Equal(markerStays, File.Exists(file));
            } finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void ReviveFilesAsReviveFileWriterWritesThem() {
            DateTime before = DateTime.UtcNow;
            ReviveFileWriter.initialize("ersnow"); ReviveFileWriter.Instance.setNow(false);
            ReviveFileWriter.initialize("erspast"); ReviveFileWriter.Instance.setCustom(false, -60);
            ReviveFileWriter.initialize("ersfuture"); ReviveFileWriter.Instance.setCustom(false, 60);
            File.WriteAllText(Path.Combine(Data, "service_ersbad.revive"), "tomorrow");
            string[] files = new[] { "ersnow", "erspast", "ersfuture", "ersbad" }.Select(t => Path.Combine(Data, "service_" + t + ".revive")).ToArray();
            try {
                var due = (Dictionary<string, DateTime>)Run("getServicesToRevive");
                Assert.Equal(DateTime.MinValue, due["ersnow"]);
                Assert.InRange(due["erspast"], before.AddMinutes(-61), before.AddMinutes(-59));
                Assert.False(due.ContainsKey("ersfuture"));
                Assert.False(due.ContainsKey("ersbad"));

                // A due force file stands for cc and mac at its own time, and is consumed.
                File.WriteAllText(Path.Combine(Data, "service_force.revive"), new DateTime(2020, 1, 1).Ticks.ToString());
                due = (Dictionary<string, DateTime>)Run("getServicesToRevive");
                Assert.Equal(new DateTime(2020, 1, 1), due["cc"]);
                Assert.Equal(new DateTime(2020, 1, 1), due["mac"]);
                Assert.False(due.ContainsKey("force") || File.Exists(Path.Combine(Data, "service_force.revive")));
            } finally {
                foreach (var f in files) File.Delete(f);
            }
        }

        /// <summary>
        /// The minor update job: update_available names a folder of items; a tick stops the services,
        /// runs UpdaterAction.exe, which copies each item's file, skips an unparsable item and a file
        /// that doesn't match its hash, tries a missing source three times, then removes the folder
        /// and the marker.
        /// </summary>
        [Fact]
        public void UpdateMarkerRunsUpdaterActionWhichCopiesTheItems() {
            string work = Path.Combine(Path.GetTempPath(), "ers-test-" + Guid.NewGuid());
            string items = Path.Combine(Data, "update", Guid.NewGuid().ToString());
            string marker = Path.Combine(Data, "update", "update_available");
            string childLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "UpdaterAction.log");
            Directory.CreateDirectory(work);
            Directory.CreateDirectory(items);
            File.Delete(childLog);
            try {
                string src = Path.Combine(work, "new.dll"), dest = Path.Combine(work, "service", "current", "sub", "Client.dll");
                File.WriteAllText(src, "version 2");
                File.WriteAllText(Path.Combine(items, "a.json"), Item(src, dest));
                File.WriteAllText(Path.Combine(items, "b.json"), Item(Path.Combine(work, "missing.dll"), Path.Combine(work, "x.dll")));
                File.WriteAllText(Path.Combine(items, "c.json"), "{ not json");
                File.WriteAllText(Path.Combine(items, "d.json"), Item(src, Path.Combine(work, "y.dll")).Replace(FileTools.getHash(src), "0"));
                File.WriteAllText(marker, items);

                Assert.Equal(string.Format(Restart, "UpdaterAction.exe update"), Tick());

                Assert.Equal("version 2", File.ReadAllText(dest));
                Assert.False(File.Exists(Path.Combine(work, "x.dll")));
                Assert.False(File.Exists(Path.Combine(work, "y.dll")));
                Assert.False(Directory.Exists(items) || File.Exists(marker));
                string log = File.ReadAllText(childLog);
                Assert.Equal(3, Regex.Matches(log, "Copy failed").Count);
                Assert.Equal(1, Regex.Matches(log, "Could not parse updateable item").Count);
            } finally {
                Directory.Delete(work, true);
                if (Directory.Exists(items)) Directory.Delete(items, true);
                File.Delete(marker);
            }
        }

        static string Item(string from, string to) =>
            new Newtonsoft.Json.Linq.JObject { ["DownloadedFile"] = from, ["TargetFile"] = to, ["ExpectedHash"] = File.Exists(from) ? FileTools.getHash(from) : "" }.ToString();
    }
}
