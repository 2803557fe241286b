/*
 * Checks the health of an Adaptec RAID controller as a pluggable agent. execute reads optional
 * ignore flags and thresholds from the Parameter map, falls back to defaults, and hands them with
 * a prepared Result to AdaptecRaidFuncs, whose return value becomes the result. Any exception
 * turns into a critical result, and a summary value that mirrors the final state is added on both
 * paths. getConfigurations offers a configuration when arcconf.exe is found through
 * determineUtilityPath or a storage manager registry key exists. startUtility runs a command-line
 * utility and returns its standard output.
 */
using I= QuaneVex.Agents.AdaptecRaidControllerAgent;
using log4net;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace QuaneVex.Agents.AdaptecRaidControllerAgent
{
    [Agent("AdaptecRaidControllerAgent", "D9A7F8D5-4CD3-4cfd-BFEA-F1092CD9722A",
        true,
        Author = "Alex Example",
        Version = "1.0.0.367",
        CreateDate = "02.06.2011",
        Category = "Operating System")]
    public class AdaptecRaidControllerAgent: GenericAgent
    {
        /// <summary>
        /// Instance field built from the Program Files folder; determineUtilityPath tries this
        /// folder before it looks in the registry.
        /// </summary>
        private string DEFAULT_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Adaptec Storage Manager");
        private const string UTILITY = "arcconf.exe";
        private const string CONTROLLER_NR = "Controllers found:";
        private const string CONTROLLER_MSG = "Check on Controller {0} SN:{1}";
        private const string LOGICAL_MESSAGE = "Check on Logical Device {0}";
        private const string PHYSICAL_MESSAGE = "Check on Physical Device Nr.{0}";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(I.AdaptecRaidControllerAgent));
        private const string SUCCESS_STATE = "optimal";
        /**
        * Check the Raid controller health incl. physical and logical HDD.
        */
        public override Result execute()
        {
            // Created before the try so the catch below can mark this same object critical if
            // anything fails before AdaptecRaidFuncs returns.
            Result r = new Result("main", 102, Guid);
            try
            {
                //get parameter
                string utilityPath = string.Empty;
                // When the parameter is missing, an empty utilityPath is passed on as is; execute
                // never calls determineUtilityPath.
                if (!isParameterEmpty("utilityPath")) { utilityPath = Parameter["utilityPath"]; }

                bool ignoreZMM = false;
                try
                {
                    if (!isParameterEmpty("ignoreZMM")) { Boolean.TryParse(Parameter["ignoreZMM"], out ignoreZMM); }
                }
                catch (Exception) { }//bad input: use default

                // Unlike the other ignore flags, ignoreSMART is passed as true unless the
                // parameter is given.
                bool ignoreSMART = true;
                try
                {
                    if (!isParameterEmpty("ignoreSMART")) { Boolean.TryParse(Parameter["ignoreSMART"], out ignoreSMART); }
                }
                catch (Exception) { }//bad input: use default

                bool ignoreFW = false;
                try
                {
                    if (!isParameterEmpty("ignoreFW")) { Boolean.TryParse(Parameter["ignoreFW"], out ignoreFW); }
                }
                catch (Exception) { }//bad input: use default

                bool ignoreCache = false;
                try
                {
                    if (!isParameterEmpty("ignoreCache")) { Boolean.TryParse(Parameter["ignoreCache"], out ignoreCache); }
                }
                catch (Exception) { }//bad input: use default

                // The reportLevelEvents text is passed through unchecked; "Warning" is used only
                // when the parameter is absent.
                string level = "Warning";
                try
                {
                    if (!isParameterEmpty("reportLevelEvents")) { level = Parameter["reportLevelEvents"]; }
                }
                catch (Exception) { }//bad input: use default

                // Both maxHDDTemp and maxAbortedCmds default to -1; how that value is read is left
                // to AdaptecRaidFuncs.
                int maxHDDTemp = -1;
                try
                {
                    if (!isParameterEmpty("maxHDDTemp")) { Int32.TryParse(Parameter["maxHDDTemp"], out maxHDDTemp); }
                }
                catch (Exception) { }//bad input: use default

                int maxMediaErrors = 5;
                try
                {
                    // Int32.Parse throws on bad or overflowing text, so the empty catch keeps the
                    // default: "7" gives 7, but "seven" leaves 5.
                    if (!isParameterEmpty("maxMediaErrors")) { maxMediaErrors = Int32.Parse(Parameter["maxMediaErrors"]); }
                }
                catch { }//not a valid input -> use default
                int maxAbortedCmds = -1;
                try{
                    if(!isParameterEmpty("maxAbortedCmds")) { maxAbortedCmds = int.Parse(Parameter["maxAbortedCmds"]);}
                }
                catch { }//not a valid input -> use default

                AdaptecRaidFuncs aa = new AdaptecRaidFuncs();
                // The returned object replaces r, so only what AdaptecRaidFuncs returns is
                // reported.
                r = aa.getAdaptecRaidHealth(utilityPath, ignoreZMM, ignoreSMART, ignoreFW, ignoreCache, level, maxHDDTemp, maxMediaErrors, maxAbortedCmds, r);
                
            }
            catch (Exception e)
            {
                AdaptecRaidControllerAgent.log4.Error(" Adaptec Raid execute", e);
                // Any failure lands here, including one from AdaptecRaidFuncs: the state becomes
                // CRITICAL, the message is fixed, and an unknownInitErr value marks it.
                r.State = ResultState.CRITICAL;
                r.Message = "No Adaptec Raid check could be made. Initialisation failed!";
                r.addValue("unknownInitErr", new ResultValue(ResultState.CRITICAL));
            }
            // Placed after the try/catch so both the normal and the failure path carry a summary
            // equal to the final state.
            ResultValue summary = new ResultValue(r.State); 
            r.addValue("summary", summary);
            AdaptecRaidControllerAgent.log4.Debug("RSM: " + r.ToString());
            return r;
        }

        /// <summary>
        /// Determines the path to the arcconf.exe utility
        /// </summary>
        /// <returns>path to arcconf.exe</returns>
        private string determineUtilityPath()
        {
            string arcconfPath = string.Empty;; //path to the adaptec raid utility
            // check if it's not in the default path
            if (!File.Exists(Path.Combine(DEFAULT_PATH, UTILITY))) //check if file in the default path exists
            {
                try
                {
                    //check if in registry
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adaptec\RAIDController\AAC\");
                    if (key != null)
                    {
                        // If TOP_PATH is absent, GetValue returns null and ToString throws; the
                        // catch logs this and the method returns an empty string. The combined
                        // path is not checked for existence here.
                        arcconfPath = Path.Combine(key.GetValue("TOP_PATH").ToString(), UTILITY);
                    }
                }
                catch (Exception e)
                {
                    AdaptecRaidControllerAgent.log4.Error("Adeptec Raid registry", e);
                }
            }
            else
            {
                return Path.Combine(DEFAULT_PATH, UTILITY);
            }

            // Empty when neither source yields a path; getConfigurations passes the result to
            // File.Exists, which returns false for an empty string.
            return arcconfPath;
        }

        /// <summary>
        /// Start the external program
        /// </summary>
        /// <param name="path">path to the utility</param>
        /// <param name="args">arguments which are passed to the utility</param>
        /// <returns>console output as string</returns>
        private string startUtility(string path, string args)
        {
            Process p = null;
            string res = string.Empty;
            AdaptecRaidControllerAgent.log4.Debug("Path:" + path);
            try
            {
                p = new Process();
                ProcessStartInfo pInfo = new ProcessStartInfo(path, args);
                // UseShellExecute must be false for the output redirection on the next lines to
                // work.
                pInfo.UseShellExecute = false;
                pInfo.CreateNoWindow = true;
                pInfo.RedirectStandardOutput = true;
                p.StartInfo = pInfo;
                p.Start();
                // Output is read to the end before WaitForExit in the finally, so the child can
                // finish even when its output fills the pipe buffer.
                res = p.StandardOutput.ReadToEnd();
                AdaptecRaidControllerAgent.log4.Debug("Adaptec print all Information of " + args + " : " + res);
            }
            catch (Exception e)
            {
                AdaptecRaidControllerAgent.log4.Error("Adaptec Raid startUtility with args " + args, e);
                // Callers see one exception type with the original as its inner exception; the
                // finally block still runs for the process.
                throw new Exception("Failed ro read controller information", e);
            }finally{
                if (p != null){
                    p.WaitForExit();
                    p.Close();
                }
            }
            
            
            return res;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            // Holds at most one entry and stays empty when nothing is detected or detection
            // throws.
            List<AgentConfiguration> agentConfig = new List<AgentConfiguration>();
            RegistryKey rootkey = null;
            RegistryKey key = null;
            try
            {
                //check if in registry 
                rootkey = Registry.LocalMachine;
                key = rootkey.OpenSubKey(@"Software\Adaptec\Adaptec Storage Manager");
                // Either source alone is enough: a resolved utility file that exists, or the
                // storage manager registry key.
                if (File.Exists(determineUtilityPath()) || key != null)
                {
                    AgentConfiguration config = new AgentConfiguration(AgentType, "Adaptec Raid Check", 5); //create config
                    agentConfig.Add(config);
                }
            }
            catch (Exception e)
            {
                AdaptecRaidControllerAgent.log4.Error("AdaptecRaidControllerAgent isInstallable" + e);
            }finally{
                // Closing is wrapped in its own try so an error here is ignored and the list is
                // still returned.
                try {
                    if(rootkey!=null)
                        rootkey.Close();
                    if (key != null)
                        key.Close();
                }
                catch (Exception) { }
            }            
            return agentConfig;
        }
    }
}
