/*
 * Agent that reports SQL Server replication health and proposes configurations for local
 * instances. action reads the sensor settings and calls MsSqlReplicationFuns, either directly or
 * inside a Windows impersonation. It fires a success or failure event carrying the collected text.
 * getConfigurations collects local instance names from the registry or WMI, probes each with
 * hasDatabaseReplications, and returns one configuration with Windows authentication for every
 * instance that answers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Management;
using Microsoft.Win32;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.WMI;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.MsSqlReplicationStateAgent
{
    [Agent("MsSqlReplicationStateAgent", "A04DE192-E836-4b65-B865-23B3C207D6F2", true, Author = "Alex Example",
        Version = "1.0", CreateDate = "01.10.2012", Category = "Database")]
    public class MsSqlReplicationStateAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(MsSqlReplicationStateAgent));

        public bool globalError = false; 
        public override void action()
        {
            // If dbServer or UseWindowsAuthentication is missing, the method returns without
            // firing any event.
            if (no_arguments())
            {
                return;
            }
            string dbServer = string.Empty;
            string username = string.Empty;
            string password = string.Empty;
            bool integratedSecurity = false;
            var result = new AgentResult();
            
            MsSqlReplicationFuns funcs;
            bool doImpersonate = false;
            try
            {
                dbServer = Parameter["dbServer"];
                // bool.Parse accepts only "true" or "false" (case-insensitive). Any other text
                // throws and is reported as a settings error.
                integratedSecurity = bool.Parse(Parameter["UseWindowsAuthentication"]);
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }
            }
            catch (Exception e)
            {
                log4.Error("Ms Replication settings", e);
                result.Message.AppendLine("Error while parsing sensor settings. Please check settings for correct information");
                result.IsError = true;
            }
            if (!result.IsError)
            {
                try
                {
                    funcs = new MsSqlReplicationFuns();
                    // Impersonation is used only with Windows authentication plus both a user name
                    // and a password. Windows authentication without credentials runs as the
                    // process identity. With SQL authentication the credentials go to the SQL
                    // login instead.
                    if ((integratedSecurity) && (!string.IsNullOrEmpty(username)) &&
                        (!string.IsNullOrEmpty(password)))
                    {
                        doImpersonate = true;
                    }
                    if (!doImpersonate)
                    {
                        result = funcs.getReplicationInformation(dbServer, integratedSecurity, username, password);
                    }
                    else
                    {
                        var domain = string.Empty;
                        // The returned array's first element replaces the user name and the second
                        // supplies the domain. An empty domain selects the two-argument
                        // credentials constructor.
                        var inf = QuaneVex.Utilities.OSTools.getUserInfoFromUserandDomainSetting(username, domain);
                        username = inf[0];
                        domain = inf[1];
                        log4.Debug("Runs with impersonation, user: " + username + ",domain:" + domain);
                        SimpleImpersonation.UserCredentials credentials = null;
                        if (string.IsNullOrEmpty(domain))
                        {
                            credentials = new SimpleImpersonation.UserCredentials(username, password);
                        }
                        else
                        {
                            credentials = new SimpleImpersonation.UserCredentials(domain, username, password);
                        }
                        // With the NewCredentials logon type, the thread keeps its local identity
                        // and presents the given credentials for outbound network access. That is
                        // how the integrated SQL login below authenticates to the server. The
                        // result is assigned inside the lambda and read after RunAsUser returns.
                        SimpleImpersonation.Impersonation.RunAsUser(credentials, SimpleImpersonation.LogonType.NewCredentials, () =>
                        {
                            log4.Debug("logged on,sleeping");
                            // Waits five seconds after logon before querying.
                            System.Threading.Thread.Sleep(5000);
                            result = funcs.getReplicationInformation(dbServer, integratedSecurity, username, password);
                            return;
                        });
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Ms Replication authentication", e);
                    result.Message.AppendLine(
                        "Error while reading replication information. Please check QuaneVex log files for more information");
                    result.IsError = true;
                }
                


            }
            // Exactly one event is fired per run, and it carries the full message text with its
            // Good/Bad header.
            if (result.IsError)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.Message.ToString()));
                return;
            }
            FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.Message.ToString()));
            
        }

        private bool no_arguments()
        {
            if (isParameterEmpty("dbServer") || (isParameterEmpty("UseWindowsAuthentication")))
            {
                return true;
            }
            return false;
        }

        public override string getList(string information)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Collects instance names from the registry's InstalledInstances value. If that key is
        /// missing, it queries WMI under ComputerManagement10 and then ComputerManagement, removing
        /// the "MSSQL$" prefix from service names. It then adds the host name itself for a default
        /// instance. Each name other than the host becomes "host\instance"; for example, host SRV
        /// and instance SQLEXPRESS give "SRV\SQLEXPRESS". Any exception ends discovery, and the
        /// configurations added so far are returned.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> retVal = new List<AgentConfiguration>();
            RegistryKey key = null;
            try
            {
                key =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                List<string> SubKeys = new List<string>();
                if (key != null)
                {

                    // If InstalledInstances is absent, GetValue yields null and building the list
                    // throws. The outer catch then returns an empty configuration list.
                    SubKeys = new List<string>((string[]) key.GetValue("InstalledInstances"));
                }
                else
                {
                    try
                     {
                         foreach (ManagementObject queryObj in new QuaneVex.Agent.Common.WMI.WMI("localhost", @"Microsoft\SqlServer\ComputerManagement10").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                         {
                             SubKeys.Add(queryObj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                             queryObj.Dispose();
                             
                         }

                    }
                    catch (Exception e)
                    {
                        try
                        {
                            foreach (ManagementObject queryObj in new QuaneVex.Agent.Common.WMI.WMI("localhost", @"Microsoft\SqlServer\ComputerManagement").query(@"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 AND PropertyName = 'VERSION'"))
                            {
                                SubKeys.Add(queryObj.GetPropertyValue("ServiceName").ToString().Replace("MSSQL$", string.Empty));
                                queryObj.Dispose();
                            
                            }

                        }
                        catch (Exception e2)
                        {

                        }
                    }
                }

                var basicServerKey = System.Net.Dns.GetHostName();
                SubKeys.Add(basicServerKey);
                var funcs = new MsSqlReplicationFuns();
                foreach (string el in SubKeys)
                {
                    var fullServerName = el;
                    if (fullServerName != basicServerKey)
                    {
                        fullServerName = basicServerKey + @"\" + fullServerName;
                    }

                    // Only instances where the full probe sequence completes get a configuration.
                    // All proposed configurations use Windows authentication as the current
                    // identity.
                    if (funcs.hasDatabaseReplications(fullServerName))
                    {
                        AgentConfiguration agentConfig =
                            new AgentConfiguration(AgentType, "MS Replication Health " + fullServerName, 60);
                        agentConfig.addSetting("dbServer", fullServerName);
                        agentConfig.addSetting("UseWindowsAuthentication", "true");
                        retVal.Add(agentConfig);

                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("SQL Replication, isInstallable" ,e);
            }

            finally
            {
                // The registry key is closed whether or not discovery failed, and any error while
                // closing is ignored.
                try
                {
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                catch (Exception)
                {
                }
            }


            return retVal;
        } 
    }
}
