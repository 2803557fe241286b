/*
 * Agent plugin that checks one named motherboard fan against a minimum speed and offers one
 * configuration for each detected fan. execute validates the "Fan" parameter, reads "minFanSpeed"
 * with fallbacks, passes a prepared Result to FanFuncs.getFanHealth and then adds a summary value
 * unless the result was marked as skipped. getList and getConfigurations pass the fan listing on
 * to FanFuncs.
 */
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Value;
using OpenHardwareMonitor.Hardware;
using log4net;
using QuaneVex.DataTypes.Agents.Widgets;


namespace QuaneVex.Agents.FanSpeedAgent
{
    /// <summary>
    /// Registers the class as an agent through AgentAttribute and holds one FanFuncs, whose retry
    /// counter carries over between execute calls of the same agent instance.
    /// </summary>
    [AgentAttribute("FanSpeedAgent",
                    "D6768742-AC59-4947-86A9-E90EA0853CC9",
                    true, 
                    Author=("Alex Sample"),
                    Version="1.0",
                    CreateDate="11.01.2011",
                    Category="Operating System")]
    public class FanSpeedAgent : GenericAgent
    {
        private FanFuncs funcs = new FanFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FanSpeedAgent));
       

        /// <summary>
        /// Implemented execute functions 
        /// </summary>
        /// <returns></returns>
        public override Result execute()
        {

            Result resultni = new Result("main", 100, this.Guid);

            // A missing "Fan" parameter returns InvalidParameters right away, without a summary
            // value.
            if (no_arguments())
            {
                resultni.State = ResultState.InvalidParameters;
                return resultni;
            }

            try
            {
                double minFanSpeedLimit = 800;
                // -1 switches off the upper-speed check in FanFuncs, and nothing here reads a
                // maximum from the parameters.
                double maxFanSpeedLimit = -1;

                try
                {
                    if (!isParameterEmpty("minFanSpeed"))
                    {
                        // TryParse sets the out value to 0 on failure, so an unparsable value such
                        // as "abc" gives a minimum of 0. With that minimum no reading is ever
                        // treated as too low.
                        Double.TryParse(Parameter["minFanSpeed"], out minFanSpeedLimit);
                    }
                    else
                    {
                        minFanSpeedLimit = 800;
                    }
                }
                catch (Exception)
                {
                    minFanSpeedLimit = 800;
                } 

                string fan = Parameter["Fan"];

                // FanFuncs fills and returns the same Result instance, including its state,
                // message and values.
                resultni = funcs.getFanHealth(fan, minFanSpeedLimit, maxFanSpeedLimit, resultni);

                try
                {
                    // The skip check relies on the text of Result.ToString containing "skip". When
                    // it matches, the method returns before the summary is added.
                    if (resultni.ToString().Contains("skip"))
                    {
                        //Do not set a summary result
                        return resultni;
                    }
                }
                catch (Exception)
                {
                }

            }
            catch (Exception e)
            {
                log4.Error("FanSpeed", e);
                resultni.State = ResultState.Error;
                resultni.Message = "Failed to receive motherboard fan speeds";
                resultni.addValue("unknownErr", new ResultValue(ResultState.Error));
            }

            // The summary copies the final overall state, so it reports Error when any error was
            // recorded, including errors from the outer catch.
            ResultValue summary = new ResultValue(resultni.State);
            resultni.addValue("summary", summary);

            return resultni;
        }

        public bool no_arguments()
        {

            if (isParameterEmpty("Fan"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The information argument is ignored, and the JSON fan list from FanFuncs is returned.
        /// </summary>
        public override string getList(string information)
        {
            return funcs.getsFansAsJson();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();

            try
            {
                List<ISensor> fans = funcs.getFans();

                if (fans.Count != 0)
                {
                    //For each fan, create its own entry
                    foreach (ISensor info in fans)
                    {

                        // Each detected fan gets its own configuration named "FanSpeed " plus the
                        // sensor name. This name must match the sensor name exactly, because
                        // getFanHealth compares names exactly.
                        QuaneVex.Agent.AgentConfiguration config = new Agent.AgentConfiguration(this.AgentType, "FanSpeed " + info.Name, 5);

                        //set default for minFanSpeed to 1200
                        config.addSetting("minFanSpeed", "1200");

                        //Set the fan to check
                        config.addSetting("Fan", info.Name);

                        list.Add(config);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, and the configurations built before the failure are still
                // returned.
                log4.Error("FanSpeedAgent isInstallable", e);
            }
            //Else, there is no fan at all, so do not install agent
            return list;
        }
    }
}
