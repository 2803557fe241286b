/*
 * Runs a printer health check against the host in the "ip" parameter and also serves that
 * printer's supply levels on request. execute reads the optional settings, passes them with a
 * prepared result to OKIPrinterFuncs, and then appends a "summary" value that copies the final
 * state. getRemoteData asks PrinterTonerFuncs for a map of supply names to levels and copies each
 * entry into the returned data. Both paths need "ip" to be set.
 */
using System;
using log4net;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.PrinterTonerAgent;
using QuaneVex.Agents.PrinterAlarmStatusAgent;

namespace QuaneVex.Agents.OKIPrinterHealthAgent
{

  [Agent("OKIPrinterHealthAgent",
    "840EE899-73DF-4CC7-9407-E18E81AADFFF",
    true,
    Version = "1.0.0.367",
    Category = "Network",
    Author = "Alex Example",
    CreateDate = "12.12.2014")]
  public class OKIPrinterHealthAgent : GenericAgent
  {

    private static readonly ILog log4 = LogManager.GetLogger(typeof(OKIPrinterHealthAgent));
    OKIPrinterFuncs funcs = new OKIPrinterFuncs();
    PrinterTonerFuncs listFuncs = new PrinterTonerFuncs();

    public override Result execute()
    {
      Result newResult = new Result("main", 100, this.Guid);

      // Without an ip the result is Unknown and has no summary value, because this returns before
      // the summary step.
      if (no_arguments())
      {
        newResult.State = ResultState.Unknown;
        return newResult;
      }
      try
      {
        string ip = Parameter["ip"];

        bool printerOfflineError = false;
        // TryParse leaves the flag false for text that is not a boolean, so an unreadable value
        // means offline devices are not errors.
        if (!isParameterEmpty("offlineDeviceIsError"))
          Boolean.TryParse(Parameter["offlineDeviceIsError"], out printerOfflineError);

        // The default of 20 applies only when minTonerLevel is empty. A non-numeric value makes
        // int.Parse throw, and the outer catch turns that into an Error result.
        int toner_min = 20;
        if (!isParameterEmpty("minTonerLevel"))
        {
          toner_min = int.Parse(Parameter["minTonerLevel"]);
        }
        string ignoreList = string.Empty;
        try
        {
          if (!isParameterEmpty("ignoreList"))
          {
            ignoreList = Parameter["ignoreList"];
          }
        }
        catch (Exception)
        {
        }        

        // The helper receives newResult and returns the result that is used from here on.
        newResult = funcs.getOKIPrinterInfo(ip, toner_min, printerOfflineError, ignoreList, newResult);

      }
      catch (Exception e)
      {
        log4.Error("OKIPrinterHealthAgent unknownInit", e);
        newResult.Message =
          "Unknown error occured while initialisating the Terra Cloud Backup check!";
        newResult.State = ResultState.Error;
        newResult.addValue("unknownInitErr", new ResultValue(ResultState.Error));
      }
      // The summary is added on both the success and the error path, and it carries the state at
      // this point.
      ResultValue summary = new ResultValue(newResult.State);
      newResult.addValue("summary", summary);

      return newResult;
    }

    public bool no_arguments()
    {
      return (isParameterEmpty("ip"));
    }

    public override RemoteData getRemoteData(string information)
    {
      RemoteData rmData = new RemoteData();
      try
      {
        if (isParameterEmpty("ip"))
        {
          rmData.setError("Please fill out the ip first");
          return rmData;
        }
        string ip = Parameter["ip"];
        Dictionary<string, double> supplyList = listFuncs.getPrinterSupplyList(ip);
        // An empty map becomes an error entry. An exception leaves rmData as it was at that
        // moment, and that is what gets returned.
        if (supplyList.Count == 0)
        {
          rmData.setError("No supply information found!");
        }
        else
        {
          foreach (KeyValuePair<string, double> item in supplyList)
          {
            rmData.addValue(item.Key, item.Value.ToString());
          }
        }

      }
      catch (Exception)
      { }

      return rmData;
    }

  }
}
