using System.Reflection;
using System.Text;
using QuaneVex.Agents.ExchangeCVEHealthAgent;
using Xunit;

namespace Agent.Tests
{
    public class ExchangeCVEHealthAgentTests
    {
        [Fact]
        public void Script_fetched_through_the_container_link_is_queued_as_utf8()
        {
            string script = "# Prüfung der Exchange-Server\nWrite-Host 'ok'\n";
            var link = new TestLink { HttpAnswer = script };
            var download = typeof(ExchangeCVEFuncs).GetMethod("downloadLatestGITCVEScan", BindingFlags.NonPublic | BindingFlags.Instance);

            var bytes = (byte[])download.Invoke(new ExchangeCVEFuncs(), new object[] { link });

            Assert.Equal(Encoding.UTF8.GetBytes(script), bytes);
        }
    }
}
