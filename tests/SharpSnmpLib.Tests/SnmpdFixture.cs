// Tests for the SharpSnmpLib stand-in: starts Debian's snmpd on 127.0.0.1:16161 with data/snmpd.conf.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Xunit;

namespace SharpSnmpLib.Tests
{
    public sealed class SnmpdFixture : IDisposable
    {
        public static readonly IPEndPoint Agent = new IPEndPoint(IPAddress.Loopback, 16161);
        private readonly Process _snmpd;
        private readonly string _dir;

        public SnmpdFixture()
        {
            _dir = Path.Combine(Path.GetTempPath(), "snmpd-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            var conf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "snmpd.conf");
            var info = new ProcessStartInfo("/usr/sbin/snmpd", $"-f -Lo -C -c \"{conf}\" -p \"{Path.Combine(_dir, "pid")}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["SNMP_PERSISTENT_DIR"] = _dir;
            info.EnvironmentVariables["MIBS"] = "";
            _snmpd = Process.Start(info);
            _snmpd.OutputDataReceived += (s, e) => { };
            _snmpd.ErrorDataReceived += (s, e) => { };
            _snmpd.BeginOutputReadLine();
            _snmpd.BeginErrorReadLine();
            for (var deadline = DateTime.UtcNow.AddSeconds(15); ; Thread.Sleep(200))
            {
                try
                {
                    Messenger.Get(VersionCode.V2, Agent, new OctetString("public"),
                        new List<Variable> { new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")) }, 300);
                    return;
                }
                catch (Exception) when (DateTime.UtcNow < deadline && !_snmpd.HasExited) { }
            }
        }

        public void Dispose()
        {
            try { if (!_snmpd.HasExited) { _snmpd.Kill(); _snmpd.WaitForExit(5000); } } catch (Exception) { }
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }
    }

    [CollectionDefinition("snmpd")]
    public sealed class SnmpdCollection : ICollectionFixture<SnmpdFixture> { }
}
