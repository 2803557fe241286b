/*
 * Counts the host's active TCP connections, splits them into incoming and outgoing, and writes the
 * counts plus an OK or Critical verdict into a Result. getConnectionHealth reads the connection
 * table through IPGlobalProperties and stores it in a field that getTCPConnection later uses for
 * the host name. It then compares the total with the limit. The internCommunication flag persists
 * between calls, so loopback counting continues from the previous check's position.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using QuaneVex.DataTypes.Agents;
using System.Text;
using log4net;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.ConnectionMonitorAgent
{
    public class ConnectionMonitorFuncs
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(ConnectionMonitorAgent));
        private const int CONNECTION_OK = 0;
        private const int TOO_MANY_CONNECTIONS = 1;
        private const int RETRY_COUNT = 5;

        private IPGlobalProperties ipgproperties;
        private bool internCommunication = true;

        public Result getConnectionHealth(int maxUsersAllowedConnections, Result result)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TCP Connection Overview");
            sb.AppendLine("------------------------------------");

            try
            {
                result.MeasurementValues = new MeasurementValues(maxUsersAllowedConnections, MeasurementUnit.Count);
                ipgproperties = IPGlobalProperties.GetIPGlobalProperties();
                TcpConnectionInformation[] tcpconninfo = ipgproperties.GetActiveTcpConnections();


                int[] result_tcp = getTCPConnection(tcpconninfo);

                result.MeasurementValues.setValue("Incoming", result_tcp[0]);
                result.MeasurementValues.setValue("Outgoing", result_tcp[1]);
                result.MeasurementValues.setValue("Total", result_tcp[2]);
                
                ResultValue conInfo = null;

                // The limit is exclusive: with a limit of 100, a total of 99 is OK and 100 is
                // Critical.
                if (result_tcp[2] < maxUsersAllowedConnections)
                {
                    sb.AppendLine("--OK:  Outgoing Connections: " + result_tcp[1].ToString() + ", Incoming Connections: " + result_tcp[0].ToString() + ",TOTAL: " + result_tcp[2].ToString());
                    conInfo = new ResultValue(ResultState.Ok);
                }
                else
                {
                    // Only this branch changes result.State; on the OK path the state the caller
                    // passed in is kept.
                    result.State = DataTypes.Agents.ResultState.Critical;
                    sb.AppendLine("--ERROR: Outgoing Connections: " + result_tcp[1].ToString() + ", Incoming Connections: " + result_tcp[0].ToString() + ",TOTAL: " + result_tcp[2].ToString());
                    conInfo = new ResultValue(ResultState.Critical);
                }

                conInfo.addValue("in", result_tcp[0]);
                conInfo.addValue("out", result_tcp[1]);
                conInfo.addValue("tot", result_tcp[2]);

                result.addValue("conInfo", conInfo);
            }
            catch (Exception e)
            {
                // Failures reading the table or resolving the host name land here, and the message
                // keeps the header lines already written.
                result.State = DataTypes.Agents.ResultState.Critical;
                log4.Error("ConnectionMonitor funcs", e);
                sb.AppendLine("--ERROR: Could not read incoming/outgoing tcp connections!");
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }


            result.Message = sb.ToString();

            return result;
        }

        private int[] getTCPConnection(TcpConnectionInformation[] connections)
        {
            int[] result = new int[3];
            //incoming, outgoing, total
            result[0]=0;
            result[1]=0;
            result[2]=0;
            foreach (TcpConnectionInformation connection in connections){
                if(connection.LocalEndPoint.Address.ToString().Equals("127.0.0.1")){
                    if(internCommunication){
                        internCommunication = false;
                        result[0]++;
                    }
                    else{
                        internCommunication = true;
                        result[1]++;
                    }
                }
                else{
                    // Any other connection counts as incoming only when its local address equals
                    // the first address DNS returns for this host's name. Anything else, such as a
                    // second adapter's address, goes to outgoing. The lookup runs once per
                    // connection.
                    if(Dns.GetHostEntry(ipgproperties.HostName).AddressList[0].Equals(connection.LocalEndPoint.Address)){
                        result[0]++;
                    }
                    else{
                        result[1]++;
                    }
                }
            }
            // For example, 3 incoming and 5 outgoing give a total of 8.
            result[2] = result[0] + result[1];
            return result;
        }
    }
}
