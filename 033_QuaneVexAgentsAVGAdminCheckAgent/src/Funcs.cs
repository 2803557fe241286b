/*
 * Checks an admin server's health by finding its install in the registry, reading database
 * settings from its ini file and querying its database. getAVGHealth drives the whole run:
 * isInstalled and getDBConfig supply the dbType, conInfo, username and password fields, then a
 * DatabaseManager for Firebird (on a temporary copy of the file) or SQL Server runs queries for
 * server update times, station signature and licence dates, and unhealed threats. Stations are
 * split into servers and clients through an Active Directory map of name to server flag, cached in
 * the computers field, with a per-name LDAP lookup for names not in the map. Each section adds
 * values to the passed Result, may raise its state to critical, and appends text to oldMessage,
 * which becomes the result message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using log4net;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;

using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.IO;
using QuaneVex.Agent.Common.Database;
using System.DirectoryServices;
using System.Management;

using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Utilities;
using System.Data;
using System.Data.Common;
using System.Threading;

namespace QuaneVex.Agents.AVGAdminCheckAgent
{
    /// <summary>
    /// Keeps state between calls: the computers cache lives as long as the instance, while
    /// oldMessage and the database fields are overwritten by each getAVGHealth run that gets that
    /// far.
    /// </summary>
    public class AVGFuncs
    {
        /// <summary>
        /// Logs under the agent's type, so these entries share the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AVGAdminCheckAgent));

        /// <summary>
        /// Report text for one run; getAVGHealth resets it at the start and copies it into
        /// result.Message at the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
         

        /// <summary>
        /// Each query comes in two forms. The _BIRD form quotes object names for Firebird and the
        /// plain form is used for SQL Server; getAVGHealth picks one by dbType.
        /// </summary>
        private const string SERVER_STATE = "Select AVG_LASTUPDATECHECK,AVG_LASTCALL,AVG_LASTUPDATERESULT,AVG_SERVERNAME from AVG_Servers";
        private const string SERVER_STATE_BIRD = "Select AVG_LASTUPDATECHECK,AVG_LASTCALL,AVG_LASTUPDATERESULT,AVG_SERVERNAME from \"AVG_Servers\"";

        /// <summary>
        /// The SQL Server form joins stations to their state rows with a LEFT JOIN, so a station
        /// without a state row still appears, with null state columns. The Firebird form reads
        /// every column of a view, which must expose the column names the station loop reads.
        /// </summary>
        private const string STATION_STATES = "Select a.AVG_WinVersion,a.AVG_ExpirationDate,a.avg_ipaddress,a.AVG_StationName,b.Antivirus_State,b.NeedRestart,b.AntiVirus_ReleaseDate,b.License_State From AVG_Stations as a LEFT JOIN AVG_StationsStates as b ON a.AVG_Code = b.AVG_Code";
        private const string STATION_STATES_BIRD = "Select * from \"view_sp_allstations\"";

        /// <summary>
        /// Both forms read the unhealed threat counters from the same view.
        /// </summary>
        private const string VIRUS_STATIONS = "Select AVG_StationName,AVG_IPAddress, UnhealedThreatsHighPri,UnhealedThreatsMediumPri,UnhealedThreatsRootkit  From view_sp_allstations";
        private const string VIRUS_STATIONS_BIRD = "Select AVG_StationName,AVG_IPAddress, UnhealedThreatsHighPri,UnhealedThreatsMediumPri,UnhealedThreatsRootkit  From \"view_sp_allstations\"";

        private const string DATABASE_FILENAME = "AVGDB.FDB";

        #region installed check

        /// <summary>
        /// Returns true as soon as any subkey under the product key has a value named
        /// AdminServerDir. It returns false when neither key path exists, when no subkey matches,
        /// or when any registry error occurs, because the catch swallows the error.
        /// </summary>
        public bool isInstalled()
        {
            RegistryKey key = null, subkey= null;
            bool installed = false;

            try
            {
                // Wow6432Node holds 32-bit registrations on 64-bit Windows; the plain path is
                // tried when that key is absent.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Avg");
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avg");
                }

                if (key != null)
                {
                    string[] names = key.GetSubKeyNames();
                    foreach (string name in names)
                    {
                        subkey = key.OpenSubKey(name);
                        // Logs each visited subkey and all its value names at debug level, so a
                        // failed detection can be traced in the log.
                        log4.Debug("in subkey: " + subkey);
                        List<string> keys = new List<string>(subkey.GetValueNames());
                        foreach (string s in keys)
                        {
                            log4.Debug("found value: " + s);
                        }
                        log4.Debug("contains: " + keys.Contains("AdminServerDir").ToString());   
                        // Only the presence of the value name matters here; its content is read
                        // later by getDBConfig.
                        if (keys.Contains("AdminServerDir"))
                        {
                            installed = true;
                            // Leaving the loop keeps the matching subkey open; the finally block
                            // closes it.
                            break;
                        }
                        subkey.Close();
                    }
                }

            }
            catch (Exception ex4r)
            {
            }
            finally
            {
                // Errors while closing are swallowed so they cannot change the answer already
                // computed.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }

                    if (subkey != null)
                    {
                        subkey.Close();
                        key = null;
                    }
                }
                catch (Exception)
                {
                }
            }

            return installed;
        }

        #endregion

        /// <summary>
        /// Connection settings taken from the ini file. dbType starts as Firebird, but getAVGHealth
        /// reaches the connect step only after overwriting all four from a complete configuration.
        /// </summary>
        private string dbType = "Firebird";
        private string conInfo = string.Empty;
        private string username = string.Empty;
        private string password = string.Empty;

        #region conf

        /// <summary>
        /// Finds subkeys that have AdminServerDir, opens avgadmsv.ini in that directory and
        /// collects settings under the keys DBType, DBUser, DBPass and connInfo. Every matching
        /// subkey is read, with no break. If a setting is found twice, Dictionary.Add throws, the
        /// catch below swallows the exception, and whatever was collected so far is returned.
        /// getAVGHealth accepts the result only when it holds exactly four entries.
        /// </summary>
        private Dictionary<string, string> getDBConfig()
        {
            Dictionary<string, string> conf = new Dictionary<string, string>();

            RegistryKey key = null, subkey = null;   

            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Avg");
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Avg");
                }

                if (key != null)
                {
                    string[] names = key.GetSubKeyNames();
                    foreach (string name in names)
                    {
                        subkey = key.OpenSubKey(name);
                        
                        List<string> keys = new List<string>(subkey.GetValueNames());

                        if (keys.Contains("AdminServerDir"))
                        {
                            log4.Debug("found admin dir.. open avgadmsv");
          
                            StreamReader sr = null;
                            // The ini file is expected directly in the AdminServerDir directory.
                            // If the file does not exist, nothing is added and the count check in
                            // getAVGHealth fails.
                            string file = Path.Combine(subkey.GetValue("AdminServerDir", "").ToString(), "avgadmsv.ini");
                            log4.Debug("config File:" + file);
                            if (File.Exists(file))
                            {                             
                                // FileShare.ReadWrite lets the file open even while another
                                // process has it open for writing.
                                using ( sr = new StreamReader(File.Open(file,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)))
                                {
                                    string line = string.Empty;

                                    while ((line = sr.ReadLine()) != null)
                                    {
                                        if (line.Contains("DatabaseType="))
                                        {
                                            // Everything after the first '=' is kept, so a value
                                            // that itself contains '=' stays whole, e.g. "a=b=c"
                                            // gives "b=c".
                                            conf.Add("DBType", line.Split(new string[] { "=" }, 2, StringSplitOptions.None)[1].Trim());
                                        }

                                        // Matching is by substring, so any line containing this
                                        // text is taken, wherever the text sits in the line. The
                                        // checks are also independent, so one line can feed
                                        // several keys.
                                        if (line.Contains("DBAUserName="))
                                        {
                                            conf.Add("DBUser", line.Split(new string[] { "=" }, 2, StringSplitOptions.None)[1].Trim());
                                        }

                                        if (line.Contains("DBAPassword="))
                                        {
                                            conf.Add("DBPass", line.Split(new string[] { "=" }, 2, StringSplitOptions.None)[1].Trim());
                                        }
                                        // A line with nothing after '=' still yields an entry,
                                        // namely the empty string left after Trim.
                                        if (line.Contains("ConnectionString="))
                                        {
                                            conf.Add("connInfo", line.Split(new string[] { "=" }, 2, StringSplitOptions.None)[1].Trim());
                                        }
                                    }
                                }

                            }
                        }
                        
                        subkey.Close();
                    }
                }

            }
            catch (Exception ex4r)
            {
                
            }
            

            return conf;
        }

        #endregion

        #region getHealth

        /// <summary>
        /// Active Directory cache mapping computer name to an is-server flag. It is filled only
        /// while empty and is reused by later runs on the same instance.
        /// </summary>
        private Dictionary<string, bool> computers = new Dictionary<string, bool>();

        /// <summary>
        /// Works in guarded stages: detect the install and read the config, connect to the
        /// database, then build report sections for server updates, station signatures, threats and
        /// licences. The database stages run only while result.State is still OK. After a
        /// connection, each section catches its own exceptions, so one failed query marks the
        /// result critical but the later sections still run. The same Result is returned, with
        /// Message set to the report.
        /// </summary>
        public Result getAVGHealth(int daysServer, int daysClient, int maxFailedClients, bool isUpdateProxy, Result result)
        {
            // Reset on every call so that a reused instance does not carry report text over from
            // an earlier run.
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("AVG Admin Overview");
            oldMessage.AppendLine("------------------------------------");

            //get the db conf
          
            try
            {
                if (!isInstalled())
                {
                    // The same notInstalled value is used when detection says no and when
                    // detection throws (see the catch below), so both cases report alike.
                    result.addValue("notInstalled", new ResultValue(ResultState.CRITICAL));
                    result.State = ResultState.CRITICAL;
                    oldMessage.AppendLine("--No AVG Admin Server found!");
                    
                }
                else
                {
                    var dict = getDBConfig();
                    // All four settings must be present. A partial read, from a missing file, a
                    // missing line or a duplicate that stopped reading, ends the check here.
                    if (dict.Count != 4)
                    {
                        result.addValue("noDBInfo", new ResultValue(ResultState.CRITICAL));
                        result.State = ResultState.CRITICAL;
                        oldMessage.AppendLine("--Database information could not be found. Please contact our support team under support@vendor.example");
                    }
                    else
                    {

                        dbType = dict["DBType"];
                        username = dict["DBUser"];
                        password = dict["DBPass"];
                        conInfo = dict["connInfo"];
                        
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("AVG Admin, install info", ex);
                result.addValue("notInstalled", new ResultValue(ResultState.CRITICAL));
                result.State = ResultState.CRITICAL;
                oldMessage.AppendLine("--No AVG Admin Server found!");
            }
            
            // Any critical mark set above skips all database work and jumps straight to setting
            // the message.
            if (result.State == ResultState.OK)
            {
                
                DatabaseManager dbm = null;
                string file = string.Empty;

                try
                {
                   
                    switch (dbType)
                    {
                        case "Firebird":

                            // For Firebird, conInfo is used as the path of the database file. That
                            // file is copied to a temp file and only the copy is opened; the
                            // finally block deletes the copy.
                            file = Path.GetTempFileName();
                            // Overwrite must be true because GetTempFileName has already created
                            // an empty file at that path, so a copy without overwrite would throw.
                            File.Copy(conInfo, file,true);

                            log4.Debug("Tempfile..: " + file);
                            if (File.Exists(file))
                            {
                                log4.Debug("Tempfile exists..");
                            }

                            // Port 3050 is Firebird's default server port.
                            dbm = new DatabaseManager(new Firebird(file, 3050, username, password));

                            
                            break;
                        case "MSSQL":
                        case "MSDE":
                            // For MSSQL and MSDE the connection string is passed as given, with
                            // localhost and port 0. No copy is made, so file stays empty and the
                            // finally block deletes nothing.
                            dbm = new DatabaseManager(new MsSql(conInfo, "localhost", 0, username, password, true));
                            break;
                        // Any other type is critical and leaves dbm null, so the whole query block
                        // below is skipped.
                        default:
                            result.State = ResultState.CRITICAL;
                            result.addValue("dbNotSupp", new ResultValue(ResultState.CRITICAL));
                            oldMessage.AppendLine("--Only Firebird or MSSQL  databases are supported for AVG Admin!");
                            break;
                    }

                    if (dbm != null)
                    {
                        // If construction or connect throws, the error is reported as dbConnErr.
                        // When dbm was already assigned, the block below still runs its AD lookup
                        // and cleanup, and its queries then depend on IsConnected.
                        dbm.dbConnect();
                    }

                }
                catch (Exception ex)
                {
                    log4.Error("AVG Admin Health, db conn", ex);
                    result.addValue("dbConnErr", new ResultValue(ResultState.CRITICAL));
                    oldMessage.AppendLine("--An error has occured during the connection to the AVG Admin database!");
                    result.State = ResultState.CRITICAL;
                }

                if (dbm != null)
                {
                    try
                    {

                        // Active Directory is queried only while the cache is empty. A failure
                        // before any entry is read leaves it empty, so the query is tried again on
                        // the next run.
                        if (computers.Count == 0)
                        {
                            computers = findClientInfoFromAD();
                        }
                        if (dbm.IsConnected)
                        {
                                                       
                            //get station info
                            try
                            {
                                DataTable dt = null;

                                if (dbType == "Firebird")
                                {
                                    dt = dbm.sendSqlCommandV2(SERVER_STATE_BIRD, false);
                                }
                                else
                                {
                                    dt = dbm.sendSqlCommandV2(SERVER_STATE, false);
                                }

                                // Each server row adds one adminInfo value. A parse failure in any
                                // row ends the rest of the server section through the catch below.
                                foreach (DataRow row in dt.Rows)
                                {
                                    string name = row["AVG_SERVERNAME"].ToString();
                                    DateTime date = DateTime.MinValue;
                                    
                                    if(isUpdateProxy)
                                    {
                                        // DateTime.Parse uses the current culture. A null column
                                        // becomes an empty string through ToString, and that empty
                                        // string throws.
                                        date = DateTime.Parse(row["AVG_LASTUPDATECHECK"].ToString());
                                    }
                                    else
                                    {
                                        date = DateTime.Parse(row["AVG_LASTCALL"].ToString());
                                    }


                                    int status = int.Parse(row["AVG_LASTUPDATERESULT"].ToString());

                                    oldMessage.AppendLine("--Server: " + name);


                                    ResultValue rvAUpdateInf = new ResultValue(ResultState.INFO);

                                    // Server freshness uses a fixed 48-hour window, separate from
                                    // daysServer. For example, a timestamp 50 hours old marks the
                                    // result critical.
                                    if (date < DateTime.Now.AddHours(-48))
                                    {
                                        oldMessage.AppendLine(" - ERROR: Last update " + date.ToString() + " ( is older than 48 hours )");
                                        result.State = ResultState.CRITICAL;
                                        rvAUpdateInf.addValue("updateStat", ResultState.CRITICAL);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine(" - Last update: " + date.ToString());
                                        rvAUpdateInf.addValue("updateStat", ResultState.OK);
                                    }

                                    rvAUpdateInf.addValue("name", name);
                                    rvAUpdateInf.addValue("updateStatStr", date.ToString());
                                    rvAUpdateInf.addValue("dbType", dbType);
                                    result.addValue("adminInfo", rvAUpdateInf);                                    
                                    
                                   
                                    
                                }
                                
                            }
                            catch (Exception ex4)
                            {
                                log4.Error("AVG Server info sql", ex4);
                                result.addValue("noAdminInfo", new ResultValue(ResultState.CRITICAL));
                                oldMessage.AppendLine("--An error has occured during the access of the AVG Admin Server information!");
                                result.State = ResultState.CRITICAL;

                            }

                            
                            // Declared outside the station section because the licence section
                            // reads it afterwards. If the station query fails, the list stays
                            // empty and the licence section reports no problems.
                            List<AVGClient> badLics = new List<AVGClient>();

                            //get station updates
                            try
                            {
                                
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Update-Overview");
                                oldMessage.AppendLine("-------------------------------------");

                                List<AVGClient> badSrvs = new List<AVGClient>();
                                List<AVGClient> badClients = new List<AVGClient>();

                                List<AVGClient> clients = new List<AVGClient>();
                                
                                DataTable dt = null;

                                if (dbType == "Firebird")
                                {
                                    dt = dbm.sendSqlCommandV2(STATION_STATES_BIRD, false);
                                }
                                else
                                {
                                    dt = dbm.sendSqlCommandV2(STATION_STATES, false);
                                }

                                foreach (DataRow row in dt.Rows)
                                {
                                    // Fields that fail to parse keep their defaults. The three
                                    // state codes are parsed in one try, so a failure on
                                    // Antivirus_State also leaves License_State and NeedRestart at
                                    // their defaults.
                                    AVGClient client = new AVGClient();
                              
                                    client.name = row["AVG_StationName"].ToString();
                                    client.ip = row["avg_ipaddress"].ToString();

                                    try
                                    {
                                        client.expiryDate = DateTime.Parse(row["AVG_ExpirationDate"].ToString());
                                    }
                                    catch (Exception)
                                    {
                                        log4.Error("Client: " + client.name + " , failed expiry date");
                                    }

                                    try
                                    {
                                        client.vdbDate = DateTime.Parse(row["AntiVirus_ReleaseDate"].ToString());
                                    }
                                    catch (Exception)
                                    {
                                        log4.Error("Client: " + client.name + " , failed release date");
                                    }

                                    try
                                    {
                                        
                                        client.avState = int.Parse(row["Antivirus_State"].ToString());
                                        
                                        client.licState = int.Parse(row["License_State"].ToString());

                                        client.needsRestart = int.Parse(row["NeedRestart"].ToString());

                                    }
                                    catch (Exception)
                                    {
                                        log4.Error("Client: " + client.name + " , failed state infos");
                                    }

                                    if (!clients.Contains(client))
                                    {
                                        clients.Add(client);
                                    }
                                    
                                }

                                // Counts stations classed as servers; it is used for the server
                                // totals and to derive the client count.
                                int srvCount = 0;

                                foreach (AVGClient c in clients) { 
                                    bool server = false;

                                    // A station is a server if the cached map says so. Names
                                    // missing from the map fall back to a live LDAP lookup, which
                                    // returns false on any error, so unknown machines are treated
                                    // as clients.
                                    if (computers.ContainsKey(c.name))
                                    {
                                        server = computers[c.name];
                                    }
                                    else
                                    {
                                        server = isComputerServerViaAD(c.name);
                                    }

                                    if (server)
                                    {
                                       
                                        srvCount++;

                                        // Example with daysServer 2: a server whose signatures
                                        // date from 3 days ago is out of date. A release date that
                                        // failed to parse stays DateTime.MinValue and is always
                                        // out of date.
                                        if (c.vdbDate < DateTime.Now.AddDays(-daysServer))
                                        {
                                            badSrvs.Add(c);

                                        }
                                    }
                                    else
                                    {

                                        if (c.vdbDate < DateTime.Now.AddDays(-daysClient))
                                        {
                                            badClients.Add(c);
                                        }
                                    }

                                    // Flags licences expiring within 30 days. This includes
                                    // licences already expired (negative days) and expiry dates
                                    // that failed to parse, since MinValue gives a large negative
                                    // span.
                                    if ( (c.expiryDate - DateTime.Now).TotalDays < 30)
                                    {
                                        badLics.Add(c);
                                    }
                                    
                                }

                                // A single out-of-date server is critical; servers have no
                                // percentage tolerance.
                                if (badSrvs.Count > 0)
                                {

                                    result.State = ResultState.CRITICAL;
                                    oldMessage.AppendLine("--ERROR: " + badSrvs.Count.ToString() + " servers are out of date (  of " + srvCount.ToString() + " )");

                                    foreach (AVGClient c in badSrvs)
                                    {
                                        oldMessage.AppendLine(" - " + c.name + ", Last signature update:  " + c.vdbDate.ToString());
                                        ResultValue rvSrvInfo = new ResultValue(ResultState.INFO);
                                        rvSrvInfo.addValue("name", c.name);
                                        rvSrvInfo.addValue("lastUpdate", c.vdbDate.ToString());                                        
                                        result.addValue("oodSrvs", rvSrvInfo);
                                    }

                                    ResultValue rvSrvErr = new ResultValue(ResultState.CRITICAL);
                                    rvSrvErr.addValue("count", badSrvs.Count);
                                    rvSrvErr.addValue("total", srvCount);

                                    result.addValue("oodSrvHeadErr", rvSrvErr);
                                }
                                else
                                {
                                    oldMessage.AppendLine("OK: All servers are up to date ( " + srvCount.ToString() + " servers )");
                                    ResultValue rvSrvOK = new ResultValue(ResultState.OK);
                                    rvSrvOK.addValue("total", srvCount);
                                    result.addValue("oodSrvHeadOK", rvSrvOK);
                                }


                                // Clients are the stations not classed as servers. A count of 0 is
                                // raised to 1 so the division below cannot divide by zero;
                                // badClients is empty in that case, so the percentage is 0.
                                int clCount = clients.Count - srvCount;
                                if ( clCount== 0)
                                {
                                    clCount = 1;
                                }

                                oldMessage.AppendLine();

                                // Percentage of clients out of date, rounded to one decimal. For
                                // example, 7 of 40 gives 17.5, which stays under the default
                                // threshold of 20, while 9 of 40 gives 22.5 and is critical. The
                                // comparison is strict, so a value exactly at the threshold
                                // passes.
                                double perc = Math.Round(((double)badClients.Count / (double)clCount) * 100, 1);

                                if (perc > maxFailedClients)
                                {
                                    result.State = ResultState.CRITICAL;
                                    oldMessage.AppendLine("Error: " + badClients.Count.ToString() + " clients are out of date ( " + perc.ToString() + "% , your tresshold was " + maxFailedClients.ToString() + "% )");

                                    foreach (AVGClient c in badClients)
                                    {
                                        oldMessage.AppendLine(" - " + c.name + ", Last signature update:  " + c.vdbDate.ToString());
                                        ResultValue rvFClientInfo = new ResultValue(ResultState.INFO);
                                        rvFClientInfo.addValue("name", c.name);
                                        rvFClientInfo.addValue("lastUpdate", c.vdbDate.ToString());                                        
                                        result.addValue("oodClients", rvFClientInfo);
                                    }

                                    ResultValue rvSrvErr = new ResultValue(ResultState.CRITICAL);
                                    rvSrvErr.addValue("count", badClients.Count);
                                    rvSrvErr.addValue("perc", perc);
                                    result.addValue("oodClHeadErr", rvSrvErr);
                                }
                                else
                                {
                                    // Within the threshold the result state is left unchanged.
                                    // Out-of-date clients are still listed, but as INFO values
                                    // rather than critical ones.
                                    if (badClients.Count == 0)
                                    {
                                        oldMessage.AppendLine("OK: All clients are up to date ( " + clCount.ToString() + " clients )");
                                        ResultValue rvClOK = new ResultValue(ResultState.OK);
                                        rvClOK.addValue("total", clCount);
                                        result.addValue("oodCHeadOK", rvClOK);
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("OK: " + badClients.Count.ToString() + " clients are out of date ( " + perc.ToString() + "% , thresshold: " + maxFailedClients.ToString() + "% )");
                                        ResultValue rvClInfo = new ResultValue(ResultState.INFO);
                                        rvClInfo.addValue("count", badClients.Count);
                                        rvClInfo.addValue("perc", perc);
                                        result.addValue("oodClHeadInf", rvClInfo);
                                    }

                                    foreach (AVGClient c in badClients)
                                    {
                                        oldMessage.AppendLine(" - " + c.name + ", Last signature update:  " + c.vdbDate.ToString());
                                        ResultValue rvFClInfo = new ResultValue(ResultState.INFO);
                                        rvFClInfo.addValue("name", c.name);
                                        rvFClInfo.addValue("lastUpdate", c.vdbDate.ToString());
                                        result.addValue("oodClients", rvFClInfo);
                                    }
                                }

                            }
                            catch (Exception ex4)
                            {
                                log4.Error("AVG Admin update sql", ex4);
                                result.addValue("noUpdateInfo", new ResultValue(ResultState.CRITICAL));
                                oldMessage.AppendLine("--An error has occured during the access of the AVG Admin Server update information of the clients!");
                                result.State = ResultState.CRITICAL;

                            }

                            //get virus infos
                            try
                            {

                                oldMessage.AppendLine();
                                oldMessage.AppendLine("Virus Overview");
                                oldMessage.AppendLine("------------------------------------");

                                DataTable dt = null;

                                if (dbType == "Firebird")
                                {
                                    dt = dbm.sendSqlCommandV2(VIRUS_STATIONS_BIRD, false);
                                }
                                else
                                {
                                    dt = dbm.sendSqlCommandV2(VIRUS_STATIONS, false);
                                }
                                

                                // Threat text is gathered separately so that the section can tell
                                // whether anything was found by checking whether the text stayed
                                // empty.
                                StringBuilder sb = new StringBuilder();

                                foreach (DataRow row in dt.Rows)
                                {
                                    string name = row["AVG_StationName"].ToString();
                                    
                                    int high=0, med=0, root = 0;

                                    try
                                    {

                                        // A SQL null comes back as DBNull rather than null, so
                                        // this check passes for it. Its ToString gives an empty
                                        // string, int.Parse throws, and the counter stays 0.
                                        if (row["UnhealedThreatsHighPri"] != null)
                                        {
                                            high = int.Parse(row["UnhealedThreatsHighPri"].ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {

                                    }

                                    try
                                    {
                                        if (row["UnhealedThreatsMediumPri"] != null)
                                        {
                                            med = int.Parse(row["UnhealedThreatsMediumPri"].ToString());
                                        }

                                    }
                                    catch (Exception)
                                    {

                                    }

                                    try
                                    {
                                        if (row["UnhealedThreatsRootkit"] != null)
                                        {
                                           root = int.Parse(row["UnhealedThreatsRootkit"].ToString());
                                        }

                                    }
                                    catch (Exception)
                                    {

                                    }

                                    // Any unhealed threat of any kind makes the whole result
                                    // critical; for example, one rootkit with no other threats is
                                    // enough.
                                    if (high > 0 || med > 0 || root > 0)
                                    {
                                        result.State = ResultState.CRITICAL;
                                        ResultValue rvAInfVirus = new ResultValue(ResultState.CRITICAL);
                                        rvAInfVirus.addValue("name", name);
                                        rvAInfVirus.addValue("unhandWarn", med);
                                        rvAInfVirus.addValue("unhandCrit", high);
                                        rvAInfVirus.addValue("unhandRoot", root);
                                        result.addValue("virusInfo", rvAInfVirus);

                                        sb.AppendLine("--Check on station " + name);
                                        sb.AppendLine("-----Critical unhandled: " + high.ToString());
                                        sb.AppendLine("-----Warnings unhandled: " + med.ToString());
                                        sb.AppendLine("-----Rootkits unhandled: " + root.ToString());
                                    }

                                }

                                
                                if (sb.ToString() == string.Empty)
                                {
                                    oldMessage.AppendLine("--No unhandled infected clients found!");
                                    result.addValue("noInfect", new ResultValue(ResultState.OK));
                                }
                                else
                                {
                                    oldMessage.AppendLine(sb.ToString());
                                }

                            }
                            catch (Exception ex4)
                            {
                                log4.Error("AVG Admin Server virus sql", ex4);
                                result.addValue("noVirusInfo", new ResultValue(ResultState.CRITICAL));
                                oldMessage.AppendLine("--An error has occured during the access of the AVG Admin Server virus information of the clients!");
                                result.State = ResultState.CRITICAL;

                            }
                            
                            try
                            {
                                oldMessage.AppendLine();
                                oldMessage.AppendLine("License Overview");
                                oldMessage.AppendLine("------------------------------------");

                                // Built from badLics, which the station section filled, rather
                                // than from a separate query.
                                if (badLics.Count == 0)
                                {
                                    result.addValue("noLicErr", new ResultValue(ResultState.OK));
                                    oldMessage.AppendLine("--No license problems found!");
                                }
                                else
                                {
                                    foreach (AVGClient client in badLics)
                                    {
                                        oldMessage.AppendLine("--Station " + client.name);
                                        oldMessage.AppendLine("----License: " + client.expiryDate.ToString());
                                        oldMessage.AppendLine();

                                        ResultValue rvLicInfo = new ResultValue(ResultState.CRITICAL);
                                        rvLicInfo.addValue("name", client.name);
                                        rvLicInfo.addValue("expDate", client.expiryDate);
                                        result.addValue("licInfo", rvLicInfo);
                                    }

                                   
                                }

                            }
                            catch (Exception ex4)
                            {
                                log4.Error("AVG Admin Server license sql", ex4);
                                result.addValue("noLicInfo", new ResultValue(ResultState.CRITICAL));
                                oldMessage.AppendLine("--An error has occured during the access of the AVG Admin Server license information of the clients!");
                                result.State = ResultState.CRITICAL;

                            }
                            
                        }
                      
                    }
                    catch (Exception ex)
                    {
                        log4.Error("AVG ADMIN Server Agent in funcs", ex);
                        ResultValue rvUnknown = new ResultValue(ResultState.CRITICAL);
                        result.addValue("unknownError", rvUnknown);
                        result.Message = "Unknown error occured during the execution of our AVG Admin Server check";
                        result.State = ResultState.CRITICAL;
                    }
                    finally
                    {
                        // Disconnects before the temp copy is deleted below. The collection and
                        // the five-second pause also run ahead of that delete, and they run on
                        // every pass through this block.
                        try
                        {
                            if (dbm != null)
                            {
                                dbm.dbDisconnect();
                                dbm = null;
                            }

                            GC.Collect();
                            Thread.Sleep(5000);
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            // The static Dispose on Firebird runs whatever dbType was; any
                            // exception from it is ignored.
                            Firebird.Dispose();
                        }
                        catch (Exception)
                        {
                        }


                        try
                        {
                            if (!string.IsNullOrEmpty(file))
                            {
                                // The Temporary attribute is set before deleting. A failed delete
                                // is only logged, which leaves the copy in the temp folder.
                                File.SetAttributes(file, FileAttributes.Temporary);
                                File.Delete(file);
                            }
                        }
                        catch (Exception ex)
                        {
                            log4.Error("Delete failed..", ex);
                        }

                    }

                }
            }

            // Replaces any message set above with the full report text.
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Looks up one computer by common name in the local machine's domain and returns
        /// OSTools.isServer for the first match's OS version and name. It returns false when
        /// nothing matches, or when reading the domain, searching or reading a property fails,
        /// because all such errors are logged and swallowed.
        /// </summary>
        private bool isComputerServerViaAD(string client)
        {

            try
            {
                using (DirectoryEntry adRoot = new DirectoryEntry("LDAP://" + getMyDomain()))
                {
                    using (DirectorySearcher dSearcher = new DirectorySearcher(adRoot))
                    {

                        // The name is escaped so that characters such as '(' or '*' match
                        // literally instead of changing the filter; for example, "PC*1" becomes
                        // PC\2a1.
                        dSearcher.Filter = @"(&(objectCategory=computer)(CN=" + escapeLdapFilter(client) + "))";

                        dSearcher.PropertiesToLoad.Add("operatingsystem");
                        dSearcher.PropertiesToLoad.Add("operatingsystemversion");

                        // Returns on the first result. A missing operatingsystem property leaves
                        // Value null, and the exception from calling ToString on it lands in the
                        // catch.
                        foreach (SearchResult entry in dSearcher.FindAll())
                        {
                            // Eigenschaften holen

                            string computerName = entry.GetDirectoryEntry().Name.Replace("CN=", "");
                            string operatingsystem = entry.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();

                            return OSTools.isServer(entry.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), operatingsystem);

                        }
                    }
                }
            }
            catch (Exception getADInfoEx)
            {
                log4.Error("error reading ad", getADInfoEx);
            }

            return false;

        }

        /// <summary>
        /// Escapes backslash, asterisk, both parentheses and NUL, which are special in LDAP filter
        /// values, as a backslash plus two hex digits. Null or empty input is returned unchanged.
        /// </summary>
        private static string escapeLdapFilter(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\':
                        sb.Append(@"\5c");
                        break;
                    case '*':
                        sb.Append(@"\2a");
                        break;
                    case '(':
                        sb.Append(@"\28");
                        break;
                    case ')':
                        sb.Append(@"\29");
                        break;
                    case '\0':
                        sb.Append(@"\00");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the Domain property of the first Win32_ComputerSystem WMI instance. It throws a
        /// ManagementException, wrapping the cause, when the query or property read fails or the
        /// query returns nothing.
        /// </summary>
        private string getMyDomain()
        {
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject mo in query.Get())
                {
                    return mo["Domain"].ToString();
                }
            }
            catch (Exception ex)
            {
                throw new ManagementException("Konnte Domäne nicht auslesen.", ex);
            }
            throw new ManagementException("Konnte Domäne nicht auslesen.");
        }

        /// <summary>
        /// Builds the name-to-server map for every computer object in the domain. An entry with a
        /// missing OS property or a repeated name throws inside the per-entry try and is skipped. A
        /// failure that reaches the outer catch, such as an unreadable domain, returns whatever was
        /// collected, possibly nothing.
        /// </summary>
        private Dictionary<string, bool> findClientInfoFromAD()
        {
            Dictionary<string, bool> machines = new Dictionary<string, bool>();
            try
            {
                DirectoryEntry adRoot = new DirectoryEntry("LDAP://" + getMyDomain());
                DirectorySearcher dSearcher = new DirectorySearcher(adRoot);
                    dSearcher.Filter = "(objectClass=computer)";

                    dSearcher.PropertiesToLoad.Add("operatingsystem");
                    dSearcher.PropertiesToLoad.Add("operatingsystemversion");
       
                    foreach (SearchResult entry in dSearcher.FindAll())
                    {
                        try
                        {
                            // Eigenschaften holen

                            string computerName = entry.GetDirectoryEntry().Name;
                            // The entry name has the form "CN=" plus the computer name, so
                            // removing the prefix leaves the bare name used as the key.
                            computerName =computerName.Replace("CN=","");

                            string operatingsystem = entry.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();

                            bool server =  OSTools.isServer(entry.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), operatingsystem);
                                                        
                            machines.Add(computerName, server);

                        }
                        catch (Exception)
                        {
                        }
                    }
                
        
            }
            catch (Exception getADInfoEx)
            {
            }
            return machines;
        }

        #endregion

    }

   
    /// <summary>
    /// Per-station data parsed from one row of the station query. Values that cannot be parsed keep
    /// these defaults: MinValue dates, which make a station count as out of date and as having a
    /// licence problem, and -1 state codes.
    /// </summary>
    class AVGClient
    {
        public string ip = string.Empty;
        public string name = string.Empty;
        public DateTime expiryDate = DateTime.MinValue;
        public int avState = -1;
        public DateTime vdbDate = DateTime.MinValue;
        public int licState = -1;
        public string osString = string.Empty;
        public int needsRestart = 0;
    }
}
