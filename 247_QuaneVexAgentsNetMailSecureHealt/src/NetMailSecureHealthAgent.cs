/*
 * Runs a health check for one host: execute reads the "ip" parameter and an optional "community"
 * string, which defaults to "public", and passes both with a new "main" result to
 * NetmailSecureFuncs.getNetMailSecureHealth. It returns whatever Result comes back, with a
 * "summary" value holding the final state. Any exception raised while reading parameters or
 * running the check is logged, and the result is set to Critical with a fixed message.
 */
using System;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Messaging;
using System.Net.NetworkInformation;
using log4net;
using Newtonsoft.Json;

namespace QuaneVex.Agents.NetMailSecureHealthAgent
{
    [AgentAttribute("NetMailSecureHealthAgent", "DC691365-B970-4ad1-B374-5C53B56230AA", true, Author = "Jordan Miller", Version = "1.0", CreateDate = "11.12.2012", Category = "Network")]
    public class NetMailSecureHealthAgent : GenericAgent
    {
        //logger
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetMailSecureHealthAgent));

        private NetmailSecureFuncs funcs = new NetmailSecureFuncs();

        public override Result execute()
        {
            //Create a new Result with the name "main" and with the ID of 100
            Result result = new Result("main", 100, Guid);
            try
            {
                // If reading "ip" throws, the outer catch handles it and the result becomes
                // Critical.
                String ip = Parameter["ip"];
                //Parameters
                String Comm = "public";
                // An exception while checking or reading "community" is swallowed here, so Comm
                // stays "public" and the check still runs.
                try
                {
                    if (isParameterEmpty("community"))
                    {
                        //default
                    }
                    else
                    {
                        Comm = Parameter["community"];
                    }
                }
                catch (Exception)
                {
               }

                NetmailSecureFuncs funcs = new NetmailSecureFuncs();
                // The returned Result replaces the local one, so the summary below reflects the
                // state the check left.
                result = funcs.getNetMailSecureHealth(ip, Comm, result);

            }
            catch (Exception e)
            {
                log4.Error("NetMailSecureHealth, action", e);
                result.State = ResultState.Critical;
                result.Message = "Unknown error occured while initalizing our NetMail Secure Health check!";
            }

            //Required!!!
            ResultValue summary = new ResultValue(result.State);
            // This runs after the try/catch, so both normal and Critical results carry a summary
            // of their state.
            result.addValue("summary", summary);
            return result;
        }

        //helper
        private Boolean no_arguments()
        {
            //return true if no Argument was found or one or more parameter are empty
            return isParameterEmpty("ip");
        }
    }
}
