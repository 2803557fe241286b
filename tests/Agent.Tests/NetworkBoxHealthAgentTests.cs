using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuaneVex.Agents.NetworkBoxHealthAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Network Box health data read from a box on 127.0.0.1 as the GMS API serves it.</summary>
    public class NetworkBoxHealthAgentTests
    {
        /// <summary>
        /// Serves the box: the asset call answers with an array, every other call with the one
        /// dataset that holds all sections for box "B1".
        /// </summary>
        private static TcpListener startBox(string diskMessage)
        {
            string health = "\"health_host_message\":\"\",\"health_host_status\":\"0\",\"health_service_message\":\"\",\"health_service_status\":\"0\",\"health_status\":\"0\"";
            string asset = "{\"dataset\":[{" + health + ",\"gms_status_rec_lastchanged\":\"\",\"finaluser_company\":\"Example\",\"nice_box_health\":\"OK\",\"boxtype\":\"NB\",\"serialnumber\":\"1\"}]}";
            string detail = "{\"dataset\":{\"vpn\":{\"B1\":[]},\"reachability\":{\"B1\":{}}," +
                "\"health\":{\"contract_servicetype\":\"full\",\"complete\":\"2030-01-01\"}," +
                "\"health_metric\":{\"B1\":[{\"gms_service_nice\":\"DISKSPACE\",\"health_service_message\":\"" + diskMessage.Replace("\n", "\\n") + "\",\"health_service_status\":\"0\"}]}}}";
            return HTTPStatusAgentTests.startHttp(request => request.Contains("/asset") ? asset : detail, "application/json");
        }

        [Theory]
        [InlineData("de-DE")]
        [InlineData("en-US")]
        public void Disk_usage_is_the_total_less_the_parts_with_fractional_values(string culture)
        {
            var box = startBox("Disk space\n/ 2.5GB\n/var 2.5GB\n/tmp 1GB\n/log 3GB\n/data 1GB\n\nTotal 50.5GB");
            var before = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
                string url = "http://127.0.0.1:" + ((IPEndPoint)box.LocalEndpoint).Port;

                var nb = new NetworkBoxData(url + "/login", url + "/asset", url + "/detail", url + "/gms", "B1", "user:token", "", false);

                Assert.Equal(string.Empty, nb.lastError);
                Assert.Equal("50.5", nb.healthMetric.Disk_space_gb);
                Assert.Equal(40.5.ToString(), nb.healthMetric.Disk_space_usage_gb);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
                box.Stop();
            }
        }
    }
}
