// Tests for the SharpSnmpLib stand-in: traps and informs sent by Debian's snmptrap reach the Listener.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Xunit;

namespace SharpSnmpLib.Tests
{
    public class ListenerTests
    {
        [Theory]
        [InlineData("-v1 -c public 127.0.0.1:16162 1.3.6.1.4.1.8072.2.3 127.0.0.1 6 17 ''", SnmpType.TrapV1Pdu)]
        [InlineData("-v2c -c public 127.0.0.1:16162 '' 1.3.6.1.6.3.1.1.5.3", SnmpType.TrapV2Pdu)]
        [InlineData("-Ci -v2c -c public -t 2 -r 0 127.0.0.1:16162 '' 1.3.6.1.6.3.1.1.5.3", SnmpType.InformRequestPdu)]
        public void ListenerReceivesTrapVariables(string arguments, SnmpType expected)
        {
            ISnmpMessage received = null;
            var signal = new ManualResetEventSlim();
            using (var listener = new Listener())
            {
                listener.MessageReceived += (s, e) => { received = e.Message; signal.Set(); };
                listener.AddBinding(new IPEndPoint(IPAddress.Loopback, 16162));
                listener.Start();
                var trap = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"snmptrap " + arguments + " 1.3.6.1.2.1.2.2.1.2.1 s eth-test 1.3.6.1.2.1.2.2.1.10.1 c 4000000000\"")
                    { UseShellExecute = false, RedirectStandardError = true });
                Assert.True(signal.Wait(5000), "no trap received");
                Assert.True(trap.WaitForExit(5000));
                Assert.Equal(0, trap.ExitCode); // an inform only succeeds when the listener acknowledged it
            }
            Assert.Equal(expected, received.Pdu().TypeCode);
            var vars = received.Pdu().Variables;
            Assert.Equal("eth-test", vars.Single(v => v.Id.ToString() == "1.3.6.1.2.1.2.2.1.2.1").Data.ToString());
            Assert.Equal(4000000000u, ((Counter32)vars.Single(v => v.Id.ToString() == "1.3.6.1.2.1.2.2.1.10.1").Data).ToUInt32());
        }
    }
}
