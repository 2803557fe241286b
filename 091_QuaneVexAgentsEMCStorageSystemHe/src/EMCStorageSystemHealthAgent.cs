/*
 * Queries a remote storage system's health through a helper object and returns the helper's
 * Result. Any exception is logged and turned into a Critical result. In both cases a "summary"
 * value copying the final state is added before returning.
 */
using System;
using System.Linq;

using QuaneVex.DataTypes.Agents;


using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;



namespace QuaneVex.Agents.EMCStorageSystemHealthAgent
{
    [Agent("EMCStorageSystemHealthAgent", "853B5C69-442F-40C1-9455-318185F3D0E8", true,
        Author = "Alex Example",
        Version = "1.0",
        CreateDate = "11.10.2013",
        Category = "Operating System")]


    public class EMCStorageSystemHealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EMCStorageSystemHealthAgent));
        private EMCStorageFuncs funcs = new EMCStorageFuncs();

        public override Result execute()
        {
            // Created before the try so the catch block and the summary step always have a Result
            // to work with, even if the helper throws.
            Result returnValue = new Result("main", 1, this.Guid);

            try
            {
                // The helper takes this Result and returns one, which replaces the local
                // reference.
                returnValue = funcs.getEMCStorageHealth("203.0.113.10","admin","<PASSWORD>" ,returnValue);
            }
            catch (Exception ex)
            {
                log4.Error("EMC STorage, main", ex);
                // On failure the Result gets a Critical state, a fixed message and an
                // "unknownerror" value.
                returnValue.State = ResultState.Critical;
                returnValue.Message = "No information from EMC available";
                ResultValue tempResult = new ResultValue(ResultState.Critical);
                returnValue.addValue("unknownerror", tempResult);
            }

            ResultValue summary;

            // Added after the try/catch, so the summary takes its state from either the helper's
            // result or the Critical fallback.
            summary = new ResultValue(returnValue.State);
            returnValue.addValue("summary", summary);

            return returnValue;
        }
        

        public override RemoteData getRemoteData(string information)
        {

            // Passes the request unchanged to the base agent.
            return base.getRemoteData(information);
        }
    }
}
