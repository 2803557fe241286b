/*
 * Reads optional agent parameters, falling back to a default for each one that is empty or cannot
 * be read. It passes them, together with a SensorDB and the initial result, to a MisaviaRaidFuncs
 * helper that builds the result. A "summary" value carrying the final state is then appended.
 * getConfigurations offers a single configuration, "Misavia Raid Health", only when
 * MisaviaInformation.isMisaViaServer() returns true.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;
using QuaneVex.Agent;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Misavia;

namespace QuaneVex.Agents.WelteRix
{
  [Agent("WelteRix", "1BED92B6-1815-4789-906F-CB990B358E75", false, Author = "Jordan Miller", Version = "1.0.416.0", CreateDate = "09.12.2015", Category = "Hardware")]
  public class WelteRix : GenericAgent
  {
    public override Result execute()
    {
      // The initial result ("main", 101, this.Guid) is passed into getMisaviaRaidInfo as its last
      // argument, and the returned object replaces it.
      var result = new Result("main", 101, this.Guid);

      try
      {
        var sensorDB = new SensorDB(this.GetType().Name, Guid);

        // SE Parameter
        var controller = "auto";
        // When "controller" is empty, the value "auto" is used.
        if (!isParameterEmpty("controller"))
        {
          controller = Parameter["controller"];
        }
        var toolPath = string.Empty;
        if (!isParameterEmpty("toolPath"))
        {
          toolPath = Parameter["toolPath"].ToString();
        }
        var ignoreBattery = false;
        try
        {
          if (!isParameterEmpty("ignoreBattery"))
          {
            // TryParse sets its out argument to false when parsing fails, so text such as "yes"
            // leaves ignoreBattery false.
            Boolean.TryParse(Parameter["ignoreBattery"], out ignoreBattery);
          }
        }
        catch (Exception)
        {
        }

        var disableSmart = false;
        try
        {
          if (!isParameterEmpty("disableSmart"))
          {
            Boolean.TryParse(Parameter["disableSmart"], out disableSmart);
          }
        }
        catch (Exception)
        {

        }
        var serialNumber = string.Empty;

        try
        {
          if (!isParameterEmpty("serialNumber"))
          {
            serialNumber = Parameter["serialNumber"];
          }
        }
        catch (Exception)
        {
        }
        var useMisaviaService = false;
        try
        {
          if (!isParameterEmpty("useMisaviaService"))
          {
            // Unlike the other flags this uses Parse; invalid text throws, is swallowed below, and
            // useMisaviaService stays false.
            useMisaviaService = Boolean.Parse(Parameter["useMisaviaService"]);
          }
        }
        catch (Exception)
        {
        }

        int maxMediaErrors = 5;
        try
        {
          if (!isParameterEmpty("maxMediaErrors"))
          {
            // int.Parse throws before assigning, so text such as "five" is swallowed below and
            // maxMediaErrors stays 5.
            maxMediaErrors = int.Parse(Parameter["maxMediaErrors"]);
          }
        }
        catch
        {
        }

        var warrantyDate = 30;
        try
        {
          if (!isParameterEmpty("warrantyDate"))
          {
            // Unlike maxMediaErrors, TryParse writes 0 when parsing fails, so "abc" gives
            // warrantyDate 0 rather than 30.
            int.TryParse(Parameter["warrantyDate"], out warrantyDate);
          }
        }
        catch (Exception)
        {
        }
        bool ignoreCache = false;
        try
        {
          if (!isParameterEmpty("ignoreCache"))
          {
            Boolean.TryParse(Parameter["ignoreCache"], out ignoreCache);
          }
        }
        catch (Exception)
        {
        }

        var reportLevelEvents = "Warning";
        try
        {
          if (!isParameterEmpty("reportLevelEvents"))
          {
            reportLevelEvents = Parameter["reportLevelEvents"];
          }
        }
        catch
        {
        }
        // ContainerLink and sensorDB are passed through alongside the parsed parameters.
        result = funcs.getMisaviaRaidInfo(controller, toolPath, ignoreBattery, disableSmart, serialNumber, useMisaviaService, maxMediaErrors, warrantyDate, ignoreCache, ContainerLink, reportLevelEvents, sensorDB, result);
      }
      catch (Exception e)
      {
        // Any exception from the steps above ends here, including one from constructing SensorDB.
        // The result becomes SeriousError with an "unknownInitErr" value.
        log4.Error("Misavia Raid execute", e);
        result.Message = "Unknown error occured while gathering information of your Misavia raid!";
        result.State = ResultState.SeriousError;
        result.addValue("unknownInitErr", new ResultValue(ResultState.SeriousError));
      }

      // The summary is added on both the success and error paths and mirrors whatever state result
      // holds at this point.
      var summary = new ResultValue(result.State);
      result.addValue("summary", summary);
      log4.Debug("result: " + result.ToString());
      return result;
    }

    /// <summary>
    /// A single helper instance is created per agent instance and used by execute.
    /// </summary>
    MisaviaRaidFuncs funcs = new MisaviaRaidFuncs();
    public override List<AgentConfiguration> getConfigurations()
    {
      List<AgentConfiguration> configurations = new List<AgentConfiguration>();
      try
      {
        // If the server check throws, the exception is logged at Debug level and an empty list is
        // returned.
        if (MisaviaInformation.isMisaViaServer())
        {
          AgentConfiguration configuration = new AgentConfiguration(this.AgentType, "Misavia Raid Health", 50);
          configurations.Add(configuration);
        }
      }
      catch (Exception e)
      {
        log4.Debug("Misavia Raid, isInstallable", e);
      }
      return configurations;
    }

    /// <summary>
    /// The logger is static, so all instances share it.
    /// </summary>
    private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WelteRix));
  }
}
