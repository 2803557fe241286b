/*
 * Agent entry point for the Intel RAID health check. execute reads optional settings from
 * Parameter, falling back to defaults when a value is missing or cannot be read. It hands them to
 * IntelRAIDStatusFuncs, which fills the Result and its message. Every run then ends with a
 * "summary" value that copies the final state. getConfigurations offers a single configuration
 * only on machines where DetectFunctions reports Intel RAID software.
 */
using System;
using System.Collections.Generic;

using log4net;

using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.DetectFunctions;


namespace QuaneVex.Agents.IntelRAIDStatusAgent
{
	[QuaneVex.DataTypes.Agents.Agent("IntelRAIDStatusAgent", "B5E86D23-1032-464d-AFAF-FCF5AA6D6757", true, Author = "Jane Doe", Version = "1.0.418.0", CreateDate = "16.06.2011", Category = "Operating System")]
	public class IntelRAIDStatusAgent : QuaneVex.Agent.Generics.GenericAgent
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof(IntelRAIDStatusAgent));
		private IntelRAIDStatusFuncs funcs = new IntelRAIDStatusFuncs();
		private const string INTEL_MATRIX_SOURCE = "IAANTmon";
		private const string INTEL_RAPID_SOURCE = "IAStorDataMgrSvc";
		private const string EVENT_ENTRY = "{0}:{1}";

		/// <summary>
		/// Any exception thrown by the settings reads or the check itself is logged, and the result
		/// is turned into Unknown with an init-error value instead of escaping.
		/// </summary>
		public override QuaneVex.DataTypes.Agents.Result execute()
		{
			Result result = new Result("main", 100, Guid);

			try
			{				
				// days stays 1 when "eventDays" is absent, but int.TryParse writes 0 when the text
				// is not a number, so "abc" gives a 0-day window rather than 1.
				int days = 1;
				try
				{
					if (!isParameterEmpty("eventDays"))
					{
						int.TryParse(Parameter["eventDays"], out days);
					}					
				}
				catch (Exception e)
				{
				}

                string reportLevelEvents = "warn";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents"))
                    {
                        reportLevelEvents = Parameter["reportLevelEvents"];
                    }
                }
                catch
                {

                }

            
                string vrocCLICMD = string.Empty;
                try
                {
                    if (!isParameterEmpty("vrocCLIPath"))
                    {
                        vrocCLICMD = Parameter["vrocCLIPath"];
                    }
                }
                catch
                {

                }

                bool ignoreBBU = false;
                try
                {
                    if (!isParameterEmpty("ignoreBBU"))
                    {
                        // bool.Parse accepts only "true" or "false" in any casing; any other text
                        // throws, is caught, and leaves ignoreBBU false.
                        ignoreBBU = bool.Parse(Parameter["ignoreBBU"]);
                    }
                }
                catch
                {

                }


                // The second argument is passed as true whatever the settings say.
                result = funcs.getIntelRaidFuncsV2(days, true,reportLevelEvents, vrocCLICMD, ignoreBBU, result);
			}
			catch (Exception e)
			{
				log4.Error(" Intel Raid execute", e);
                result.State = ResultState.Unknown;
				result.Message = "No Intel Raid Health check could be made. Initialisation failed!";
				result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
			}
			//Value
			ResultValue resVal = new ResultValue(result.State);
			result.addValue("summary", resVal);
			return result;
		}

		/// <summary>
		/// The list is empty when no Intel RAID software is detected or when detection throws, so
		/// nothing is offered for configuration.
		/// </summary>
		public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
		{
			List<AgentConfiguration> configs = new List<AgentConfiguration>();

			try
			{
                if (DetectFunctions.hasIntelRaidInstalled())
                {
					AgentConfiguration config = new AgentConfiguration(AgentType, "Intel RAID Status", 0);
					configs.Add(config);
				}
			}

			catch (Exception e)
			{
				log4.Error("IntelRaidStatusAgent isInstallable" + e);
			}

			return configs;
		}
	}
}
