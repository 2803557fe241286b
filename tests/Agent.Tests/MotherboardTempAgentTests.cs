using QuaneVex.Agent.Common.Temperature;
using QuaneVex.Agents.MotherboardTempAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>MotherboardFuncs reads the mainboard temperatures; here, without /sys/class/hwmon, there are none.</summary>
    public class MotherboardTempAgentTests
    {
        [Fact]
        public void The_first_empty_sensor_read_is_skipped()
        {
            HardwareMonitor.Instance.initHardwareSensors();

            var result = new MotherboardFuncs().getMotherboardTempHealth("Temperature #1", 60);

            Assert.False(result.IsError, result.Message.ToString());
            Assert.Equal("yes", result.Data["skip"]);
        }
    }
}
