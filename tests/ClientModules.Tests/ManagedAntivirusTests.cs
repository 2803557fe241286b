using Newtonsoft.Json.Linq;
using QuaneVex.Client.MAV;
using QuaneVex.Client.MAV.ESET;
using QuaneVex.Client.MAV.Sophos;
using Xunit;

namespace ClientModules.Tests
{
    /// <summary>318: reading ESET RMM replies and Sophos Central items.</summary>
    public class ManagedAntivirusTests
    {
        [Fact]
        public void ESET_reply_without_error_is_success()
        {
            var s = new ESETCommandStatus("{\"id\":1,\"result\":{\"description\":\"ESET Endpoint Antivirus\"},\"error\":null}");
            Assert.Equal(ESETCmdState.OK, s.State);
            Assert.Equal(ESETCmdState.Success, s.State);
            Assert.Equal("", s.ErrorMsg);
        }

        [Fact]
        public void ESET_error_6_means_RMM_disabled_and_others_keep_their_text()
        {
            var disabled = new ESETCommandStatus("{\"error\":{\"id\":6,\"text\":\"RMM is disabled\"}}");
            Assert.Equal(ESETCmdState.RMM_Deactivated, disabled.State);
            Assert.Equal("RMM is disabled", disabled.ErrorMsg);

            var other = new ESETCommandStatus("{\"error\":{\"id\":3,\"text\":\"Invalid parameter\"}}");
            Assert.Equal(ESETCmdState.Other, other.State);
            Assert.Equal("Invalid parameter", other.ErrorMsg);

            var noId = new ESETCommandStatus("{\"error\":{\"text\":\"broken\"}}");
            Assert.Equal(ESETCmdState.Other, noId.State);
            Assert.Equal("broken", noId.ErrorMsg);
        }

        [Fact]
        public void ESET_output_that_is_not_json_is_other_without_text()
        {
            var s = new ESETCommandStatus("eRmm.exe is not recognized");
            Assert.Equal(ESETCmdState.Other, s.State);
            Assert.Equal("", s.ErrorMsg);
        }

        [Fact]
        public void ESET_protection_status_sets_module_states_and_alerts()
        {
            var info = new EsetProductInfo();
            ManagedESET.readProtection(JObject.Parse(@"{""status_id"":1,""messages"":[{""text"":""Update failed""}],""reboot_required"":true,
                ""features"":[{""name"":""real_time_file_system_protection"",""state"":""enabled""},{""name"":""device_control"",""state"":""disabled""}]}"), info);
            Assert.Equal(1, info.AlertStatus);
            Assert.Equal(new[] { "Update failed" }, info.AlertIds);
            Assert.True(info.RebootRequired);
            Assert.True(info.OnAccessActive);
            Assert.False(info.DeviceProtectActive);
        }

        [Fact]
        public void Scan_days_become_the_weekday_bit_mask()
        {
            Assert.Equal(34, DaysOfWeek.parseScanOnDays("mo,fr").convertToBitMaskAsInt());
            Assert.Equal(0, DaysOfWeek.parseScanOnDays(null).convertToBitMaskAsInt());
        }

        [Fact]
        public void Sophos_endpoint_reads_health_services_and_type()
        {
            var ep = new Endpoint();
            ep.parseAPIData(JObject.Parse(@"{""id"":""e1"",""type"":""server"",""hostname"":""srv01"",""tamperProtectionEnabled"":false,
                ""lastSeenAt"":""2024-03-01T10:00:00.000Z"",
                ""health"":{""overall"":""bad"",""threats"":{""status"":""good""},""services"":{""status"":""bad"",""serviceDetails"":[{""name"":""Sophos MCS Agent"",""status"":""stopped""}]}}}"));
            Assert.True(ep.IsServer);
            Assert.Equal("srv01", ep.Name);
            Assert.Equal("bad", ep.OverallHealth);
            Assert.Equal("good", ep.ThreatState);
            Assert.Equal("stopped", ep.Services[0].Status);
            Assert.False(ep.TamperProtectionEnabled);
            Assert.Equal(new System.DateTime(2024, 3, 1, 10, 0, 0, System.DateTimeKind.Utc).ToLocalTime(), ep.LastSeenAt);
        }

        [Fact]
        public void Sophos_detection_counts_fall_into_the_severity_bands()
        {
            var c = new DetectionCount();
            c.parseAPIData(JObject.Parse(@"{""items"":[{""severity"":2,""count"":7},{""severity"":5,""count"":3},{""severity"":8,""count"":2},{""severity"":10,""count"":1}]}"));
            Assert.Equal(3, c.Medium);
            Assert.Equal(2, c.High);
            Assert.Equal(1, c.Critical);
        }
    }
}
