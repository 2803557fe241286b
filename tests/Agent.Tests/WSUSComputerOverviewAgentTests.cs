using QuaneVex.Agents.WSUSComputerOverviewAgent;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The installed share of a computer's updates.</summary>
    public class WSUSComputerOverviewAgentTests
    {
        [Theory]
        // installed, not applicable, failed, not installed, unknown -> percent installed
        [InlineData(10, 0, 5, 5, 0, 50.0)]
        [InlineData(10, 0, 0, 11, 0, 47.6)]
        [InlineData(15, 5, 0, 5, 0, 80.0)]
        public void The_percentage_is_the_installed_share_of_all_updates(int installed, int notApplicable, int failed, int notInstalled, int unknown, double expected)
        {
            var info = new WSUSClientUpdateInfo
            {
                Installed = installed,
                NotApplicable = notApplicable,
                Failed = failed,
                NotInstalled = notInstalled,
                UnknownCount = unknown,
            };

            Assert.Equal(expected, info.getPercentageInstalled());
        }
    }
}
