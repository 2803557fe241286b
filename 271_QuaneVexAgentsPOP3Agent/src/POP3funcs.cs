using System;
using QuaneVex.DataTypes.Agents;
using log4net;
using System.Text;
using System.Security.Authentication;
using MailKit.Net.Pop3;
using MailKit.Security;
using System.Diagnostics;

namespace QuaneVex.Agents.POP3Agent
{
    /// <summary>
    /// Holds no per-call state, so one instance is reused across executions.
    /// </summary>
    class POP3funcs
    {
        // the default POP3 port (unencrypted)
        const int POP_PORT = 110;
        // the default POP3 port (ssl)
        const int POP_SSL_PORT = 995;
        /// <summary>
        /// Logs under the agent's type so messages share its logger.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(POP3Agent));

        /// <summary>
        /// Trys to connect to a POP3 Server. If you enable the ssl option, the POPAgent use a secured connection.
        /// The userdata are only used to check the login procedure.
        /// Every other commands are used to check the connection and not to delete maildata on the server.
        /// </summary>
        /// <param name="server">
        /// FQDN or ip adress of the pop3 server
        /// </param>
        /// <param name="portRaw">
        /// Port of the server to connect with
        /// </param>
        /// <param name="username">
        /// User account under which to connect to the server
        /// </param>
        /// <param name="password">
        /// Users password for authentication at the server.
        /// </param>
        /// <param name="useSSL">
        /// Describes if tls is used or not.
        /// </param>
        /// <param name="result">
        /// Description of result
        /// </param>
        /// <returns>
        /// Returns the result
        /// </returns>
        public Result checkPOP3Connect(string server, string portRaw, string username, string password, bool useSSL, Result result)
        {
            var message = new StringBuilder();
            //initialize this new result value
            result.MeasurementValues = new MeasurementValues(0, DataTypes.Enums.MeasurementUnit.None);
            // Declared outside the try so the finally can disconnect it; if construction fails it
            // stays null, and the guarded call there throws and is swallowed.
            Pop3Client popClient = null;
            try
            {
                message.AppendLine("Pop3Connect Check");
                message.AppendLine("-----------------------------------");
                var port = 0;
                //find out the port to use
                if (portRaw.Equals(string.Empty) || portRaw.Equals("0"))
                {
                    //use default port, based on SSL
                    if (useSSL)
                    {
                        port = POP_SSL_PORT;                       
                    }
                    else {
                        port = POP_PORT;
                    }
                }
                else
                {
                    port = int.Parse(portRaw);
                }
                               
                //response time measurement variable
                Stopwatch stopWatch = new Stopwatch();
                try
                {
                    // Timing covers connecting, the TLS handshake and login together, so conTime
                    // includes authentication.
                    stopWatch.Start();
                    popClient = new Pop3Client();
                    if (useSSL)
                    {
                        // Set before Connect, because the handshake uses these protocols.
                        popClient.SslProtocols = SslProtocols.Tls12 | SslProtocols.Default;
                        // The bool overload lets MailKit choose the SSL mode from the port.
                        popClient.Connect(server, port, useSSL);
                    }
                    else
                    {
                        popClient.Connect(server, port, SecureSocketOptions.None);
                    }
                    popClient.Authenticate(username, password);

                    // Reached only when Authenticate did not throw; a failed login goes to the
                    // catch instead.
                    if (popClient.IsConnected)
                    {
                        stopWatch.Stop();
                        //get response time
                        var responseTime = stopWatch.ElapsedMilliseconds;
                        //measurement value is set to 1 on success
                        result.MeasurementValues.setValue("POP3 Connect", 1);

                        //Creating Message for the Detail data
                        message.AppendLine("--OK: Connection established (" + responseTime + " ms)");

                        ResultValue pop3SucVal = new ResultValue(ResultState.Ok);
                        // Milliseconds from start to successful login; for example, a connect of
                        // 40 ms plus a login of 60 ms gives about 100.
                        pop3SucVal.addValue("conTime", responseTime);//time until connection was established (for possible graph)
                        result.addValue("pop3SucVal", pop3SucVal);

                    }
                    else
                    {
                        stopWatch.Stop();
                        //measurement value is set to 0 on failure
                        result.MeasurementValues.setValue("POP3 Connect", 0);
                        // The state is set to Critical on each failure path here, but success
                        // never resets it, so an Ok outcome relies on the state the caller passed
                        // in.
                        result.State = ResultState.Critical;
                        ResultValue pop3noConnVal = new ResultValue(ResultState.Critical);
                        log4.Error("PopAgent PopServer Login: Connection is NOT open!");

                        //Creating Message for the Detail data
                        message.AppendLine("--ERROR: Could not establish connection");
                        result.addValue("pop3noConnVal", pop3noConnVal); // Could not connect to server                    
                    }
                }
                catch (Exception err)
                {
                    //measurement value is set to 0 on failure
                    result.MeasurementValues.setValue("POP3 Connect", 0);
                    result.State = ResultState.Critical;
                    // Login failures are told apart by matching the exception text, so a change in
                    // that wording would move them into the unknown-error branch.
                    if (err.Message.Contains("Authentication failed"))
                    {
                        //Creating Message for the Detail data
                        message.AppendLine("--ERROR: Could not log in on POP3 server!");
                        ResultValue invalidLogVal = new ResultValue(ResultState.Critical);
                        result.addValue("invalidLogVal", invalidLogVal); //Invalid account data
                    }
                    else if (err is System.Net.Sockets.SocketException)
                    {
                        //Creating Message for the Detail data
                        message.AppendLine("--ERROR: POP3 server not available!");
                        ResultValue naVal = new ResultValue(ResultState.Critical);
                        result.addValue("naVal", naVal); //Server not available
                    }
                    else
                    {
                        //Creating Message for the Detail data
                        message.AppendLine("--ERROR: Unknown error occured while executing our Pop3Connect check!");
                        ResultValue srvExVal = new ResultValue(ResultState.Critical);
                        result.addValue("srvExVal", srvExVal); // POP3 server threw an unknown exception
                    }
                    log4.Error("PopAgent PopServer connect exception", err);
                }
                finally
                {
                    //clean up everything
                    try
                    {
                        // The stopwatch may still run when an exception interrupted timing.
                        if (stopWatch.IsRunning)
                        {
                            stopWatch.Stop();
                        }
                    }
                    catch (Exception)
                    {
                    }
                    //stop whats still active
                    try
                    {
                        // Disconnect sends QUIT so the server ends the session cleanly.
                        if (popClient.IsConnected)
                        {
                            popClient.Disconnect(true);
                        }
                    }
                    catch { }

                    
                }
            }
            catch (Exception err)
            {
                // Catches failures before the connection attempt, such as an invalid port string.
                log4.Error("Pop3Connect Check, exec: ", err);
                //Creating Message for the Detail data
                message.AppendLine("--ERROR: Unknown error occured while executing our Pop3Connect check!");
                result.State = ResultState.Critical;
                ResultValue unknownErr = new ResultValue(ResultState.Critical);
                result.addValue("unknownErr", unknownErr); // unknown error during the check
            }
            // The report is attached on every path, including failures.
            result.Message = message.ToString();            
            return result;
        }        
    }
}
