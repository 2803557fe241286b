/*
 * Reads the agent's string parameters, falls back to defaults where one is empty, and passes them
 * to an ExchangeDatabaseFuncs helper that checks Exchange database health. execute creates a
 * result and lets getExchangeDatabaseHealthV2 fill or replace it. If anything in execute throws,
 * the result is marked Unknown instead, and a summary value carrying the final state is added
 * either way. getRemoteData acknowledges the message, asks the same helper for the databases it
 * finds, and returns their names plus an AllDbs entry. Both methods read the credential, server
 * and authMethod parameters the same way.
 */
using System;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ExchangeDatabasolmeDor
{
    [AgentAttribute("ExchangeDatabasolmeDor", "378F394D-C910-40f4-BEB8-121FA095E4D6", true, Author = "Alex Example", Version = "1.0", CreateDate = "25.04.2012", Category = "Operating System")]
    public class ExchangeDatabasolmeDor : GenericAgent
    {
        /// <summary>
        /// Created once per agent instance and used by both execute and getRemoteData.
        /// </summary>
        private ExchangeDatabaseFuncs funcs = new ExchangeDatabaseFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ExchangeDatabasolmeDor));

        public override Result execute()
        {
            // This object is passed to getExchangeDatabaseHealthV2, which hands back the result
            // used from then on. If that call throws, this original object is the one the catch
            // block marks Unknown.
            var result = new Result("main", 100, Guid);

            result.MeasurementValues = new MeasurementValues(MeasurementUnit.Both);
            try
            {
                // Without a selection the helper gets the bare AllDbs value. A selection is
                // wrapped in double quotes, so DB1 is passed on as "DB1" with the quote characters
                // included. AllDbs is never quoted, and it matches the AllDbs entry that
                // getRemoteData offers.
                string chosenDbs = "AllDbs";
                if (!isParameterEmpty("chosenDatabases"))
                {
                    chosenDbs = Parameter["chosenDatabases"];
                    chosenDbs = "\"" + chosenDbs + "\"";
                }

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }

                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }

                if (!isParameterEmpty("domain"))
                {

                    domain = Parameter["domain"];
                }

                bool isVirtual = false;
                try
                {
                    // A value that parses as false leaves this off; any other non-empty value
                    // turns it on.
                    if (!isParameterEmpty("isVirtual"))
                    {
                        bool parsedVirtual;
                        // Worked cases: "False" parses and gives false; "True" gives true; "yes"
                        // fails to parse and so gives true.
                        isVirtual = !bool.TryParse(Parameter["isVirtual"], out parsedVirtual) || parsedVirtual;
                    }
                }
                catch (Exception)
                {
                }

                // noThresh marks a threshold as not set. Thresholds stay raw strings here, and any
                // parsing happens in the helper.
                string minFreeSpace = "noThresh"; string minSizeFreeSpaceLOG = "noThresh";

                try
                {
                    if (!isParameterEmpty("minFreeEDB"))
                    {
                        minFreeSpace = Parameter["minFreeEDB"];
                    }

                    if (!isParameterEmpty("minFreeLOG"))
                    {
                        minSizeFreeSpaceLOG = Parameter["minFreeLOG"];
                    }
                }
                catch (Exception)
                {
                }
                //userdefined exch server
                string exServer = string.Empty;
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        exServer = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                }
                // Kerberos is used whenever authMethod is empty.
                string authenticationMethod = "Kerberos";
                try
                {
                   if (!isParameterEmpty("authMethod"))
                    {
                        authenticationMethod = Parameter["authMethod"];
                    }

                }
                catch(Exception)
                {

                }

                bool skipDatabaseSize = false;
                try
                {
                    if (!isParameterEmpty("skipDatabaseSize"))
                    {
                        // Unlike isVirtual, an unparseable value leaves this false, because
                        // TryParse sets its out value to false when parsing fails.
                        bool.TryParse(Parameter["skipDatabaseSize"], out skipDatabaseSize);
                    }
                }
                catch (Exception)
                {

                }

                // The returned object replaces result entirely, so the summary added below takes
                // its state from whatever the helper returned.
                result = funcs.getExchangeDatabaseHealthV2(chosenDbs, isVirtual, minFreeSpace, minSizeFreeSpaceLOG, skipDatabaseSize, Interval, Guid, username, password, domain, exServer, authenticationMethod, ContainerLink, result);
            }
            catch (Exception e)
            {
                log4.Error("Exchange Database Agent execute", e);
                // Only failures that escape the helper call or parameter reading end up here. The
                // message and the unknownInitErr value mark the run as an initialisation failure.
                result.State = ResultState.Unknown;
                result.Message = "Exchange Database initalisation failed";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            //generate complete result
            ResultValue summaryValue = new ResultValue(result.State);

            //add values to result
            result.addValue("summary", summaryValue);

            // Runs after the summary value has been added, so the logged JSON includes it on both
            // the success and the failure path.
            log4.Debug("JSON Exchange Database: " + result.toJson());

            return result;
        }


        public override RemoteData getRemoteData(string information, string messageId)
        {
            var remoteData = new RemoteData(600000);


            try
            {
                // The acknowledgement comes before the database lookup, so it is sent even when
                // the lookup later throws.
                base.ContainerLink.ackMessageProcessing(messageId, Guid, remoteData);

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;
                if (!isParameterEmpty("password"))
                {
                    password = Parameter["password"];
                }


                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }

                if (!isParameterEmpty("domain"))
                {
                    domain = Parameter["domain"];
                }
                //userdefined exch server
                string exServer = string.Empty;
                try
                {
                    if (!isParameterEmpty("server"))
                    {
                        exServer = Parameter["server"];
                    }
                }
                catch (Exception)
                {
                }

                string authenticationMethod = "Kerberos";
                try
                {
                    if (!isParameterEmpty("authMethod"))
                    {
                        authenticationMethod = Parameter["authMethod"];
                    }

                }
                catch (Exception)
                {

                }

                //Get the databases that are actually available on the machine
                var databases = funcs.getDatabasesV2(Guid, username, password, domain, exServer, authenticationMethod, ContainerLink);

                //send every database name as a remote data value
                foreach (var database in databases)
                {
                    // Each key and value returned by getDatabasesV2 is added unchanged. AllDbs is
                    // added after the loop, so it is present whenever the lookup succeeds.
                    remoteData.addValue(database.Key, database.Value);
                }
                //also add the AllDbs value to the remote data
                remoteData.addValue("AllDbs", "-");
            }
            catch (Exception e)
            {
                log4.Error("Exchange Databases getRemoteData", e);
                // Only the exception message is put into the remote data; the full exception goes
                // to the log above.
                remoteData.setError(e.Message.ToString());
            }

            // Reached on both the success and the error path, so the returned data is finished in
            // either case.
            remoteData.finished();
            return remoteData;
        }
    }
}
