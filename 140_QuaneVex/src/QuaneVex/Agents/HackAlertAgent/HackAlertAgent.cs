using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.DetectFunctions;
using log4net;

namespace QuaneVex.Agents.HackAlertAgent
{
    [global::QuaneVex.DataTypes.Agents.Agent("HackAlertAgent", "7CE5A395-0967-4217-BE3C-D2D78DF8C4F7", true, Author = "Jordan Sample", Version = "1.0.417.0", CreateDate = "22.01.2010",
            Category = "OS")]
    public class HackAlertAgent : GenericAgent
    {
        static readonly ILog log4 = LogManager.GetLogger(
               System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Attributes

        private HackAlertFunctions hFuncs = new HackAlertFunctions();
        #endregion

        #region Constructors

        public HackAlertAgent()
        {
            // Builds "2020", so UniqueNumber is 2020.
            string tmp1 = 2.ToString() + "020";
            this.UniqueNumber = Int32.Parse(tmp1);
        }

        #endregion


        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);

            #region Check for empty parameters

            // Without maxAuthErrors the check does not run and the result reports an invalid
            // parameter state.
            if (noArgs())
            {
                result.State = ResultState.InvalidParameterState;
                return result;
            }

            #endregion

            int maxHackValues = 20;

            try
            {
                if (!isParameterEmpty("maxAuthErrors"))
                    maxHackValues = Int32.Parse(Parameter["maxAuthErrors"]);

                result.MeasurementValues = new MeasurementValues(maxHackValues, MeasurementUnit.Number);

                // The measurement value is set before this call, so getHackAlertStatus does not
                // create a new one.
                result = hFuncs.getHackAlertStatus(Interval, maxHackValues, result);
            }
            catch(Exception e)
            {
                log4.Error("Hack-Alert execute", e);
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Hack Alert check!";
                result.State = ResultState.CriticalState;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalState));
            }

            // The summary value takes whatever state the check ended with, including the critical
            // state from the catch.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        private bool noArgs()
        {
            return isParameterEmpty("maxAuthErrors");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configurations = new List<AgentConfiguration>();
            try
            {
                // A configuration is offered only on domain controllers: the "Hack Alert" check at
                // 30 with a threshold of 5.
                if (DetectFunctions.isDomainController())
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Hack Alert", 30);
                    config.addSetting("maxAuthErrors", "5");

                    configurations.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("HackAlert isInstallable", e);
            }
            return configurations;
        }
    }
}
