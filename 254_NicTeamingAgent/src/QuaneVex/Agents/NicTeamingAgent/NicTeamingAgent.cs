/*
 * Entry point of the NIC teaming check. execute reads the optional ignoredTeams and isVirtual
 * parameters and hands them to NicTeamingFuncs, which fills the shared Result. getConfigurations
 * offers the check only when a given server feature is present. getRemoteData lists team names
 * taken from the same source the check uses for the chosen mode.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows.Server;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.NicTeamingAgent
{
	[Agent("NicTeamingAgent", "8158E073-B1CA-4A67-B864-F2A8BE336E70", true, Author = "Alex Example", Version = "1.0.0.0", CreateDate = "13.03.2019", Category = "Network")]
	public class NicTeamingAgent : GenericAgent
	{
		private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(NicTeamingAgent));

		/// <summary>
		/// There is one helper per agent instance, so the OS version that the helper caches carries
		/// over to later runs.
		/// </summary>
		private NicTeamingFuncs funcs = new NicTeamingFuncs();

		/// <summary>
		/// A malformed isVirtual string makes bool.Parse throw. That exception lands in the catch
		/// below, which marks the result Critical and adds unknownInitErr.
		/// </summary>
		public override Result execute()
		{
			Result result = new Result("main", 100, base.Guid);
			try
			{
				List<string> ignoredteams = new List<string>();
				if (!isParameterEmpty("ignoredTeams"))
				{
					ignoredteams = OCCRemoteListParser.parseRemoteList(base.Parameter["ignoredTeams"]);
				}
				bool isVirtual = false;
				if (!isParameterEmpty("isVirtual"))
				{
					isVirtual = bool.Parse(base.Parameter["isVirtual"]);
				}
				result = funcs.getNicTeaming(ignoredteams, isVirtual, result);
			}
			catch (Exception ex)
			{
				log4.Error("NicTeaming Agent, execute", ex);
				result.Message = "Unknown error occured while initalizing our NicTeaming Agent!";
				result.State = ResultState.Critical;
				result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
			}
			// This runs after the catch, so a summary carrying the final state is added whether or
			// not anything threw.
			result.addValue("summary", new ResultValue(result.State));
			log4.Debug("json " + result);
			return result;
		}

		public bool no_arguments()
		{
			return false;
		}

		public override List<AgentConfiguration> getConfigurations()
		{
			List<AgentConfiguration> configurations = new List<AgentConfiguration>();
			try
			{
				// Any failure while checking the feature is swallowed and an empty list is
				// returned, so the check is simply not offered.
				if (ServerFeatures.HasServerFeatureById(20u))
				{
					AgentConfiguration item = new AgentConfiguration(base.AgentType, "Nic Teaming", 10);
					configurations.Add(item);
				}
			}
			catch (Exception)
			{
			}
			return configurations;
		}

		public override RemoteData getRemoteData(string information)
		{
			RemoteData remoteData = new RemoteData();
			try
			{
				// Defaults to false as in execute, so an empty isVirtual lists the LBFO teams
				// that the check itself inspects.
				bool isVirtual = false;
				if (!isParameterEmpty("isVirtual"))
				{
					isVirtual = bool.Parse(base.Parameter["isVirtual"]);
				}
				Dictionary<string, string> teamNames = new Dictionary<string, string>();
				// When true, the keys are switch identifiers mapped to teaming mode names. When
				// false, each LBFO team name maps to itself.
				teamNames = ((!isVirtual) ? funcs.getNicTeamNames() : funcs.getSetTeamNames());
				foreach (KeyValuePair<string, string> item in teamNames)
				{
					remoteData.addValue(item.Key, item.Value);
				}
			}
			catch (Exception ex)
			{
				log4.Error("NicTeaming Remote Data", ex);
			}
			return remoteData;
		}
	}
}
