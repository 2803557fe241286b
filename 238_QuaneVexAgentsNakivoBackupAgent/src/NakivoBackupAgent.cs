/*
 * Checks NAKIVO Backup & Replication through its command-line tool, using credentials and
 * connection settings taken from the agent's parameters. execute gathers those settings and hands
 * them, with a main Result, to NakivoBackupFuncs.getNakivoStatus, which returns the result that
 * gets reported. getRemoteData uses the same settings to list either tenants or backup jobs, so a
 * caller can pick from them. Both methods go through the single NakivoBackupFuncs instance held in
 * funcs and log through the shared static logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;

using log4net;

using QuaneVex.DataTypes;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.IO;

namespace QuaneVex.Agents.NakivoBackupAgent
{
    /// <summary>
    /// Parameter, isParameterEmpty and Guid are inherited from GenericAgent, so every value read
    /// below comes from the agent's configured parameters.
    /// </summary>
    [AgentAttribute("NakivoBackupAgent", "89C0D9F2-437D-4063-8809-EF315B040AE1", false, Author = "John Doe", Version = "1.0.511.0", Category = "Backup", CreateDate = "15.05.2017")]
    public class NakivoBackupAgent : GenericAgent
    {
        /// <summary>
        /// Runs one check and always returns a result that carries a "summary" value, even when
        /// setup throws.
        /// </summary>
        public override Result execute()
        {
            // first the main result has to be created with the correct guid
            Result result = new Result("main", 100, this.Guid);

            try
            {
                // Every setting starts with a default, so a missing parameter is passed on as an
                // empty string rather than null.
                string commandLinePath = string.Empty;
                string selectedJobs = string.Empty;
                string tenant = string.Empty;
                string username = string.Empty;
                string password = string.Empty;
                // Keeps 20 unless a parsable number is supplied.
                int maxLicenseDays = 20;
                string ipaddress = string.Empty;
                // Used when no port parameter is given; 4443 is also the port getRemoteData falls
                // back to.
                string port = "4443";

                if (!isParameterEmpty("commandLinePath"))
                {
                    commandLinePath = this.Parameter["commandLinePath"];
                }

                if (!isParameterEmpty("selectedJobs"))
                {
                    selectedJobs = this.Parameter["selectedJobs"];
                }

                if (!isParameterEmpty("username"))
                {
                    username = this.Parameter["username"];
                }

                if (!isParameterEmpty("password"))
                {
                    password = this.Parameter["password"];
                }

                if (!isParameterEmpty("maxLicenseDays"))
                {
                    try
                    {
                        // An unparsable value such as "abc" makes Int32.Parse throw, and the empty
                        // catch below swallows it, so maxLicenseDays stays at 20 instead of
                        // failing the whole check.
                        maxLicenseDays = Int32.Parse(this.Parameter["maxLicenseDays"]);
                    }
                    catch { 
                        
                    }
                }
                try
                {
                    if (!isParameterEmpty("ipaddress"))
                    {
                        ipaddress = this.Parameter["ipaddress"];
                    }
                    if (!isParameterEmpty("port"))
                    {
                        port = this.Parameter["port"];
                    }
                }
                catch
                {
                }
                if (!isParameterEmpty("tenant"))
                {
                    tenant = this.Parameter["tenant"];
                }

                // The main result is passed in and replaced by the returned object, so the state
                // and values set by getNakivoStatus are the ones the summary below reads.
                result = funcs.getNakivoStatus(commandLinePath, selectedJobs, username, password, maxLicenseDays, ipaddress, port, tenant, result);
            }
            catch (Exception e)
            {
                log4.Error("Nakivo Backup and Recovery CLI execute", e);

                // Any exception during setup or the status call ends up here, and the check is
                // reported as Unknown rather than thrown to the caller.
                result.State = ResultState.Unknown;
                result.Message = "--An unknown error occured during the initialisation of our Nakivo Backup and Recovery check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }

            // also the summary state always has to be added
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }
        /// <summary>
        /// Returns values for a selection list: tenant IDs mapped to names when information is
        /// "tenant", and job names mapped to their last run for any other value.
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData result = new RemoteData();
            string ipaddress = string.Empty;
            string port = "4443";
            string tenantid = string.Empty;

            try
            {
                string commandLinePath = string.Empty;

                if (!isParameterEmpty("commandLinePath"))
                {
                    commandLinePath = this.Parameter["commandLinePath"];
                    log4.Debug("Using CLI-Path Parameter");
                }
                else
                {
                    // With no explicit path, getCLIPath detects the tool's location; the
                    // File.Exists check below still decides whether anything is queried.
                    commandLinePath = funcs.getCLIPath();
                    log4.Debug("Using Autodetect");
                }

                log4.Debug("Using Path " + commandLinePath);

                if (!File.Exists(commandLinePath))
                {
                    log4.Debug("CLI not found.");
                    // A missing CLI stops here with an error, so neither tenants nor jobs are
                    // requested.
                    result.setError("CLI not found!");
                }
                else
                {
                    string parameter = string.Empty;
                    string username;
                    string password;
                    try
                    {
                        // Credentials are added only when both username and password are set;
                        // otherwise parameter stays empty and the CLI is called without -u and
                        // -pwd.
                        if (!isParameterEmpty("username") && !(isParameterEmpty("password")))
                        {
                            username = this.Parameter["username"];
                            password = this.Parameter["password"];
                            try
                            {
                                if (!isParameterEmpty("ipaddress"))
                                {
                                    ipaddress = this.Parameter["ipaddress"];
                                }
                                if (!isParameterEmpty("port"))
                                {
                                    port = this.Parameter["port"];
                                }
                                if (!isParameterEmpty("tenant"))
                                {
                                    tenantid = this.Parameter["tenant"];
                                }
                            }
                            catch
                            {
                            }
                            // Passstring for CLI
                            parameter = " -u " + username + " -pwd " + password;
                            // The debug log shows a fixed placeholder instead of the real
                            // password, while the actual string built above is what goes to the
                            // CLI.
                            log4.Debug(" -u " + username + " -pwd NoAcTuAlPaSsWoRd");
                        }

                    }
                    catch
                    {
                    }

                    if(information=="tenant")
                    {
                        List<Tenants> tenants;

                        // Without an IP address, the configured port is ignored: a port parameter
                        // of "5000" with no ipaddress still calls getTenants with "4443" and an
                        // empty address.
                        if (string.IsNullOrEmpty(ipaddress))
                        {
                            tenants = funcs.getTenants(commandLinePath, parameter, "4443", "");
                        }
                        else
                        {
                            tenants = funcs.getTenants(commandLinePath, parameter, port, ipaddress);
                        }

                        // A null list is taken to mean the login failed, while an empty list means
                        // the login worked but returned nothing; the two get different error
                        // messages.
                        if (tenants == null)
                        {
                            log4.Debug("No access to Nakivo Backup.");
                            result.setError("Access denied, check username and password");
                        }
                        else
                        {
                            if (tenants.Count == 0)
                            {
                                log4.Debug("No Nakivo Tenants found.");
                                result.setError("No Nakivo Tenants found");
                            }
                            else
                            {
                                foreach (Tenants tenant in tenants)
                                {
                                    // Keys are the tenant IDs as strings, so the caller gets the
                                    // ID back when a tenant name is chosen.
                                    result.addValue(tenant.ID.ToString(), tenant.Name);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The tenant ID, if configured, narrows the job query; the same IP and
                        // port fallback as for tenants applies here.
                        List<NakivoJob> jobs;

                        if (string.IsNullOrEmpty(ipaddress))
                        {
                            jobs = funcs.getJobs(commandLinePath, parameter, tenantid, "4443", "");
                        }
                        else
                        {
                            jobs = funcs.getJobs(commandLinePath, parameter, tenantid, port, ipaddress);
                        }


                        if (jobs == null)
                        {
                            log4.Debug("No access to Nakivo Backup.");
                            result.setError("Access denied, check username and password");
                        }
                        else
                        {
                            if (jobs.Count == 0)
                            {
                                log4.Debug("No Nakivo Backup jobs found.");
                                result.setError("No Nakivo Backup jobs found");
                            }
                            else
                            {
                                foreach (NakivoJob job in jobs)
                                {
                                    // Each job is keyed by its name, with its last run as the
                                    // value.
                                    result.addValue(job.Name, job.LastRun);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any unexpected exception is logged in full and reported to the caller only as a
                // generic error.
                log4.Error("An unknown Error has occured" + e.ToString());
                result.setError("unknown Error");
            }
            return result;
        }

        /// <summary>
        /// One helper instance per agent, used by both execute and getRemoteData.
        /// </summary>
        private NakivoBackupFuncs funcs = new NakivoBackupFuncs();
        /// <summary>
        /// Static, so every agent instance writes to the same logger, named after this type.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NakivoBackupAgent));

    }

}
