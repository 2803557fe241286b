using System;
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.EverrunHealthAgent
{
    [AgentAttribute("EverrunHealthAgent", "EC776F8C-3448-4EF8-AFEA-C3556ED9F61C", false, Author = "Alex Example",
          Version = "1.0.511.0", CreateDate = "18.10.2014", Category = "Network")]
    public class EverrunHealthAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(EverrunHealthAgent));

        /// <summary>
        /// this is our function holder for the EverRun Agent
        /// </summary>
        private EverRunFuncs funcs = new EverRunFuncs();

        /// <summary>
        /// this tells the longrun agent what to do in each circle
        /// </summary>
        /// <returns>the current Result object containing all information about our EverRun check</returns>
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // The result starts as info, but getEverRunHealthInformation only queries the device
            // when the state is notice. Its setup steps never set notice, so the device queries
            // depend on the Result constructor or the State property producing it.
            Result result = new Result("main", (int) ResultState.info, this.Guid);

            try
            {
                //Get the parameters we need [1] = IP ADRESS, 
                String ipAdress = Parameter["ip"];

                // The community defaults to "public" and the severity defaults to "minor" when
                // those parameters are empty.
                String community = "public";

                if (!isParameterEmpty("community"))
                {
                    community = Parameter["community"];
                }

                String severity = "minor";

                if (!isParameterEmpty("severity"))
                {
                    severity = Parameter["severity"];
                }

                //make sure no arugments are missing
                if (no_args())
                {
                    // With no ip, the result returns early as notReady and never receives a
                    // summary value.
                    result.State = ResultState.notReady;
                    return result;
                }

                // The returned object is the same Result that was passed in, with values and state
                // added.
                result = funcs.getEverRunHealthInformation(ipAdress, community, severity, result);
            }
            catch (Exception ex)
            {
                log4.Error("EverrunHealth execute", ex);

                result.addValue("unknownError", new ResultValue(ResultState.error));
                result.Message = "Unknown error has occured while initailising our EverRun Health check";
                result.State = ResultState.error;
            }

            // The summary mirrors the final state, whether that came from the checks or from the
            // catch above.
            ResultValue summary = new ResultValue(result.State);

            result.addValue("summary", summary);

            return result;
        }

        /// <summary>
        /// this method checks all essential arguments
        /// </summary>
        /// <returns>return true if one of the essentail arguments is missing</returns>
        private bool no_args()
        {
            // Only ip is required, because community and severity have defaults.
            return isParameterEmpty("ip");
        }
    }

    /// <summary>
    /// this enum identifies the SeverityLevel on EverRun Caused Alerts
    /// </summary>
    public enum AlertSeverity
    {
        /// <summary>
        /// The numbers are the severity codes read from the alert table's severity column. Their
        /// order is not the rank order used by isAlarmRelevent.
        /// </summary>
        clear = 0,
        info = 1,
        minor = 2,
        major = 3,
        serious = 4,
        critical = 5,
    }
     /// <summary>
    /// this enum displays all possible Node values on a EverRun Server
    /// If a node state is known it is 2 , if it is not shown below its states for error
     /// </summary>
    public enum NodeState {
       //VMware could not connect to the most recent version of the EverRun Manager server. Restart the EverRun Manager server to enable communication with VMware
        Unsupported = 1,
        /// <summary>
        /// Only noFaults counts as healthy. Every other value, including unlisted ones, is reported
        /// as an error.
        /// </summary>
        noFaults = 2,
        systemFault = 3,
        systemDown = 4
       
    }

    //alert oids
    /*
     1) 1.3.6.1.4.1.458.115.1.10.1.1.1.1 //index
     2) 1.3.6.1.4.1.458.115.1.10.1.1.1.2 //severity
     3) 1.3.6.1.4.1.458.115.1.10.1.1.1.3 //type
     4) 1.3.6.1.4.1.458.115.1.10.1.1.1.4 //source
     5) 1.3.6.1.4.1.458.115.1.10.1.1.1.5 //date
     * (old)6) 1.3.6.1.4.1.458.115.1.10.1.1.1.6 //acknowledged
     * (old)7) 1.3.6.1.4.1.458.115.1.10.1.1.1.7 //nacktime
     * (old)8) 1.3.6.1.4.1.458.115.1.10.1.1.1.8 //ackby
     9) 1.3.6.1.4.1.458.115.1.10.1.1.1.9 //message
     * (new) 
     6) 1.3.6.1.4.1.458.115.1.10.1.1.1.10 // unhandled flag(1, unhandled || 2 handled)
     7) 1.3.6.1.4.1.458.115.1.10.1.1.1.11 // handled timestamp
     8) 1.3.6.1.4.1.458.115.1.10.1.1.1.12 // handeled by
    */
   
   
}
