/*
 * Reads the agent's parameters, applies defaults to the optional ones, and hands the check to
 * SonicWallFuncs, returning the Result it fills. Missing required parameters give an Unknown
 * result without contacting the device. Other failures become Error, and every path past the
 * parameter check adds a summary value that mirrors the final state.
 */
using System;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.SonicWallHealthAgent
{
    [Agent("SonicWallHealthAgent",
          "65FB2772-A2FB-44eb-ACDD-0F1CE1C35DB9", true, 
          Author = "Jane Example",
          Version = "1.0",
          CreateDate = "29.03.2012",
          Category = "Network")]
    public class SonicWallHealthAgent : GenericAgent
    {
        //Objects
        private SonicWallFuncs funcs = new SonicWallFuncs();


        public override Result execute()
		{
			Result result = new Result("main", 100, Guid);

            // ip and activeConnections are required; if either is empty, Unknown is returned at
            // once, without a summary value.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string ip = Parameter["ip"];
                // A non-numeric value throws here and is handled by the outer catch as an init
                // error. A value of -1 is passed on unchanged and makes the check use the device's
                // own limit.
                int activeConnections = int.Parse(Parameter["activeConnections"]); 
                string community = "public";
                // Optional parameters keep their defaults (public, 90 and 2) when empty. The
                // numeric ones also keep them when they do not parse, because the exception is
                // swallowed before the assignment.
                try {
                    if (!isParameterEmpty("community")) community = Parameter["community"];
                }
                catch (Exception) { }

                int maxLoad = 90;
                try {
                    if (!isParameterEmpty("maxLoad")) maxLoad = int.Parse(Parameter["maxLoad"]);
                }
                catch (Exception) { }

                int snmpVers = 2;
                try
                {
                    if (!isParameterEmpty("snmpVers")) snmpVers = int.Parse(Parameter["snmpVers"]);
                }
                catch (Exception) { }


                result = funcs.getSonicWallInfo(ip, activeConnections, maxLoad, community, snmpVers, result);
            }
            catch (Exception x)
            {
                log4.Error("SonicWall Health, execute. ", x);
                result.Message = "An unknown error occured during the initialisation of our SonicWall check";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // Added after the check so that it reflects the final state from either the check or
            // the catch above.
            result.addValue("summary", new ResultValue(result.State));
			return result;
		}

        private bool no_arguments()
        {
            if (this.isParameterEmpty("ip") || 
                this.isParameterEmpty("activeConnections"))
            {
                return true;
            } else
            {
                return false;
            }
        }

        public override String getList(string information)
        {
            throw new NotImplementedException();
        }

        private static readonly ILog log4 = LogManager.GetLogger(typeof(SonicWallHealthAgent));
    }
}
