/*
 * Runs an Asterisk health check as a pluggable agent. action reads connection settings and
 * optional switches from the Parameter map and hands them to an AsteriskHealthFuncs instance. It
 * then reports the outcome by firing either the failed or the success event, carrying the
 * collected message text and measurement values. getList uses the same settings to fetch SIP peers
 * and returns them as a bracketed array string for a selection list. Both return early when any of
 * ip, username, password or port is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Events;
using QuaneVex.DataTypes.Enums;
using log4net;


namespace QuaneVex.Agents.AsteriskHealthAgent
{
    [QuaneVex.DataTypes.Agents.Agent("AsteriskHealthAgent","5247194A-EA87-463b-A23A-13BEE03D7C65", false, Author="Max Muster", Version="1.0", CreateDate="23.07.2013", Category="Hardware")]
    public class AsteriskHealthAgent : GenericAgent
    {
        AsteriskHealthFuncs funcs = new AsteriskHealthFuncs();

        /// <summary>
        /// The logger is keyed to AsteriskHealthFuncs, so this class's entries appear under that
        /// logger's name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(AsteriskHealthFuncs));

        /// <summary>
        /// Separator between peer names in the sipPeerList parameter; see getUsedSipPeerList.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        public override void action()
        {
            MeasurementValues mValues = new MeasurementValues(MeasurementUnit.Raw);
            AgentResult res = new AgentResult();

            // When a required setting is missing, no event is fired at all.
            if (no_arguments())
                return;
         
            try
            {
                string ip = this.Parameter["ip"];
                string username = this.Parameter["username"];
                string password = this.Parameter["password"];
                int port = 5038;
                Int32.TryParse(this.Parameter["port"], out port);

                List<String> usedSipPeerList = new List<string>();

                // An empty sipPeerList leaves the list empty, which makes the health check skip
                // its SIP peer section entirely.
                if (!isParameterEmpty("sipPeerList"))
                {
                    string sipString = this.Parameter["sipPeerList"];
                    usedSipPeerList = getUsedSipPeerList(sipString);
                }

                bool disableDahdi = false;

                try
                {
                    // Boolean.TryParse accepts true or false in any letter case; any other text
                    // leaves the flag false, so the DAHDI check still runs.
                    if (!isParameterEmpty("disableDahdi"))
                        Boolean.TryParse(this.Parameter["disableDahdi"], out disableDahdi);
                }
                catch (Exception)
                { }

                bool disableMySqlConnect = false;

                try
                {
                    if (!isParameterEmpty("disableMySql"))
                        Boolean.TryParse(this.Parameter["disableMySql"], out disableMySqlConnect);
                }
                catch (Exception)
                { }

                res = funcs.getAsteriskHealth(ip, username, password, port, usedSipPeerList, disableDahdi, disableMySqlConnect);

                // Keeps the empty raw value set if the check returned none, so the fired event
                // always carries a non-null set.
                if (res.MValues != null)
                    mValues = res.MValues;
            }
            catch(Exception ex)
            {
                log4.Error("Asterisk main", ex);
                res.Message.AppendLine("Asterisk: Unknown error occurred. Please provide our support team with an zip-based version of the QuaneVex log directory");
                res.IsError = true;
            }

            // Any section that set IsError, including a failed login, routes the whole report to
            // the failed event; the message text is sent either way.
            if(res.IsError)           
                this.FireExecuteFailedEvent(this, new ExecuteEventArgs(0, this.Guid, res.Message.ToString(), mValues));
            else
                this.FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, this.Guid, res.Message.ToString(), mValues));            
        }


        private bool no_arguments()
        {
            if (isParameterEmpty("ip") || isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("port"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Splits on the literal |,| token and drops empty pieces, so "a|,|b|,|" gives [a, b]. Text
        /// without the token becomes a one-item list unchanged, even if it is padded with spaces.
        /// </summary>
        private List<String> getUsedSipPeerList(string sipString)
        {
            string[] list = { };

            if (sipString.Contains(SPLIT_STRING))
                list = sipString.Split(new string[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            else
                list = new string[] { sipString };

            return new List<string>(list);
        }

        /// <summary>
        /// Builds the peer pick list: each peer becomes one keyLabelToJson entry keyed by name,
        /// with its status as label, joined by commas inside brackets. Missing settings, no peers,
        /// or any exception each yield a one-entry array with an empty key and an explanatory
        /// label; in the exception case the label is the exception's message.
        /// </summary>
        public override string getList(string information)
        {
            string rstring;
            try
            {
                if (no_arguments())
                {
                    rstring = "[" + keyLabelToJson("", "Please fill out all required information first") + "]";
                    return rstring;
                }

                string ip = this.Parameter["ip"];
                string username = this.Parameter["username"];
                string password = this.Parameter["password"];
                int port = 5038;
                Int32.TryParse(this.Parameter["port"], out port);


                List<SIPPeer> peerList = new List<SIPPeer>();
                peerList = funcs.getSIPPeers(ip, username, password, port);

                if (peerList.Count == 0)
                {
                    rstring = "[" + keyLabelToJson("", "No sip peer found") + "]";
                    return rstring;
                }

                string rvalue = "[";

                foreach (SIPPeer p in peerList)
                {
                    rvalue += keyLabelToJson(p.Name, p.Status);
                    rvalue += ",";
                }

                // Drops the trailing comma left by the loop; the list is known to be non-empty
                // here, so at least one comma exists.
                rvalue = rvalue.Substring(0, rvalue.Length - 1);
                rvalue += "]";
                rstring = rvalue;        
            }
            catch (Exception ex)
            {
                log4.Error("Asterisk getList,ex", ex);
                rstring = "[" + keyLabelToJson("", ex.Message.ToString()) + "]";
            }

            return rstring;


        }

    }
}
