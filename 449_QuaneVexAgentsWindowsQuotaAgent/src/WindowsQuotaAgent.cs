using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common;
using log4net;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using QuaneVex.Agent;

namespace QuaneVex.Agents.WindowsQuotaAgent
{

	[Agent("WindowsQuotaAgent", "CCB420E8-5826-45A6-BEA6-23284E413BEC", true, Category = "Operating System",
		Author = "Sam Sample", Version = "1.0.0.367", CreateDate = "16.09.2019")]
	public class WindowsQuotaAgent : GenericAgent
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof(WindowsQuotaAgent));
		private WindowsQuotaFuncs funcs = new WindowsQuotaFuncs();

		/// <summary>
		/// Runs one check and always returns a result that carries a "summary" value, even when
		/// initialisation fails.
		/// </summary>
		public override Result execute()
		{
			Result res = new Result("main", 100, Guid);

			try
			{
				int maxPerc = 95;

				#region Check if Parameter are set. If not, continue with predefined
				// A missing or non-numeric "maxPercQuota" silently leaves the threshold at 95.
				try
				{
					if (!isParameterEmpty("maxPercQuota")) maxPerc = int.Parse(Parameter["maxPercQuota"]);
				}
				catch (Exception)
				{ }
				#endregion

				// The returned result replaces the initial one; the state and message come from
				// the quota evaluation.
				res = funcs.getQuotaState(maxPerc, res);
            } 
			catch (Exception exce)
			{
				log4.Error("Windows Quota, execute", exce);
				res.Message = "An unknown error occured during the initialisation of our Windows Quota check";
				res.State = ResultState.Critical;
				res.addValue("unknownInitErr", new ResultValue(res.State));
			}
			// Added after the try block so the summary mirrors whatever final state was reached,
			// including the failure path.
			var dupsSummary = new ResultValue(res.State);
			res.addValue("summary", dupsSummary);
			log4.Debug("RAW Return: " + Environment.NewLine + res.ToString());
			return res;
		}

		public override List<AgentConfiguration> getConfigurations()
		{
			var erg = new List<AgentConfiguration>();

			// getQuotasList returns an empty list when no quota can be read, so a server without
			// quota access gets no configuration. It throws only after at least one quota was read,
			// which counts as quotas found. The threshold passed here has no effect on the count.
			bool hasQuotas;
			try
			{
				hasQuotas = funcs.getQuotasList(95).Count > 0;
			}
			catch (Exception)
			{
				hasQuotas = true;
			}
			if (hasQuotas)
			{
				try
				{
					var ac = new AgentConfiguration(AgentType, "Windows Quota Check", 30);
					erg.Add(ac);
				} catch (Exception)
				{ }
			}
			return erg;
		}
	}
}
