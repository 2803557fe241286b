/*
 * Agent entry point for the Dell hard disk check. execute reads the optional community, ignoreCtrl
 * and ignoreNonCritical parameters, passes them to the shared DellHardDiskFuncs instance, then
 * adds a summary value that mirrors the final state. getConfigurations offers one configuration
 * only when the local global-status value can be read over SNMP.
 */
using System;
using System.Collections.Generic;

// Logging
using log4net;

using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using System.Net;
using System.Net.NetworkInformation;

namespace QuaneVex.Agents.DellHarddiskCheckAgent
{
  [QuaneVex.DataTypes.Agents.Agent("DellHarddiskCheckAgent", "756EAF2D-DF6C-449f-82C3-BF59515959F5", true, Author = "Alex Example", Version = "1.0",
    CreateDate = "02.06.2011", Category = "Operating System")]
  public class DellHarddiskCheckAgent : GenericAgent
  {
    private static readonly ILog log4 = LogManager.GetLogger(typeof(DellHarddiskCheckAgent));
    /// <summary>
    /// A single instance serves every execute call.
    /// </summary>
    private DellHardDiskFuncs funcs = new DellHardDiskFuncs();



    public override Result execute()
    {
      Result sr = new Result("main", 100, this.Guid);
      try
      {
        // Stays "public" when the parameter is empty or reading it throws.
        string community = "public";
        try
        {
          if (!this.isParameterEmpty("community"))
          {
            community = this.Parameter["community"];
          }
        }
        catch (Exception) { }

        bool ignoreCtrlStatus = false;
        try
        {
          if(!this.isParameterEmpty("ignoreCtrl")){
            // Boolean.Parse accepts only true or false, in any letter case; anything else throws,
            // and the flag silently stays false.
            ignoreCtrlStatus = Boolean.Parse(Parameter["ignoreCtrl"]);
          }
        }
        catch (Exception) { }


        bool ignoreNonCritical = false;
        try
        {
          if (!this.isParameterEmpty("ignoreNonCritical"))
          {
            ignoreNonCritical = Boolean.Parse(Parameter["ignoreNonCritical"]);
          }
        }
        catch {}

        sr = funcs.getDellHardDiskHealth(community, ignoreCtrlStatus, ignoreNonCritical, sr);


      }
      catch (Exception e)
      {
        log4.Error("Dell Hard Disk,  init", e);
        sr.Message = "An unknown error occured during the initialisation of our Dell OpenManage Hard Disk check";
        sr.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
        sr.State = ResultState.Critical;
      }
      // Added after both the normal and the error path, so summary always reflects the final
      // state.
      sr.addValue("summary", new ResultValue(sr.State));
      return sr;
    }

    public override List<AgentConfiguration> getConfigurations()
    {
      List<AgentConfiguration> configurations = new List<AgentConfiguration>();
      try
      {
        SNMP snmp = new SNMP();
        System.Net.IPAddress ip;
        System.Net.IPAddress.TryParse("127.0.0.1", out ip);
        // Probe only: if this read throws, the list stays empty and the agent is not offered.
        snmp.getSNMPValue(ip, ".1.3.6.1.4.1.674.10893.1.20.110.13.0");

        AgentConfiguration config = new AgentConfiguration(this.AgentType, "Dell HardDisk Check", 5);
        configurations.Add(config);
      }
      catch (Exception e)
      {
        log4.Error("DellHarddiskCheckAgent isInstallable" + e);
      }
      return configurations;
    }
  }
}
