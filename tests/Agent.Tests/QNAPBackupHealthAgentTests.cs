using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuaneVex.Agents.QNAPBackupHealthAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The HBS3 backup check against a small QNAP web interface on 127.0.0.1.</summary>
    public class QNAPBackupHealthAgentTests
    {
        /// <summary>Answers the login, the job list and the job history the way HBS3 does.</summary>
        private static HttpListener startQnap(int port, string historyJson)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        var path = ctx.Request.Url.AbsolutePath;
                        string body;
                        if (path == "/cgi-bin/authLogin.cgi")
                            body = "<QDocRoot version=\"1.0\"><authPassed>1</authPassed><authSid>sid1</authSid><isAdmin>1</isAdmin></QDocRoot>";
                        else if (path == "/cc3/v1/users/system/jobs")
                            body = "{\"has_more\":false,\"jobs\":[{\"_id\":\"j1\",\"name\":\"Nightly\",\"enable\":true,\"_type\":\"nas\",\"job_type\":\"backup\","
                                 + "\"schedule\":[{\"type\":\"daily\"}],\"statistics\":{\"status\":\"Running\",\"stop_time\":null}}]}";
                        else if (path == "/cc3/v1/users/system/jobs/j1/history")
                            body = historyJson;
                        else
                            body = "{}";
                        var bytes = Encoding.UTF8.GetBytes(body);
                        ctx.Response.ContentLength64 = bytes.Length;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        internal static int freePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void A_running_job_takes_its_last_result_from_the_history()
        {
            var port = freePort();
            // The history's stop time is a Unix time with a fractional part, one hour ago.
            var stop = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds - 3600) + ".25";
            var qnap = startQnap(port, "{\"history\":[{\"status\":\"Finished\",\"stop_time\":" + stop + "}]}");
            try
            {
                var agent = AgentRunTests.setUp(new QNAPBackupHealthAgent(), new TestLink(), new Dictionary<string, string>
                    { ["host"] = "127.0.0.1", ["username"] = "admin", ["password"] = "secret", ["port"] = port.ToString(), ["useHTTPS"] = "false" });

                var result = agent.execute();

                Assert.True(result.State == ResultState.Ok, result.Message);
                Assert.Contains("---OK: Last result is Finished", result.Message);
                Assert.Contains("---OK: Last backup is from", result.Message);
            }
            finally
            {
                qnap.Stop();
            }
        }
    }
}
