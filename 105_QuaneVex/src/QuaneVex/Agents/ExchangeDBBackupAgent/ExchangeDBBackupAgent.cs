/*
 * Checks Exchange database backup health as a monitoring agent. execute reads optional parameters
 * and falls back to defaults for any that are missing. It passes them, with the agent's Guid,
 * Interval and ContainerLink, to ExchangeBackupFuncs, which returns the filled Result.
 * getRemoteData uses the same credential, server and auth-method parameters to list databases for
 * selection, and adds an "AllDbs" entry that matches execute's default choice. Both entry points
 * catch all errors, log them through the shared log4 logger and still return their result object.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.Agent;
using System.Collections.Generic;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ExchangeDBBackupAgent
{
    /// <summary>
    /// Exchange Server Database BACKUP Agent
    /// </summary>
    [Agent("ExchangeDBBackupAgent", "8D4FC23E-E1F0-446e-A30A-1BED97A5ED12", true,
        Author = "Alex Sample", Version = "1.0", CreateDate = "25.04.2012",
        Category = "Operating System")]
    public class ExchangeDBBackupAgent : GenericAgent
    {
        public override Result execute()
        {
            // This is the starting result; if the helper call below throws, this same object is
            // marked Unknown and returned.
            Result res = new Result("main", 100, Guid)
            {
                MeasurementValues = new MeasurementValues(MeasurementUnit.CONST)
            };
            try
            {
                string chosenDatabases = "AllDbs";
                // A chosen database name is wrapped in double quotes before being passed on, while
                // the AllDbs default is left bare.
                if (!isParameterEmpty("chosenDatabases"))
                {
                    chosenDatabases = Parameter["chosenDatabases"];
                    chosenDatabases = "\"" + chosenDatabases + "\"";
                }

                int maxDays = 7;
                if (!isParameterEmpty("maxDaysSinceLastBackup"))
                {
                    // TryParse sets maxDays to 0 when the text is not a number, so "abc" gives 0
                    // rather than the default of 7.
                    int.TryParse(Parameter["maxDaysSinceLastBackup"], out maxDays);
                }

                string user = string.Empty;
                string pass = string.Empty;
                string domain = string.Empty;


                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }

                if (!isParameterEmpty("username"))
                {
                    user = Parameter["username"];
                }

                if (!isParameterEmpty("domain"))
                {
                    domain = Parameter["domain"];
                }

                string server = string.Empty;
                // Exceptions from the lookup are swallowed, so the empty server, the Kerberos
                // default and the "both" default below survive a failed lookup.
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        server = Parameter["server"];
                    }
                }
                catch (Exception) { }

                string authMethod = "Kerberos";
                try
                {
                    if (!isParameterEmpty("authMethod"))
                    {
                        authMethod = Parameter["authMethod"];
                    }
                }
                catch (Exception)
                {
                }

                string backupMethod = "both";
                try
                {
                    if (!isParameterEmpty("backupMethod"))
                    {
                        backupMethod = Parameter["backupMethod"];
                    }
                }
                catch (Exception)
                {
                }

                // The helper's returned Result replaces res, so the summary added below reflects
                // whatever state the helper set.
                res = funcs.getExchangeBackupHealthV2(chosenDatabases, maxDays, Interval, Guid, user, pass, domain, server, authMethod, backupMethod, ContainerLink, res);
            }
            catch (Exception e)
            {
                log4.Error("Exchange Database Backup Agent execute", e);
                res.State = ResultState.Unknown;
                res.Message = "Exchange Database Backup check failed";
                res.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            // This runs on both the success and the failure path, copying whatever state res ended
            // with.
            ResultValue summaryResultValue = new ResultValue(res.State);
            res.addValue("summary", summaryResultValue);

            log4.Debug("JSON Exchange Backup: " + res.toJson());
            return res;
        }


        public override RemoteData getRemoteData(string information, string messageId)
        {
            RemoteData remoteData = new RemoteData(3600000 / 6);
            try
            {
                // The message is acknowledged before the database lookup, so the acknowledgement
                // happens even if the lookup later fails.
                ContainerLink.ackMessageProcessing(messageId, Guid, remoteData);

                string user = string.Empty;
                string pass = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("password"))
                {
                    pass = Parameter["password"];
                }
                if (!isParameterEmpty("username"))
                {
                    user = Parameter["username"];
                }
                if (!isParameterEmpty("domain"))
                {
                    domain = Parameter["domain"];
                }


                string server = string.Empty;
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        server = Parameter["server"];
                    }
                }
                catch (Exception)
                { }

                string authMethod = "Kerberos";
                try
                {
                    if (!isParameterEmpty("authMethod"))
                    {
                        authMethod = Parameter["authMethod"];
                    }
                }
                catch (Exception)
                {
                }

                Dictionary<string, string> dbs = funcs.getDatabasesV2(Guid, user, pass, domain, server, authMethod, ContainerLink);

                foreach (KeyValuePair<string, string> db in dbs)
                {
                    remoteData.addValue(db.Key, db.Value);
                }

                // Added after the real databases, so the selectable list includes the same AllDbs
                // value that execute uses when chosenDatabases is empty.
                remoteData.addValue("AllDbs", "-");
            }
            catch (Exception e)
            {
                log4.Error("Exchange Database Backup getRemoteData", e);
                // The exception message is recorded on the RemoteData instead of being rethrown.
                remoteData.setError(e.Message.ToString());
            }
            // This is reached after both success and error, so finished runs on both paths.
            remoteData.finished();
            return remoteData;
        }

        /// <summary>
        /// Static, so every agent instance writes to the same logger.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ExchangeDBBackupAgent));
        /// <summary>
        /// Each agent instance gets its own helper.
        /// </summary>
        private ExchangeBackupFuncs funcs = new ExchangeBackupFuncs();
    }
}
