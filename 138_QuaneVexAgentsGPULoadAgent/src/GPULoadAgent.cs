/*
 * Runs the GPU load check. execute reads the maxUsage parameter and passes it, with a fresh
 * Result, to GPULoadFuncs. It then adds a summary value that carries the final state. Without
 * maxUsage the result is Unknown and returns before any check runs. A parse or check exception
 * turns it into Error.
 */
using System;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.Agents.Helpers.Windows;
using OpenHardwareMonitor.Hardware;

namespace QuaneVex.Agents.GPULoadAgent
{
    [Agent("GPULoadAgent", "ACC8E289-F675-4F3C-A831-E2F6F382CBD4", false, Version = "2.0", CreateDate = "11.09.2019", Category = "Operating System")]
    public class GPULoadAgent : GenericAgent
    {
        /// <summary>
        /// There is one GPULoadFuncs per agent instance, so its retry counter carries over between
        /// execute calls.
        /// </summary>
        private GPULoadFuncs funcs = new GPULoadFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(GPULoadAgent));

        public override Result execute()
        {
            var result = new Result("main", 100, Guid);

            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                // Parsing happens inside the try, so a malformed maxUsage yields the Error result
                // instead of an exception.
                var maxUsage = DoubleParser.parseDouble(this.Parameter["maxUsage"]);
                result = this.funcs.getGPULoadInformation(maxUsage, result);
            }
            catch (Exception e)
            {
                GPULoadAgent.log4.Debug("GPU Load init", e);
                result.State = ResultState.Error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our GPU load check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            // The summary is added on every path except the no-argument return, and it copies
            // whatever state the steps above left.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("RSM: " + result.ToString());
            return result;
        }

        public bool no_arguments()
        {
            return this.isParameterEmpty("maxUsage");
        }
    }
}
