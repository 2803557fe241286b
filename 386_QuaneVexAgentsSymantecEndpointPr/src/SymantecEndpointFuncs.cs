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
  internal class SymantecEndpointFuncs
  {
    private static readonly ILog log4 = LogManager.GetLogger(typeof (SymantecEndpointProtectionAgent));
    private Dictionary<string, bool> computers = new Dictionary<string, bool>();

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
      StringBuilder stringBuilder1 = new StringBuilder();
      StringBuilder stringBuilder2 = new StringBuilder();
      stringBuilder2.AppendLine("Symantec Endpoint Protection Overview");
      stringBuilder2.AppendLine("---------------------------------------------------------------");
      try
      {
        try
        {
          if (!this.isSEPInstalled())
          {
            stringBuilder2.AppendLine("--No Symantec Endpoint Protection found!");
            result.addValue("notInstalled", new ResultValue(ResultState.NotExisting));
            result.State = ResultState.NotExisting;
          }
        }
        catch (Exception ex1)
        {
          SymantecEndpointFuncs.log4.Debug((object) "SymantecEndPointProtection detection", ex1);
          stringBuilder2.AppendLine("--No Symantec Endpoint Protection found!");
          result.addValue("notInstalled", new ResultValue(ResultState.NotExisting));
          result.State = ResultState.NotExisting;
        }
      }
      catch (Exception ex)
      {
        SymantecEndpointFuncs.log4.Debug((object) "Symantec Endpoint Protection init", ex);
        stringBuilder2.AppendLine("An unknown error has occured in during the initialisation of our Symantec Endpoint check!");
        result.State = ResultState.NotExisting;
        result.addValue("unknownInitErr", new ResultValue(ResultState.NotExisting));
      }
      if (result.State == ResultState.OK)
      {
        Process process = (Process) null;
        try
        {
          if (this.computers.Count == 0)
            this.computers = this.findClientInfoFromAD();
          try
          {
            // Any running helper is killed before a fresh one is started, so every run talks to a
            // newly launched process. The one-second pause gives each process time to exit before
            // the next count. Failures here are swallowed on purpose, and the start attempt below
            // still runs.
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
            ILog log4 = SymantecEndpointFuncs.log4;
            string str1 = "Count Procs: ";
            int num1 = Process.GetProcessesByName("QuaneVex.Start32Bit").Length;
            string str2 = num1.ToString();
            string message = str1 + str2;
            log4.Debug((object) message);
            num1 = Process.GetProcessesByName("QuaneVex.Start32Bit").Length;
            // The helper is started only when no process of that name is left. If a kill failed
            // and an old instance survives, that instance is reused as it is.
            if (num1 == 0)
            {
              process = new Process();
              ProcessStartInfo processStartInfo = new ProcessStartInfo(Path.Combine(PathTools.getExecutingAssemblyPath(), "QuaneVex.Start32Bit.exe"));
              processStartInfo.UseShellExecute = false;
              processStartInfo.CreateNoWindow = true;
              process.StartInfo = processStartInfo;
              SymantecEndpointFuncs.log4.Debug((object) "start process");
              process.Start();
              try
              {
                new ProcessHelper().saveLastProcessID(ExternalProcessType.SymantecEndpointAgent, guid, process.Id);
                log4 = SymantecEndpointFuncs.log4;
                string str3 = "saved procID ";
                num1 = process.Id;
                string str4 = num1.ToString();
                string str5 = " for guid ";
                string str6 = guid;
                string message1 = str3 + str4 + str5 + str6;
                log4.Debug((object) message1);
              }
              catch (Exception ex)
              {
                SymantecEndpointFuncs.log4.Debug((object) "Could not save procID", ex);
              }
              // This fixed 30-second wait gives the helper time to open its IPC endpoint before
              // the remote call below. Nothing checks that the endpoint is actually ready.
              Thread.Sleep(30000);
            }
          }
          catch (Exception ex1)
          {
            SymantecEndpointFuncs.log4.Debug((object) "SymantecEndpointProtection start server", ex1);
            stringBuilder2.AppendLine("Could not start 32 bit engine for Symantec Endpoint Protection. Please check the SE3 log files for more information");
            result.State = ResultState.NotExisting;
            result.addValue("wrapperErr", new ResultValue(ResultState.NotExisting));
          }
          if (result.State == ResultState.OK)
          {
            result.MeasurementValues = new MeasurementValues(QuaneVex.DataTypes.Enums.MeasurementUnit.Days);
            // An IPC channel may be registered only once per AppDomain. Registering a second
            // channel with the same default name throws, so this only registers when no channel
            // exists at all.
            if (ChannelServices.RegisteredChannels.Length == 0)
            {
              ChannelServices.RegisterChannel((IChannel) new IpcChannel(), true);
              SymantecEndpointFuncs.log4.Debug((object) "register channel");
            }
            // The helper is asked for data from the last month only, for example from the same day
            // one month back. The "no infections in the last month" text relies on this window.
            ElementResultObject appendedData = ((BackupResult) Activator.GetObject(typeof (BackupResult), "ipc://SE3Remoting/ThirtyTwoBitOperations")).getResult(password, DateTime.Now.AddMonths(-1));
            if (!appendedData.appendedData.ContainsKey("json"))
            {
              result.State = ResultState.NotExisting;
              result.addValue("unknownRemoteErr", new ResultValue(ResultState.NotExisting));
              stringBuilder2.AppendLine("--An unknown error occured with the given remote data from Symantec Endpoint Protection!");
            }
            else
            {
              // Names in this list are excluded from every check. The heading below is added only
              // when the raw ignore string has at least one character, even if it parses to an
              // empty list.
              List<string> allowedClients = OCCRemoteListParser.parseRemoteList(ignoreClients);
              if (((IEnumerable<char>) ignoreClients).Any<char>())
              {
                stringBuilder1.AppendLine();
                stringBuilder1.AppendLine("Ignored Clients");
                stringBuilder1.AppendLine("---------------------------------------------------------------");
              }
              SymantecEndpointFuncs.log4.Debug((object) ("json: " + appendedData.appendedData["json"]));
              JObject jobject = JObject.Parse(appendedData.appendedData["json"]);
              JArray jarray1 = (JArray) jobject["clients"];
              int num1 = 0;
              int num2 = 0;
              List<EndpointClient> endpointClientList1 = new List<EndpointClient>();
              List<EndpointClient> endpointClientList2 = new List<EndpointClient>();
              List<EndpointClient> endpointClientList3 = new List<EndpointClient>();
              List<EndpointClient> endpointClientList4 = new List<EndpointClient>();
              List<InfectedEndpoint> infectedEndpointList = new List<InfectedEndpoint>();
              foreach (JToken jtoken in jarray1)
              {
                JObject jobject1 = (JObject) jtoken;
                EndpointClient endpointClient = new EndpointClient();
                endpointClient.Name = ((object) ((JValue) jobject1["name"]).Value).ToString();
                // Ignored clients are only listed. They never count toward the server or client
                // totals.
                if (allowedClients.Contains(endpointClient.Name))
                {
                  ResultValue resultValue = new ResultValue(ResultState.Info);
                  resultValue.addValue("name", (object) endpointClient.Name);
                  result.addValue("ignClientInfo", resultValue);
                  stringBuilder1.AppendLine("----" + endpointClient.Name);
                }
                else
                {
                  // The server/workstation split comes from the cached AD map. A name missing from
                  // that map triggers one directory query per client, and any failure in that
                  // query counts the client as a workstation.
                  bool flag = false;
                  if (this.computers.ContainsKey(endpointClient.Name))
                    flag = this.computers[endpointClient.Name];
                  else
                    flag = this.isComputerServerViaAD(endpointClient.Name);
                  endpointClient.StatusCode = (HiStatusCode) int.Parse(((object) ((JValue) jobject1["statusCode"]).Value).ToString());
                  endpointClient.ReasonCode = (HiReasonCode) int.Parse(((object) ((JValue) jobject1["reasonCode"]).Value).ToString());
                  endpointClient.ReasonDesc = ((object) ((JValue) jobject1["reasonDesc"]).Value).ToString();
                  // A missing or unparsable pattern date falls back to DateTime.MinValue, and its
                  // revision to -1. MinValue is always older than the cutoff, so such clients are
                  // always reported as out of date.
                  try
                  {
                    endpointClient.PattDate = DateTime.Parse(((object) ((JValue) jobject1["patternDate"]).Value).ToString());
                    endpointClient.PattRev = int.Parse(((object) ((JValue) jobject1["pattRev"]).Value).ToString());
                  }
                  catch (Exception ex)
                  {
                    endpointClient.PattDate = DateTime.MinValue;
                    endpointClient.PattRev = -1;
                  }
                  // Unlike the optional fields around it, "infected" is not guarded. A missing or
                  // non-numeric value aborts the whole check through the outer catch.
                  endpointClient.IsInfected = int.Parse(((object) ((JValue) jobject1["infected"]).Value).ToString());
                  try
                  {
                    endpointClient.IsOnline = int.Parse(((object) ((JValue) jobject1["online"]).Value).ToString());
                  }
                  catch (Exception ex)
                  {
                  }
                  try
                  {
                    endpointClient.RebootReq = int.Parse(((object) ((JValue) jobject1["rebootReq"]).Value).ToString());
                    // RebootReas is filled from the "rebootReq" field, so it holds the same text
                    // as the parsed RebootReq.
                    endpointClient.RebootReas = ((object) ((JValue) jobject1["rebootReq"]).Value).ToString();
                  }
                  catch (Exception ex)
                  {
                  }
                  // Only a successful host-integrity status combined with one of these reason
                  // codes counts as a problem. Every other status or reason is ignored here.
                  if (endpointClient.StatusCode == HiStatusCode.Success && (endpointClient.ReasonCode == HiReasonCode.Antivirus_not_running || endpointClient.ReasonCode == HiReasonCode.Check_is_disabled || endpointClient.ReasonCode == HiReasonCode.Check_is_incomplete || endpointClient.ReasonCode == HiReasonCode.Location_changed || endpointClient.ReasonCode == HiReasonCode.Script_failed))
                  {
                    if (flag)
                      endpointClientList3.Add(endpointClient);
                    else
                      endpointClientList4.Add(endpointClient);
                  }
                  // num1 counts checked servers and num2 counts checked workstations. Ignored
                  // clients are not part of either count.
                  if (flag)
                  {
                    ++num1;
                    // The cutoff is now minus the configured number of days. For example, with
                    // daysServer = 3, a server whose last pattern date is 4 days ago is out of
                    // date.
                    DateTime dateTime = DateTime.Now.AddDays((double) -daysServer);
                    SymantecEndpointFuncs.log4.Debug((object) ("pattDat Srv: " + endpointClient.PattDate.ToString()));
                    if (endpointClient.PattDate < dateTime)
                      endpointClientList1.Add(endpointClient);
                  }
                  else
                  {
                    ++num2;
                    DateTime dateTime = DateTime.Now.AddDays((double) -daysClient);
                    SymantecEndpointFuncs.log4.Debug((object) ("pattDat CL: " + endpointClient.PattDate.ToString()));
                    if (endpointClient.PattDate < dateTime)
                      endpointClientList2.Add(endpointClient);
                  }
                }
              }
              if (endpointClientList1.Count > 0)
              {
                result.State = ResultState.NotExisting;
                stringBuilder2.AppendLine("--ERROR: " + (object) endpointClientList1.Count + " servers are out of date (  of " + (object) num1 + " )");
                foreach (EndpointClient endpointClient in endpointClientList1)
                {
                  ResultValue resultValue1 = new ResultValue(ResultState.Info);
                  resultValue1.addValue("name", (object) endpointClient.Name);
                  // This detects the MinValue fallback by matching its printed text. The match
                  // works only when the current culture prints dates with dots, in day.month.year
                  // order. With other formats, MinValue is shown as a real update date.
                  if (!endpointClient.PattDate.ToString().Contains("01.01.0001"))
                  {
                    stringBuilder2.AppendLine("----" + endpointClient.Name + ", Last signature update:  " + (object) endpointClient.PattDate + " (Rev: " + (object) endpointClient.PattRev + ")");
                    ResultValue resultValue2 = resultValue1;
                    string key = "lastUpdate";
                    DateTime pattDate = endpointClient.PattDate;
                    string str1 = pattDate.ToString();
                    string str2 = " (Rev: ";
                    int num3 = endpointClient.PattRev;
                    string str3 = num3.ToString();
                    string str5 = ")";
                    string str6 = str1 + str2 + str3 + str5;
                    resultValue2.addValue(key, (object) str6);
                  }
                  else
                    stringBuilder2.AppendLine("----" + endpointClient.Name + "no signature update was running yet");
                  if (endpointClient.RebootReq == 1)
                  {
                    resultValue1.addValue("restart", (object) 1);
                    stringBuilder2.AppendLine("--------Restart is required!");
                  }
                  result.addValue("oodSrvs", resultValue1);
                }
                ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                resultValue.addValue("count", (object) endpointClientList1.Count);
                resultValue.addValue("total", (object) num1);
                result.addValue("oodSrvHeadErr", resultValue);
              }
              else
              {
                stringBuilder2.AppendLine("--OK: All servers are up to date ( " + num1.ToString() + " servers )");
                ResultValue resultValue = new ResultValue(ResultState.OK);
                resultValue.addValue("total", (object) num1);
                result.addValue("oodSrvHeadOK", resultValue);
              }
              // Out-of-date workstations fail the check only when their share, in percent and
              // rounded to one decimal, is above maxClientFailed. For example, 3 of 40 gives 7.5,
              // which passes with a threshold of 10 and fails with 5.
              if (endpointClientList2.Count > 0)
              {
                // num2 is never zero here, because the list can only have entries when
                // workstations were counted.
                double num3 = Math.Round((double) endpointClientList2.Count / (double) num2 * 100.0, 1);
                if (num3 > (double) maxClientFailed)
                {
                  result.State = ResultState.NotExisting;
                  stringBuilder2.AppendLine("--ERROR: " + (object) endpointClientList2.Count + " clients are out of date ( of " + (object) num2 + ")");
                  int num4 = 0;
                  using (List<EndpointClient>.Enumerator enumerator = endpointClientList2.GetEnumerator())
                  {
                    while (enumerator.MoveNext())
                    {
                      EndpointClient c = enumerator.Current;
                      // Only the first 10 out-of-date clients are written out in detail. The count
                      // and percentage below still cover all of them.
                      if (num4 < 10)
                      {
                        ResultValue resultValue1 = new ResultValue(ResultState.Info);
                        resultValue1.addValue("name", (object) c.Name);
                        if (!c.PattDate.ToString().Contains("01.01.0001"))
                        {
                          stringBuilder2.AppendLine("----" + c.Name + ", Last signature update:  " + (object) c.PattDate + " (Rev: " + (object) c.PattRev + ")");
                          ResultValue resultValue2 = resultValue1;
                          string key = "lastUpdate";
                          DateTime pattDate = c.PattDate;
                          string str1 = pattDate.ToString();
                          string str2 = " (Rev: ";
                          int num5 = c.PattRev;
                          string str3 = num5.ToString();
                          string str5 = ")";
                          string str6 = str1 + str2 + str3 + str5;
                          resultValue2.addValue(key, (object) str6);
                        }
                        else
                          stringBuilder2.AppendLine("----" + c.Name + "no signature update was running yet");
                        result.addValue("oodClients", resultValue1);
                        if (c.RebootReq == 1)
                        {
                          resultValue1.addValue("restart", (object) 1);
                          stringBuilder2.AppendLine("--------Restart is required!");
                        }
                      }
                      ++num4;
                    }
                  }
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("count", (object) endpointClientList2.Count);
                  resultValue.addValue("total", (object) num2);
                  resultValue.addValue("perc", (object) num3);
                  result.addValue("oodClHeadErr", resultValue);
                }
                else
                {
                  stringBuilder2.AppendLine("--OK: " + (object) endpointClientList2.Count + " clients are out of date ( " + (object) num3 + "% , thresshold: " + (object) maxClientFailed + "% )");
                  ResultValue resultValue1 = new ResultValue(ResultState.Info);
                  resultValue1.addValue("count", (object) endpointClientList2.Count);
                  resultValue1.addValue("perc", (object) num3);
                  result.addValue("oodClHeadInf", resultValue1);
                  int num4 = 0;
                  foreach (EndpointClient c in endpointClientList2)
                  {
                    // The same cap of 10 detailed entries applies when the share stays under the
                    // threshold.
                    if (num4 < 10)
                    {
                      ResultValue resultValue2 = new ResultValue(ResultState.Info);
                      resultValue2.addValue("name", (object) c.Name);
                      if (!c.PattDate.ToString().Contains("01.01.0001"))
                      {
                        stringBuilder2.AppendLine("----" + c.Name + ", Last signature update:  " + (object) c.PattDate + " (Rev: " + (object) c.PattRev + ")");
                        ResultValue resultValue3 = resultValue2;
                        string key = "lastUpdate";
                        DateTime pattDate = c.PattDate;
                        string str1 = pattDate.ToString();
                        string str2 = " (Rev: ";
                        int num5 = c.PattRev;
                        string str3 = num5.ToString();
                        string str5 = ")";
                        string str6 = str1 + str2 + str3 + str5;
                        resultValue3.addValue(key, (object) str6);
                      }
                      else
                        stringBuilder2.AppendLine("----" + c.Name + "no signature update was running yet");
                      result.addValue("oodClients", resultValue2);
                      if (c.RebootReq == 1)
                      {
                        resultValue2.addValue("restart", (object) 1);
                        stringBuilder2.AppendLine("--------Restart is required!");
                      }
                    }
                    ++num4;
                  }
                }
              }
              else
              {
                stringBuilder2.AppendLine("--OK: All clients are up to date ( " + num2.ToString() + " clients )");
                ResultValue resultValue = new ResultValue(ResultState.OK);
                resultValue.addValue("total", (object) num2);
                result.addValue("oodCHeadOK", resultValue);
              }
              // Any host-integrity problem on a server fails the check, with no threshold applied.
              if (endpointClientList3.Count > 0)
              {
                result.State = ResultState.NotExisting;
                stringBuilder2.AppendLine();
                stringBuilder2.AppendLine("Servers with Host integrity problems");
                stringBuilder2.AppendLine("-----------------------------------------------");
                foreach (EndpointClient endpointClient in endpointClientList3)
                {
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("name", (object) endpointClient.Name);
                  resultValue.addValue("reas", (object) endpointClient.ReasonCode.ToString());
                  resultValue.addValue("reasDesc", (object) endpointClient.ReasonDesc.ToString());
                  if (endpointClient.IsOnline == 1)
                    resultValue.addValue("online", (object) endpointClient.IsOnline);
                  result.addValue("errSrvOv", resultValue);
                  stringBuilder2.AppendLine("----Server " + endpointClient.Name);
                  if (endpointClient.IsOnline == 1)
                    stringBuilder2.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: Yes");
                  else
                    stringBuilder2.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: No");
                  stringBuilder2.AppendLine();
                }
              }
              // Host-integrity problems on workstations also fail the check, with no percentage
              // threshold, unlike stale signatures.
              if (endpointClientList4.Count > 0)
              {
                result.State = ResultState.NotExisting;
                stringBuilder2.AppendLine();
                stringBuilder2.AppendLine("Clients with Host integrity problems");
                stringBuilder2.AppendLine("-----------------------------------------------");
                foreach (EndpointClient endpointClient in endpointClientList4)
                {
                  ResultValue resultValue = new ResultValue(ResultState.NotExisting);
                  resultValue.addValue("name", (object) endpointClient.Name);
                  resultValue.addValue("reas", (object) endpointClient.ReasonCode.ToString());
                  resultValue.addValue("reasDesc", (object) endpointClient.ReasonDesc.ToString());
                  if (endpointClient.IsOnline == 1)
                    resultValue.addValue("online", (object) endpointClient.IsOnline);
                  result.addValue("errClOv", resultValue);
                  stringBuilder2.AppendLine("----Client " + endpointClient.Name);
                  if (endpointClient.IsOnline == 1)
                    stringBuilder2.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: Yes");
                  else
                    stringBuilder2.AppendLine("-------------Status: " + endpointClient.ReasonCode.ToString() + " ,Desc: " + endpointClient.ReasonDesc + " Online: No");
                  stringBuilder2.AppendLine();
                }
              }
              // The ignored-clients block is inserted here, between the integrity section and the
              // virus overview.
              stringBuilder1.AppendLine();
              stringBuilder2.AppendLine(stringBuilder1.ToString());
              stringBuilder2.AppendLine();
              stringBuilder2.AppendLine("Virus Overview");
              stringBuilder2.AppendLine("------------------------------------");
              JArray jarray2 = (JArray) jobject["virusInfo"];
              SymantecEndpointFuncs.log4.Debug((object) ("virusJSON " + jarray2.ToString()));
              foreach (JToken jtoken in jarray2)
              {
                JObject jobject1 = (JObject) jtoken;
                ActualAction enumData = (ActualAction) int.Parse(((object) ((JValue) jobject1["action"]).Value).ToString());
                SymantecEndpointFuncs.log4.Debug((object) ("Virus action: " + enumData.ToString()));
                // Infections that were already handled are skipped. "Left alone" is reported
                // unless the caller asks for it to be ignored.
                if (enumData == ActualAction.Cleaned || enumData == ActualAction.CleandedOrMacrosDeleted || enumData == ActualAction.AllowedByUser || enumData == ActualAction.CleanedByDeleting || enumData == ActualAction.Deleted || enumData == ActualAction.Quarantine)
                  SymantecEndpointFuncs.log4.Debug((object) "skipped because of action");
                else if (ignoreLeftAlone && enumData == ActualAction.LeftAlone)
                  SymantecEndpointFuncs.log4.Debug((object) "skipped due to forced ignore flag for LEFTAlone");
                else
                {
                  InfectedEndpoint infectedEndpoint = new InfectedEndpoint();
                  infectedEndpoint.Action = enumData;
                  try
                  {
                    infectedEndpoint.Name = ((object) ((JValue) jobject1["name"]).Value).ToString();
                  }
                  catch
                  {
                    infectedEndpoint.Name = "-name not available-";
                  }
                  infectedEndpoint.Source = ((object) ((JValue) jobject1["source"]).Value).ToString();
                  // The date is parsed only for this log line, but a missing or unparsable date
                  // still throws and aborts the whole check.
                  SymantecEndpointFuncs.log4.Debug((object) ("Infection found: " + infectedEndpoint.Name + ", source: " + infectedEndpoint.Source + ", date:" + DateTime.Parse(((object) ((JValue) jobject1["date"]).Value).ToString()).ToString()));
                  foreach (JToken jtoken1 in (JArray) jobject1["virusList"])
                  {
                    JObject jobject2 = (JObject) jtoken1;
                    VirusItem virusItem = new VirusItem();
                    virusItem.Name = ((object) ((JValue) jobject2["vName"]).Value).ToString();
                    virusItem.VLevel = (VirusLevel) int.Parse(((object) ((JValue) jobject2["vLevel"]).Value).ToString());
                    virusItem.VType = (VirusType) int.Parse(((object) ((JValue) jobject2["vType"]).Value).ToString());
                    virusItem.SvType = (SecondaryVirusType) int.Parse(((object) ((JValue) jobject2["svType"]).Value).ToString());
                    infectedEndpoint.Viruses.Add(virusItem);
                  }
                  // Contains uses EndpointClient equality as InfectedEndpoint defines it. Without
                  // an override this compares references, so it never finds a duplicate among the
                  // fresh objects built here.
                  if (!infectedEndpointList.Contains(infectedEndpoint))
                    infectedEndpointList.Add(infectedEndpoint);
                }
              }
              if (infectedEndpointList.Count == 0)
              {
                stringBuilder2.AppendLine("--No infections found ( in the last month)");
                result.addValue("noInfect", new ResultValue(ResultState.OK));
              }
              else
              {
                result.State = ResultState.NotExisting;
                int num3 = 0;
                foreach (InfectedEndpoint infectedEndpoint in infectedEndpointList)
                {
                  // At most 9 infected endpoints are detailed, and at most 2 virus items for each
                  // one. Any infection at all still fails the check.
                  if (num3 < 9)
                  {
                    ResultValue resultValue1 = new ResultValue(ResultState.NotExisting);
                    stringBuilder2.AppendLine("--Name: " + infectedEndpoint.Name);
                    stringBuilder2.AppendLine("-------Source: " + infectedEndpoint.Source + " Action: " + infectedEndpoint.Action.ToString());
                    resultValue1.addValue("name", (object) infectedEndpoint.Name);
                    resultValue1.addValue("source", (object) infectedEndpoint.Source.ToString());
                    resultValue1.addValue("action", (object) infectedEndpoint.Action.ToString());
                    int num4 = 0;
                    foreach (VirusItem virus in infectedEndpoint.Viruses)
                    {
                      if (num4 < 2)
                      {
                        stringBuilder2.AppendLine("--------------Item: " + virus.Name);
                        stringBuilder2.AppendLine("--------------Level: " + virus.VLevel.ToString() + " ( " + virus.VType.ToString() + " , " + virus.SvType.ToString() + ")");
                        ResultValue resultValue2 = new ResultValue(ResultState.NotExisting);
                        resultValue2.addValue("name", (object) virus.Name);
                        resultValue2.addValue("level", (object) virus.VLevel.ToString());
                        resultValue2.addValue("type", (object) virus.VType.ToString());
                        resultValue2.addValue("sType", (object) virus.SvType.ToString());
                        resultValue1.addValue("vItems", (object) resultValue2);
                      }
                      ++num4;
                    }
                    result.addValue("virusInfo", resultValue1);
                    stringBuilder2.AppendLine();
                  }
                  ++num3;
                }
              }
              // num6 is not used.
              double num6 = -1.0;
              if (appendedData.appendedData.ContainsKey("Expiration In Days"))
              {
                // The value is rounded to whole days. -1 is treated as "no licence data", and then
                // the licence section is left out.
                double num4 = Math.Round(double.Parse(appendedData.appendedData["Expiration In Days"]), 0);
                if (num4 != -1.0)
                {
                  stringBuilder2.AppendLine();
                  stringBuilder2.AppendLine("License Overview");
                  stringBuilder2.AppendLine("----------------------------------------");
                  result.MeasurementValues.setValue("License days left", num4);
                  ResultValue resultValue = (ResultValue) null;
                  // The check fails when fewer days remain than the limit. For example, with a
                  // limit of 30, 29 days left fails and 30 passes.
                  if (num4 < (double) maxDaysBeforeLicExpire)
                  {
                    result.State = ResultState.NotExisting;
                    stringBuilder2.AppendLine("--ERROR: License expiration is in " + num4.ToString() + " days");
                    resultValue = new ResultValue(ResultState.NotExisting);
                  }
                  else
                  {
                    stringBuilder2.AppendLine("--OK: License still " + num4.ToString() + " days left");
                    resultValue = new ResultValue(ResultState.OK);
                  }
                  resultValue.addValue("days", (object) num4);
                  result.addValue("licInfo", resultValue);
                }
              }
            }
          }
        }
        catch (Exception ex)
        {
          SymantecEndpointFuncs.log4.Debug((object) "SymantecEndpoint, unknown exec", ex);
          result.State = ResultState.NotExisting;
          result.addValue("unknownErr", new ResultValue(ResultState.NotExisting));
          stringBuilder2.AppendLine("--An unknown error occured during the execution of our Symantec Endpoint check!");
        }
      }
      // The message is always set, including after the not-installed, init or helper-start
      // failures, where the later sections are skipped.
      result.Message = stringBuilder2.ToString();
      return result;
    }

    /// <summary>
    /// Checks one computer by its CN in the current domain. It returns the result for the first
    /// match only, and gives false when nothing matches or the query or attributes fail.
    /// </summary>
    private bool isComputerServerViaAD(string client)
    {
      try
      {
        using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + this.getMyDomain()))
        {
          using (DirectorySearcher directorySearcher = new DirectorySearcher(entry))
          {
            // The client name is escaped before it goes into the filter, so characters such as '*'
            // or ')' in a name cannot change the query.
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
    /// Escapes the characters that are special in an LDAP filter value as a backslash followed by
    /// two hex digits, for example "a*b" becomes "a\2ab". Null and empty values are returned
    /// unchanged.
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
    /// Builds a map from computer name to whether it is a server. Computers without OS attributes,
    /// and any second entry with the same name, are skipped by the inner catch. Any failure in the
    /// directory search returns the entries collected so far, possibly none.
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
            try
            {
              // The key is the RDN with "CN=" removed, so it matches the plain client names sent
              // by the helper.
              string str = searchResult.GetDirectoryEntry().Name.Replace("CN=", "");
              string value = searchResult.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
              bool flag = OSTools.isServer(searchResult.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), value);
              dictionary.Add(str, flag);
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
    /// Returns the domain of the first Win32_ComputerSystem instance. Failures and an empty result
    /// both throw, and callers catch this.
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
    /// Both the native and the 32-bit registry views are checked, so an install under either one
    /// counts. Errors are rethrown with only the message, so the original stack is lost.
    /// </summary>
    public bool isSEPInstalled()
    {
      bool flag = false;
      Microsoft.Win32.RegistryKey registryKey1 = (Microsoft.Win32.RegistryKey) null;
      Microsoft.Win32.RegistryKey registryKey2 = (Microsoft.Win32.RegistryKey) null;
      try
      {
        registryKey1 = Microsoft.Win32.Registry.LocalMachine;
        registryKey2 = registryKey1.OpenSubKey("Software\\Symantec\\Symantec Endpoint Protection");
        if (registryKey2 == null)
        {
          registryKey2 = registryKey1.OpenSubKey("Software\\Wow6432Node\\Symantec\\Symantec Endpoint Protection");
          if (registryKey2 != null)
            flag = true;
        }
        else
          flag = true;
        return flag;
      }
      catch (Exception ex)
      {
        SymantecEndpointFuncs.log4.Debug((object) "Error while execute isSEPInstalled(): ", ex);
        throw new Exception(ex.Message);
      }
      finally
      {
        try
        {
          if (registryKey1 != null)
            registryKey1.Close();
          if (registryKey2 != null)
            registryKey2.Close();
        }
        catch (Exception ex)
        {
        }
      }
    }

    /// <summary>
    /// Returns the workstations from the helper data with their online status. Servers are left out
    /// and the first entry for each name wins. A missing or unparsable "online" value leaves
    /// IsOnline at the default of EndpointClient. The IPC channel and the helper process must
    /// already be set up by the caller.
    /// </summary>
    public Dictionary<string, OnlineStatus> getClients(string password)
    {
      ElementResultObject appendedData = ((BackupResult) Activator.GetObject(typeof (BackupResult), "ipc://SE3Remoting/ThirtyTwoBitOperations")).getResult(password, DateTime.Now.AddMonths(-1));
      Dictionary<string, OnlineStatus> dictionary = new Dictionary<string, OnlineStatus>();
      if (!appendedData.appendedData.ContainsKey("json"))
      {
        SymantecEndpointFuncs.log4.Debug((object) "--An unknown error occured with the given remote data from Symantec Endpoint Protection!");
      }
      else
      {
        SymantecEndpointFuncs.log4.Debug((object) ("json: " + appendedData.appendedData["json"]));
        foreach (JToken jtoken in (JArray) JObject.Parse(appendedData.appendedData["json"])["clients"])
        {
          JObject jobject = (JObject) jtoken;
          EndpointClient endpointClient = new EndpointClient();
          endpointClient.Name = ((object) ((JValue) jobject["name"]).Value).ToString();
          bool flag = false;
          if (this.computers.ContainsKey(endpointClient.Name))
            flag = this.computers[endpointClient.Name];
          else
            flag = this.isComputerServerViaAD(endpointClient.Name);
          try
          {
            endpointClient.IsOnline = int.Parse(((object) ((JValue) jobject["online"]).Value).ToString());
          }
          catch (Exception ex)
          {
          }
          if (!flag && !dictionary.ContainsKey(endpointClient.Name))
            dictionary.Add(endpointClient.Name, (OnlineStatus) endpointClient.IsOnline);
        }
      }
      return dictionary;
    }
  }
}
