using System;
using Newtonsoft.Json;
using QuaneVex.Agents.Helpers.Misavia;
using QuaneVex.Agents.Helpers.Sensor;
using Xunit;

namespace Agent.Tests
{
    public class MisaviaInformationTests
    {
        [Fact]
        public void Warranty_data_read_from_the_cache_counts_as_detected()
        {
            var db = new SensorDB("MisaViaAgentHelper", "MisaViaGUID");
            db.saveInDB("cachedMisaviaData", JsonConvert.SerializeObject(new MisaviaData { WarrantyDate = new DateTime(2030, 1, 31), TimeStamp = DateTime.Now }));
            db.saveInDB("lastSuccessfullVerification", DateTime.Now.ToString());

            var info = new MisaviaInformation();
            info.loadInformationFromWebInterface(null, "S123");

            Assert.Equal(new DateTime(2030, 1, 31), info.Data.WarrantyDate);
            Assert.True(info.Detected);
        }
    }
}
