using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using Microsoft.CSharp;
using QuaneVex.Agents.AcronisBackupAndRecoveryAgent;
using QuaneVex.DataTypes.Agents;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The plan check against a stand-in acrocmd (version 11) that lists plan A with its task t1.</summary>
    public class AcronisBackupAndRecoveryAgentTests
    {
        [Fact]
        public void A_selected_job_that_does_not_exist_is_reported_missing()
        {
            var pf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(pf, "Acronis", "CommandLineTool"));
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters
                { OutputAssembly = Path.Combine(pf, "Acronis", "CommandLineTool", "acrocmd.exe"), GenerateExecutable = true },
                "[assembly: System.Reflection.AssemblyFileVersion(\"11.0.0.0\")] class F { static void Main(string[] a) { System.Console.Write("
                + "a[1] == \"plans\" ? \"Name\\tGUID\\tStatus\\nA\\tg1\\tok\\n\" : \"Name\\tPlan GUID\\tStatus\\nt1\\tg1\\tsucceeded\\n\"); } }");
            Assert.Empty(compiled.Errors);
            Environment.SetEnvironmentVariable("ProgramFiles", pf);
            var agent = AgentRunTests.setUp(new AcronisBackupAndRecoveryAgent(), new TestLink(),
                new Dictionary<string, string> { ["chosenOp"] = "A|,|Missing" });

            var result = agent.execute();

            Environment.SetEnvironmentVariable("ProgramFiles", null);
            Directory.Delete(pf, true);
            Assert.Equal(ResultState.Critical, result.State);
            Assert.Equal("Missing", (string)result.toJson()["data"]["missJobInfo"][0]["name"]);
        }
    }
}
