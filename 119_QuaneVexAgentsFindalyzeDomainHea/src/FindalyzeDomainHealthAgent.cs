/*
 * Runs an agent check in one of two modes, chosen by whether the "token" parameter is empty. With
 * no token, it asks the helper for a signup URL built from the "internalAPIKey" parameter and
 * returns it, or an unknown-state marker if the URL is empty. With a token, it reads the report
 * level and an optional open-issue limit, and passes the result object to the helper, which
 * returns the filled-in result. Errors are logged at debug level in both paths, but only the token
 * path marks the result unknown and adds a summary value.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes;


namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    [Agent("FindalyzeDomainHealthAgent", "C60BFC6A-39F4-465C-B814-29A18BD64B67", true, Author = "Alex Example", Version =  "6.0.0.0", CreateDate ="02.08.2023", Category = "Network")]
    public class FindalyzeDomainHealthAgent : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(FindalyzeDomainHealthAgent));
        /// <summary>
        /// One helper instance serves both modes of execute.
        /// </summary>
        private FindalyzeDomainFuncs funcs = new FindalyzeDomainFuncs();


        public override Result execute()
        {
            Result ret = new Result("main", 100, Guid);

            // If no token is given, just generate signup link for internal use
            if (no_arguments())
            {
                
                try
                {
                    string internalAPIKey = Parameter["internalAPIKey"];

                    string generatedURL = funcs.generatePayloadSignupUrl(internalAPIKey);

                    if (String.IsNullOrEmpty(generatedURL))
                    {
                        ret.State = ResultState.Unknown;

                        ret.addValue("signupErr", new ResultValue(ResultState.Unknown));
                    }
                    else
                    {
                        ResultValue signupURL = new ResultValue(ResultState.Ok);
                        signupURL.addValue("url", generatedURL);
                        ret.addValue("signup", signupURL);
                    }

                }
                catch(Exception ex)
                {
                    log.Debug("Creating signup url failed!", ex);
                }

                // Returning early means the signup result never gets the summary value.
                return ret;
            }

            // Collect all used payloads

            try
            {
                string token = Parameter["token"];
                string reportLevel = Parameter["reportLevel"];


                // Defaults to 1 when maxOpenIssues is empty, while "5" gives 5; a non-numeric
                // value makes int.Parse throw into the catch below.
                int maxOpenElements = 1;

                if(!isParameterEmpty("maxOpenIssues"))
                {
                    maxOpenElements = int.Parse(Parameter["maxOpenIssues"]);
                }

                // ret is replaced by the helper's return value, so the summary reflects whatever
                // state the helper set.
                ret = funcs.getFindalyeDomainFuncs(token, reportLevel, maxOpenElements, ret);
                
            }
            catch (Exception ex)
            {
                log.Debug("Findalyte Domain Health - inititialisation failed", ex);

                ret.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));

                ret.State = ResultState.Unknown;
                ret.Message = "--Error: An unknown error has occured during the initialisation of our Findalyze Domain Health check!";
            }

            // Added after the catch, so the summary appears on success and failure alike.
            ret.addValue("summary", new ResultValue(ret.State));
            return ret;
        }



        public bool no_arguments()
        {

            // Only the token decides the mode; internalAPIKey is not checked here.
            return (isParameterEmpty("token"));
        }

        public override RemoteData getRemoteData(string information)
        {
            return base.getRemoteData(information);
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            return base.getConfigurations();
        }



    }
}
