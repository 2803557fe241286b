/*
 * Runs a health check for a SQL Server database through KasperskyFuncs, and supplies the host's
 * SQL Server instance list and a default configuration for setting it up. execute first requires
 * the UseWindowsAuthentication and usedDatabase parameters, then reads optional thresholds and
 * credentials from Parameter. It calls getKasperskyHealth either directly or inside an
 * impersonated logon, and any exception turns the result CRITICAL. getList reads instance names
 * from the registry, falling back to two WMI namespaces, and joins them into a JSON array.
 * getConfigurations offers a configuration only when a KasperskyLab registry key exists in the
 * 64-bit or the WOW6432Node view.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Principal;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using SimpleImpersonation;

namespace QuaneVex.Agents.KasperskyUpdateAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("KasperskyUpdateAgent", "C40A1A15-D84A-4e04-9BC6-5BA65675F904", true, Author = "Alex Sample", Version = "1.0.511.0", CreateDate = "12.08.2010", Category = "Operating System")]
    public class KasperskyUpdateAgent : GenericAgent
    {
        private const string APPLICATION_PATH = @"Kaspersky Lab\AVP60MP4\Data\u0607g.xml";
        private const string INET_PATH = "http://downloads1.kaspersky-labs.com/index/u0607g.xml";
        private const string DATABASE_NAME = "KAV";
        private const string SQL_QUERY_CLIENTS = "SELECT h.strwinhostname as WinHostName, datediff (day, h.tmLastVisible, getdate()) as LastVisible, datediff (day, h.tmLastUpdate, getdate()) as LastUpdate, h.nVirusCount - h.nVirusCountBase as VirusCount, datediff (day, getdate(), k.tmExpirationTime) as Expirationtime FROM dbo.Hosts as h JOIN dbo.apphostskeys as k ON h.nId = k.nIdhost";

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(KasperskyUpdateAgent));

        private string LOCAL_FILE = Path.Combine(Environment.CurrentDirectory, "old.xml");
        private string INET_FILE = Path.Combine(Environment.CurrentDirectory, "new.xml");
        /// <summary>
        /// Unlike the other thresholds this is a field, not a local in execute, so a value parsed
        /// from minLastExpirationDate stays on this instance and applies to a later execute that
        /// omits the parameter.
        /// </summary>
        private int minLastExpirationDate = 10;

        /// <summary>
        /// Funktionstabelle für die Operating Statistics
        /// </summary>
        private KasperskyFuncs funcs = new KasperskyFuncs();

        #region IAgent Member

        /// <summary>
        /// Startmethode des Agenten
        /// </summary>
        /// <returns>Resultat der Agentenausführung</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // When a required parameter is missing, the result returns as FAILED before any
            // parsing and gets no "summary" value.
            if (!no_arguments())
            {
                result.State = ResultState.FAILED;
                return result;
            }
            string operating_type = String.Empty;
            bool wa = false;
            string database = "SQLEXPRESS";
            bool ei = false;
            // Defaults used when the matching parameter is empty: 50 for maxNotConnectedClients, 4
            // days for maxDaysWithoutUpdate and 2 for daysServer.
            int maxNotConnectedClients = 50;
            int maxLastUpdateForClients = 4;
            int daysServer = 2;
            string databaseName = DATABASE_NAME;
            string username = String.Empty;
            string password = string.Empty;
            string domain = string.Empty;
            // Errors here are swallowed so a bad domain lookup leaves username and domain at their
            // previous values and execution continues.
            try
            {
                if (!isParameterEmpty("domain"))
                {
                    domain = Parameter["domain"];
                }
                // username is still empty at this point, so the lookup is driven by the domain
                // parameter alone; info[0] is the user and info[1] the domain.
                string[] info = OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                username = info[0];
                domain = info[1];
                if (!string.IsNullOrEmpty(domain))
                {
                    // For example domain "CORP" and user "svc" give "CORP\svc"; an explicit
                    // username parameter later replaces this value entirely.
                    username = domain + @"\" + username;
                }
            }
            catch (Exception)
            {
            }

            // Parse der benötigten Parameter
            #region Parameter
            try {
                // Worker Server
                if (isParameterEmpty("usedDatabase"))
                {
                    database = "SQLEXPRESS";
                }
                else
                {
                    database = Parameter["usedDatabase"];
                }

                // Named Instance

                if (isParameterEmpty("explicitInstance"))
                {
                    ei = false;
                }
                else
                {
                    // Boolean.Parse accepts only "true" or "false" (case-insensitive); anything
                    // else throws and lands in the outer catch, which marks the result CRITICAL.
                    ei = Boolean.Parse(Parameter["explicitInstance"]);
                }

                // max. Tage ohne Update
                if (!isParameterEmpty("maxDaysWithoutUpdate"))
                {
                    // Int32.Parse throws on non-numeric text, which also ends in the CRITICAL
                    // branch; the same holds for the next three thresholds.
                    maxLastUpdateForClients = Int32.Parse(Parameter["maxDaysWithoutUpdate"]);
                }

                if (!isParameterEmpty("daysServer"))
                {
                    daysServer = Int32.Parse(Parameter["daysServer"]);
                }

                if (!isParameterEmpty("minLastExpirationDate"))
                {
                    minLastExpirationDate = Int32.Parse(Parameter["minLastExpirationDate"]);
                }

                // max. Anzahl nicht verbundener Clients
                if (!isParameterEmpty("maxNotConnectedClients"))
                {
                    maxNotConnectedClients = Int32.Parse(Parameter["maxNotConnectedClients"]);
                }

                if (!ei)
                {
                    string databaseServer = Dns.GetHostName() + "\\" + database;
                }
                /**************************************
                 * AUTHENTICATION
                 **************************************/

                // Windows - SQL Authentication
                wa = Boolean.Parse(Parameter["UseWindowsAuthentication"]);
                // A failure reading dbName is ignored, keeping DATABASE_NAME as the database name.
                try
                {
                    if (!isParameterEmpty("dbName"))
                    {
                        databaseName = Parameter["dbName"];
                    }
                }
                catch (Exception)
                {
                }

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }

                bool useSpecialUser = false;
                // Impersonation needs all three conditions: wa "true", username "svc" and password
                // "x" impersonate, while wa "false" with the same credentials runs directly and
                // hands them to getKasperskyHealth as is.
                if ((!String.IsNullOrEmpty(username)) && (!String.IsNullOrEmpty(password)) && wa)
                {
                    useSpecialUser = true;
                }
                #endregion Parameter

                if (!useSpecialUser)
                {
                   
                    // The current result is passed in and replaced by the returned one, so
                    // getKasperskyHealth decides the final state and values.
                    result = funcs.getKasperskyHealth(database, ei, databaseName, maxLastUpdateForClients, daysServer, minLastExpirationDate, maxNotConnectedClients, wa, username, password, false, result);

                }
                else {
                    UserCredentials c = new UserCredentials(username, password);
                    
                    // LogonType.NewCredentials keeps the local identity and uses the given
                    // credentials only for outgoing network access, such as a
                    // Windows-authenticated connection to a remote SQL Server; the delegate writes
                    // the captured result variable.
                    Impersonation.RunAsUser(c, LogonType.NewCredentials, delegate()
                    {
                        result = funcs.getKasperskyHealth(database, ei, databaseName, maxLastUpdateForClients, daysServer, minLastExpirationDate, maxNotConnectedClients, wa, username, password, false, result);
                    }
                    );

                }
            }
            catch (System.Exception e)
            {
                // Errors thrown inside the impersonated call also arrive here, so parse and
                // health-check failures alike yield CRITICAL with an "unknownErr" value.
                log4.Error("Kaspersky funcs init error,",e);
                result.State = ResultState.CRITICAL;
                result.Message = "No Kaspersky health check could be made. Initialisation failed!";
                result.addValue("unknownErr", new QuaneVex.DataTypes.Agents.ResultValue(ResultState.CRITICAL));
            }
            // Added after the catch, so the summary mirrors the final state whether the check
            // succeeded or failed.
            ResultValue summaryValue = new ResultValue(result.State);
            result.addValue("summary", summaryValue);
            return result;
        }

        #endregion IAgent Member

        #region private Methods

        /// <summary>
        /// Prüft ob alle mindestens notwendigen Parameter gesetzt wurden, ansonsten bricht die Agentenausführung ab.
        /// </summary>
        /// <returns>Rückgabewert indem gemeldet wird, ob alle nötigen Parameter gesetzt wurden.</returns>
        public bool no_arguments()
        {
            // Testen ob alle nötigen Parameter gesetzt sind:
            if (isParameterEmpty("UseWindowsAuthentication") || isParameterEmpty("usedDatabase"))
            {
                // Only these two keys are required; every other parameter has a default in
                // execute.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gibt eine Liste der installierten SQLServer instanzen im JSON-Format aus
        /// </summary>
        /// <returns>Liste der Datenbanken im JSON-Format</returns>
        public override string getList(string information)
        {
            RegistryKey key = null;
            try
            {
                // A missing key returns null rather than throwing, which selects the WMI fallback
                // below.
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");

                List<string> instances = new List<string>();
                if (key != null)
                {
                    // If the InstalledInstances value is absent the cast yields null, the List
                    // constructor throws ArgumentNullException and the outer catch makes the
                    // method return an empty string.
                    instances = new List<string>((string[])key.GetValue("InstalledInstances"));
                }
                else
                {
                    try
                    {
                        //Wenn Registry Zugriff nicht funktioniert dann versuchen per WMI die Instancen auszulesen
                        foreach (ManagementObject mgmtObj in new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement10").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                        {
                            instances.Add(mgmtObj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", String.Empty));
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            foreach (ManagementObject mgmtObj in new WMI("localhost", @"Microsoft\SqlServer\ComputerManagement").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                            {
                                instances.Add(mgmtObj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", String.Empty));
                            }
                        }
                        catch (Exception e2)
                        {
                            log4.Error(e2.Message + " ||||" + e.Message);
                            // Both WMI queries failed, so listeners get an execute-failed event
                            // and the caller receives an empty string.
                            FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, "Failed to receive database instances"));
                            return String.Empty;
                        }
                    }
                }

                // Each name goes through keyLabelToJson with a 1-based index, so instances "A" and
                // "B" build "[" + json(A) + "," + json(B) + "," and the trailing comma is cut
                // before "]".
                string instance_list = "[";
                int i = 1;
                if (instances.Count > 0)
                {
                    foreach (string inst in instances)
                    {
                        instance_list += keyLabelToJson(inst, i.ToString());
                        i++;
                        instance_list += ",";
                    }
                    instance_list = instance_list.Substring(0, instance_list.Length - 1);
                    instance_list += "]";
                    return instance_list;
                }
            }
            catch (Exception) {
                // do nothing
            }
            finally
            {
                // The key is closed in finally so it is released whether the method returns a
                // list, returns early or throws.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception)
                {
                  // do nothing
                }
            }

            // Reached when no instances were found or an exception was swallowed, so callers
            // cannot tell an empty host from a failure.
            return String.Empty;
        }
        /// <devdoc>
        /// 	Gibt eine Liste der Konfigurationen zu welcher der Agent fähig ist zurück
        ///     um die Konfigurationen für den Client zu erstellen.
        /// 	Rückgabewert : Eine Liste von AgentConfigurations
        /// </devdoc>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();
            RegistryKey key = null;
            RegistryKey keyWOW64 = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\KasperskyLab");
                // Both registry views are opened, so a KasperskyLab key under either one qualifies
                // the host.
                keyWOW64 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\KasperskyLab");
                if (keyWOW64 != null || key != null)
                {
                    // The default settings fill exactly the two parameters no_arguments requires,
                    // so a configuration built from this entry passes that check.
                    AgentConfiguration kasperskyUpdate = new AgentConfiguration("KasperskyUpdateAgent", "Kaspersky Health", 5);
                    kasperskyUpdate.addSetting("usedDatabase", "SQLEXPRESS");
                    kasperskyUpdate.addSetting("UseWindowsAuthentication", "true");
                    configs.Add(kasperskyUpdate);
                }
            }
            catch (Exception e)
            {
                // A registry error only logs; configs stays empty or holds the entry already
                // added.
                log4.Error("KasperksyUpdate isInstallable" + e);
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                    if (keyWOW64 != null)
                    {
                        keyWOW64.Close();
                    }
                }
                catch (Exception)
                {
                    //Nothing
                }
            }
           
            // An empty list means neither registry key was found or opening them failed.
            return configs;
        }

        #endregion private Methods
    }
}
