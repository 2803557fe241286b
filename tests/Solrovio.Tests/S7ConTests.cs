using Ro.CF.Communication;
using telviRel;
using Xunit;

namespace Solrovio.Tests
{
    /// <summary>137 over the Ro.CF stand-in: its licence check stays in force and no key is valid.</summary>
    public class S7ConTests
    {
        [Fact]
        public void UnlicensedConnectorReportsThePlcOffline()
        {
            var status = S7CON.getSTATUS("S7300;127.0.0.1;DB10.DBW4;DB10.DBW6");
            Assert.False(S7Connector.IsLicensed);
            Assert.Equal(2, status.vCode);
            Assert.True(status.vStatus);
            Assert.Equal("SYSTEM: PLC OFFLINE", status.vUserText);
            Assert.Equal(2, S7CON.getINVENTORY("S71500;127.0.0.1").vCode);
        }

        [Fact]
        public void MalformedConnectionStringIsADllError()
        {
            var status = S7CON.getSTATUS("S7300;1.2");
            Assert.Equal(0, status.vCode);
            Assert.Equal("SYSTEM: DLL ERROR", status.vUserText);
        }
    }
}
