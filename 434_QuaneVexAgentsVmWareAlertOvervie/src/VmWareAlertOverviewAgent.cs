/*
 * Checks VMware alerts through a shared GenericAlertFuncs helper. execute validates the connection
 * and scope parameters and folds an optional domain into the user name. It then passes everything,
 * including its Result, to the helper and keeps the Result that comes back. getRemoteData
 * acknowledges the incoming message, resolves the same parameters, and for a "hostAndVm" request
 * copies the helper's key/value pairs into a RemoteData. In both methods, isTopLevel decides
 * whether the "name" parameter is needed.
 */
using log4net;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DataTypes = QuaneVex.DataTypes;

using QuaneVex.Utilities;


using Newtonsoft.Json;
using QuaneVex.DataTypes;


namespace QuaneVex.Agents.VmWareAlertOverviewAgent
{
    [Agent("VmWareAlertOverviewAgent", "99CBC36D-9286-4259-B55A-7DF6C5929AB1", true, Author = "Alex Example", Version = "1.0.511.0", CreateDate = "27.02.2014", Category = "Network")]
    public class VmWareAlertOverviewAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(VmWareAlertOverviewAgent));

        /// <summary>
        /// Single helper instance used by both execute and getRemoteData.
        /// </summary>
        private GenericAlertFuncs funcs = new GenericAlertFuncs();


        public VmWareAlertOverviewAgent()
        {

        }

        public override Result execute()
        {
            Result r = new Result("main", 100, Guid);

            // Missing required parameters return Unknown at once, before the "summary" value is
            // added at the end.
            if (no_args())
            {
                r.State = ResultState.Unknown;

                return r;
            }
            try
            {

                string server = Parameter["server"];
                string user = Parameter["user"];
                string password = Parameter["password"];
                string domain = string.Empty;

                bool isTopLevel = false;

                string name = string.Empty;

                string ignoredSources = string.Empty;

                //check if domain setting is given
                try
                {
                    // An empty or absent domain is passed as an empty string. The returned pair
                    // replaces user and domain, and a non-empty domain gives user "bob" with
                    // domain "CORP" becoming "CORP\bob". If anything throws, whatever was assigned
                    // so far stays.
                    if (!isParameterEmpty("domain")) domain = Parameter["domain"];
                    string[] userInfo = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                    user = userInfo[0];
                    domain = userInfo[1];

                    if (!string.IsNullOrEmpty(domain))
                    {
                        user = domain + "\\" + user;
                    }
                }
                catch (Exception) { }

                // Used when reportLevel is absent or cannot be read.
                string reportLevel = "yellow";

                try { if (!isParameterEmpty("reportLevel")) reportLevel = Parameter["reportLevel"]; } catch (Exception) { }

                // A value that bool.Parse rejects, such as "yes", leaves isTopLevel false, so name
                // is then read as required.
                try { if (!isParameterEmpty("isTopLevel")) isTopLevel = bool.Parse(Parameter["isTopLevel"]); } catch (Exception) { }

                // Top-level runs pass an empty name to the helper.
                if (!isTopLevel) name = Parameter["name"];

                // Parsed outside any inner try, so a non-boolean isHost reaches the outer catch
                // and the run ends Critical.
                bool isHost = bool.Parse(Parameter["isHost"]);

                try { if (!isParameterEmpty("ignoredSources")) ignoredSources = Parameter["ignoredSources"]; } catch (Exception) { }




                r = funcs.getAlerts(server, user, password, name, reportLevel, isHost, isTopLevel,Guid,ContainerLink, ignoredSources,r);


            }
            catch (Exception ex)
            {
                // Any failure while reading parameters or in the helper call marks the result
                // Critical and adds an "unknownInitErr" value.
                log4.Error("VmWare Alert Overview execute", ex);
                r.State = ResultState.Critical;
                r.Message = "Initalization of VmWare  Alert check has failed";
                r.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
            }
            // Reached after both success and failure, so the summary mirrors whatever state r
            // finally holds.
            ResultValue tmp = new ResultValue(r.State);

            r.addValue("summary", tmp);

            return r;

        }
        public override RemoteData getRemoteData(string information, string messageId)
        {

            RemoteData rd = new RemoteData(600000);

            try
            {

                // Acknowledged before validation, so even requests with missing parameters are
                // acknowledged.
                ContainerLink.ackMessageProcessing(messageId, Guid, rd);
               
                // This check never requires "name", whatever isTopLevel is.
                if (no_args_list())
                {
                    rd.setError("Not all required params entered");

                }
                else
                {


                    string server = Parameter["server"];
                    string user = Parameter["user"];
                    string password = Parameter["password"];
                    string domain = string.Empty;
                    bool isTopLevel = false;
                    // Parse failures are swallowed and leave isTopLevel false.
                    try { if (!isParameterEmpty("isTopLevel")) isTopLevel = bool.Parse(Parameter["isTopLevel"]); } catch (Exception ) { }

                    //check if domain setting is given
                    try
                    {
                        if (!isParameterEmpty("domain")) domain = Parameter["domain"];
                        string[] userInfo = OSTools.getUserInfoFromUserandDomainSetting(user, domain);
                        user = userInfo[0];
                        domain = userInfo[1];

                        if (!string.IsNullOrEmpty(domain))
                        {
                            user = domain + "\\" + user;
                        }
                    }
                    catch (Exception ) { }



                    bool isHost = bool.Parse(Parameter["isHost"]);



                    string name = string.Empty;

                    try
                    {
                        // Wrapped in try so a missing name does not turn into an error here.
                        if (!isTopLevel) name = Parameter["name"];
                    }
                    catch (Exception)
                    { }

                   


                    // Any other information value returns a RemoteData with no values and no
                    // error.
                    if (information == "hostAndVm")
                    {

                        foreach (KeyValuePair<string, string> keyValue in funcs.getRemoteHostAndVm(server, user, password, isHost, Guid, ContainerLink))
                        {
                            rd.addValue(keyValue.Key, keyValue.Value);
                        }

                    }


                }

            }
            catch (Exception e)
            {
                // The exception message becomes the error text, and finished still runs below.
                rd.setError(e.Message);
            }

            // Called on every path, including validation failure and exceptions.
            rd.finished();
            return rd;

        }

        private bool no_args_list()
        {
            // These four parameters are needed by both execute and getRemoteData.
            return (isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") || isParameterEmpty("isHost"));
        }

        /// <summary>
        /// Chooses between the two required-parameter sets. A true isTopLevel drops "name", and an
        /// unparsable isTopLevel counts as false, so "name" is then required.
        /// </summary>
        private bool no_args()
        {
            bool isTopLevel = false;
            try { if (!isParameterEmpty("isTopLevel")) isTopLevel = bool.Parse(Parameter["isTopLevel"]); } catch (Exception) { }
            if (isTopLevel)
                return no_args_list();
            return (isParameterEmpty("server") || isParameterEmpty("user") || isParameterEmpty("password") || isParameterEmpty("isHost") || isParameterEmpty("name"));
            
        }

       

        
    }

}
