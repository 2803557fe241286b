using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.ComponentModel;


namespace QuaneVex.Agents.TerminalServerUserLoadAgent
{
	[Agent("TerminalServerUserLoadAgent", "8181D937-5731-44A0-B921-FEF89A6D4F38", true, Author = "John Example", Version = "6.0.0.0", CreateDate = "27.09.2018", Category = "Network")]
    public class TerminalServerUserLoadAgent : GenericAgent
    {
        /// <summary>
        /// Setup Logger for debugging purpose
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(TerminalServerUserLoadAgent));
        private TerminalServerUserLoadFuncs funcs = new TerminalServerUserLoadFuncs();

        public override Result execute()
        {
            // The result starts in whatever default state Result gives it; the final summary value
            // mirrors the state reached at the end.
            Result result = new Result("main", 100, Guid);

            // Without a selected farm the check reports unknown and skips the summary value.
            if (no_arguments())
            {
                result.State = ResultState.unknown;
                return result;
            }

            try
            {
                //Gets arguments from GUI
                string selectedFarm = Parameter["selectedTSFarm"];

                // Defaults apply when a parameter is empty. If parsing fails, TryParse sets the
                // value to 0 instead of keeping the default, so a bad minimum flags any loaded
                // server and a bad limit flags any nonzero deviation.
                int maxDeviationInPerc = 100;
                int minUserCnt = 5;

                if (!isParameterEmpty("maxDevInPerc"))
                {
                    int.TryParse(Parameter["maxDevInPerc"], out maxDeviationInPerc);
                }

                try
                {
                    if (!isParameterEmpty("minUserCnt"))
                    {
                        int.TryParse(Parameter["minUserCnt"], out minUserCnt);
                    }
                }
                catch (Exception)
                {

                }


                result = funcs.getTerminalServerUserLoadInfo(selectedFarm, minUserCnt, maxDeviationInPerc, Guid, ContainerLink, result);

            }
            catch (Exception ex)
            {
                log4.Debug("TerminalServer User Load, execute", ex);
                result.State = ResultState.error;
                result.Message = "--ERROR: An unknown error has occured during the initialisation of our Terminal Server user load check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.error));
            }

            // Added on every path past the argument check so the overall state is always available
            // as a value.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        #region required inputs
        //this is the method to check the user input, which have to be done by the administrator while the agent wad deployed.
        // notice: the agents name and agent class-Id are already providede by the Attribute of this class.
        public bool no_arguments()
        {
            // Only the farm selection is required; the limits fall back to defaults.
            return
                isParameterEmpty("selectedTSFarm");
        }
        #endregion required inputs

        /// <summary>
        /// With this method you can send some collected remote data to the admin for configuration purpose.
        /// </summary>
        /// <param name="information">not used here</param>
        /// <returns>A 'RemoteData' object just like a classic 'Result'-Object but without states.</returns>
        public override RemoteData getRemoteData(string information)
        {
            // Any failure, including a script error or missing module, is reported as a single
            // error text and never thrown to the caller.
            RemoteData rd = new RemoteData();
            try
            {
                Dictionary<string, string> data = funcs.getTerminalCollections(ContainerLink, Guid);
                
                // An empty list is reported as an error so the administrator is not offered an
                // empty choice.
                if (data.Count == 0)
                {
                    rd.setError("No terminal server farms found!");
                }
                else
                {
                    foreach (var item in data)
                    {
                        rd.addValue(item.Key, item.Value);
                    }
                }

            }
            catch (Exception ex)
            {
                log4.Debug("TerminalServerUserLoad, remoteData", ex);
                rd.setError("We could not load the farms! Please make sure that the RemoteDesktop module is available!");
            }


            return rd;
        }
    }
}
