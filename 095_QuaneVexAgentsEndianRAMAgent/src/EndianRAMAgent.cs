/*
 * Checks a host's free RAM against a configured threshold. execute first checks that the ip and
 * freeRAM parameters are present, then resolves ip to an address and hands the SNMP query and
 * comparison to EndianRAMFuncs.getEndianRAMResult. If either parameter is missing, it returns
 * early with a Configuration state and no summary value. Any exception during parsing, name
 * resolution or the check turns the result into an Error. Every path past the parameter check adds
 * a summary value that mirrors the final state.
 */
using System;
using System.Collections.Generic;
using System.Net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.EndianRAMAgent
{
    [Agent("EndianRAMAgent", "C666AEBE-057F-4447-A730-29F473141814", false,
        Author = "Jordan Miller",
        Version = "1.0",
        CreateDate = "27.10.2009",
        Category = "Network")]

    public class EndianRAMAgent : GenericAgent
    {
        EndianRAMFuncs funcs = new EndianRAMFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(EndianRAMAgent));

        public override Result execute()
        {
            var result = new Result("main", 100, Guid);
            if (notAllArgs())
            {
                result.State = ResultState.Configuration;
                return result;
            }

            new MeasurementValues(MeasurementUnit.Byte);

            try
            {
                var ip = Parameter["ip"].ToString();
                var freeRam = new GenericUnit(Parameter["freeRAM"]);

                //Try to figure out what host address we have and get the IP addr
                IPAddress targetIp;
                // A literal address is used as is. Otherwise the name is resolved through DNS and
                // only the first returned address is checked.
                if (!IPAddress.TryParse(ip, out targetIp))
                    targetIp = Dns.GetHostAddresses(ip)[0];

                result = funcs.getEndianRAMResult(targetIp, freeRam, result);

            }
            catch (Exception e)
            {
                log4.Error("Endian Ram Agent, execute", e);
                result.Message = "Unknown error occured while initalizing our Endian Ram Agent!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        //method checks if all needed arguments are not null (empty)
        private bool notAllArgs()
        {
            // If either parameter is missing, execute stops early with a Configuration state.
            return (isParameterEmpty("ip") || isParameterEmpty("freeRAM"));
        }


        #region Config & other !! not implemented

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
