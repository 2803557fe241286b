/*
 * Checks the health of an Avast management console. It copies the console's SQL Server Compact
 * database into the temp folder and reads signature downloads, client nodes, scan results and the
 * license file location from that copy. It combines these with Windows service states and Active
 * Directory server flags, and the outcome is one Result plus a text report. getAvastInformation
 * runs the sections in a fixed order: management overview, service health, update overview, virus
 * overview and license overview. Most sections catch their own exceptions, so a failing section
 * marks the result Critical and the later ones still run. The AD map in computers is built once
 * per instance and reused, while infectedClients and virusDictionary are recreated at each call
 * and filled by findInfectedClients.
 */
using QuaneVex.Agent.Common.Database;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;
using QuaneVex.Agents.Helpers.ServiceInfo;

namespace QuaneVex.Agents.AvastUpdateHealthAgent
{
  /// <summary>
  /// This class holds all functions of the AvastUpdateHealth Agent.
  /// </summary>
  class AvastUpdateHealthAgentFuncs
  {
    /// <summary>
    /// Logger of the agent.
    /// </summary>
    private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(
                                             typeof(AvastUpdateHealthAgent));

    /// <summary>
    /// Path for the .sdf datebase file of avast EMS management
    /// </summary>
    private const string DATABASEPATH =
      @"C:\ProgramData\AVAST Software\Administration Console\db.sdf";

    /// <summary>
    /// sql select
    /// </summary>
    private const string SQL_SELECT = "SELECT * FROM ";

    /// <summary>
    /// list for all infected clients
    /// </summary>
    private List<InfectedClient> infectedClients;

    /// <summary>
    /// Dictionary which matches virus to infected Client
    /// </summary>
    private Dictionary<string, List<InfectedClient>> virusDictionary;

    /// <summary>
    /// Dictionary which indicates whether clients are servers or not
    /// </summary>
    private Dictionary<string, bool> computers = new Dictionary<string, bool>();

    /// <summary>
    /// Gets all information of the avast management server.
    /// </summary>
    /// <param name="daysBeforeExp">How many days should pass before license expires.</param>
    /// <param name="maxFailedClients">Maximum count of failed clients.</param>
    /// <param name="daysClient">Days since last update from a client.</param>
    /// <param name="daysServer">Days since last update from an server.</param>
    /// <param name="result">The result object which stores all informations.</param>
    /// <returns></returns>
    public Result getAvastInformation(int daysBeforeExp, int maxFailedClients, int daysClient, int daysServer, Result result)
    {
      // create new stringbuilder and results object
      StringBuilder stringBuilder = new StringBuilder();
      // Holds one Client per node read from the Nodes table. It is the basis for the server and
      // client counts, the outdated percentage and the infection report.
      var mmsClients = new List<Client>();
      // Keyed by node name, so a name that shows up on several nodes is listed only once.
      var outdatedServers = new Dictionary<string, Client>();
      var outdatedClients = new Dictionary<string, Client>();
      // The manager points at the temp copy, not the console's live file, so the console database
      // is only read through the copy made below. The manager is disposed in the finally block.
      var dbManager = new DatabaseManager(new SQLCompact(Path.Combine(Path.GetTempPath(), "db.sdf")));
      // Both collections are recreated here so infections from an earlier call on the same
      // instance are not reported again. findInfectedClients appends to infectedClients.
      infectedClients = new List<InfectedClient>();
      virusDictionary = new Dictionary<string, List<InfectedClient>>();

      // Without the console database nothing else can be checked, so the method returns at once
      // with Critical and "notInstalled". No temp copy exists yet at this point.
      if (!File.Exists(DATABASEPATH))
      {
        log4.Error("Database path could not found: " + DATABASEPATH);
        stringBuilder.AppendLine("No Avast installation found. Please contact our support!");
        result.State = ResultState.Critical;
        result.addValue("notInstalled", new ResultValue(ResultState.Critical));
        result.Message = stringBuilder.ToString();
        return result;
      }

      //delete a leftover db.sdf in temp.
      DirectoryInfo downloadedMessageInfo = new DirectoryInfo(Path.GetTempPath());
      // A db.sdf left over from an earlier run is removed from the temp folder before the copy so
      // that it does not block the copy below. Files that are locked are skipped silently.
      foreach (FileInfo file in downloadedMessageInfo.GetFiles("db.sdf"))
      {
        try
        {
          file.Delete();
        }
        catch
        {
          // file may be in use
        }
      }
      // A subfolder named db.sdf is deleted recursively. A folder that is in use stays, and the run goes on.
      foreach (DirectoryInfo subDirectory in downloadedMessageInfo.GetDirectories("db.sdf"))
      {
        try
        {
          subDirectory.Delete(true);
        }
        catch
        {
          // file may be in use
        }
      }

      // This is the same temp path given to the DatabaseManager above.
      string databaseAdapted = Path.Combine(Path.GetTempPath(), "db.sdf");
      // File.Copy without the overwrite flag throws if a db.sdf that could not be deleted is still
      // in the temp folder. This call is outside the try block, so that exception reaches the
      // caller.
      File.Copy(DATABASEPATH, databaseAdapted);

      try
      {
        // AD is queried only while the map is empty. A reused instance keeps the map from its
        // first successful query. A failed domain lookup leaves the map empty, so the query is
        // tried again on the next call.
        if (computers.Count == 0)
        {
          computers = findClientInfoFromAD();
        }

        try
        {
          // A failure here is logged and flow goes on to the IsConnected check, which then adds
          // its own message.
          dbManager.dbConnect();
        }
        catch (Exception e)
        {
          log4.Error("SQL Compact Exception: " + e);
          stringBuilder.AppendLine("Unable to load the native components of SQL Server Compact. Please install the correct version of SQL Server Compact");

          result.State = ResultState.Critical;
          result.addValue("scErr", new ResultValue(ResultState.Critical));
        }

        // Without a connection the update sections are skipped and mmsClients stays empty, so the
        // virus section is skipped too. The license section still runs; getLicenceFilePath
        // swallows its query error, which leads to "No license info found".
        if (!dbManager.IsConnected)
        {
          log4.Error("Could not connect to database: " + databaseAdapted);

          result.State = ResultState.Critical;
          stringBuilder.AppendLine("No connection to the Avast Database possible! Please make sure that Avast is successfully installed.");
          result.addValue("scErr", new ResultValue(ResultState.Critical));
        }
        else
        {
          //show management server informations
          try
          {
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Management Overview");
            stringBuilder.AppendLine("---------------------------");

            // The zero timeout is set again before the Nodes query further down.
            dbManager.CommandTimeout = 0; // no short timeout
            // Each VpsVersions row pairs a signature version with the time the console downloaded
            // it.
            DbDataReader readerMMSInfo = dbManager.sendSqlCommand(SQL_SELECT + "VpsVersions", false);

            var versionsToDates = new Dictionary<string, DateTime>();
            while (readerMMSInfo.Read())
            {
              // Rows with a null or DateTime.MinValue timestamp are ignored, so they can never
              // count as the latest update.
              if (!readerMMSInfo.IsDBNull(readerMMSInfo.GetOrdinal("DownloadTimestamp")))
              {
                DateTime downloadTime = readerMMSInfo.GetDateTime(readerMMSInfo.GetOrdinal("DownloadTimestamp"));
                string version = readerMMSInfo.GetString(readerMMSInfo.GetOrdinal("Version"));

                if (downloadTime != DateTime.MinValue)
                {
                  // Dictionary.Add throws on a repeated version string. That exception lands in
                  // the catch below, and no "mMMSInfo" value is added.
                  versionsToDates.Add(version, downloadTime);
                }
              }
            }
            readerMMSInfo.Close();

            //get lastest download time of an signature update
            var result2 = from i in versionsToDates orderby i.Value descending select i;
            // Ordering by date descending puts the newest download first. If no row qualified,
            // ElementAt(0) throws; the catch only logs it and leaves the state unchanged.
            KeyValuePair<string, DateTime> item = result2.ElementAt(0);
            DateTime recentlyDate = item.Value;

            // The version string is taken from the same newest entry.
            item = result2.ElementAt(0);
            string recentVpsVersion = item.Key;

            stringBuilder.AppendLine("- Version: " + recentVpsVersion);

            var resultVpsMMSINfo = new ResultValue(ResultState.Ok);
            // Example: with daysServer 3, a newest download 4.5 days old gives 4.5 > 3, which is
            // Critical. A download exactly 3.0 days old stays Ok.
            if (DateTime.Now - recentlyDate is TimeSpan ts && ts.TotalDays > daysServer)
            {
              stringBuilder.AppendLine("- " + ResultState.Critical + ": Last update " + recentlyDate +
                    " is older than " + daysServer + " days");
              resultVpsMMSINfo = new ResultValue(ResultState.Critical);
              result.State = ResultState.Critical;
            }
            else
            {
              stringBuilder.AppendLine("- " + ResultState.Ok + ": Last update: " + recentlyDate);
            }
            resultVpsMMSINfo.addValue("version", recentVpsVersion);
            resultVpsMMSINfo.addValue("lastUpdate", recentlyDate);

            result.addValue("mMMSInfo", resultVpsMMSINfo);
          }
          catch (Exception e)
          {
            log4.Error("Avast management error: " + e);
          }


          // checks if programm is running and set txtOutput
          var runningService = QuaneVex.Agents.Helpers.ServiceInfo.Services.getAutomaticServices(new List<string> { "avast" }, true);
          bool isServiceOk = false;

          stringBuilder.AppendLine();

          // add the service information //
          stringBuilder.AppendLine("Service Health");
          stringBuilder.AppendLine("---------------------------");

          try
          {
            ResultValue resultVpsSvcInfo = new ResultValue(ResultState.Ok);
            // When no matching services are found, only the "No Services found." text and the log
            // entry are written in this branch.
            if (runningService.Count == 0)
            {
              resultVpsSvcInfo = new ResultValue(ResultState.Critical);
              stringBuilder.AppendLine("No Services found.");
              log4.Error("No Services found. Avast not installed or damaged.");
              resultVpsSvcInfo.addValue("noServ", "");
            }
            else
            {
              foreach (ServiceController svc in runningService)
              {
                ServiceControllerEx serviceControllerEx = new ServiceControllerEx(svc.ServiceName);
                // Only services whose startup type is automatic are judged. Services with other
                // startup types are just closed.
                if (serviceControllerEx.StartupType.ToLower() == "automatic")
                {
                  // result.State is never set back to Ok in this loop. One stopped automatic
                  // service keeps the whole result Critical even if later services are running.
                  if (svc.Status != ServiceControllerStatus.Running)
                  {
                    result.State = ResultState.Critical;
                    resultVpsSvcInfo = new ResultValue(ResultState.Critical);
                    stringBuilder.AppendLine(ResultState.Critical + ": "
                      + svc.DisplayName + " has a bad state: " + svc.Status);
                  }
                  else
                  {
                    resultVpsSvcInfo = new ResultValue(ResultState.Ok);
                    isServiceOk = true;
                  }

                  resultVpsSvcInfo.addValue("svcState", svc.Status.ToString());
                  resultVpsSvcInfo.addValue("svcName", svc.ServiceName);
                  resultVpsSvcInfo.addValue("dispName", svc.DisplayName);
                  // Each automatic service adds its own "svcInfo" entry, so the result can hold
                  // several of them.
                  result.addValue("svcInfo", resultVpsSvcInfo);
                }

                svc.Close();
                svc.Dispose();
              }
              // isServiceOk becomes true once any automatic service is running. The success line
              // can therefore appear next to Critical lines for other services.
              if (isServiceOk)
              {
                stringBuilder.AppendLine("All needed services are running!");
              }
              stringBuilder.AppendLine();
            }
          }
          catch (Exception e)
          {
            log4.Error("Avast Update Health, serviceInfo", e);
            stringBuilder.AppendLine("No further information available");
            result.State = ResultState.Critical;
            result.addValue("noSvcInfo", new ResultValue(ResultState.Critical));
          }

          try
          {
            dbManager.CommandTimeout = 0; // no short timeout
            // Only nodes that have reported a signature version are read. The other columns use
            // typed getters, so a null in any of them throws and ends this section through its
            // catch.
            DbDataReader reader = dbManager.sendSqlCommand(SQL_SELECT + "Nodes WHERE VpsVersion IS NOT NULL", false);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Update Overview");
            stringBuilder.AppendLine("---------------------------");
            while (reader.Read())
            {
              string version = reader.GetString(reader.GetOrdinal("VpsVersion"));
              string name = reader.GetString(reader.GetOrdinal("Name"));
              DateTime vpsLastUpdate = reader.GetDateTime(reader.GetOrdinal("VpsLastUpdate"));
              string programVersion = reader.GetString(reader.GetOrdinal("ProgramVersion"));
              Guid nodeId = reader.GetGuid(reader.GetOrdinal("NodeId"));

              var client = new Client();
              client.name = name;
              client.programVersion = programVersion;
              client.vpsLastUpdate = vpsLastUpdate;
              client.vpsVersion = version;
              client.nodeID = nodeId;

              // Duplicates are skipped using Client's own equality check.
              if (!mmsClients.Contains(client))
              {
                mmsClients.Add(client);
              }

            }
            reader.Close();

            // This counter goes up for every node classified as a server, outdated or not. It is
            // reported as the server total.
            int numberOfOutdatedServers = 0;
            TimeSpan tsClient;
            foreach (Client client in mmsClients)
            {
              bool isServer = false;
              // A name found in the AD map uses the cached flag. Any other name triggers its own
              // AD search, which returns false on a miss or an error, so an unknown node is
              // treated as a client.
              if (computers.ContainsKey(client.name))
              {
                log4.Debug("found key");
                isServer = computers[client.name];
              }
              else
              {
                isServer = isComputerServerViaAD(client.name);
              }

              if (isServer)
              {
                tsClient = DateTime.Now - client.vpsLastUpdate;
                numberOfOutdatedServers++;
                // Example: with daysServer 7, a server last updated 8 days ago goes into
                // outdatedServers. One updated 6 days ago only adds to the total.
                if (tsClient.TotalDays > daysServer)
                {
                  if (!outdatedServers.ContainsKey(client.name))
                  {
                    outdatedServers.Add(client.name, client);
                  }
                }
              }
              else
              {
                tsClient = DateTime.Now - client.vpsLastUpdate;
                if (tsClient.TotalDays > daysClient)
                {
                  if (!outdatedClients.ContainsKey(client.name))
                  {
                    outdatedClients.Add(client.name, client);
                  }
                }
              }
            }

            //print all outdated servers
            if (outdatedServers.Count > 0)
            {
              // A single outdated server is enough to make the whole result Critical.
              result.State = ResultState.Critical;

              foreach (KeyValuePair<string, Client> kvp in outdatedServers)
              {
                // This header line is written inside the loop, so it appears once before each
                // listed server.
                stringBuilder.AppendLine(ResultState.Critical + ": " + outdatedServers.Count +
                  "servers are out of date (  of " + numberOfOutdatedServers + " )");
                stringBuilder.AppendLine("- " + kvp.Key + ", Last signature update: " + kvp.Value.vpsLastUpdate);

                var infectedServer = new ResultValue(ResultState.EvalCritical);
                infectedServer.addValue("name", kvp.Key);
                infectedServer.addValue("lastUpdate", kvp.Value.vpsLastUpdate.ToString());

                result.addValue("oodSrvs", infectedServer);
              }

              // The summary value carries the outdated count, the server total and the daysClient
              // parameter.
              var serverValue = new ResultValue(ResultState.Critical);
              serverValue.addValue("count", outdatedServers.Count);
              serverValue.addValue("total", numberOfOutdatedServers);
              serverValue.addValue("days", daysClient);
              result.addValue("oodSrvHeadErr", serverValue);
            }
            else
            {
              stringBuilder.AppendLine(ResultState.Ok + ": All servers are up to date ( " + numberOfOutdatedServers + " servers )");

              var serverValue = new ResultValue(ResultState.Ok);
              serverValue.addValue("total", numberOfOutdatedServers);
              result.addValue("oodSrvHeadOK", serverValue);
            }

            // clientCount is the number of nodes minus the servers. It is used only in the "All
            // clients are up to date" text and the "total" value.
            int clientCount = mmsClients.Count - numberOfOutdatedServers;
            if (clientCount == 0)
            {
              clientCount = 1;  // eliminates a division by zero
            }

            stringBuilder.AppendLine();
            // The denominator is all nodes, servers included, and the result is rounded to one
            // decimal. Example: 3 outdated clients among 40 nodes give 7.5. With no nodes, 0/0
            // gives NaN, which fails every comparison, and the Ok branch is taken because
            // outdatedClients is empty.
            double percentOutCli = Math.Round((double)outdatedClients.Count / mmsClients.Count * 100, 1);

            // Example with maxFailedClients 5: 7.5 gives the Critical listing. 2.5 with one
            // outdated client gives the informational "oodClHeadInf" branch. Zero outdated clients
            // gives Ok.
            if (percentOutCli > maxFailedClients)
            {
              // With at least one node, zero outdated clients means a percentage of 0, so this
              // inner branch is reached only when maxFailedClients is negative.
              if (outdatedClients.Count != 0)
              {
                result.State = ResultState.Critical;
                foreach (KeyValuePair<string, Client> kvp in outdatedClients)
                {
                  var infectedClient = new ResultValue(ResultState.EvalCritical);

                  // The header line is written inside the loop, so it appears once before each
                  // listed client.
                  stringBuilder.AppendLine(ResultState.Critical + ": " + outdatedClients.Count + " Clients updates are older than " + daysClient + " days ( " +
                                     percentOutCli + "% , threshold: " + maxFailedClients + "% )");
                  stringBuilder.AppendLine("- " + kvp.Key + ", Last update: " + kvp.Value.vpsLastUpdate);
                  infectedClient.addValue("name", kvp.Key);
                  infectedClient.addValue("vpsUpdate", kvp.Value.vpsLastUpdate.ToString());

                  result.addValue("oodClients", infectedClient);
                }

              }
              else
              {
                stringBuilder.AppendLine(ResultState.Ok + ": All clients are up to date ( " + clientCount + " clients )");
              }

              // "oodClHeadErr" is added as Critical on both inner paths, including the one that
              // reports all clients up to date.
              var ClientValueError = new ResultValue(ResultState.Critical);
              ClientValueError.addValue("count", outdatedClients.Count);
              ClientValueError.addValue("perc", percentOutCli);
              ClientValueError.addValue("days", daysClient);
              result.addValue("oodClHeadErr", ClientValueError);
            }
            else if (outdatedClients.Count == 0)
            {
              stringBuilder.AppendLine(ResultState.Ok + ":  All clients are up to date ( " + clientCount + " clients )");
              var clientValueOK = new ResultValue(ResultState.Ok);
              clientValueOK.addValue("total", clientCount);
              result.addValue("oodCHeadOK", clientValueOK);
            }
            else
            {
              stringBuilder.AppendLine(ResultState.Ok + ": " + outdatedClients.Count + " clients are out of date ( " +
                                 percentOutCli + "% , threshold: " + maxFailedClients + "% )");

              // Below the threshold the outdated clients are still listed, but marked
              // EvalCritical, and result.State is not raised.
              var clientValueInf = new ResultValue(ResultState.EvalCritical);
              clientValueInf.addValue("count", outdatedClients.Count);
              clientValueInf.addValue("perc", percentOutCli);
              clientValueInf.addValue("days", daysClient);
              result.addValue("oodClHeadInf", clientValueInf);

              foreach (KeyValuePair<string, Client> kvp in outdatedClients)
              {
                stringBuilder.AppendLine("- " + kvp.Key + ", Last update: " + kvp.Value.vpsLastUpdate);

                var outdefClients = new ResultValue(ResultState.EvalCritical);
                outdefClients.addValue("name", kvp.Key);
                outdefClients.addValue("lastUpdate", kvp.Value.vpsLastUpdate.ToString());

                result.addValue("oodClients", outdefClients);
              }
            }
          }
          catch (Exception e)
          {
            // Nodes added to mmsClients before the error stay in the list, so the virus section
            // below can still run.
            log4.Error("Avast Management Server update sql", e);

            result.addValue("noUpdateInfo", new ResultValue(ResultState.Critical));

            stringBuilder.AppendLine("--An error has occured during the access of the Management Server update information of the clients!");
            result.State = ResultState.Critical;
            dbManager?.Dispose();
          }
        }

        // The infection check runs only when at least one node was read from Nodes.
        if (mmsClients.Count != 0)
        {
          // checks all infected clients (only clients not management servers!)
          try
          {
            // UNION merges provider and scan results and drops rows that are identical in all five
            // columns. The combined columns are named after the first SELECT.
            DbDataReader reader = dbManager.sendSqlCommand("Select pr.NodeId,pr.PathId,pr.Virus,pr.Error,pr.Timestamp from ProviderResults pr UNION " +
                    " Select sr.NodeId,sr.PathId,sr.Virus,sr.Error,sr.Time from ScanResult sr", false);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("Virus Overview");
            stringBuilder.AppendLine("---------------------------");

            List<InfectedClient> infectedClientList = new List<InfectedClient>();
            // findInfectedClients reads this reader to the end and fills the infectedClients
            // field. It runs its own Path query for each infected row.
            findInfectedClients(reader, mmsClients, dbManager);
            // This sorted copy replaces the empty list created just above and holds the same
            // entries as the field.
            infectedClientList = infectedClients.OrderBy(o => o.nodeID).ToList();
            reader.Close();

            if (infectedClients.Count != 0)
            {
              stringBuilder.AppendLine(ResultState.Critical + ": The following clients are infected: ");
              List<ResultValue> sendValList = new List<ResultValue>();
              // Every node gets a "Client Name" line, infected or not, followed by its matching
              // infections. The work grows with nodes times infections.
              foreach (Client actClient in mmsClients)
              {
                stringBuilder.AppendLine("Client Name: " + actClient.name);
                foreach (InfectedClient infectClient in infectedClientList)
                {
                  if (infectClient.nodeID == actClient.nodeID)
                  {
                    var infectedClientVal = new ResultValue(ResultState.Critical);

                    stringBuilder.AppendLine("- Name: " + infectClient.virusName);
                    stringBuilder.AppendLine("-- Occured at: " + infectClient.infectDate);
                    stringBuilder.AppendLine("-- File: " + infectClient.path);
                    stringBuilder.AppendLine();

                    infectedClientVal.addValue("name", infectClient.name);
                    infectedClientVal.addValue("virus", infectClient.virusName);
                    infectedClientVal.addValue("error", infectClient.state);
                    infectedClientVal.addValue("date", infectClient.infectDate);
                    infectedClientVal.addValue("path", infectClient.path);

                    sendValList.Add(infectedClientVal);
                  }
                }
              }

              // All per-infection values are bundled as repeated "items" under a single
              // "infectInfo" value.
              if (sendValList.Count > 0)
              {
                ResultValue infectedClientOOVal = new ResultValue(ResultState.Critical);

                sendValList.ForEach(items => infectedClientOOVal.addValue("items", items));

                result.addValue("infectInfo", infectedClientOOVal);
              }
            }
            else
            {
              stringBuilder.AppendLine(ResultState.Ok + ": No infections found");
              result.addValue("noInfect", new ResultValue(ResultState.Ok));
            }
          }
          catch (Exception e)
          {

            log4.Error("Avast virus sql error: " + e);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine("An error has occured during the access of the Virus Information of the clients!");
            result.State = ResultState.Critical;
            result.addValue("noVirusInfo", new ResultValue(ResultState.Critical));
          }
        }

        try
        {
          stringBuilder.AppendLine();
          stringBuilder.AppendLine("License Overview");
          stringBuilder.AppendLine("---------------------------");

          string line;
          // The path comes from the Configuration table through the same manager. It is empty when
          // no row matches or when the query fails.
          string licenseFilePath = getLicenceFilePath(dbManager);
          string licenseType = null;
          int licenseCount = 0;
          string licenseString = string.Empty;
          if (!string.IsNullOrEmpty(licenseFilePath) && File.Exists(licenseFilePath))
          {
            // The file is read as key=value lines, and the value is everything after the first
            // '='. Example: "LicenseCount=25" gives 25. A matching line without '=' gives IndexOf
            // -1, so Substring(0) keeps the whole line and int.Parse throws into the catch below.
            var file = new StreamReader(licenseFilePath);
            var resultVpsLicInfo = new ResultValue(ResultState.EvalCritical);
            bool isLicenseOk = true;
            int licenseLic = 0;
            int licenseCer = 0;

            while ((line = file.ReadLine()) != null)
            {
              // Keys are matched by substring, so any line that contains one of these words is
              // treated as that key.
              if (line.Contains("LicenseCount"))
              {
                licenseLic = int.Parse(line.Substring(line.IndexOf("=") + 1));
              }
              else if (line.Contains("CertificateCount"))
              {
                licenseCer = int.Parse(line.Substring(line.IndexOf("=") + 1));
              }
              else if (line.Contains("UpdateValidThru"))
              {
                // UpdateValidThru holds seconds since the Unix epoch, parsed as int. A value above
                // int.MaxValue fails to parse.
                int validation = int.Parse(line.Substring(line.IndexOf("=") + 1));
                DateTime time = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                time = time.AddSeconds(validation);      // convert to DateTime
                // The date is formatted with the current culture's short date and time and parsed
                // back. The comparisons below therefore use a value cut to whole minutes.
                licenseString = time.ToShortDateString() + ", " + time.ToShortTimeString();
                double daysLeft = (DateTime.Parse(licenseString) - DateTime.Now).TotalDays;

                // The expired check comes first. Example with daysBeforeExp 30: 12.4 days left
                // gives "expire soon" and Critical, while 45 days left gives Ok.
                if (DateTime.Compare(DateTime.Parse(licenseString), DateTime.Now) < 0) // license expired
                {
                  stringBuilder.AppendLine(ResultState.Critical + ": License expired! " + licenseString);
                  isLicenseOk = false;
                  resultVpsLicInfo.addValue("validState", ResultState.Critical);
                  result.State = ResultState.Critical;
                }
                else if (daysLeft <= daysBeforeExp)  // warning, license will expire
                {
                  stringBuilder.AppendLine(ResultState.Critical + ": License will expire soon! " + licenseString);
                  resultVpsLicInfo.addValue("validState", ResultState.Critical);
                  isLicenseOk = false;
                  result.State = ResultState.Critical;
                }
                else  // license valid
                {
                  stringBuilder.AppendLine(ResultState.Ok + ": Licence is valid till " + licenseString);
                  resultVpsLicInfo.addValue("validState", ResultState.Ok);
                }
                resultVpsLicInfo.addValue("licValid", licenseString);
              }
              else if (line.Contains("LicenseCount"))
              {
                licenseCount = int.Parse(line.Substring(line.IndexOf("=") + 1));
                resultVpsLicInfo.addValue("licCount", licenseCount);
              }
              else if (line.Contains("LicenseType"))
              {
                licenseType = line.Substring(line.IndexOf("=") + 1);
                resultVpsLicInfo.addValue("licType", licenseType);
              }
            }

            // More certificates than licenses marks overuse; equal counts pass. Example: 26 active
            // against 25 allowed sets activeState to Critical. This check changes only the value's
            // states, not result.State.
            if (licenseCer > licenseLic)
            {
              stringBuilder.Append("--ERROR: Max clients that can be licensed is reached/exceeded ");
              stringBuilder.AppendLine("----------Active :" + licenseCer);
              stringBuilder.AppendLine("----------Allowed:" + licenseLic);
              resultVpsLicInfo.addValue("activeState", ResultState.Critical);
              isLicenseOk = false;
            }
            else
            {
              resultVpsLicInfo.addValue("activeState", ResultState.Ok);
            }

            resultVpsLicInfo.addValue("active", licenseCer);
            resultVpsLicInfo.addValue("allowed", licenseLic);

            // summaryState is Critical if either the validity date or the seat count failed.
            if (isLicenseOk)
            {
              resultVpsLicInfo.addValue("summaryState", ResultState.Ok);
            }
            else
            {
              resultVpsLicInfo.addValue("summaryState", ResultState.Critical);
            }

            result.addValue("licInfo", resultVpsLicInfo);

            file.Close();
            stringBuilder.AppendLine();
          }
          else
          {
            // A missing license path is only EvalCritical. The Critical state is kept for
            // exceptions while reading.
            result.addValue("noLicenseInfo", new ResultValue(ResultState.EvalCritical));
            stringBuilder.AppendLine("--No license info found!");
          }
        }
        catch (Exception e)
        {
          log4.Error("Avast license Information error: " + e);
          stringBuilder.AppendLine("No license info found!");
          stringBuilder.AppendLine("--An error has occured during the access of the Avast license information of the clients!");
          result.State = ResultState.Critical;
          result.addValue("noLicenseInfo", new ResultValue(ResultState.Critical));
        }
      }
      catch (Exception e)
      {
        // Only exceptions that a section's own catch does not handle reach this point. The report
        // keeps every line written before the failure.
        log4.Error("unknown Exception: ", e);
        stringBuilder.AppendLine("Unknown error occured during the execution of our Avast Update Health. Please zip and send the QuaneVex logs to our support");
        result.State = ResultState.Critical;
        result.addValue("unknownErr", new ResultValue(ResultState.Critical));
      }
      finally
      {
        // The connection is released before the temp copy is deleted.
        dbManager?.Dispose();

        if (File.Exists(databaseAdapted))
        {
          File.Delete(databaseAdapted);
        }
      }

      // The report text is set on every path that reaches the end, including after the outer
      // catch.
      result.Message = stringBuilder.ToString();
      return result;
    }

    /// <summary>
    /// This method collects information about clients and returns a list.
    /// </summary>
    /// <returns></returns>
    private Dictionary<string, bool> findClientInfoFromAD()
    {
      // Maps each computer's name, with the "CN=" prefix removed, to its server flag.
      var pcList = new Dictionary<string, bool>();
      try
      {
        // The LDAP path is built from the WMI domain. If getMyDomain throws, the outer catch
        // returns an empty map.
        using (DirectoryEntry root = new DirectoryEntry("LDAP://" + getMyDomain()))
        using (DirectorySearcher searcher = new DirectorySearcher(root))
        {
          // Every computer object is returned, and only the two OS properties are requested.
          searcher.Filter = "(objectClass=computer)";
          searcher.PropertiesToLoad.Add("operatingsystem");
          searcher.PropertiesToLoad.Add("operatingsystemversion");
          foreach (SearchResult sres in searcher.FindAll())
          {
            try
            {
              // An entry name such as "CN=PC01" becomes "PC01" for lookup by node name.
              string name = sres.GetDirectoryEntry().Name;
              name = name.Replace("CN=", "");
              string osType = sres.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
              bool isServer = OSTools.isServer(sres.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), osType);
              // A repeated name or a missing OS property throws here. That computer is skipped and
              // the remaining results are still read.
              pcList.Add(name, isServer);
            }
            catch (Exception)
            {
              // ignore unreadable pcs
            }
          }
        }
      }
      catch (Exception)
      {
        // ignore exceptions
      }
      // The map is empty when the domain lookup or the search failed, which makes
      // getAvastInformation query AD again on its next call.
      return pcList;
    }

    /// <summary>
    /// Checks whether the AD has marked the client as server
    /// or not.
    /// </summary>
    /// <param name="client">Name of the client </param>
    /// <returns></returns>
    private bool isComputerServerViaAD(string client)
    {
      try
      {
        using (DirectoryEntry root = new DirectoryEntry("LDAP://" + getMyDomain()))
        using (DirectorySearcher searcher = new DirectorySearcher(root))
        {
          // The name is escaped before it is placed into the filter, so characters such as '*' or
          // '(' match literally.
          searcher.Filter = "(&(objectCategory=computer)(CN=" + escapeLdapFilterValue(client) + "))";
          searcher.PropertiesToLoad.Add("operatingsystem");
          searcher.PropertiesToLoad.Add("operatingsystemversion");
          // The first match decides the result and returns at once; with no match the method falls
          // through to false.
          foreach (SearchResult sres in searcher.FindAll())
            {
              string name = sres.GetDirectoryEntry().Name.Replace("CN=", "");

              string osType = sres.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
              return OSTools.isServer(sres.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), osType);
            }
        }
      }
      catch (Exception e)
      {
        // Any error, including a computer without OS properties, is logged and the node counts as
        // a client.
        log4.Error("error reading ad", e);
      }
      return false;
    }

    /// <summary>
    /// Escapes the special characters of a value used in an LDAP filter.
    /// </summary>
    /// <param name="value">the raw value</param>
    /// <returns></returns>
    private static string escapeLdapFilterValue(string value)
    {
      // A null value passes through unchanged.
      if (value == null)
      {
        return value;
      }
      // The backslash is replaced first so the backslashes added by later replacements are not
      // escaped again. Example: "a*b" becomes "a\2ab".
      return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28")
                  .Replace(")", "\\29").Replace("\0", "\\00");
    }

    /// <summary>
    /// Returns the domain of the computer if connected to
    /// intranet
    /// </summary>
    /// <returns></returns>
    private string getMyDomain()
    {
      try
      {
        // Win32_ComputerSystem describes the local machine, and its Domain property becomes the
        // LDAP root.
        ManagementObjectSearcher win32 = new ManagementObjectSearcher(@"root\CIMV2",
                                                                      "SELECT * FROM Win32_ComputerSystem");

        foreach (ManagementBaseObject obj in win32.Get())
        {
          // The first returned object supplies the domain.
          return ((ManagementObject)obj)["Domain"].ToString();
        }
      }
      catch (Exception ex)
      {
        // Any WMI failure is rethrown as a ManagementException with the original as inner
        // exception. Both AD callers catch it.
        throw new ManagementException("Konnte Domäne nicht auslesen.", ex);
      }

      // This is reached only when the query returns no objects.
      throw new ManagementException("Konnte Domäne nicht auslesen.");
    }

    /// <summary>
    /// Gets the licence file path
    /// </summary>
    /// <param name="manager">the database manager</param>
    /// <returns></returns>
    public string getLicenceFilePath(DatabaseManager manager)
    {
      // The empty default is returned when no row matches or the query fails.
      string licenseFilePath = string.Empty;
      try
      {
        DbDataReader reader = manager.sendSqlCommand(SQL_SELECT + "Configuration", false);
        while (reader.Read())
        {
          if (!reader.IsDBNull(reader.GetOrdinal("ConfigurationItem")))
          {
            // Rows are matched by substring. The loop keeps reading, so the last matching row
            // wins.
            if (reader.GetString(reader.GetOrdinal("ConfigurationItem")).Contains("Licence file location"))
            {
              licenseFilePath = reader.GetString(reader.GetOrdinal("ConfigurationValue"));
            }
          }
        }
        reader.Close();
      }
      catch (Exception e)
      {
        // Only the message is logged, and the caller then sees an empty path.
        log4.Error(e.Message);
      }

      return licenseFilePath;
    }

    /// <summary>
    /// This method takes a list of clients, a database reader and database manager.
    /// It checks all clients for virus infections.
    /// </summary>
    /// <param name="reader">The database reader for the programResult sql table</param>
    /// <param name="allClientList">Takes a list of all clients</param>
    /// <param name="manager">The database manager.</param>
    private void findInfectedClients(DbDataReader reader, List<Client> allClientList, DatabaseManager manager)
    {
      // Declared once outside the loop and reassigned for each infected row.
      string path = string.Empty;
      DateTime infectTime = DateTime.Now;
      while (reader.Read())
      {
        // Rows without a virus name are ignored.
        if (!reader.IsDBNull(reader.GetOrdinal("Virus")))
        {
          string virusName = reader.GetString(reader.GetOrdinal("Virus"));
          // The Error column is read as a 64-bit integer, and only the value 1 below counts as an
          // infection.
          long state = reader.GetInt64(reader.GetOrdinal("Error"));

          try
          {
            // The "TimeStamp" column is tried first; on any exception the "Time" column is read
            // instead.
            infectTime = reader.GetDateTime(reader.GetOrdinal("TimeStamp"));
          }
          catch (Exception)
          {
            infectTime = reader.GetDateTime(reader.GetOrdinal("Time"));
          }

          Guid infectedClientId = reader.GetGuid(reader.GetOrdinal("NodeId"));
          Guid pathId = reader.GetGuid(reader.GetOrdinal("PathId"));

          if (state == 1)
          {
            // A linear search over all nodes by nodeID.
            Client client = allClientList.Find(
              delegate(Client item)
              {
                return item.nodeID == infectedClientId;
              }
            );

            // Rows whose NodeId is not in the node list are skipped.
            if (client == null)
            {
              continue;
            }
            InfectedClient newInfectedClient = new InfectedClient(client);
            newInfectedClient.name = client.name;
            newInfectedClient.infectDate = infectTime;
            newInfectedClient.state = (int)state;
            newInfectedClient.virusName = virusName;

            // For each infected row the whole Path table is scanned, and the last row with a
            // matching PathId supplies the file name.
            DbDataReader readerPath = manager.sendSqlCommand("SELECT * FROM Path", false);
            while (readerPath.Read())
            {
              if (!readerPath.IsDBNull(readerPath.GetOrdinal("PathId")) && readerPath.GetGuid(readerPath.GetOrdinal("PathId")) == pathId)
              {
                path = readerPath.GetString(readerPath.GetOrdinal("Name"));
              }
            }
            readerPath.Close();

            newInfectedClient.path = path;
            // Entries are appended to the field that getAvastInformation reset at the start of the
            // call.
            infectedClients.Add(newInfectedClient);
          }
        }
      }
    }
  }
}
