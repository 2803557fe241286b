/*
 * Agent that reports HP RAID health by handing its parameters to an HPRaidCLIFuncs helper, which
 * fills in a Result. execute reads three optional boolean switches and an optional tool path,
 * passes them and the starting Result to the helper, and always finishes by adding a "summary"
 * value. getConfigurations offers a single configuration only when an installed HP tool list
 * mentions hpacucli.exe. findAcuTool looks up the tool path in the registry's HP version-control
 * entries.
 */
using log4net;
using QuaneVex.Agent;
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agent.Generics;
using Microsoft.Win32;

namespace QuaneVex.Agents.HPAcuCliCheckAgent
{
    [Agent("HPAcuCliCheckAgent", "5027CBA8-06BB-4a8d-A50F-434333E706E8", false,
Author = "Alex Example", Version = "1.0.417.0", CreateDate = "04.05.2011",
Category = "Operating System")]
    public class HPAcuCliCheckAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(HPAcuCliCheckAgent));

        HPRaidCLIFuncs funcs = new HPRaidCLIFuncs();

      
        #region GenericAgentImplementations

        /// <summary>
        /// A missing switch and one that TryParse cannot read both end up false, because TryParse
        /// writes false to its out argument on failure. The "summary" value is added after the
        /// try/catch, so it is present on both the success path and the error path. It holds
        /// whatever State the helper or the catch block left.
        /// </summary>
        public override Result execute()
        {
            Result res = new Result("main", 102, Guid);
            try
            {
                String utilityPath = String.Empty;
                Boolean ignoreOnBoard=false, ignoreBattery=false, ignoreNotConfigured=false;
                if (!(isParameterEmpty("utilityPath")))
                    utilityPath = Parameter["utilityPath"];
                if (isParameterEmpty("ignoreNotConfigured"))
                    ignoreNotConfigured = false;
                else
                    Boolean.TryParse(Parameter["ignoreNotConfigured"], out ignoreNotConfigured);

                if (isParameterEmpty("ignoreOnBoard"))
                    ignoreOnBoard = false;
                else
                    Boolean.TryParse(Parameter["ignoreOnBoard"],out ignoreOnBoard);

                if (isParameterEmpty("ignoreBattery"))
                    ignoreBattery = false;
                else
                    Boolean.TryParse(Parameter["ignoreBattery"],out ignoreBattery);

                // The helper's return value replaces res, so any values added later attach to the
                // Result it returned. utilityPath is passed as an empty string when the parameter
                // is absent.
                res = funcs.getHPRaidHealthViaCLI(utilityPath, ignoreNotConfigured, ignoreOnBoard, ignoreBattery, res);
            }
            catch (Exception ex)
            {
                log4.Error("HP Raid CLI execute",ex);
                res.State = ResultState.Error;
                res.Message = "--Could not initialize HP Raid CLI check";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }
            res.addValue("summary", new ResultValue(res.State));
           return res;
        }

        /// <summary>
        /// On 64-bit systems the WOW6432Node path is read, which is where 32-bit software records
        /// its registry entries. If several subkey names contain "hpacucli", each match overwrites
        /// the path, so the last one in the enumeration wins. Any exception, such as a missing "0"
        /// subkey, is swallowed, and the method returns whatever path it had found so far. That may
        /// be an empty string.
        /// </summary>
        private string findAcuTool()
        {
            string AcuToolPath=String.Empty;
          
            RegistryKey progKey=null;
            try{
                if (OSTools.getArchitecture() == 64)
                    progKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Hewlett-Packard\\Version Control\\HPRevisionManagement");
                else
                    progKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Hewlett-Packard\\Version Control\\HPRevisionManagement");

                if (progKey != null)
                {
                    string[] ChildKeyNames = progKey.GetSubKeyNames();

                    foreach (string SingelKeyName in ChildKeyNames)
                    {
                        if (SingelKeyName.Contains("hpacucli"))
                        {
                            AcuToolPath = progKey.OpenSubKey(SingelKeyName).OpenSubKey("0").GetValue("ComponentKeyExpectedPath", "").ToString();
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            finally
            {
                try { if (progKey != null) progKey.Close(); }
                catch (Exception) { }
            }
            return AcuToolPath;
        }

        /// <summary>
        /// The returned list is either empty or holds one configuration. If detection throws, the
        /// error is logged and an empty list is returned instead of the exception.
        /// </summary>
        override public List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ConfigurationList = new List<AgentConfiguration>();
            try
            {

                if(Agent.Common.DetectFunctions.DetectFunctions.getHPToolInstalled().Contains("hpacucli.exe"))
                {
                AgentConfiguration SingleConfiguration = new AgentConfiguration(this.AgentType, "HP Array Status", 5);
                ConfigurationList.Add(SingleConfiguration);
                }
               
               
            }
            catch (Exception ex)
            {
                log4.Error("HPAcuCliCheckAgent isInstallable" + ex);
            }
            return ConfigurationList;

        }

        #endregion GenericAgentImplementations
    }
}
