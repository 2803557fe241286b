/*
 * Reads connection details and alert thresholds from the agent's Parameter store and fills in
 * defaults for any that are empty. It then passes them all to the shared helper, whose returned
 * result becomes the check outcome. execute needs five core parameters. getRemoteData needs only
 * four to list nodes, and the "disks" branch also needs selectedNode. Parse or helper failures in
 * execute become an Unknown state. In getRemoteData they are only logged.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.ProxmoxNodeHealthAgent
{
	/// <summary>
	/// This class checks the status of remote proxmox nodes
	/// </summary>
	[QuaneVex.DataTypes.Agents.AgentAttribute("ProxmoxNodeHealthAgent",
		"865E978F-B3AC-4312-8258-948F09B1EF2D", true, Author = "Alex Example",
		Version = "6.0.0.0",
		CreateDate = "13.09.2023", Category =  "virtual")]
	public class ProxmoxNodeHealthAgent : GenericAgent
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof(ProxmoxNodeHealthAgent));
		/// <summary>
		/// One helper instance serves both execute and getRemoteData on every call.
		/// </summary>
		private ProxmoxNodeFuncs funcs = new ProxmoxNodeFuncs();

		public override Result execute()
		{
			// This starting result is passed into getProxmoxNodeInfo as its last argument, and the
			// value that method returns replaces it.
			var result = new Result("main", 101, Guid);

			if (no_arguments())
			{
				// This early return skips the "summary" value that is added on every other path.
				result.State = ResultState.Error;
				return result;
			}

			try
			{
				string ip = Parameter["ip"];
				string username = Parameter["username"];
				string tokenID = Parameter["tokenID"];
				string apiToken = Parameter["apiToken"];
				// Defaults to 8006 when "port" is empty. A non-numeric value makes int.Parse
				// throw, which the catch below turns into an Unknown state.
				int port = 8006;

				if (!isParameterEmpty("port"))
				{
					port = int.Parse(Parameter["port"]);
				}

				string selectedNode = Parameter["selectedNode"];

				string updateSelect = "important";

				if (!isParameterEmpty("updateSelection"))
				{
					updateSelect = Parameter["updateSelection"];
				}

				string updateOrigin = "all";

				if (!isParameterEmpty("updateOrigin"))
				{
					updateOrigin = Parameter["updateOrigin"];
				}

				// An empty string means no disk is excluded.
				string ignoredDisks = String.Empty;

				if (!isParameterEmpty("ignoredDisks"))
				{
					ignoredDisks = Parameter["ignoredDisks"];
				}

				int maxCPUUsage = 90;

				if (!isParameterEmpty("maxCPUUsage"))
				{
					maxCPUUsage = Int32.Parse(Parameter["maxCPUUsage"]);
				}

				double max5MLoad = 1.5;

				if (!isParameterEmpty("max5MLoad"))
				{
					// This threshold is fractional (default 1.5), so it goes through DoubleParser
					// instead of Int32.Parse.
					max5MLoad = DoubleParser.parseDouble(Parameter["max5MLoad"]);
				}

				int maxRAMUsage = 90;

				if (!isParameterEmpty("maxRAMUsage"))
				{
					maxRAMUsage = Int32.Parse(Parameter["maxRAMUsage"]);
				}

				int maxHDUsage = 90;

				if (!isParameterEmpty("maxHDUsage"))
				{
					maxHDUsage = Int32.Parse(Parameter["maxHDUsage"]);
				}

				// The ZFS pool limit defaults to 80, below the 90 used for CPU, RAM and disk.
				int maxZFSPoolUsage = 80;

				if (!isParameterEmpty("maxZFSPoolUsage"))
				{
					maxZFSPoolUsage = Int32.Parse(Parameter["maxZFSPoolUsage"]);
				}

				result = funcs.getProxmoxNodeInfo(ip, port,
					username, tokenID, apiToken,
					selectedNode, ignoredDisks, updateSelect, updateOrigin,
					maxCPUUsage, max5MLoad, maxRAMUsage, maxHDUsage, maxZFSPoolUsage, result);
			}
			catch (Exception ex)
			{
				log4.Error("Could not initialize proxmox node health", ex);
				result.Message = "An unknown error occured during the initialisation of our ProxMox Node health check!";
				result.State = ResultState.Unknown;
				// The state is also recorded under a separate key, so a setup failure can be told
				// apart from a failing health check.
				result.addValue("unknownInitErr", new ResultValue(result.State));
			}

			// The summary mirrors the final state, whether the helper or the catch block set it.
			var summary = new ResultValue(result.State);
			result.addValue("summary", summary);

			log4.Debug("PROXMOX: " + result.ToString());

			return result;
		}

		public override RemoteData getRemoteData(string information)
		{
			var result = new RemoteData();

			try
			{
				if (no_arguments_remote())
				{
					result.setError("Not all arguments filled out!");
					return result;
				}

				string ip = Parameter["ip"];
				string username = Parameter["username"];
				string tokenID = Parameter["tokenID"];
				string apiToken = Parameter["apiToken"];
				int port = 8006;

				if (!isParameterEmpty("port"))
				{
					port = int.Parse(Parameter["port"]);
				}

				// The default label shares the "nodes" branch, so any unrecognised value,
				// including null, lists the nodes.
				switch (information)
				{
					case "nodes":
					default:
						Dictionary<string, BaseNode> nodes = funcs.getNodes(ip, port, username, tokenID, apiToken);

						if (nodes.Count == 0)
						{
							result.setError("No nodes found!");
							return result;
						}

						foreach (var n in nodes)
						{
							// Each entry maps a node key to that node's State.
							result.addValue(n.Key, n.Value.State);
						}

						break;
					case "disks":

						// Disk listing is tied to one node, so it uses the full check that also
						// requires selectedNode.
						if (no_arguments())
						{
							result.setError("Not all arguments filled out!");
							return result;
						}

						string selectedNode = Parameter["selectedNode"];
						Dictionary<string, string> disks = funcs.getDisks(ip, port, username, tokenID, apiToken, selectedNode);

						if (disks.Count == 0)
						{
							result.setError("No disks found!");
							return result;
						}

						foreach (var d in disks)
						{
							result.addValue(d.Key, d.Value);
						}

						break;
				}
			}
			catch (Exception ex)
			{
				// The exception is only logged and no error is set, so the caller gets whatever
				// values were added before the failure.
				log4.Debug("Could not get node list", ex);
			}

			return result;
		}

		public bool no_arguments()
		{
			return (isParameterEmpty("apiToken") || isParameterEmpty("username") || isParameterEmpty("tokenID")
			        || isParameterEmpty("ip") || isParameterEmpty("selectedNode"));
		}
		public bool no_arguments_remote()
		{
			return (isParameterEmpty("apiToken") || isParameterEmpty("username") || isParameterEmpty("tokenID")
			        || isParameterEmpty("ip"));
		}
	}

	public enum AuthResult
	{
		/// <summary>
		/// The values are set explicitly, so Unknown is 999 and not 3.
		/// </summary>
		Unauthorized = 1,
		OK = 2,
		Unknown = 999
	}
}
