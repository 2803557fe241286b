using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json.Linq;
using Solrovio.BSTOL;
using Solrovio.BSTOL.DataTransfer;
using Xunit;

namespace Solrovio.Tests
{
    /// <summary>
    /// 050's transfer file: a zip holding DCDF.json plus named entries. Built here from a zip
    /// (the job constructor reads OS details through WMI, which Mono lacks).
    /// </summary>
    public class TransferFileTests
    {
        private static MemoryStream Zip(params (string Name, string Text)[] entries)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true, Encoding.UTF8))
            {
                foreach (var (name, text) in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8))
                    {
                        writer.Write(text);
                    }
                }
            }
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void ZipAndDcdfRoundTrip()
        {
            const string dcdf = "{ \"DCDFVersion\": \"1.8\", \"JobId\": \"job/7\", \"ClientId\": \"c1\", \"Status\": \"Undetermined\", \"StatusOrigin\": \"Undetermined\", \"CustomAttributes\": { \"OSVersion\": \"10.0.19045.0\" } }";
            var original = new TransferFile(Zip(("DCDF.json", dcdf), ("SoftwareScanResult.json", "[1,2]")));
            Assert.Equal("job/7", original.JobId);
            Assert.True(original.IsVersionAtLeast(1, 8));
            Assert.False(original.IsVersionAtLeast(2, 0));

            // The names welraTo uses are aliases: Failure is Error, AutoScan is ScanAfterInstallOnly.
            original.SetStatus(ExecutionStatus.Failure, TransferCommand.AutoScan, "ExitCode= 3");
            original.AddFile("Patch[job_7].json", "{}");
            var bytes = original.Serialize();

            using (var archive = new ZipArchive(new MemoryStream(bytes)))
            {
                // The patch result is saved apart (SavePatchesScanResults), never into the zip.
                Assert.Equal(new[] { "DCDF.json", "SoftwareScanResult.json" }, archive.Entries.Select(e => e.Name).OrderBy(n => n).ToArray());
                var json = JObject.Parse(new StreamReader(archive.GetEntry("DCDF.json").Open()).ReadToEnd());
                Assert.Equal("Error", (string)json["Status"]);
                Assert.Equal("ScanAfterInstallOnly", (string)json["StatusOrigin"]);
            }

            var copy = TransferFile.FromByteArray(bytes);
            Assert.Equal("job/7", copy.JobId);
            Assert.Equal("c1", copy.ClientId);
            Assert.Equal(ExecutionStatus.Error, copy.Status);
            Assert.Equal(TransferCommand.ScanAfterInstallOnly, copy.StatusCommand);
            Assert.Equal("ExitCode= 3", copy.StatusDetail);
            Assert.Equal("10.0.19045.0", copy.CustomAttributes["OSVersion"]);
            Assert.Equal("[1,2]", copy.GetFile("SoftwareScanResult.json"));
            Assert.Equal("Patch[job_7].json", original.GetPatchScanResultFileName());
        }

        [Fact]
        public void ArchiveWithoutDcdfIsRejected()
        {
            Assert.Throws<System.InvalidOperationException>(() => new TransferFile(Zip(("other.json", "{}"))));
        }

        [Fact]
        public void InstallationPackageRoundTripsThroughDataContractSerializer()
        {
            var package = new ScanInstallationInformation("pkg-1", "http://127.0.0.1/setup.exe", "setup.exe", "setup.exe", "/S", "abc123", false, true);
            var serializer = new DataContractSerializer(typeof(ScanInstallationInformation));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, package);
            stream.Position = 0;

            var copy = (ScanInstallationInformation)serializer.ReadObject(stream);
            Assert.Equal("pkg-1", copy.Identity);
            Assert.Equal("http://127.0.0.1/setup.exe", copy.Url);
            Assert.Equal("/S", copy.InstallArguments);
            Assert.True(copy.RebootRequired);
        }
    }
}
