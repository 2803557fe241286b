using QuaneVex.Agents.Helpers.Windows.PowerShell;
using Xunit;

namespace Agent.Tests
{
    public class PSRequirementsTests
    {
        [Fact]
        public void A_requirements_check_that_cannot_run_its_script_is_not_fulfilled()
        {
            // TestLink has no PowerShell, so running the check script throws.
            var exchange = PSRequirements.testForExchangeRequirements(new TestLink(), "A-1", "", "", "", "", null);
            Assert.False(exchange.Fullfilled);
            Assert.True(exchange.UnknownError);

            var vmware = PSRequirements.testForVMwareRequirements(new TestLink(), "A-1", "vcenter.local", "root", "secret");
            Assert.False(vmware.Fullfilled);
            Assert.True(vmware.UnknownError);

            var hyperV = PSRequirements.testForHyperVRequirements(new TestLink(), "A-1");
            Assert.False(hyperV.Fullfilled);
            Assert.True(hyperV.UnknownError);

            var sharePoint = PSRequirements.testForSharePointRequirements(new TestLink(), "A-1", "2013");
            Assert.False(sharePoint.Fullfilled);
            Assert.True(sharePoint.UnknownError);
        }
    }
}
