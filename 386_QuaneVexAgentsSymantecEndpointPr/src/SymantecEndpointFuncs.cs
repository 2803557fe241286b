/*
 * Checks endpoint protection health on this machine and turns it into one Result with a text
 * report. getSymantecEndpointInfo looks for the product's registry keys through isSEPInstalled,
 * restarts a 32-bit helper process and reads a JSON snapshot from it over .NET Remoting IPC. It
 * then sorts the listed clients into servers and workstations and checks their pattern age, host
 * integrity, recent infections and license days. Server-or-workstation lookups come from Active
 * Directory: findClientInfoFromAD fills the shared computers cache once, and isComputerServerViaAD
 * queries a single name on a cache miss. getClients reuses the same remote snapshot and cache to
 * return online status for workstations only.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Agent.Common.SpecialFunctions;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using static QuaneVex.ThirtyTwoBitInterface.ThirtyTwoBitOperations;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;

namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
  /// <summary>
  /// Holds state between calls only in the computers cache. Every other value is local to one call,
  /// so an instance can run the check repeatedly.
  /// </summary>
  internal class SymantecEndpointFuncs
  {
    /// <summary>
    /// The logger is keyed to the agent type, not to this class, so these debug entries appear
    /// under the agent's logger name.
    /// </summary>
    private static readonly ILog log4 = LogManager.GetLogger(typeof (SymantecEndpointProtectionAgent));
    /// <summary>
    /// Cache from computer name to whether Active Directory reports a server OS. It is filled in
    /// bulk only when empty, and single-name lookups are never added to it.
    /// </summary>
    private Dictionary<string, bool> computers = new Dictionary<string, bool>();

    /// <summary>
    /// Expects result to come in with State OK; any other incoming state skips the whole check and
    /// returns only the header text as Message. Each failed sub-check sets State to NotExisting and
    /// adds a keyed ResultValue, and nothing sets it back to OK. daysServer and daysClient are
    /// pattern-age limits in days, maxClientFailed is a percentage, and maxDaysBeforeLicExpire is a
    /// day count.
    /// </summary>
    public Result getSymantecEndpointInfo(
      string password,
      int daysServer,
      int daysClient,
      int maxDaysBeforeLicExpire,
      int maxClientFailed,
      string ignoreClients,
      bool ignoreLeftAlone,
      string guid,
      Result result)
    {
      StringBuilder ignoredClientsBuilder = new StringBuilder();
      StringBuilder messageBuilder = new StringBuilder();
      messageBuilder.AppendLine("Symantec Endpoint Protection Overview");
      messageBuilder.AppendLine("---------------------------------------------------------------");
      try
      {
        try
        {
          // A missing registry key and an exception from isSEPInstalled are handled the same way.
          // Both give the notInstalled value and NotExisting, which makes the block at the next
          // State test skip.
          if (!this.isSEPInstalled())
          {
            messageBuilder.AppendLine("--No Symantec Endpoint Protection found!");
            result.addValue("notInstalled", new ResultValue(ResultState.NotExisting));
            result.State = ResultState.NotExisting;
          }
        }
        catch (Exception ex1)
        {
          SymantecEndpointFuncs.log4.Debug("SymantecEndPointProtection detection", ex1);
          messageBuilder.AppendLine("--No Symantec Endpoint Protection found!");
          result.addValue("notInstalled", new ResultValue(ResultState.NotExisting));
          result.State = ResultState.NotExisting;
        }
      }
      catch (Exception ex)
      {
        SymantecEndpointFuncs.log4.Debug("Symantec Endpoint Protection init", ex);
        messageBuilder.AppendLine("An unknown error has occured in during the initialisation of our Symantec Endpoint check!");
        result.State = ResultState.NotExisting;
        result.addValue("unknownInitErr", new ResultValue(ResultState.NotExisting));
      }
      if (result.State == ResultState.OK)
      {
        Process process = null;
        try
        {
          // An empty cache triggers a fresh directory scan. If the scan fails, it returns an empty
          // dictionary, so the next call tries again.
          if (this.computers.Count == 0)
            this.computers = this.findClientInfoFromAD();
          try
          {
            // Every running helper is killed first, with a one-second pause after each kill. The
            // count below is then normally zero, so each check starts a new helper. Kill errors
            // are swallowed, so a helper that survives is reused instead.
            foreach (Process processesByName in Process.GetProcessesByName("QuaneVex.Start32Bit"))
            {
              processesByName.Kill();
              Thread.Sleep(1000);
            }
          }
          catch (Exception ex)
          {
          }
          try
          {
            SymantecEndpointFuncs.log4.Debug("Count Procs: " + Process.GetProcessesByName("QuaneVex.Start32Bit").Length.ToString());
            int helperCount = Process.GetProcessesByName("QuaneVex.Start32Bit").Length;
            // A new helper is started only when none is running. Its ID is stored against guid
            // through ProcessHelper, and a failure to store it is only logged.
            if (helperCount == 0)
            {
              process = new Process();
              ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(PathTools.getExecutingAssemblyPath(), "QuaneVex.Start32Bit.exe"));
              processStartInfo.UseShellExecute = false;
              processStartInfo.CreateNoWindow = true;
              process.StartInfo = processStartInfo;
              SymantecEndpointFuncs.log4.Debug("start process");
              process.Start();
              try
              {
                new ProcessHelper().saveLastProcessID(ExternalProcessType.SymantecEndpointAgent, guid, process.Id);
                SymantecEndpointFuncs.log4.Debug("saved procID " + process.Id.ToString() + " for guid " + guid);
              }
              catch (Exception ex)
              {
                SymantecEndpointFuncs.log4.Debug("Could not save procID", ex);
              }
              // The remoting call further down needs the helper to be listening. This fixed
              // 30-second pause is the only wait, and there is no readiness check.
              Thread.Sleep(30000);
            }
          }
          catch (Exception ex1)
          {
            SymantecEndpointFuncs.log4.Debug("SymantecEndpointProtection start server", ex1);
            messageBuilder.AppendLine("Could not start 32 bit engine for Symantec Endpoint Protection. Please check the SE3 log files for more information");
            result.State = ResultState.NotExisting;
            result.addValue("wrapperErr", new ResultValue(ResultState.NotExisting));
          }
          if (result.State == ResultState.OK)
          {
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Days);
            // RegisterChannel throws if a channel with the same name is registered twice. The
            // guard therefore registers the unnamed IpcChannel only while no channel at all exists
            // in the process.
            if (ChannelServices.RegisteredChannels.Length == 0)
            {
              ChannelServices.RegisterChannel(new IpcChannel(), true);
              SymantecEndpointFuncs.log4.Debug("register channel");
            }
            // Activator.GetObject only builds a proxy, so connection problems surface on
            // getResult. Those exceptions reach the outer catch and are reported as unknownErr.
            // The date passed is one month back, which matches the "last month" wording of the
            // infection report.
            ElementResultObject appendedData = ((BackupResult) Activator.GetObject(typeof (BackupResult), "ipc://SE3Remoting/ThirtyTwoBitOperations")).getResult(password, DateTime.Now.AddMonths(-1));
            if (!appendedData.appendedData.ContainsKey("json"))
            {
              result.State = ResultState.NotExisting;
              result.addValue("unknownRemoteErr", new ResultValue(ResultState.NotExisting));
              messageBuilder.AppendLine("--An unknown error occured with the given remote data from Symantec Endpoint Protection!");
            }
            else
            {
              // Despite its name, allowedClients holds the names to skip, parsed from
              // ignoreClients. The test uses List.Contains on strings, so a name must match
              // exactly, including case.
              List<string> allowedClients = OCCRemoteListParser.parseRemoteList(ignoreClients);
              // The ignored-clients heading is written only when the ignore setting is non-empty.
              // Its entries go into a separate builder that is appended after the integrity
              // sections.
              if (ignoreClients.Any<char>())
              {
                ignoredClientsBuilder.AppendLine();
                ignoredClientsBuilder.AppendLine("Ignored Clients");
                ignoredClientsBuilder.AppendLine("---------------------------------------------------------------");
              }
              SymantecEndpointFuncs.log4.Debug("json: " + appendedData.appendedData["json"]);
              // The snapshot must have a "clients" array and a "virusInfo" array. A missing array
              // or a malformed element throws and ends the check through the outer catch.
              JObject jobject = JObject.Parse(appendedData.appendedData["json"]);
              JArray clientArray = (JArray) jobject["clients"];
              int serverCount = 0;
              int workstationCount = 0;
              List<EndpointClient> outdatedServers = new List<EndpointClient>();
              List<EndpointClient> outdatedClients = new List<EndpointClient>();
              List<EndpointClient> integrityProblemServers = new List<EndpointClient>();
              List<EndpointClient> integrityProblemClients = new List<EndpointClient>();
              List<InfectedEndpoint> infectedEndpointList = new List<InfectedEndpoint>();
              foreach (JToken jtoken in clientArray)
              {
                JObject clientJson = (JObject) jtoken;
                EndpointClient endpointClient = new EndpointClient();
                endpointClient.Name = ((JValue) clientJson["name"]).Value.ToString();
                if (allowedClients.Contains(endpointClient.Name))
                {
                  ResultValue resultValue = new ResultValue(ResultState.Info);
                  resultValue.addValue("name", endpointClient.Name);
                  result.addValue("ignClientInfo", resultValue);
                  ignoredClientsBuilder.AppendLine("----" + endpointClient.Name);
                }
                else
                {
                  bool isServer = false;
                  // On a cache miss the name is looked up in Active Directory directly. That
                  // lookup returns false on any failure, so a name unknown to the directory is
                  // counted as a workstation.
                  if (this.computers.ContainsKey(endpointClient.Name))
                    isServer = this.computers[endpointClient.Name];
                  else
                    isServer = this.isComputerServerViaAD(endpointClient.Name);
                  // statusCode, reasonCode, reasonDesc and infected are required. A missing key
                  // gives a null JValue, and the failing .Value or int.Parse aborts the whole
                  // check, while online and rebootReq below may be missing.
                  endpointClient.StatusCode = (HiStatusCode) int.Parse(((JValue) clientJson["statusCode"]).Value.ToString());
                  endpointClient.ReasonCode = (HiReasonCode) int.Parse(((JValue) clientJson["reasonCode"]).Value.ToString());
                  endpointClient.ReasonDesc = ((JValue) clientJson["reasonDesc"]).Value.ToString();
                  try
                  {
                    // If the pattern fields are missing or unparsable, PattDate becomes
                    // DateTime.MinValue and PattRev becomes -1. MinValue is older than any cutoff,
                    // so such a client is always counted as out of date.
                    endpointClient.PattDate = DateTime.Parse(((JValue) clientJson["patternDate"]).Value.ToString());
                    endpointClient.PattRev = int.Parse(((JValue) clientJson["pattRev"]).Value.ToString());
                  }
                  catch (Exception ex)
                  {
                    endpointClient.PattDate = DateTime.MinValue;
                    endpointClient.PattRev = -1;
                  }
                  endpointClient.IsInfected = int.Parse(((JValue) clientJson["infected"]).Value.ToString());
                  try
                  {
                    // A missing or non-numeric online field leaves IsOnline at whatever value
                    // EndpointClient starts with.
                    endpointClient.IsOnline = int.Parse(((JValue) clientJson["online"]).Value.ToString());
                  }
                  catch (Exception ex)
                  {
                  }
                  try
                  {
                    endpointClient.RebootReq = int.Parse(((JValue) clientJson["rebootReq"]).Value.ToString());
                    endpointClient.RebootReas = ((JValue) clientJson["rebootReq"]).Value.ToString();
                  }
                  catch (Exception ex)
                  {
                  }
                  // Host integrity is flagged only when the status code is Success and the reason
                  // is one of the five listed. This test is separate from the pattern-age test, so
                  // a client can appear in both reports.
                  if (endpointClient.StatusCode == HiStatusCode.Success && (endpointClient.ReasonCode == HiReasonCode.Antivirus_not_running || endpointClient.ReasonCode == HiReasonCode.Check_is_disabled || endpointClient.ReasonCode == HiReasonCode.Check_is_incomplete || endpointClient.ReasonCode == HiReasonCode.Location_changed || endpointClient.ReasonCode == HiReasonCode.Script_failed))
                  {
                    if (isServer)
                      integrityProblemServers.Add(endpointClient);
                    else
                      integrityProblemClients.Add(endpointClient);
                  }
                  // serverCount and workstationCount count checked clients only. Ignored clients
                  // are not part of either count.
                  if (isServer)
                  {
                    ++serverCount;
                    // The cutoff is now minus daysServer days. For example, with daysServer 3, a
                    // pattern 4 days old falls before the cutoff and is counted as outdated, while
                    // one 2 days old is not.
                    DateTime dateTime = DateTime.Now.AddDays((double) -daysServer);
                    SymantecEndpointFuncs.log4.Debug("pattDat Srv: " + endpointClient.PattDate.ToString());
                    if (endpointClient.PattDate < dateTime)
                      outdatedServers.Add(endpointClient);
                  }
                  else
                  {
                    ++workstationCount;
                    DateTime dateTime = DateTime.Now.AddDays((double) -daysClient);
                    SymantecEndpointFuncs.log4.Debug("pattDat CL: " + endpointClient.PattDate.ToString());
                    if (endpointClient.PattDate < dateTime)
                      outdatedClients.Add(endpointClient);
                  }
                }
              }
              // Servers have no tolerance: one outdated server is enough to set NotExisting.
              // Workstations are only judged against the maxClientFailed percentage.
              if (outdatedServers.Count > 0)
              {
                result.State = ResultState.NotExisting;
                messageBuilder.AppendLine("--ERROR: " + outdatedServers.Count + " servers are out of date (  of " + serverCount + " )");
                foreach (EndpointClient endpointClient in outdatedServers)
                {
                  ResultValue resultValue1 = new ResultValue(ResultState.Info);
                  resultValue1.addValue("name", endpointClient.Name);
                  // The text test singles out the DateTime.MinValue fallback set above. Under a
                  // day.month.year culture format it prints as 01.01.0001, so the test depends on
                  // that format.
                  if (!endpointClient.PattDate.ToString().Contains("01.01.0001"))
                  {
                    messageBuilder.AppendLine("----" + endpointClient.Name + ", Last signature update:  " + endpointClient.PattDate + " (Rev: " + endpointClient.PattRev + ")");
                    resultValue1.addValue("lastUpdate", endpointClient.PattDate.ToString() + " (Rev: " + endpointClient.PattRev.ToString() + ")");
                  }
                  else
                    messageBuilder.AppendLine("----" + endpointClient.Name + "no signature update was running yet");
                  // RebootReq stays at its initial value unless the optional rebootReq field
                  // parsed as an integer. Only the value 1 produces the restart note.
                  if (endpointClient.RebootReq == 1)
                  {
                    resultValue1.addValue("restart", 1);
                    messageBuilder.AppendLine("--------Restart is required!");
                  }
                  result.addValue("oodSrvs", resultValue1);
                }
                ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                resultValue.addValue("count", outdatedServers.Count);
                resultValue.addValue("total", serverCount);
                result.addValue("oodSrvHeadErr", resultValue);
              }
              else
              {
                messageBuilder.AppendLine("--OK: All servers are up to date ( " + serverCount.ToString() + " servers )");
                ResultValue resultValue = new ResultValue(ResultState.OK);
                resultValue.addValue("total", serverCount);
                result.addValue("oodSrvHeadOK", resultValue);
              }
              if (outdatedClients.Count > 0)
              {
                // workstationCount is never zero here, because the list can only have entries
                // when workstations were counted.
                double outdatedPercent = Math.Round((double) outdatedClients.Count / (double) workstationCount * 100.0, 1);
                if (outdatedPercent > (double) maxClientFailed)
                {
                  result.State = ResultState.NotExisting;
                  messageBuilder.AppendLine("--ERROR: " + outdatedClients.Count + " clients are out of date ( of " + workstationCount + ")");
                  int listedCount = 0;
                  using (List<EndpointClient>.Enumerator enumerator = outdatedClients.GetEnumerator())
                  {
                    while (enumerator.MoveNext())
                    {
                      EndpointClient c = enumerator.Current;
                      // Only the first ten outdated workstations are written out in detail. The
                      // count and percentage in the summary still cover all of them.
                      if (listedCount < 10)
                      {
                        ResultValue resultValue1 = new ResultValue(ResultState.Info);
                        resultValue1.addValue("name", c.Name);
                        if (!c.PattDate.ToString().Contains("01.01.0001"))
                        {
                          messageBuilder.AppendLine("----" + c.Name + ", Last signature update:  " + c.PattDate + " (Rev: " + c.PattRev + ")");
                          resultValue1.addValue("lastUpdate", c.PattDate.ToString() + " (Rev: " + c.PattRev.ToString() + ")");
                        }
                        else
                          messageBuilder.AppendLine("----" + c.Name + "no signature update was running yet");
                        result.addValue("oodClients", resultValue1);
                        if (c.RebootReq == 1)
                        {
                          resultValue1.addValue("restart", 1);
                          messageBuilder.AppendLine("--------Restart is required!");
                        }
                      }
                      ++listedCount;
                    }
                  }
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("count", outdatedClients.Count);
                  resultValue.addValue("total", workstationCount);
                  resultValue.addValue("perc", outdatedPercent);
                  result.addValue("oodClHeadErr", resultValue);
                }
                else
                {
                  // Staying under the threshold leaves State unchanged. The outdated workstations
                  // are still listed, up to ten, as Info entries under the oodClHeadInf summary.
                  messageBuilder.AppendLine("--OK: " + outdatedClients.Count + " clients are out of date ( " + outdatedPercent + "% , thresshold: " + maxClientFailed + "% )");
                  ResultValue resultValue1 = new ResultValue(ResultState.Info);
                  resultValue1.addValue("count", outdatedClients.Count);
                  resultValue1.addValue("perc", outdatedPercent);
                  result.addValue("oodClHeadInf", resultValue1);
                  int listedCount = 0;
                  foreach (EndpointClient c in outdatedClients)
                  {
                    if (listedCount < 10)
                    {
                      ResultValue resultValue2 = new ResultValue(ResultState.Info);
                      resultValue2.addValue("name", c.Name);
                      if (!c.PattDate.ToString().Contains("01.01.0001"))
                      {
                        messageBuilder.AppendLine("----" + c.Name + ", Last signature update:  " + c.PattDate + " (Rev: " + c.PattRev + ")");
                        resultValue2.addValue("lastUpdate", c.PattDate.ToString() + " (Rev: " + c.PattRev.ToString() + ")");
                      }
                      else
                        messageBuilder.AppendLine("----" + c.Name + "no signature update was running yet");
                      result.addValue("oodClients", resultValue2);
                      if (c.RebootReq == 1)
                      {
                        resultValue2.addValue("restart", 1);
                        messageBuilder.AppendLine("--------Restart is required!");
                      }
                    }
                    ++listedCount;
                  }
                }
              }
              else
              {
                messageBuilder.AppendLine("--OK: All clients are up to date ( " + workstationCount.ToString() + " clients )");
                ResultValue resultValue = new ResultValue(ResultState.OK);
                resultValue.addValue("total", workstationCount);
                result.addValue("oodCHeadOK", resultValue);
              }
              // Integrity problems on servers or workstations set NotExisting with no threshold. A
              // line with "Online: No" also covers a missing or unparsable online field.
              if (integrityProblemServers.Count > 0)
              {
                result.State = ResultState.NotExisting;
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("Servers with Host integrity problems");
                messageBuilder.AppendLine("-----------------------------------------------");
                foreach (EndpointClient endpointClient in integrityProblemServers)
                {
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("name", endpointClient.Name);
                  resultValue.addValue("reas", endpointClient.ReasonCode.ToString());
                  resultValue.addValue("reasDesc", endpointClient.ReasonDesc.ToString());
                  // The online key is added only for a value of 1, so consumers must read its
                  // absence as offline or unknown.
                  if (endpointClient.IsOnline == 1)
                    resultValue.addValue("online", endpointClient.IsOnline);
                  result.addValue("errSrvOv", resultValue);
                  messageBuilder.AppendLine("----Server " + endpointClient.Name);
                  if (endpointClient.IsOnline == 1)
                    messageBuilder.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: Yes");
                  else
                    messageBuilder.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: No");
                  messageBuilder.AppendLine();
                }
              }
              if (integrityProblemClients.Count > 0)
              {
                result.State = ResultState.NotExisting;
                messageBuilder.AppendLine();
                messageBuilder.AppendLine("Clients with Host integrity problems");
                messageBuilder.AppendLine("-----------------------------------------------");
                foreach (EndpointClient endpointClient in integrityProblemClients)
                {
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("name", endpointClient.Name);
                  resultValue.addValue("reas", endpointClient.ReasonCode.ToString());
                  resultValue.addValue("reasDesc", endpointClient.ReasonDesc.ToString());
                  if (endpointClient.IsOnline == 1)
                    resultValue.addValue("online", endpointClient.IsOnline);
                  result.addValue("errClOv", resultValue);
                  messageBuilder.AppendLine("----Client " + endpointClient.Name);
                  if (endpointClient.IsOnline == 1)
                    messageBuilder.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: Yes");
                  else
                    messageBuilder.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: No");
                  messageBuilder.AppendLine();
                }
              }
              // These lines run even when nothing was ignored, in which case only blank lines are
              // added.
              ignoredClientsBuilder.AppendLine();
              messageBuilder.AppendLine(ignoredClientsBuilder.ToString());
              messageBuilder.AppendLine();
              messageBuilder.AppendLine("Virus Overview");
              messageBuilder.AppendLine("------------------------------------");
              JArray virusInfos = (JArray) jobject["virusInfo"];
              SymantecEndpointFuncs.log4.Debug("virusJSON " + virusInfos.ToString());
              foreach (JToken jtoken in virusInfos)
              {
                JObject infectionJson = (JObject) jtoken;
                ActualAction action = (ActualAction) int.Parse(((JValue) infectionJson["action"]).Value.ToString());
                SymantecEndpointFuncs.log4.Debug("Virus action: " + action.ToString());
                // Detections that ended cleaned, deleted, quarantined or allowed by the user are
                // left out of the report. LeftAlone is dropped only when ignoreLeftAlone is set,
                // and every other action counts as an open infection.
                if (action == ActualAction.Cleaned || action == ActualAction.CleandedOrMacrosDeleted || action == ActualAction.AllowedByUser || action == ActualAction.CleanedByDeleting || action == ActualAction.Deleted || action == ActualAction.Quarantine)
                  SymantecEndpointFuncs.log4.Debug("skipped because of action");
                else if (ignoreLeftAlone && action == ActualAction.LeftAlone)
                  SymantecEndpointFuncs.log4.Debug("skipped due to forced ignore flag for LEFTAlone");
                else
                {
                  InfectedEndpoint infectedEndpoint = new InfectedEndpoint();
                  infectedEndpoint.Action = action;
                  try
                  {
                    // Only the name has a fallback. source, date and the fields of each virus
                    // entry are required, and a missing one aborts the check through the outer
                    // catch.
                    infectedEndpoint.Name = ((JValue) infectionJson["name"]).Value.ToString();
                  }
                  catch
                  {
                    infectedEndpoint.Name = "-name not available-";
                  }
                  infectedEndpoint.Source = ((JValue) infectionJson["source"]).Value.ToString();
                  // The date is parsed only for this log line, yet a missing or unparsable date
                  // still throws to the outer handler.
                  SymantecEndpointFuncs.log4.Debug("Infection found: " + infectedEndpoint.Name + ", source: " + infectedEndpoint.Source + ", date:" + DateTime.Parse(((JValue) infectionJson["date"]).Value.ToString()).ToString());
                  foreach (JToken virusToken in (JArray) infectionJson["virusList"])
                  {
                    JObject virusJson = (JObject) virusToken;
                    VirusItem virusItem = new VirusItem();
                    virusItem.Name = ((JValue) virusJson["vName"]).Value.ToString();
                    virusItem.VLevel = (VirusLevel) int.Parse(((JValue) virusJson["vLevel"]).Value.ToString());
                    virusItem.VType = (VirusType) int.Parse(((JValue) virusJson["vType"]).Value.ToString());
                    virusItem.SvType = (SecondaryVirusType) int.Parse(((JValue) virusJson["svType"]).Value.ToString());
                    infectedEndpoint.Viruses.Add(virusItem);
                  }
                  // Duplicates are dropped only as far as InfectedEndpoint's own equality
                  // recognizes them. List.Contains calls Equals on each stored entry.
                  if (!infectedEndpointList.Contains(infectedEndpoint))
                    infectedEndpointList.Add(infectedEndpoint);
                }
              }
              if (infectedEndpointList.Count == 0)
              {
                messageBuilder.AppendLine("--No infections found ( in the last month)");
                result.addValue("noInfect", new ResultValue(ResultState.OK));
              }
              else
              {
                // Any remaining infection sets NotExisting. The report then lists at most nine
                // endpoints, with at most two virus items each, while all entries count toward the
                // decision.
                result.State = ResultState.NotExisting;
                int listedEndpoints = 0;
                foreach (InfectedEndpoint infectedEndpoint in infectedEndpointList)
                {
                  if (listedEndpoints < 9)
                  {
                    ResultValue resultValue1 = new ResultValue(ResultState.NotExisting);
                    messageBuilder.AppendLine("--Name: " + infectedEndpoint.Name);
                    messageBuilder.AppendLine("-------Source: " + infectedEndpoint.Source + " Action: " + infectedEndpoint.Action.ToString());
                    resultValue1.addValue("name", infectedEndpoint.Name);
                    resultValue1.addValue("source", infectedEndpoint.Source.ToString());
                    resultValue1.addValue("action", infectedEndpoint.Action.ToString());
                    int listedViruses = 0;
                    foreach (VirusItem virus in infectedEndpoint.Viruses)
                    {
                      if (listedViruses < 2)
                      {
                        messageBuilder.AppendLine("--------------Item: " + virus.Name);
                        messageBuilder.AppendLine("--------------Level: " + virus.VLevel.ToString() + " ( " + virus.VType.ToString() + " , " + virus.SvType.ToString() + ")");
                        ResultValue resultValue2 = new ResultValue(ResultState.NotExisting);
                        resultValue2.addValue("name", virus.Name);
                        resultValue2.addValue("level", virus.VLevel.ToString());
                        resultValue2.addValue("type", virus.VType.ToString());
                        resultValue2.addValue("sType", virus.SvType.ToString());
                        resultValue1.addValue("vItems", resultValue2);
                      }
                      ++listedViruses;
                    }
                    result.addValue("virusInfo", resultValue1);
                    messageBuilder.AppendLine();
                  }
                  ++listedEndpoints;
                }
              }
              // num6 is not used.
              double num6 = -1.0;
              // The license section is optional. A value of -1 after rounding means the helper
              // gave no expiry, and the section is skipped.
              if (appendedData.appendedData.ContainsKey("Expiration In Days"))
              {
                // The number is parsed with the current culture and rounded to whole days. For
                // example, 12.6 becomes 13, which with maxDaysBeforeLicExpire 14 is an error, and
                // with 13 it is OK because the test is strictly less.
                double daysLeft = Math.Round(double.Parse(appendedData.appendedData["Expiration In Days"]), 0);
                if (daysLeft != -1.0)
                {
                  messageBuilder.AppendLine();
                  messageBuilder.AppendLine("License Overview");
                  messageBuilder.AppendLine("----------------------------------------");
                  // The rounded value is stored as a measurement in days, matching the unit set
                  // when the check began.
                  result.MeasurementValues.setValue("License days left", daysLeft);
                  ResultValue resultValue = null;
                  if (daysLeft < (double) maxDaysBeforeLicExpire)
                  {
                    result.State = ResultState.NotExisting;
                    messageBuilder.AppendLine("--ERROR: License expiration is in " + daysLeft.ToString() + " days");
                    resultValue = new ResultValue(ResultState.NotExisting);
                  }
                  else
                  {
                    messageBuilder.AppendLine("--OK: License still " + daysLeft.ToString() + " days left");
                    resultValue = new ResultValue(ResultState.OK);
                  }
                  resultValue.addValue("days", daysLeft);
                  result.addValue("licInfo", resultValue);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          SymantecEndpointFuncs.log4.Debug("SymantecEndpoint, unknown exec", ex);
          result.State = ResultState.NotExisting;
          result.addValue("unknownErr", new ResultValue(ResultState.NotExisting));
          messageBuilder.AppendLine("--An unknown error occured during the execution of our Symantec Endpoint check!");
        }
      }
      // Message is set on every path, including skipped and failed checks, so the caller always
      // gets at least the header.
      result.Message = messageBuilder.ToString();
      return result;
    }

    /// <summary>
    /// Returns a result from the first directory match, judging its operating system name and
    /// version with OSTools.isServer. No match, missing attributes, a domain lookup failure or any
    /// other exception all give false.
    /// </summary>
    private bool isComputerServerViaAD(string client)
    {
      try
      {
        using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + this.getMyDomain()))
        {
          using (DirectorySearcher directorySearcher = new DirectorySearcher(entry))
          {
            // The name is escaped before it goes into the filter, so characters such as
            // parentheses or asterisks match literally instead of changing the query.
            directorySearcher.Filter = "(&(objectCategory=computer)(CN=" + SymantecEndpointFuncs.escapeLdapFilterValue(client) + "))";
            directorySearcher.PropertiesToLoad.Add("operatingsystem");
            directorySearcher.PropertiesToLoad.Add("operatingsystemversion");
            foreach (SearchResult searchResult in directorySearcher.FindAll())
            {
              string value = searchResult.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
              return OSTools.isServer(searchResult.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), value);
            }
          }
        }
      }
      catch (Exception ex)
      {
      }
      return false;
    }

    /// <summary>
    /// Escapes each of the five characters that are special in LDAP filter values as a backslash
    /// and two hex digits. For example, "pc(1)*" becomes "pc\281\29\2a". A null or empty value is
    /// returned unchanged.
    /// </summary>
    private static string escapeLdapFilterValue(string value)
    {
      if (string.IsNullOrEmpty(value))
        return value;
      StringBuilder escaped = new StringBuilder();
      foreach (char ch in value)
      {
        switch (ch)
        {
          // The input is handled one character at a time, so the backslashes this method adds are
          // never escaped again.
          case '\\':
            escaped.Append("\\5c");
            break;
          case '*':
            escaped.Append("\\2a");
            break;
          case '(':
            escaped.Append("\\28");
            break;
          case ')':
            escaped.Append("\\29");
            break;
          case '\0':
            escaped.Append("\\00");
            break;
          default:
            escaped.Append(ch);
            break;
        }
      }
      return escaped.ToString();
    }

    /// <summary>
    /// Loads every computer object in the domain into a new name-to-server map. The map is empty
    /// when the domain lookup or the search fails.
    /// </summary>
    public Dictionary<string, bool> findClientInfoFromAD()
    {
      Dictionary<string, bool> dictionary = new Dictionary<string, bool>();
      try
      {
        using (DirectorySearcher directorySearcher = new DirectorySearcher(new DirectoryEntry("LDAP://" + this.getMyDomain())))
        {
          directorySearcher.Filter = "(objectClass=computer)";
          directorySearcher.PropertiesToLoad.Add("operatingsystem");
          directorySearcher.PropertiesToLoad.Add("operatingsystemversion");
          foreach (SearchResult searchResult in directorySearcher.FindAll())
          {
            // Each entry is guarded on its own, so an entry without OS attributes, or a name
            // already added, is skipped. For a duplicate name the first entry is kept.
            try
            {
              // The directory entry Name has the form "CN=host", so removing the prefix gives the
              // bare name matched against client names from the snapshot.
              string computerName = searchResult.GetDirectoryEntry().Name.Replace("CN=", "");
              string value = searchResult.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
              bool isServer = OSTools.isServer(searchResult.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), value);
              dictionary.Add(computerName, isServer);
            }
            catch (Exception ex)
            {
            }
          }
        }
      }
      catch (Exception ex)
      {
      }
      return dictionary;
    }

    /// <summary>
    /// Reads the Domain property of the first Win32_ComputerSystem instance through WMI. A query
    /// error or an empty result both end in a ManagementException, which both directory methods
    /// catch.
    /// </summary>
    private string getMyDomain()
    {
      try
      {
        foreach (ManagementBaseObject managementBaseObject in new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem").Get())
          return ((ManagementObject) managementBaseObject)["Domain"].ToString();
      }
      catch (Exception ex)
      {
        throw new ManagementException("Konnte Domäne nicht auslesen.", ex);
      }
      throw new ManagementException("Konnte Domäne nicht auslesen.");
    }

    /// <summary>
    /// Looks for the product key in the native registry view first, then under Wow6432Node for a
    /// 32-bit install on 64-bit Windows. Either key being present counts as installed.
    /// </summary>
    public bool isSEPInstalled()
    {
      bool isInstalled = false;
      Microsoft.Win32.RegistryKey localMachine = null;
      Microsoft.Win32.RegistryKey sepKey = null;
      try
      {
        localMachine = Microsoft.Win32.Registry.LocalMachine;
        sepKey = localMachine.OpenSubKey("Software\\Symantec\\Symantec Endpoint Protection");
        if (sepKey == null)
        {
          sepKey = localMachine.OpenSubKey("Software\\Wow6432Node\\Symantec\\Symantec Endpoint Protection");
          if (sepKey != null)
            isInstalled = true;
        }
        else
          isInstalled = true;
        return isInstalled;
      }
      catch (Exception ex)
      {
        SymantecEndpointFuncs.log4.Debug("Error while execute isSEPInstalled(): ", ex);
        // The rethrown exception keeps only the message of the original. The caller above catches
        // it and reports the product as not installed.
        throw new Exception(ex.Message);
      }
      finally
      {
        // Both handles are closed whatever the outcome, and errors while closing are ignored so
        // they cannot replace the return value or the rethrown exception.
        try
        {
          if (localMachine != null)
            localMachine.Close();
          if (sepKey != null)
            sepKey.Close();
        }
        catch (Exception ex)
        {
        }
      }
    }

    /// <summary>
    /// Performs the same remote snapshot call but neither registers an IPC channel nor starts the
    /// helper. A channel and a running helper from an earlier getSymantecEndpointInfo call in this
    /// process are needed.
    /// </summary>
    public Dictionary<string, OnlineStatus> getClients(string password)
    {
      ElementResultObject appendedData = ((BackupResult) Activator.GetObject(typeof (BackupResult), "ipc://SE3Remoting/ThirtyTwoBitOperations")).getResult(password, DateTime.Now.AddMonths(-1));
      Dictionary<string, OnlineStatus> dictionary = new Dictionary<string, OnlineStatus>();
      if (!appendedData.appendedData.ContainsKey("json"))
      {
        SymantecEndpointFuncs.log4.Debug("--An unknown error occured with the given remote data from Symantec Endpoint Protection!");
      }
      else
      {
        SymantecEndpointFuncs.log4.Debug("json: " + appendedData.appendedData["json"]);
        // Only the clients array is read here; virus and license data are ignored.
        foreach (JToken jtoken in (JArray) JObject.Parse(appendedData.appendedData["json"])["clients"])
        {
          JObject jobject = (JObject) jtoken;
          EndpointClient endpointClient = new EndpointClient();
          endpointClient.Name = ((JValue) jobject["name"]).Value.ToString();
          bool isServer = false;
          if (this.computers.ContainsKey(endpointClient.Name))
            isServer = this.computers[endpointClient.Name];
          else
            isServer = this.isComputerServerViaAD(endpointClient.Name);
          try
          {
            endpointClient.IsOnline = int.Parse(((JValue) jobject["online"]).Value.ToString());
          }
          catch (Exception ex)
          {
          }
          // Servers are left out, and the first entry for a name wins. IsOnline is cast straight
          // to OnlineStatus, so the enum must use the same numbers as the snapshot.
          if (!isServer && !dictionary.ContainsKey(endpointClient.Name))
            dictionary.Add(endpointClient.Name, (OnlineStatus) endpointClient.IsOnline);
        }
      }
      // A snapshot without json is only logged and gives an empty dictionary, so callers cannot
      // tell it apart from having no workstations.
      return dictionary;
    }
  }
}
