/*
 * Reads the optional "days" and "errorCount" parameters and hands them, with a fresh main result,
 * to BlueScreenDetectFuncs for the minidump scan. The returned result then gets a "summary" value
 * that reflects its final state. Any exception on this path is logged and turned into an error
 * result instead of being thrown.
 */
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System;
using log4net;

namespace QuaneVex.Agents.BlueScreenDetectAgent
{
    [Agent("BlueScreenDetectAgent", "0D4F5BC9-A341-48CC-95EC-4211238AD24D", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "20.06.2014", Category = "Operating System")]
    public class BlueScreenDetectAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = LogManager.GetLogger(typeof(BlueScreenDetectAgent));

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result res = new Result("main", 100, Guid);
            try
            {
                BlueScreenDetectFuncs bScreen = new BlueScreenDetectFuncs();
                //Parameter - days worth checking
                int analyseDays = 1;
                // int.TryParse writes 0 when the text is not a number, so an unparsable value
                // replaces the default of 1 with 0 instead of keeping it.
                if (!isParameterEmpty("days"))
                {
                    int.TryParse(Parameter["days"], out analyseDays); 
                }
                //Number - critical limit
                int countCriticl = 1;
                if (!isParameterEmpty("errorCount"))
                {
                    int.TryParse(Parameter["errorCount"], out countCriticl);
                }
                res = bScreen.getBlueScreenOverview(analyseDays, countCriticl, res );
            }
            catch (Exception x)
            {
                log4.Error("BlueScreenDetectAgent execute",x);
                res.State = ResultState.Error;
                res.Message = "No Bluescreen detection made. Initialisation failed!";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // This is added after the try/catch so every returned result carries "summary",
            // matching whatever state the scan or the error path left.
            ResultValue rValue = new ResultValue(res.State);
            res.addValue("summary", rValue);
            return res;
        }
    }
}
