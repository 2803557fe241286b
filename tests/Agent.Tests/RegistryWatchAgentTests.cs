using System;
using System.Collections.Generic;
using Microsoft.Win32;
using QuaneVex.Agents.RegistryWatchAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    public class RegistryWatchAgentTests
    {
        [Fact]
        public void RegistryWatchAgent_reports_a_changed_binary_value()
        {
            string path = @"SOFTWARE\QuaneVexTests\RegistryWatch-" + Guid.NewGuid().ToString("N");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path))
            {
                key.SetValue("Blob", new byte[] { 1, 2, 3 }, RegistryValueKind.Binary);
            }
            var agent = AgentRunTests.setUp(new RegistryWatchAgent(), new TestLink(), new Dictionary<string, string> { ["path"] = path });

            Result result;
            try
            {
                agent.execute();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true))
                {
                    key.SetValue("Blob", new byte[] { 1, 2, 4 }, RegistryValueKind.Binary);
                }
                result = agent.execute();
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(path);
            }

            Assert.True(result.State == ResultState.Error, result.Message);
            Assert.Contains("before / after: 01-02-03 / 01-02-04", result.Message);
        }
    }
}
