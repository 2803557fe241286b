using System;
using System.IO;
using Newtonsoft.Json.Linq;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using Xunit;

namespace Foundation.Tests {
    public class UtilitiesTests {
        [Fact]
        public void Enigma2DecryptsWhatItEncryptedAndAnotherKeyCannot() {
            Directory.CreateDirectory(PathTools.getDataFolder());
            File.Delete(PathTools.getDataFolder("private.keys"));
            var secret = new Enigma2(new Enigma("12345678", "s3cret")).encrypt("p@ss");

            Assert.StartsWith(Enigma2.FLAG, secret);
            Assert.Equal("p@ss", new Enigma2(new Enigma("12345678", "s3cret")).decrypt(secret));
            Assert.NotEqual("p@ss", new Enigma2(new Enigma("12345678", "other")).decrypt(secret));
        }

        [Fact]
        public void JsonToolsFallBackToTheDefaultOnMissingOrWrongTypes() {
            var data = JObject.Parse("{\"interval\":\"x\",\"id\":{\"a\":1},\"force\":\"true\",\"until\":5}");

            Assert.Equal(30, JsonTools.getInt(data, "interval", 30));
            Assert.Equal("none", JsonTools.getString(data, "id", "none"));
            Assert.Equal("none", JsonTools.getString(data, "missing", "none"));
            Assert.True(JsonTools.getBool(data, "force"));
            Assert.Equal(5, JsonTools.getLong(data, "until", 0));
        }

        [Fact]
        public void PathsAndPropertiesLiveWhereTheClientReadsThem() {
            string service = PathTools.getServicePath();
            Assert.Equal(Path.Combine(Directory.GetParent(Directory.GetParent(service).FullName).FullName, "config"), PathTools.getConfigPath());
            Assert.Equal(Path.Combine(PathTools.getDataFolder(), "current.job"), PathTools.getDataFolder("current.job"));

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "se3_cc.conf"), new[] { "# comment", "customer=12345678", "guid=" });
            var reader = new PropertyReader(folder, "se3_cc.conf");
            reader.writeProperty("guid", "C-1");
            reader.writeProperty("parentGuid", "M-1");

            Assert.Equal("12345678", reader.readProperty("customer"));
            Assert.Equal("C-1", reader.readProperty("guid"));
            Assert.Equal("M-1", reader.readProperty("parentGuid"));
            Assert.Null(reader.readProperty("secretKey"));
        }

        [Fact]
        public void ALastDecisionBlocksStartupUntilItsReviveTime() {
            ReviveFileWriter.initialize("test");
            string file = PathTools.getDataFolder("service_test.revive");
            DateTime until = DateTime.UtcNow.AddHours(1);

            ReviveFileWriter.Instance.setDate(true, DateTime.UtcNow, until);
            ReviveFileWriter.Instance.setShort(false);
            Assert.True(ReviveFileWriter.Instance.isStartupBlocked());
            Assert.Equal(until.Ticks.ToString(), File.ReadAllText(file));

            ReviveFileWriter.Instance.setNow(true);
            Assert.False(ReviveFileWriter.Instance.isStartupBlocked());
            Assert.Equal(string.Empty, File.ReadAllText(file));
            File.Delete(file);
            File.Delete(PathTools.getDataFolder("service_test.decision"));
        }

        /// <summary>A stream that hands out at most three bytes per read, as a network stream may.</summary>
        private class TrickleStream : MemoryStream {
            public TrickleStream(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 3));
        }

        [Fact]
        public void StreamToolsReturnTheWholeRestOfAStream() {
            byte[] script = System.Text.Encoding.ASCII.GetBytes("Write-Output 'ok'");
            Assert.Equal(script, StreamTools.convertStreamToByteArray(new TrickleStream(script)));

            var stream = new MemoryStream(script) { Position = 6 };
            Assert.Equal("Output 'ok'", System.Text.Encoding.ASCII.GetString(StreamTools.convertStreamToByteArray(stream)));
        }

        [Fact]
        public void APercentUnitPrintsAndComparesByItsNumber() {
            var half = new GenericUnit("50|%");

            Assert.Equal("50 %", half.ToString());
            Assert.True(half > new GenericUnit("30|%"));
        }

        [Fact]
        public void StateHashChangesWithARowStateUnlessOnlyTheMainStateCounts() {
            var result = new Result("main", 100, "A-1");
            result.addValue("disk", new ResultValue(ResultState.OK).addValue("free", 10));
            string before = result.getStateHash();
            result.addValue("disk", new ResultValue(ResultState.Error).addValue("free", 1));

            Assert.NotEqual(before, result.getStateHash());
            result.OnlyMainStateRelevant = true;
            Assert.Equal(new Result("main", 100, "A-1") { OnlyMainStateRelevant = true }.getStateHash(), result.getStateHash());
            Assert.Equal(4, (int)JObject.Parse(result.ToString())["data"]["disk"][1]["state"]);
        }
    }
}
