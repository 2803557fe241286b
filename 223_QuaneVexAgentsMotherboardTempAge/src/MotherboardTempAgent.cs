/*
 * Agent wrapper around the motherboard temperature check. execute validates the two parameters,
 * runs the check through a MotherboardFuncs instance, and turns a skip marker into an UNKNOWN
 * state. getConfigurations proposes a default setup from the sensors currently found.
 * getRemoteData sends all current readings back for a message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;

using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.Temperature;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

using OpenHardwareMonitor;

namespace QuaneVex.Agents.MotherboardTempAgent
{
    [AgentAttribute("MotherboardTempAgent", "A1D0C16D-21DF-462b-8384-B51EFBD50F25", false, Author = "Alex Sample", Version = "1.0", CreateDate = "11.01.2011", Category = "Operating System")]
    public class MotherboardTempAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MotherboardTempAgent));
        private MotherboardFuncs funcs = new MotherboardFuncs();

        /**
         * execute the agent and build the result
         */
	public override Result execute()
	{
	    Result result = new Result("main",100,Guid);
	    // If maxTemp or TempSensor is missing, the agent returns UNKNOWN without touching the
	    // hardware and without a summary value.
	    if(no_arguments()){
		    result.State = ResultState.UNKNOWN;
		    return result;
	    }
	    try
		    {
			double maxTemp = 59;

			double.TryParse(Parameter["maxTemp"], out maxTemp);
			String name = Parameter["TempSensor"];
			// The same result object is handed in, filled and handed back.
			result = funcs.getMotherboardTempHealth(name,maxTemp,result);
			try
			    {
				// Looks up the first skip entry in the result's JSON form. If one is there, the
				// state becomes UNKNOWN and the result returns without a summary. If the lookup
				// throws, the exception is ignored and the summary step runs.
				if((JObject)result.toJson()["data"]["skip"][0]!=null){
				    result.State = ResultState.UNKNOWN;
				    return result;
				}
			    }
			catch(Exception){
			}
		    }
	    catch (Exception e)
		{
		    log4.Error("MotherboardTemp initParams",e);
		    result.State = ResultState.ERROR;
		    result.Message="--An unknown error occured during the initalisation of our Motherboard temp check!";
		    result.addValue("unknownInitErr",new ResultValue(ResultState.ERROR));
		}
	    // The summary mirrors the final state. It is added on every path except the two early
	    // returns.
	    result.addValue("summary",new ResultValue(result.State));
	    return result;

	}

       public bool no_arguments()
        {
            if (isParameterEmpty("maxTemp") ||
                isParameterEmpty("TempSensor"))
            {
                return true;
            }
            return false;
        }

        /**
         * the parameter, which is in this case required for the successful execution
         * @see GenericAgent
         */
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> list = new List<AgentConfiguration>();

            try
            {
                // A configuration is offered only when at least one mainboard temperature can be
                // read; otherwise the list stays empty.
                Dictionary<String, double> temps = funcs.getTemperatures();
                if (temps.Count > 0)
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "MotherboardTemp", 5);
                    config.addSetting("maxTemp", "59");
                    // The default sensor is the first key in the dictionary's enumeration order,
                    // with 59 as the default limit.
                    config.addSetting("TempSensor", new List<String>(temps.Keys)[0]);
                    list.Add(config);
                }
            }
            catch (Exception e)
            {
                log4.Error("MotherboardAgent isInstallable",e);
            }
            return list;
        }
        public override RemoteData getRemoteData(String information, String messageId)
        {
			RemoteData data = new RemoteData(50000);
			// Processing is acknowledged before the temperatures are read.
			ContainerLink.ackMessageProcessing(messageId, Guid, data);
            try
            {
                Dictionary<String, double> map = funcs.getTemperatures();
                if (map.Count == 0)
                {
                    data.setError("No temperatures found!");
                }
                else
                {
                    foreach (KeyValuePair<String, double> pair in map)
                    {
                        // Values are sent as strings using the default ToString of double.
                        data.addValue(pair.Key, pair.Value.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("RemoteData,init",e);
                data.setError("Unknown error occured while receiving temps!");
            }
            // finished is called on both the success and the error paths.
            data.finished();
            return data;
        }
    }
}
