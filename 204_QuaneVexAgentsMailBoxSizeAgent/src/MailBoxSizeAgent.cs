/*
 * Runs one mailbox check: execute reads six parameters from Parameter and stops with
 * WRONG_ARGUMENTS if any of them is empty. Otherwise it parses the values and passes them, along
 * with its own Result, to MailBoxSizeAgentFuncs.getMailBoxSizeInformation, which fills in and
 * returns the result. Any exception raised while parsing or during that call is logged and turns
 * the result into ERROR. In every case except the early return, a closing "summary" value that
 * mirrors the final state is added.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using QuaneVex.DataTypes.Enums;
using log4net;
using QuaneVex.DataTypes;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit;
using MailKit.Net.Pop3;
using System.Net.Sockets;
namespace QuaneVex.Agents.MailBoxSizeAgent
{
    /// <summary>
    /// Monitor a MailBox and measure different sizes
    /// </summary>
    [Agent("MailBoxSizeAgent", "1C9D73F7-0976-4e6c-A8D6-5384066B51C5", true, Author = "Alex Example", Version = "1.0", CreateDate = "21.03.2011", Category = "Mail")]
    public class MailBoxSizeAgent : GenericAgent
    {
        /// <summary>
        /// Our execute of the agent
        /// </summary>
        public override Result execute()
        {
            // create our result object
            Result curResultData = new Result("main", 100, Guid);

            //check if we don't have arguments
            if (no_arguments())
            {
                // The early return skips the "summary" value, so callers see only the state here.
                curResultData.State = ResultState.WRONG_ARGUMENTS;
                return curResultData;
            }
            // execute server connect
            try
            {
                string protocol = string.Empty;
                string userName = string.Empty;
                string userPass = string.Empty;
                bool sslEnabled = false;
                string receiveServer = string.Empty;

                if (!isParameterEmpty("loginName"))
                {
                    userName = Parameter["loginName"];
                }
                if (!isParameterEmpty("loginPass"))
                {
                    userPass = Parameter["loginPass"];
                }
                if (!isParameterEmpty("sslEnabled"))
                {
                    // bool.Parse accepts "true" or "false" in any letter case; other text throws a
                    // FormatException, which the catch below reports as ERROR.
                    sslEnabled = bool.Parse(Parameter["sslEnabled"]);
                }
                if (!isParameterEmpty("receiveServer"))
                {
                    receiveServer = Parameter["receiveServer"];
                }
                if (!isParameterEmpty("protocol"))
                {
                    protocol = Parameter["protocol"];
                }
                int maxMailBoxSize = 0;
                if (!isParameterEmpty("maxMailBoxSize"))
                {
                    // Non-numeric text, or a number outside the int range, throws in int.Parse and
                    // ends in the same ERROR path.
                    maxMailBoxSize = int.Parse(Parameter["maxMailBoxSize"]);
                }
                // The returned Result replaces curResultData, so whatever state and values the
                // check set carry through to the summary.
                curResultData = funcs.getMailBoxSizeInformation(userName, userPass, sslEnabled, protocol, receiveServer, maxMailBoxSize, curResultData);
            }
            catch (Exception ex)
            {
                log4.Error("MailBoxSizeAgent, execute ", ex);
                curResultData.Message = "An unknown error occured during the initialisation of our MailBoxSize check.";
                curResultData.State = ResultState.ERROR;
                // The "unknownInitErr" key is how callers tell this failure apart from errors the
                // check itself reports.
                curResultData.addValue("unknownInitErr", new ResultValue(ResultState.ERROR));
            }
            // Built after the catch, so the summary is OKAY only if neither the check nor
            // initialisation set a different state.
            ResultValue finalRes = new ResultValue(curResultData.State);
            curResultData.addValue("summary", finalRes);
            // return 
            return curResultData;
        }

        /// <summary>
        /// Check if we got no arguments
        /// </summary>
        private bool no_arguments()
        {
            // The || chain short-circuits, so the first empty parameter decides the answer; a
            // check runs only when all six are set.
            return (isParameterEmpty("loginName") ||
                 isParameterEmpty("loginPass") ||
                 isParameterEmpty("sslEnabled") ||
                 isParameterEmpty("receiveServer") ||
                 isParameterEmpty("protocol") ||
                 isParameterEmpty("maxMailBoxSize"));

        }
        #region Private members
        /// <summary>
        /// Each agent instance has its own helper, and that helper resets its message buffer at the
        /// start of every check.
        /// </summary>
        private MailBoxSizeAgentFuncs funcs = new MailBoxSizeAgentFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(MailBoxSizeAgent));
        #endregion
    }
}
