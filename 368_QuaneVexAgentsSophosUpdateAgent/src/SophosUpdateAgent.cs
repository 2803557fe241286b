/*
 * Checks Sophos update health on the local machine as a monitoring agent. execute reads the agent
 * parameters, builds a server name of the form "host\instance", and hands that name with the
 * credentials and limits to SophosUpdateFuncs, which fills in the Result. getRemoteData and
 * getList answer configuration lookups. For "groups" they read the group list from the database,
 * and for any other request they list the local SQL Server instances from the registry, falling
 * back to two WMI namespaces. getConfigurations offers a default configuration when a Sophos
 * registry key exists, and no_arguments gates execute and both group lookups.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.OSInformation;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.WMI;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Management;
using System.ServiceProcess;
using System.Linq;

#pragma warning disable SYSLIB0014 // Typ oder Element ist veraltet

namespace QuaneVex.Agents.SophosUpdateAgent
{
	[QuaneVex.DataTypes.Agents.AgentAttribute("SophosUpdateAgent", "F7AE682B-4259-4d83-B782-E1B37B20A154", true, Author = "John Sample", Version = "1.0.417.0", CreateDate = "31.10.2010", Category = "Network")]
	public class SophosUpdateAgent : GenericAgent
	{
        /// <summary>
        /// Instance name used when "usedDatabase" is empty, and also written as the default into
        /// the configuration from getConfigurations.
        /// </summary>
        private const string SQL_INSTANCE = "SOPHOS";
        /// <summary>
        /// Separator between entries in the "ignoredGroups" parameter string.
        /// </summary>
        private const string SPLIT_STRING = "|,|";
        //Difines whether we want the message to contain detailed information about each sophos client
        private bool detailedMessage = true;
        /// <summary>
        /// One helper instance per agent, and every database query goes through it.
        /// </summary>
        SophosUpdateFuncs funcs = new SophosUpdateFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(SophosUpdateAgent));


        /// <summary>
        /// Returns Unknown without a "summary" value when required parameters are missing.
        /// Otherwise the state comes from SophosUpdateFuncs, or is Critical if anything throws
        /// while reading parameters or running the check, and a "summary" value copying the final
        /// state is added in both of those cases.
        /// </summary>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            //Check whether all parameters are set
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            string database = string.Empty;
            string connection_string = string.Empty;
            bool useWindowsAuth = true;

            string username = string.Empty;
            string password = string.Empty;

            try
            {
                //get database name 
                if (!isParameterEmpty("usedDatabase"))
                {
                    database = this.Parameter["usedDatabase"];
                    // Example: on host "SRV01" with usedDatabase "SOPHOS" this gives
                    // "SRV01\SOPHOS", which is the same as the fallback below.
                    connection_string = Dns.GetHostName() + "\\" + database;
                }
                else
                {
                    connection_string = Dns.GetHostName() + "\\" + SQL_INSTANCE;
                }

                // Demand detailed list of clients?
                if (!isParameterEmpty("detailed"))
                {
                    // bool.TryParse sets its out value to false when the text is not "true" or
                    // "false", so a value such as "yes" turns detailed output off.
                    bool.TryParse(Parameter["detailed"], out detailedMessage);
                }
                else
                {
                    // detailedMessage is a field that keeps its value between runs, so it is reset
                    // here to avoid carrying over an earlier "false".
                    detailedMessage = true;
                }

                // Windows authentication or login?
                bool.TryParse(Parameter["useWindowsAuthentication"], out useWindowsAuth);

                // If login isn't used:
                if (!useWindowsAuth)
                {
                    //get db login and password, good for logging in specific databases, we cant use other domains than the computer, since access is denied
                    username = Parameter["username"];
                    password = Parameter["password"];
                }

                List<string> ignoredGroups = new List<string>();

                //Get all ignored groups if there are some
                if (!isParameterEmpty("ignoredGroups"))
                {
                    string parameterString = Parameter["ignoredGroups"];
                    // Split on SPLIT_STRING; see getUsedInterfacesList for how single and empty
                    // entries are handled.
                    ignoredGroups = getUsedInterfacesList(parameterString);
                }

                // Fetch latest days for server/client since last contact
                int daysServer = 2;
                int daysClient = 4;
                try
                {
                    if (!isParameterEmpty("daysServer"))
                    {
                        // A non-numeric value makes int.TryParse write 0 instead of keeping the
                        // default, so "abc" gives daysServer = 0.
                        int.TryParse(Parameter["daysServer"], out daysServer);
                    }

                    if (!isParameterEmpty("daysClient"))
                    {
                        int.TryParse(Parameter["daysClient"], out daysClient);
                    }
                }
                catch (Exception) { }

                // Fetch maximum number of not connected clients
                int maximumClientsNotConnected = 20;
                try
                {
                    if (!isParameterEmpty("maxNotConnectedClients"))
                    {
                        // Same rule: a non-numeric value gives 0, not 20.
                        int.TryParse(Parameter["maxNotConnectedClients"], out maximumClientsNotConnected);
                    }
                }
                catch (Exception) { }

                // The current Result is passed in and the returned object replaces it, so the
                // "summary" added below goes onto whatever SophosUpdateFuncs returns.
                result = funcs.getSophosUpdateHealth(connection_string, username, password, detailedMessage, useWindowsAuth, ignoredGroups, daysClient, daysServer, maximumClientsNotConnected, result);

            }
            catch (Exception ex)
            {
                log4.Error("Sophos funcs init error,", ex);
                result.State = ResultState.Critical;
                result.Message = "No Sophos Update health check could be made. Initialisation failed!";

                result.addValue("unknownErr", new ResultValue(ResultState.Critical));  
            }
            ResultValue resultSummary = new ResultValue(result.State);
            result.addValue("summary", resultSummary);


            return result;
        }

        /// <summary>
        /// Answers "groups" with group number to name pairs from the Sophos database. Any other
        /// request string is answered with the local SQL Server instance names.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData rd = new RemoteData();
            if (information == "groups")
            {
                //Check whether all parameters are set
                if (no_arguments())
                {
                    rd.setError("Please fill out all parameters first!");
                    return rd;
                }

                string database = string.Empty;
                string connection_string = string.Empty;
                bool useWindowsAuth = true;

                string username = string.Empty;
                string password = string.Empty;

                try
                {
                    //get database name 
                    if (!isParameterEmpty("usedDatabase"))
                    {
                        database = this.Parameter["usedDatabase"];
                        connection_string = Dns.GetHostName() + "\\" + database;
                    }
                    else
                    {
                        connection_string = Dns.GetHostName() + "\\" + SQL_INSTANCE;
                    }

                    // Windows authentication or login?
                    bool.TryParse(Parameter["useWindowsAuthentication"], out useWindowsAuth);

                    // If login isn't used:
                    if (!useWindowsAuth)
                    {
                        //get db login and password, good for logging in specific databases, we cant use other domains than the computer, since access is denied
                        username = Parameter["username"];
                        password = Parameter["password"];
                    }

                    // Keys are group numbers and become the value keys as strings, with each group
                    // name as the value.
                    Dictionary<int, string> groups = funcs.getGroups(connection_string, username, password, useWindowsAuth);

                    if (groups.Count == 0)
                    {
                        rd.setError("No groups found");
                        return rd;
                    }

                    foreach (KeyValuePair<int, string> group in groups)
                    {
                        rd.addValue(group.Key.ToString(), group.Value);
                    }

                }
                catch (Exception e)
                {
                    log4.Error("Sophos, getList, groups", e);
                    rd.setError("Group information was not available");
                    return rd;
                }
            }
            else
            {
                // Instance discovery reads the InstalledInstances multi-string first. A missing
                // key or a value that is not a string array leaves the list empty, and only then
                // is WMI tried.
                RegistryKey key = null;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
                    List<string> instances = new List<string>();
                    if (key != null)
                    {
                        try { instances = new List<string>((string[])key.GetValue("InstalledInstances")); }
                        catch (Exception) { }
                    }
                    if (instances.Count <= 0)
                    {
                        try
                        {
                            // The ComputerManagement namespace is queried only if this
                            // ComputerManagement10 query throws; an empty result does not trigger
                            // the fallback.
                            WMI x86 = new WMI("localhost", "Microsoft\\SqlServer\\ComputerManagement10");
                            string qu = "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'";
                            foreach (ManagementObject q in x86.query(qu))
                            {
                                // Named instances report service names like "MSSQL$SOPHOS";
                                // removing the prefix leaves "SOPHOS".
                                instances.Add(q.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                            }
                        }
                        catch (Exception e1)
                        {
                            try
                            {
                                WMI x64 = new WMI("localhost", "Microsoft\\SqlServer\\ComputerManagement");
                                string qu = "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'";

                                foreach (ManagementObject q in x64.query(qu))
                                {
                                    instances.Add(q.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                                }
                            }
                            catch (Exception e2)
                            {
                                log4.Error(e2.Message + " ||||" + e1.Message);
                                // The error is recorded but execution continues, so rd can carry
                                // this error together with any instances added before the failure.
                                rd.setError("Failed to receive database instances");
                            }
                        }
                    }
                    // Each instance name becomes a key and its 1-based position is the value, e.g.
                    // ["MSSQLSERVER","SOPHOS"] gives MSSQLSERVER=1, SOPHOS=2.
                    int i = 1;
                    if (instances.Count > 0)
                    {
                        foreach (string instance in instances)
                        {
                            rd.addValue(instance, i.ToString());
                            i++;
                        }
                    }
                }
                catch (Exception) { }
                finally
                {
                    // The registry key is closed whether discovery succeeded or not, and a failure
                    // while closing is ignored.
                    try
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                    catch (Exception) { }
                }
            }


            return rd;
        }

        /// <summary>
        /// Returns the same data as getRemoteData, but as a JSON array string built from
        /// keyLabelToJson entries. Group errors come back as a one-element array with an empty key.
        /// Instance lookups return an empty string when WMI fails, when no instance is found, or
        /// when an unexpected exception is swallowed.
        /// </summary>
        public override string getList(string information)
        {
            string list;
            if (information == "groups")
            {
                //Check whether all parameters are set
                if (no_arguments())
                {
                    return "[" + keyLabelToJson("", "Please fill out all parameters first") + "]";
                }

                string database = string.Empty;
                string connection_string = string.Empty;
                bool useWindowsAuth = true;

                string username = string.Empty;
                string password = string.Empty;

                try
                {
                    //get database name 
                    if (!isParameterEmpty("usedDatabase"))
                    {
                        database = this.Parameter["usedDatabase"];
                        connection_string = Dns.GetHostName() + "\\" + database;
                    }
                    else
                    {
                        connection_string = Dns.GetHostName() + "\\" + SQL_INSTANCE;
                    }

                    // Windows authentication or login?
                    bool.TryParse(Parameter["useWindowsAuthentication"], out useWindowsAuth);

                    // If login isn't used:
                    if (!useWindowsAuth)
                    {
                        //get db login and password, good for logging in specific databases, we cant use other domains than the computer, since access is denied
                        username = Parameter["username"];
                        password = Parameter["password"];
                    }

                    Dictionary<int, string> groups = funcs.getGroups(connection_string, username, password, useWindowsAuth);

                    if (groups.Count == 0)
                    {
                        return "[" + keyLabelToJson("", "No groups found") + "]";
                    }

                    // Each entry is followed by a comma and the last comma is cut off below;
                    // groups is known to be non-empty here, so there is always one to cut.
                    list = "[";
                    foreach (KeyValuePair<int, string> group in groups)
                    {
                        list += keyLabelToJson(group.Key.ToString(), group.Value);
                        list += ",";
                    }

                    // Example: two groups build "[a,b," and become "[a,b" before the closing
                    // bracket is added.
                    list = list.Substring(0, list.Length - 1);
                    list += "]";

                    return list;
                }
                catch (Exception e)
                {
                    log4.Error("Sophos, getList, groups", e);
                    return "[" + keyLabelToJson("", "Group information was not available") + "]";
                }
            }
            else
            {
                RegistryKey key = null;
                try
                {
                    key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
                    List<string> instances = new List<string>();
                    if (key != null)
                    {
                        try { instances = new List<string>((string[])key.GetValue("InstalledInstances")); }
                        catch (Exception) { }
                    }
                    if (instances.Count <= 0)
                    {
                        try
                        {
                            WMI x86 = new WMI("localhost", "Microsoft\\SqlServer\\ComputerManagement10");
                            string qu = "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'";
                            foreach (ManagementObject q in x86.query(qu))
                            {
                                instances.Add(q.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                            }
                        }
                        catch (Exception e1)
                        {
                            try
                            {
                                WMI x64 = new WMI("localhost", "Microsoft\\SqlServer\\ComputerManagement");
                                string qu = "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'";

                                foreach (ManagementObject q in x64.query(qu))
                                {
                                    instances.Add(q.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                                }
                            }
                            catch (Exception e2)
                            {
                                log4.Error(e2.Message + " ||||" + e1.Message);
                                // Unlike getRemoteData, a complete WMI failure here raises the
                                // execute-failed event and returns no list at all.
                                FireExecuteFailedEvent(this, new QuaneVex.DataTypes.Events.ExecuteEventArgs(0, Guid, "Failed to receive database instances"));
                                return string.Empty;
                            }
                        }
                    }

                    // The opening bracket is discarded if no instance was found, because the
                    // method then falls through to return string.Empty.
                    list = "[";
                    int i = 1;

                    if (instances.Count > 0)
                    {
                        foreach (string instance in instances)
                        {
                            list += keyLabelToJson(instance, i.ToString());
                            i++;
                            list += ",";
                        }
                        // Removes the trailing comma, as in the groups branch: "[x,y," becomes
                        // "[x,y" and then "[x,y]".
                        list = list.Substring(0, list.Length - 1);
                        list += "]";
                        return list;
                    }

                }
                catch (Exception) { }
                finally
                {
                    try
                    {
                        if (key != null)
                        {
                            key.Close();
                        }
                    }
                    catch (Exception) { }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Splits a parameter string into entries. Text without the separator becomes a single
        /// entry unchanged; otherwise empty pieces are dropped and the rest are not trimmed.
        /// Example: "A|,|B|,||,|C" gives ["A","B","C"], and "A" gives ["A"].
        /// </summary>
        private List<String> getUsedInterfacesList(string interfaceString)
        {
            string[] interfaces;

            if (interfaceString.Contains(SPLIT_STRING))
            {
                interfaces = interfaceString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                interfaces = new string[] { interfaceString };
            }

            return new List<string>(interfaces);
        }

        /// <summary>
        /// Offers one configuration when a Sophos key exists under HKLM, using SQL_INSTANCE and
        /// Windows authentication as defaults. Errors are logged and yield an empty list.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> agentConfigurations = new List<AgentConfiguration>();
            RegistryKey sophosKey = null;
            RegistryKey installedFeaturesRoot = null;
            try
            {
                installedFeaturesRoot = Registry.LocalMachine;
                new OSInformation().getOSVersionString(false);

                // On a 64-bit system the key is looked up under Wow6432Node, so only the 32-bit
                // registry view is checked there.
                if (OSTools.getArchitecture() == 64)
                {
                    sophosKey = installedFeaturesRoot.OpenSubKey("SOFTWARE\\Wow6432Node\\Sophos", false);
                }
                else
                {
                    sophosKey = installedFeaturesRoot.OpenSubKey("SOFTWARE\\Sophos", false);
                }

                if (sophosKey != null)
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(AgentType, "Sophos Update Check", 5);
                    agentConfiguration.addSetting("usedDatabase", SQL_INSTANCE);
                    agentConfiguration.addSetting("useWindowsAuthentication", "true");
                    agentConfigurations.Add(agentConfiguration);
                }
            }
            catch (Exception ex)
            {
                log4.Error("SophosUpdateAgent isInstallable" + ex);
            }
            finally
            {
                try
                {
                    if (sophosKey != null)
                    {
                        sophosKey.Close();
                    }
                    if (installedFeaturesRoot != null)
                    {
                        installedFeaturesRoot.Close();
                    }
                }
                catch (Exception) { }
            }

            return agentConfigurations;
        }
        
        //Check whether all parameters are set
        public Boolean no_arguments()
        {
            return (isParameterEmpty("usedDatabase")
                || isParameterEmpty("useWindowsAuthentication"));
        }
    }
}

#pragma warning restore SYSLIB0014 // Typ oder Element ist veraltet
