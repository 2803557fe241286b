/*
 * Runs an Office 365 mailbox health check as a pluggable agent. execute reads the connection
 * details and optional check switches from Parameter, then passes them and a "main" Result to the
 * shared funcs helper. It returns that Result with a "summary" value that mirrors its final State.
 * getRemoteData uses the same three credentials to fetch a mailbox list for selection and reports
 * an error when the list is empty or any exception occurs. no_arguments guards execute, so no
 * remote call is made while a required parameter is empty.
 */
using System;
using System.Collections.Generic;
using System.Security;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agents.Helpers;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Utilities;
using QuaneVex.Agent.Generics;
using Newtonsoft.Json;

namespace QuaneVex.Agents.Office365MailboxAgent
{
    [Agent("Office365MailboxAgent", "C7F4FBE2-7920-4329-ACB3-9F787F960F4C", true, Author = "Alex Sample", Version = "1.0", CreateDate = "22.03.2021", Category = "Operating System")]
    public class Office365MailboxAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Office365MailboxAgent));

        /// <summary>
        /// One helper instance per agent serves both execute and getRemoteData.
        /// </summary>
        private Office365MailboxFuns funcs = new Office365MailboxFuns();

        /// <summary>
		///   The main Method of the Office365MailboxAgent responsible for the main workflow.
		/// </summary>
		/// <returns> The result of the health check.
		/// </returns>
		public override Result execute()
        {
            Result resultMain = new Result("main", 100, this.Guid); // Create a new Result variable called "resultMain" and set it to the Sensorname "main"

            if (no_arguments())
            {
                // Missing required input is reported as not_licensed rather than error, and the
                // early return means no "summary" value is added.
                resultMain.State = ResultState.not_licensed; //report if tenant id, app id, client secret or max mailbox size is empty
                return resultMain;
            }

            try
            {
                //Set variables from input
                string tenantId = Parameter["tenantID"];
                string appId = Parameter["appID"];
                string secret = Parameter["clientSecret"];
                string maxMBSize = Parameter["maxMailBoxSize"];

                bool checkArchive = false;
                bool checkLitigation = false;
                // The value -1 survives only when the parameter is empty; if the text is not an
                // integer, TryParse sets it to 0 and the result is ignored.
                int checkPassExpire = -1;

                if (!isParameterEmpty("checkArchive"))
                {
                    // Boolean.Parse accepts only "true" or "false" (case-insensitive, surrounding
                    // whitespace allowed); any other text throws, and the outer catch reports an
                    // initialisation error.
                    checkArchive = Boolean.Parse(Parameter["checkArchive"]);
                }

                if (!isParameterEmpty("minDaysBeforePWExpire"))
                {
                    Int32.TryParse(Parameter["minDaysBeforePWExpire"], out checkPassExpire);
                }

                if (!isParameterEmpty("checkLitigationHold"))
                {
                    checkLitigation = Boolean.Parse(Parameter["checkLitigationHold"]);
                }

                string selectedMailboxes = string.Empty;
                if (!isParameterEmpty("selectedMailbox"))
                {
                    selectedMailboxes = Parameter["selectedMailbox"];
                }

                string mbMode = "positive";
                // Any exception while reading mbMode is swallowed, so the default "positive" is
                // kept.
                try
                {
                    if (!isParameterEmpty("mbMode"))
                    {
                        mbMode = Parameter["mbMode"];
                    }
                }
                catch (Exception) { }

                string ignoredLitiMBs = string.Empty;
                if (!isParameterEmpty("ignoredMBsLitigation"))
                {
                    ignoredLitiMBs = Parameter["ignoredMBsLitigation"];
                }

                // The helper fills the passed Result and returns it; its return value replaces
                // resultMain, so the helper must return a Result.
                resultMain = funcs.getOffice365MailboxInfo(tenantId, appId, secret, selectedMailboxes, mbMode, ignoredLitiMBs, maxMBSize, checkArchive, checkLitigation, checkPassExpire, resultMain);
            }
            catch (Exception e)
            {
                Office365MailboxAgent.log4.Debug("Office365MailboxAgent - inititialisation failed", e);
                resultMain.addValue("unknownInitErr", new ResultValue(ResultState.error));
                // Both this error path and the success path continue to the summary line below.
                resultMain.State = ResultState.error;
                resultMain.Message = "--Error: An unknown error has occured during the initialisation of our Office365 Mailbox check!";
            }

            // The summary copies whatever State was reached, whether from the helper or from the
            // catch block above.
            resultMain.addValue("summary", new ResultValue(resultMain.State));

            Office365MailboxAgent.log4.Debug("Mailbox JSON: " + resultMain.ToString());
            return resultMain;

        }

        /// <summary>
        ///   Tries to find the received mailboxes
        /// </summary>
        /// <param name="information">unused</param>
        /// <returns>Dictionary of all received mailboxes</returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData mails = new RemoteData();

            try
            {
                string tenantId = Parameter["tenantID"];
                string appId = Parameter["appID"];
                string secret = Parameter["clientSecret"];   
                
                Dictionary<string, string> mbbessss = funcs.getMailBoxes(tenantId, appId, secret); 
                // An empty dictionary becomes an error and not an empty RemoteData.
                if (mbbessss.Count == 0)
                {
                    mails.setError("No mailboxes found!");
                }
                else
                {
                    foreach (KeyValuePair<string, string> mb in mbbessss)
                    {
                        mails.addValue(mb.Key, mb.Value);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing parameter key, yields this fixed message and
                // the exception is discarded.
                mails.setError("Failed to receive mailboxes!");
            }

            return mails;
        }

        /// <summary>
        /// The Office365MailboxAgent missing information check.
        /// </summary>
        public bool no_arguments()
        {
            // Checks are short-circuited in order, and maxMailBoxSize is required alongside the
            // three credentials even though the optional switches are not.
            if (base.isParameterEmpty("tenantID") || base.isParameterEmpty("appID") || base.isParameterEmpty("clientSecret") || base.isParameterEmpty("maxMailBoxSize"))
            {
                return true;
            }
            return false;

        }
    }
}
