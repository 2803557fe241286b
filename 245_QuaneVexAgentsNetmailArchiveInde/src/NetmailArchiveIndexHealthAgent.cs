/*
 * Reads the "ip" parameter, runs the health check on that address, and turns the outcome into a
 * success or failure event carrying the report text.
 */
using System;
using QuaneVex.DataTypes;

using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using log4net;

namespace QuaneVex.Agents.NetmailArchiveIndexHealthAgent
{
    [QuaneVex.DataTypes.Agents.AgentAttribute("NetmailArchiveIndexHealthAgent", "9BDA0163-435D-4CBA-835B-AD4AD9AFE1E8", true, Author = "Jane Doe", Version = "1.0", CreateDate = "23.10.2013", Category = "Netmail")]
    public class NetmailArchiveIndexHealthAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetmailArchiveIndexHealthAgent));

        /// <summary>
        /// One helper per agent instance, so its json field is reused by every action call of this
        /// agent.
        /// </summary>
        NetmailArchiveIndexFuncs funcs = new NetmailArchiveIndexFuncs();

        #region IAgent Members

        public override void action()
        {
            AgentResult result = new AgentResult();

            // With no ip parameter the method returns before firing any event.
            if(this.no_arguments()){
                return;
            } else {
                try{
                    string ip = Parameter[@"ip"];

                    // An exception here raises the failure event with its message.
                    result = funcs.getNetmailArchiveIndexHealth(ip);
                }catch(Exception exce){
                    NetmailArchiveIndexHealthAgent.log4.Error("NetmailArchiveHealth action", exce);
                    FireExecuteFailedEvent(this, new DataTypes.Events.ExecuteEventArgs(0, Guid, exce.Message));
                    return;
                }
                
            }

            // IsError from any stage (offline device, SNMP failure, missing data or disk below 5
            // GB) raises the failure event; either event carries the whole report.
            if (result.IsError)
            {
              FireExecuteFailedEvent(this, new DataTypes.Events.ExecuteEventArgs(0, Guid, result.Message.ToString()));
            }
            else
            {
              FireExecuteSuccessEvent(this, new DataTypes.Events.ExecuteEventArgs(0, Guid, result.Message.ToString()));
            }
        }

        /// <summary>
        /// True when the "ip" parameter is empty according to the base agent's isParameterEmpty.
        /// </summary>
        private bool no_arguments()
        {
            return this.isParameterEmpty(@"ip");
        }

        #endregion
    }
}
