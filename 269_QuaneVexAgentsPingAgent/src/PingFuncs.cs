using System;
using System.Net.NetworkInformation;
using System.Text;
using QuaneVex.DataTypes.Agents;
using log4net;


namespace QuaneVex.Agents.PingAgent
{
    public class PingFuncs
    {
        #region ping logger

        /// <summary>
        /// The logger is keyed on PingAgent rather than PingFuncs, so these entries appear under
        /// the agent's logger name.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(PingAgent));

        #endregion


        public Result getPingResult(string host , Result result )
        {
            Ping pingsender = new Ping();
            PingReply reply = null;
            StringBuilder message = new StringBuilder();
            
            try
            {
                // The unit is set before any branch so that both the success and failure paths can
                // record "Ping Latency" in milliseconds.
                result.MeasurementValues = new MeasurementValues(DataTypes.Enums.MeasurementUnit.millisecond);

                if (host.Contains("http://"))
                {   
                    int start=host.IndexOf("http://")+7;
                    host = host.Substring(start, host.Length-7);
                }

                if (host.Contains("https://"))
                {
                    int start = host.IndexOf("https://") + 8;
                    host = host.Substring(start, host.Length - 8);
                }

                reply = pingsender.Send(host);
                
                 if (reply.Status == IPStatus.Success)
                {
                    double time = reply.RoundtripTime;

                    // The latency is capped, so a reply taking 7200 ms is recorded and reported as
                    // 5000.
                    if (time > 5000)
                    {
                        time = 5000;
                        result.MeasurementValues.setValue("Ping Latency", time);
                    }
                    else
                    {
                        result.MeasurementValues.setValue("Ping Latency", time);
                    }

                    // The success path does not set result.State, so the state stays as the caller
                    // passed it in.
                    ResultValue value = new ResultValue(ResultState.OK);
                    value.addValue("roundtriptime", time.ToString());
                    
                    message.AppendLine("Ping was successfull!");
                    message.AppendLine("Roundtriptime was " + time.ToString() + " ms");
                    result.addValue("pingSuccess", value);
                }
               
                else
                {
                    // A failed reply records 5001, one above the success cap, so failures stay
                    // distinct from slow successful pings in the measurements.
                    result.MeasurementValues.setValue("Ping Latency",5001d);
                    result.State = ResultState.UnknowMonitorError;
                    
                    ResultValue value = new ResultValue(ResultState.UnknowMonitorError);
                    value.addValue("pState", reply.Status.ToString());
                    result.addValue("pingFailed", value);

                    message.AppendLine("Ping failed with status: " + reply.Status.ToString());

                }
            }
            catch (PingException pEx)
            {
                log4.Error("Ping Funcs, do Ping, ping exception",pEx);  

                result.State = ResultState.UnknowMonitorError;

                ResultValue value = new ResultValue(ResultState.UnknowMonitorError);
                string mess = pEx.Message.ToString()+Environment.NewLine;
                // With no inner exception, reading Message throws a NullReferenceException, which
                // the empty catch swallows, so mess keeps only the outer message.
                try { mess += pEx.InnerException.Message.ToString(); }
                catch (Exception) { }
                    value.addValue("message", mess);
                result.addValue("pingCheckErr", value);
                
                message.AppendLine("Ping check could not be done..");
                message.AppendLine("Reason:" + mess);
            }
            catch (Exception ex)
            {
                log4.Error("Ping Funcs, do Ping", ex);  
                    
                result.State = ResultState.UnknowMonitorError;
                
                ResultValue value = new ResultValue(ResultState.UnknowMonitorError);
                    value.addValue("message", ex.Message.ToString());
                result.addValue("unknownErr", value);
               
                message.AppendLine("Ping check could not be done..");

            }

            // The message is assigned after every branch, replacing any message the result carried
            // on entry.
            result.Message = message.ToString();

            return result;
        }


    }
}
