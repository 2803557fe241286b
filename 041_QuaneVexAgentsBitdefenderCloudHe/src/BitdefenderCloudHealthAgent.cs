/*
 * Runs the Bitdefender cloud health check as an agent. It reads the credentials and an optional
 * failure threshold from the agent parameters and hands the whole check to BitdefenderCloudFuncs.
 * It then reports the collected text and measurement values through either the failed or the
 * success event.
 */
using System;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Events;
using bitdefendermain = QuaneVex.Agents.BitdefenderCloudHealthAgent.BitdefenderCloudHealthAgent;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.BitdefenderCloudHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("BitdefenderCloudHealthAgent", "3AAAED81-C7C5-45b1-BBA5-E41435A4AF28", true,
     Author = "Example Author", Version = "1.0", CreateDate = "29.09.2013", Category = "Operating System")]
    public class BitdefenderCloudHealthAgent : GenericAgent
    {
        #region Logger

        private readonly static log4net.ILog log4
            = log4net.LogManager.GetLogger(typeof(BitdefenderCloudHealthAgent));

        #endregion

        /// <summary>
        /// One instance per agent, so its cookie container and server-name list persist across
        /// calls to action.
        /// </summary>
        BitdefenderCloudFuncs funcs = new BitdefenderCloudFuncs();

        /// <summary>
        /// Hier muss die Implementierung der Agentenfunktion stattfinden.
        /// Im Fehlerfall muss ein "FireExecuteFailedEvent" ausgelöst werden.
        /// War die Ausführung erfolgreich, muss ein "FireExecuteSuccessEvent" ausgelöst werden.
        /// </summary>
        public override void action()
        {
            AgentResult result = new AgentResult();
            MeasurementValues mValues = new MeasurementValues(MeasurementUnit.Custom);

            try
            {
                String username = base.Parameter["username"];
                String password = base.Parameter["password"];
                // The default threshold is 20 percent of clients. If the parameter is set but is
                // not a whole number, Int32.TryParse sets the value to 0, so a single out-of-date
                // client then counts as an error.
                Int32 maxFailedClients = 20;
                if (!base.isParameterEmpty("maxFailedClients"))
                {
                    Int32.TryParse(base.Parameter["maxFailedClients"], out maxFailedClients);
                }

                result = funcs.getBitdefenderCloudHealth(username, password, maxFailedClients);
                // Keeps the empty custom-unit values when the result carries none, so the event
                // always gets a measurement object.
                if (result.MValues != null)
                    mValues = result.MValues;
            }
            catch (Exception e)
            {
                log4.Error("Bitdefender Cloud action", e);
                result.IsError = true;
                result.Message.AppendLine("No Bitdefender Cloud Security information was available");
            }

            // Which event fires depends only on IsError; both carry the accumulated report text.
            if (result.IsError)
                base.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, base.Guid, result.Message.ToString(), mValues));
            else
                base.FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, base.Guid, result.Message.ToString(), mValues));
        }

    }
}
