using System;
using System.Collections.Generic;
using Microsoft.Win32;
using QuaneVex.Agent.Generics;
using QuaneVex.Client.Communicator.Rest;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The Smart Updates agent against a patch server that hands out its state.</summary>
    public class PatchManagement2AgentTests : IDisposable
    {
        private const string UX = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";
        private const string POLICY = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";

        public PatchManagement2AgentTests()
        {
            Registry.LocalMachine.CreateSubKey(UX).Close();
            Registry.LocalMachine.CreateSubKey(POLICY).Close();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\WindowsUpdate", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Microsoft\Windows", false);
        }

        [Fact]
        public void With_enableUpdates_the_patch_servers_minimal_delay_becomes_the_quality_update_deferral()
        {
            var type = Type.GetType("QuaneVex.Agents.Patchmanagement2Agent.PatchManagement2Agent, QuaneVex.Agents.Patchmanagement2Agent");
            var link = new TestLink { OccAnswer = "{\"enableSmartUpdates\":true}", RestAnswer = new RestResult("{message:'ok',error:false,rsmData:{data:{category:{list:[{minimalDelayInDays:5}]}}}}") };
            var agent = AgentRunTests.setUp((GenericAgent)Activator.CreateInstance(type, true), link,
                new Dictionary<string, string> { ["enableUpdates"] = "true", ["configUrl"] = "http://127.0.0.1:9" });

            agent.execute();

            using (var key = Registry.LocalMachine.OpenSubKey(UX))
                Assert.Equal(5, key.GetValue("DeferQualityUpdatesPeriodInDays"));
        }
    }
}
