using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using log4net;

namespace QuaneVex.Agents.M1HealthAgent
{
    /// <summary>
    /// M1 Health Agent
    /// </summary>
    [Agent("M1HealthAgent", "DF436B72-23FC-4454-8119-6B2755A914D1", true, Author = "Alex Sample", Version = "1.0", CreateDate = "29.05.2015", Category = "Operating System")]
    public class M1HealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(M1HealthAgent));

        /// <summary>
        /// A single M1Funcs instance per agent keeps the daily consistency check state between
        /// execute calls.
        /// </summary>
        M1Funcs funcs = new M1Funcs();

        public override Result execute()
        {

            Result res = new Result("main", 100, this.Guid);

            try{
     

                //parameters
                string progdirm1 = string.Empty;
                string progdircg = string.Empty;
                bool chkCGPacs = true;
            
                //as the program dir m1 is optional and only required in case of autodetection is not working,
                //the following try catch get the value and in case it is not available it is set via the try catch
                //everything will work - in case it is available it is overwritten - normal behaviour
                try
                { 
                    // Both directories are optional; leaving them empty makes M1Funcs detect them
                    // from the registry.
                    if(!isParameterEmpty("progDirM1"))
                    {
                        progdirm1 = this.Parameter["progDirM1"];
                    }

                    if (!isParameterEmpty("progDirCG"))
                    {
                        progdircg = this.Parameter["progDirCG"];
                    }             
                }catch(Exception){
                }

                try
                {
                    // CG Pacs is checked by default. A value that does not parse sets chkCGPacs to
                    // false, because TryParse writes false on failure.
                    if (!isParameterEmpty("checkCGPacs"))
                    {
                        bool.TryParse(this.Parameter["checkCGPacs"], out chkCGPacs);
                    }
                }
                catch (Exception){}

                //execute the monitor
                res = funcs.getM1HealthInfo(progdirm1, progdircg, chkCGPacs, res);
            }
            catch (Exception e)
            {
                // The state is not changed here, so the summary below takes whatever state res had
                // when the exception happened.
                log4.Error("M1 HEalth, init", e);
                res.Message = "An unknown error occured during the initialisation of our M1 Health check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }


            // The summary is added after every path, so it always reflects the final overall
            // state.
            res.addValue("summary", new ResultValue(res.State));

            return res;
        }

        /// <summary>
        /// Gets a default agent configuration if M1 is installed
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configList = new List<AgentConfiguration>();

            try
            {
                //create only a default configuration if M1 is installed on this machine to setup as less as possible
                if (funcs.isM1Installed())
                {
                    // A default configuration is offered only on machines with M1 installed; the
                    // 60 is passed to the configuration as given.
                    AgentConfiguration ac = new AgentConfiguration(this.AgentType, "M1 Health", 60);
                    configList.Add(ac);
                }

            }
            catch (Exception e)
            {
                log4.Error("M1Health, isInstallable", e);
            }

            return configList;
        }
    }


}
