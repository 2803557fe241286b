/*
 * Runs the RAM check for the agent framework. execute first requires a freeRAM threshold. It then
 * reads whether monitoring was already started and decides whether the process view is disabled.
 * It hands these to a RAMFunctions instance that keeps its sampling timer between calls. When the
 * returned result carries a monstarted value, a "Yes" flag is saved under the agent's Guid plus
 * "ran", so later executions know monitoring began.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using log4net;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using System.Collections.Generic;

namespace QuaneVex.Agents.RAMAgent
{

    [QuaneVex.DataTypes.Agents.AgentAttribute("RAMAgent", "B6F8148B-4BA4-4f02-9950-8BB680810978", true, Author = "Jordan Example", Version = "1.0", CreateDate = "14.08.2008", Category = "Operating System")]
    public class RAMAgent : GenericAgent
    {

        /// <summary>
        /// Held per agent instance, so the timer and collected samples survive between execute
        /// calls: the first call starts sampling and later calls report averages.
        /// </summary>
        private RAMFunctions func = new RAMFunctions();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RAMAgent));

        public RAMAgent()
            : base()
        {
            // The concatenation gives the string "2018", which is parsed into UniqueNumber.
            string number = 2.ToString() + "018";
            this.UniqueNumber = Int32.Parse(number);
        }

        public override Result execute()
        {

            Result result = new Result("main", 100, this.Guid);

            // Without a freeRAM parameter nothing is measured, and the result returns early as
            // ConfigurationError with no summary value.
            if (this.no_arguments())
            {
                result.State = ResultState.ConfigurationError;
                return result;
            }

            string freeRAM = string.Empty;

            try
            {
                freeRAM = this.Parameter["freeRAM"];

                bool alreadyRan = false;
                try
                {
                    // If reading the stored flag fails, the exception is swallowed and alreadyRan
                    // stays false, treated as not yet started.
                    if (readDbColumn(this.Guid + "ran") == "Yes")
                        alreadyRan = true;
                }
                catch (Exception) { }


                bool disableProcessView = false;

                try
                {
                    if (!isParameterEmpty("disableProcessView"))
                        bool.TryParse(this.Parameter["disableProcessView"], out disableProcessView);
                }
                catch (Exception) { }

                try
                {
                    // Either server feature forces the process view off regardless of the
                    // parameter; the same check sets the default in getConfigurations.
                    if (QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById(0xE)
                        || QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById(0x12)
                        )
                        disableProcessView = true;
                }
                catch (Exception) { }



                result = func.getRAMResult(freeRAM, result,alreadyRan,disableProcessView);


                log4.Debug("save in db");
                try
                {
                    // The cast and indexing throw when no monstarted value exists, which the empty
                    // catch turns into simply not saving the flag.
                    if ((Newtonsoft.Json.Linq.JObject)result.toJson()["data"]["monstarted"][0] != null)
                        this.saveInDB(this.Guid + "ran", "Yes");
                }
                catch (Exception) { }
            }
            catch (Exception e)
            {
                log4.Error("RAM agent action", e);

                result.State = ResultState.Failure;
                result.Message = "--Error: An unknown error has occured during the initialisation of our ram usage check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failure));
            }


            try
            {
                if (freeRAM.Contains("|"))
                {
                    freeRAM = freeRAM.Replace("|", " ");
                }
            }
            catch (Exception) { }

            // Added on every path past the argument check, so the summary mirrors the final state,
            // including Failure set by the outer catch.
            ResultValue sumVal = new ResultValue(result.State);
            result.addValue("summary", sumVal);

            return result;
        }



        public bool no_arguments()
        {
            if (this.isParameterEmpty("freeRAM"))
                return true;

            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations(List<object> virtualSettings)
        {
            QuaneVex.Agent.AgentConfiguration con = new QuaneVex.Agent.AgentConfiguration(this.AgentType, "RAM", 1);

            try
            {
                if (QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById(0xE)
                        || QuaneVex.Agents.Helpers.Windows.Server.ServerFeatures.HasServerFeatureById(0x12)
                    )
                    con.addSetting("disableProcessView", "true");
            }
            catch (Exception) { }

            // The number before the bar is the threshold and "%" selects percent mode in
            // RAMFunctions.getRAMResult, here 10 percent free.
            con.addSetting("freeRAM", "10|%");
            con.isChecked = true;


            List<QuaneVex.Agent.AgentConfiguration> list = new List<QuaneVex.Agent.AgentConfiguration>();
            list.Add(con);
            return list;
        }
    }


}
