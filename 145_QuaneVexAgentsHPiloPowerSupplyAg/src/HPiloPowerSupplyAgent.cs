/*
 * Exposes the HP iLO power supply check as an agent. execute reads the utilityPath and
 * ignoreRedundancy parameters and hands them, with the container link, to HPIloPowerFuncs. It then
 * adds a summary value carrying the final state. getConfigurations offers a configuration only
 * where the hponcfg tool is detected.
 */
using log4net;
using QuaneVex.Agent.Common.DetectFunctions;
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.HPiloPowerSupplyAgent
{
	[Agent("HPiloPowerSupplyAgent", "1CC0FEB2-2C01-428e-AFE2-8D36E39A062E", true, 
		Author = "Alex Sample", 
		Version = "1.0", 
		CreateDate = "05.08.2011", 
		Category = "Operating System")]
	public class HPiloPowerSupplyAgent : GenericAgent
	{
		#region Fields (2) 

		private HPIloPowerFuncs funcs = new HPIloPowerFuncs();
		private static readonly ILog log4 = LogManager.GetLogger(typeof(HPiloPowerSupplyAgent));

		#endregion Fields 

		#region Methods (2) 

		// Public Methods (2) 

		public override Result execute()
		{
			// The main result starts here and is passed into the check, which proceeds only while
			// its state is OK.
			Result result = new Result("main", 1, base.Guid);
            try
            {
				string utilityFilePath = string.Empty;
				bool ignoreRedundancy = false;
				if (!isParameterEmpty("utilityPath"))
				{
					utilityFilePath = Parameter["utilityPath"];
				}
				try
                {
                    if (!isParameterEmpty("ignoreRedundancy"))
                    {
						// TryParse accepts True or False in any case; anything else, such as yes,
						// leaves ignoreRedundancy false.
						bool.TryParse(Parameter["ignoreRedundancy"], out ignoreRedundancy);
					}
				}
				catch(Exception) { }

				result = funcs.getHPILOPowerInfo(utilityFilePath, ignoreRedundancy, ContainerLink, result);
            }
            catch (Exception ex)
            {
				log4.Error("HP ILO Power init", ex);
				result.State = ResultState.Error;
				result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
				result.Message = "--An unknown error occured during the initialisation HP ILO Power check";
			}
			// Added after both the normal and the failure path, so summary mirrors the final
			// result.State.
			result.addValue("summary", new ResultValue(result.State));
			return result;
		}

		/// <summary>
		/// Returns one configuration when the detected HP tool list contains hponcfg.exe, and an
		/// empty list otherwise, including when detection throws.
		/// </summary>
		public override List<AgentConfiguration> getConfigurations()
		{
			List<AgentConfiguration> configs = new List<AgentConfiguration>();
			try
			{
				if (DetectFunctions.getHPToolInstalled().Contains("hponcfg.exe"))
				{
					AgentConfiguration config = new AgentConfiguration(AgentType, "HPilo PowerSupply", 5);
					configs.Add(config);
				}
			}
			catch (Exception e)
			{
				log4.Error("HPiloPowerSupplyAgent isInstallable" + e);
			}
			return configs;
		} 
		#endregion Methods 
	}
}
