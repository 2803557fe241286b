using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.FileAgeAgent;
using QuaneVex.Agents.PingAgent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using Xunit;

namespace Agent.Tests
{
    /// <summary>Tests that measure real time run on their own, after the classes that run side by side.</summary>
    [CollectionDefinition("timing", DisableParallelization = true)]
    public sealed class TimingCollection { }

    [Collection("timing")]
    public class RuleTests
    {
        /// <summary>A legacy agent: only action(), reporting with the Fire*Event methods.</summary>
        private sealed class LegacyAgent : GenericAgent
        {
            public int Mode;
            public int Runs;
            public override void action()
            {
                Runs++;
                var args = new ExecuteEventArgs(ExecuteCode(Mode), Guid, "legacy");
                if (Mode == 0) FireExecuteSuccessEvent(this, args);
                else if (Mode == 1) FireExecuteFailedEvent(this, args);
                else FireExecuteForceFailedEvent(this, args);
            }
        }

        [Fact]
        public void Missing_required_parameter_gives_the_state_the_agent_sets()
        {
            var fileAge = new FileAgeAgent { Parameter = new Dictionary<string, string> { ["file"] = "/tmp/x", ["fileage"] = " " } };
            var ping = new PingAgent { Parameter = new Dictionary<string, string>() };

            var r1 = fileAge.execute();
            var r2 = ping.execute();

            Assert.Equal(ResultState.Unknown, r1.State);
            Assert.Equal(ResultState.ConfigurationError, r2.State);
            Assert.Empty((Newtonsoft.Json.Linq.JObject)r1.toJson()["data"]);
            Assert.False(ResultState.Unknown == ResultState.Error || ResultState.ConfigurationError == ResultState.OK);
        }

        [Theory]
        [InlineData(0, false, false)]
        [InlineData(1, true, false)]
        [InlineData(2, true, true)]
        public void Legacy_Fire_events_set_Error_and_ForceError(int mode, bool error, bool forceError)
        {
            var agent = new LegacyAgent { Mode = mode, Guid = "A-1" };
            ExecuteEventArgs got = null;
            ExecuteFinishEventHandler<ExecuteEventArgs> h = (s, e) => got = e;
            agent.ExecuteSuccessFinishEvent += h;
            agent.ExecuteFailedFinishEvent += h;
            agent.ExecuteForceFailedFinishEvent += h;

            Assert.Null(agent.tick());

            Assert.Equal(1, agent.Runs);
            Assert.Equal(error, got.Error);
            Assert.Equal(forceError, got.ForceError);
            Assert.Equal("A-1", got.AgentId);
        }

        [Fact]
        public void State_hash_changes_when_a_row_state_changes()
        {
            var result = new Result("main", 100, "A-1");
            var row = new ResultValue(ResultState.Ok);
            result.addValue("disk", row);
            var before = result.getStateHash();

            row.State = ResultState.Critical;
            var after = result.getStateHash();
            result.OnlyMainStateRelevant = true;
            var mainOnly = result.getStateHash();
            row.State = ResultState.OK;

            Assert.NotEqual(before, after);
            Assert.Equal(mainOnly, result.getStateHash());
        }

        [Fact]
        public void Rows_under_one_key_of_a_row_pile_up_as_flat_rows()
        {
            var result = new Result("main", 100, "A-1");
            var summary = new ResultValue(ResultState.Critical).addValue("count", 1).addValue("count", 2);
            summary.addValue("items", new ResultValue(ResultState.OK).addValue("name", "eth0"));
            summary.addValue("items", new ResultValue(ResultState.Critical).addValue("name", "eth1"));
            result.addValue("ifInfo", summary);

            var row = result.toJson()["data"]["ifInfo"][0];

            Assert.Equal(2, (int)row["count"]);
            Assert.Equal(new[] { "eth0", "eth1" }, row["items"].Select(i => (string)i["name"]));
            Assert.Equal((int)ResultState.Critical, (int)row["items"][1]["state"]);
        }

        [Fact]
        public void Alias_names_mean_their_value_and_canonical_names_go_out()
        {
            Assert.Equal(ResultState.Error, ResultState.Critical);
            Assert.Equal("Error", ResultState.Critical.ToString());
            Assert.Equal("OK", ResultState.Success.ToString());
            Assert.Equal(4, new[] { ResultState.failedWarning, ResultState.failedAlarm, ResultState.failedEscalating, ResultState.failedForceAlarm }.Distinct().Count());
        }

        [Fact]
        public void Timer_honours_the_pause_window()
        {
            var now = DateTime.Now.TimeOfDay;
            var agent = new LegacyAgent { PauseStart = now.Add(TimeSpan.FromMinutes(-5)), PauseStop = now.Add(TimeSpan.FromMinutes(5)) };
            agent.restart(0, 1);
            Thread.Sleep(1000);
            agent.stop();
            Assert.Equal(0, agent.Runs);

            agent.PauseStart = agent.PauseStop = TimeSpan.Zero;
            agent.Pause = Newtonsoft.Json.Linq.JArray.Parse("[\"23:00-01:00\"]");
            Assert.True(agent.isPaused(DateTime.Today.AddHours(0.5)));
            Assert.False(agent.isPaused(DateTime.Today.AddHours(12)));
            agent.restart(0, 1);
            Thread.Sleep(1000);
            agent.stop();
            Assert.Equal(DateTime.Now.Hour == 23 || DateTime.Now.Hour == 0 ? 0 : 1, agent.Runs);
        }
    }
}
