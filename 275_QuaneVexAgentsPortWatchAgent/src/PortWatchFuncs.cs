namespace QuaneVex.Agents.PortWatchAgent
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using QuaneVex.DataTypes.Agents;

    internal class PortWatchFuncs
    {
        /// <summary>
        ///  logging object, used to debug and monitor program execution
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(PortWatchAgent));

        /// <summary>
        /// Winsock error code compared with SocketException.ErrorCode; it means the host actively
        /// refused the connection, which is read as a closed port.
        /// </summary>
        private const int WSAECONNREFUSED = 10061;

        /// <summary>
        /// Winsock error code for a connection attempt that timed out, which means no answer was
        /// received.
        /// </summary>
        private const int WSAETIMEDOUT = 10060;

        /// <summary>
        ///  Tries different cases of connections to an IP, returns the results as a Result
        /// </summary>
        /// <param name="ip"> IP being tested </param>
        /// <param name="port"> Port being tested </param>
        /// <param name="shouldBeOpen"> Whether or not the port should be open </param>
        /// <param name="result"> "Result object to be returned" </param>
        /// <returns> Results of connection attempts </returns>
        public Result getPortInfo(string ip, int port, bool shouldBeOpen, Result result)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Port Watch Overview");
            sb.AppendLine("----------------------------------------");

            try
            {
                ResultValue portInfo = null;
                if (shouldBeOpen)
                {
                    // The measurement starts at the opposite of the expected state (0 when open is
                    // expected, 1 when closed is expected). A timeout or another socket error
                    // leaves it there, so it reads as a failure.
                    result.MeasurementValues = new MeasurementValues(0, DataTypes.Enums.MeasurementUnit.Status);
                }
                else
                {
                    result.MeasurementValues = new MeasurementValues(1, DataTypes.Enums.MeasurementUnit.Status);
                }
                try
                {
                    // The client is disposed right after connecting. Only whether Connect succeeds
                    // matters, and no data is exchanged. Connect blocks until it succeeds or the
                    // socket layer gives up.
                    using (TcpClient tcp = new TcpClient())
                    {
                        tcp.Connect(ip, port);
                    }

                    // Port is Open
                    if (shouldBeOpen)
                    {
                        portInfo = new ResultValue(ResultState.Ok);
                        sb.AppendLine("--OK: Port is open!");
                    }
                    else
                    {
                        // State is only ever set to Critical here. On an OK outcome the state
                        // passed in by the caller is left unchanged.
                        result.State = ResultState.Critical;
                        portInfo = new ResultValue(ResultState.Critical);
                        sb.AppendLine("--Error: Port is open!");
                    }
                    result.MeasurementValues.setValue("Port Status", 1);
                    portInfo.addValue("isOpen", 1);
                }
                 catch (SocketException sockExc)
                {
                    // Logged at Debug level, since a refused connection is a normal result when
                    // the port is expected to be closed.
                    log4.Debug("Port socket ex", sockExc);

                    // The connection was refused by the remote host > port is closed
                    if (sockExc.ErrorCode == WSAECONNREFUSED)
                    {
                        if (shouldBeOpen)
                        {
                            portInfo = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                            sb.AppendLine("--ERROR: The Port is not open!");
                        }
                        else
                        {
                            portInfo = new ResultValue(ResultState.Ok);
                            sb.AppendLine("--OK: The Port is not open!");
                        }
                        result.MeasurementValues.setValue("Port Status", 0);

                    }
                    else
                    {
                        // A timeout or any other socket error is Critical whatever the expected
                        // state. portInfo stays null, so no "portInfo" value is added.
                        result.State = ResultState.Critical;
                        if (sockExc.ErrorCode == WSAETIMEDOUT)
                        {
                            sb.AppendLine("--ERROR: Unable to Scan Port");
                            result.addValue("wsaTimeout", new ResultValue(ResultState.Critical));
                        }
                        else
                        {
                            // An unknown socket error has occured
                            var unkSockErr = new ResultValue(ResultState.Critical);
                            unkSockErr.addValue("msg", sockExc.Message);
                            result.addValue("sockErr", unkSockErr);

                            sb.AppendLine("--ERROR: An unknown socket error has occured!");
                            sb.AppendLine("-----------Msg: " + sockExc.Message);
                        }
                    }
                }

                if (portInfo != null)
                {
                    result.addValue("portInfo", portInfo);
                }
            } // end try
            catch (Exception exc)
            {
                // Non-socket failures end up here, for example a port outside 0–65535 or a null ip
                // rejected by Connect. The overview text is still returned.
                log4.Error("PortWatch, exec error", exc);

                // An unknown error has occured during the execution of our port check
                sb.AppendLine("--An unknown error occured during the execution of our port check!");

                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }

            // Message is always replaced with the overview, and on the error path it ends with
            // that error's line.
            result.Message = sb.ToString();
            return result;
        }
    }
}
