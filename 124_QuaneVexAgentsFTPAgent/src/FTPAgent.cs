/*
 * Checks whether an FTP server accepts a login and reports the outcome as a Result. The agent
 * reads the ftpserver, username, password and port parameters and hands them to FTPFuncs, which
 * tries to connect, retrying with pauses. FTPFuncs fills in the measurement values, the conInfo
 * value, the state and a text summary. The agent then adds a summary value that mirrors the final
 * state.
 */
using System;
using System.Collections.Generic;
using QuaneVex.DataTypes;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Enums;
using log4net;

namespace QuaneVex.Agents.FTPAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("FTPAgent", "02491E4C-BE8F-4f01-86C6-8CF1FDBF1E3E", false, Author = "Alex Example", Version = "1.0", CreateDate = "12.06.2008", Category = "Network")]
    public class FTPAgent : GenericAgent
    {
        /// <summary>
        /// Holds the retry counter between calls; getFTPConnectionInfo resets it to zero at the
        /// start of each check.
        /// </summary>
        private FTPFuncs funcs = new FTPFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FTPAgent));

        /// <summary>
        /// Fills in login defaults for any missing parameter, delegates the check, and records the
        /// resulting state under "summary".
        /// </summary>
        public override Result execute()
        {
            //Main-Result
            Result result = new Result("main", 100, Guid);
            // Without a server there is nothing to check, so the result returns as Undefined and
            // gets no summary value.
            if (no_arguments())
            {
                result.State = DataTypes.Agents.ResultState.Undefined;
                return result;
            }
            try
            {
                string server = Parameter["ftpserver"];
                // An empty username and password fall back to an anonymous login with an empty
                // password.
                string username = "anonymous";
                string pw = string.Empty;
                // -1 means no port was given, and getFTPConnectionInfo replaces it with 21.
                int port = -1;
                if (!isParameterEmpty("username"))
                {
                    username = Parameter["username"];
                }
                if (!isParameterEmpty("password"))
                {
                    pw = Parameter["password"];
                }
                if (!isParameterEmpty("port"))
                {
                    int.TryParse(Parameter["port"], out port);
                }
                // The shown code returns the same Result object it was passed, now filled in.
                result = funcs.getFTPConnectionInfo(server, username, pw, port, result);
            }
            catch (Exception e)
            {
                log4.Debug("FTPAgent, unknownInit", e);
                result.Message = "An unknown error has occured during the initialisation of our FTP connection check!";
                result.State = DataTypes.Agents.ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }
            // Added on both the success path and the error path, so readers can always find the
            // final state here.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true only when the ftpserver parameter is empty.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("ftpserver"))
            {
                return true;
            }
            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    public class FTPFuncs
    {
        private int retries = 0;
        /// <summary>
        /// The limit is checked with "&gt;" before the counter grows. Failures therefore stop after
        /// four attempts: at retries values 0, 1 and 2 the loop continues, and at 3 it gives up.
        /// </summary>
        private const int RETRY_COUNT = 2;

        private const int FTP_PORT = 21;
        private const string FTP_PREFIX = "ftp://";
        private const string END_CHAR = "/";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FTPAgent));

        /// <summary>
        /// Retrieves the ftp connection information of the given server. It also calculates the necessary values for the result.
        /// </summary>
        public Result getFTPConnectionInfo(string server, string username, string password, int port, Result result)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("FTP Connection Overview");
            sb.AppendLine("------------------------------------------");
            retries = 0;
            // Replaces any measurement values already on the incoming result.
            result.MeasurementValues = new MeasurementValues(MeasurementUnit.binary);
            if (port == -1)
            {
                port = FTP_PORT;
            }
            try
            {
                bool resultReached = false;

                ResultValue conValue = null;
                string errMsg = string.Empty;
                // Each pass makes one connection attempt. The loop ends when a connection succeeds
                // or when the retry limit is reached.
                do
                {
                    try
                    {
                        FluentFTP.FtpClient fClient = new FluentFTP.FtpClient(server, port, username, password);
                        fClient.Connect();
                        // If Connect returns but the client is not connected, conValue stays null
                        // and the pass counts as a failure. errMsg then keeps the message from any
                        // earlier attempt.
                        if (fClient.IsConnected)
                        {
                            //connected succesful
                            retries = 0;
                            resultReached = true;
                            conValue = new ResultValue(DataTypes.Agents.ResultState.Success);
                            conValue.addValue("isCon", 1);
                            sb.AppendLine("--OK: Connection was successfully established!");
                            // Errors during disconnect are swallowed, so a successful connection
                            // is still reported as a success.
                            try
                            {
                                fClient.Disconnect();
                                fClient = null;
                            }
                            catch (Exception)
                            {
                                //catch all possible errors
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        errMsg = e.Message;
                    }
                    if (conValue == null)
                    {
                        // The 10-second pause also runs before the final give-up, so four failures
                        // take about 40 seconds of sleeping in total.
                        System.Threading.Thread.Sleep(10000);
                        if (retries > RETRY_COUNT)
                        {
                            conValue = new ResultValue(DataTypes.Agents.ResultState.Error);
                            result.State = DataTypes.Agents.ResultState.Error;
                            sb.AppendLine("--Error: Connection was not possible!");
                            // lastKnownErr is recorded only when some attempt threw an exception
                            // with a message.
                            if (!string.IsNullOrEmpty(errMsg))
                            {
                                conValue.addValue("lastKnownErr", errMsg);
                                sb.AppendLine("------MSG: " + errMsg);
                            }
                            resultReached = true;
                        }
                        retries++;
                    }
                } while (!resultReached);
                result.addValue("conInfo", conValue);
            }
            catch (Exception e)
            {
                log4.Error("FTP funcs error", e);
                sb.AppendLine("--ERROR: An unknown error occured during the execution of our FTP connection check!");
                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // The text summary becomes the message on every path, success or error.
            result.Message = sb.ToString();
            return result;
        }
    }
}
