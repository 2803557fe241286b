/*
 * Reads the health-check parameters from Parameter, keeps defaults for any that are empty, and
 * hands them with a prepared Result to funcs.getDatevHealth, whose return value becomes the
 * result. An exception while reading parameters or during that call is logged and turns the result
 * into a Failed one. A "summary" value carrying the final state is then added on both paths.
 * getRemoteData separately asks the same funcs instance for module names and copies each pair into
 * a RemoteData, reporting exceptions through setError instead of throwing.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.DatevHealthAgent
{
    [Agent("DatevHealthAgent", "303B9DB7-0022-4443-9B98-A3EA1C12B086", false, Author = "Max Mustermann", Version = "1.0.511.0", CreateDate = "12.11.2012", Category = "Operating System")]
    public class DatevHealthAgent : GenericAgent
    {
        /// <summary>
        /// One instance, created with the agent, serves both execute and getRemoteData.
        /// </summary>
        private DatevHealthFuncs funcs = new DatevHealthFuncs();
        /// <summary>
        /// Separator for the negativeModules parameter; for example "A|,||,|B" splits into "A" and
        /// "B", with the empty piece dropped.
        /// </summary>
        private const string SPLIT_STRING = "|,|";

        private static readonly ILog log4 = LogManager.GetLogger(typeof(DatevHealthAgent));

        public DatevHealthAgent(): base()
        {
        }

        public override Result execute()
        {
            // This object is passed into getDatevHealth and is the one marked Failed if anything
            // before or during that call throws.
            Result result = new Result("main", 100, Guid);

            try
            {
                List<String> negModuleList = new List<string>();
                if (!isParameterEmpty("negativeModules"))
                {
                    negModuleList = getNegModuleList(Parameter["negativeModules"]);
                }

                // bool.TryParse sets its out value to false when the text is not a boolean, so a
                // value such as "yes" turns the SQL check off rather than keeping the default.
                bool sqlCheckEnabled = true;
                if (!isParameterEmpty("sqlCheckEnabled"))
                {
                    bool.TryParse(Parameter["sqlCheckEnabled"], out sqlCheckEnabled);
                }

                String startTime = String.Empty;
                if (!isParameterEmpty("startTime"))
                {
                    startTime = Parameter["startTime"];
                }

                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;
                // Credentials default to empty strings; an exception here is swallowed, leaving
                // the remaining fields empty while the check still runs.
                try
                {
                    if (!isParameterEmpty("username"))
                    {
                        username = Parameter["username"];
                    }
                    if (!isParameterEmpty("password"))
                    {
                        password = Parameter["password"];
                    }
                    if (!isParameterEmpty("domain"))
                    {
                        domain = Parameter["domain"];
                    }
                }
                catch (Exception)
                { }

                // Stays false when the parameter is empty or unparseable.
                bool ignoreWarnings = false;
                try
                {

                    if (!isParameterEmpty("ignoreWarnings"))
                    {
                        bool.TryParse(Parameter["ignoreWarnings"], out ignoreWarnings);
                    }
                }
                catch
                { }

                // The returned Result replaces the local one, so later steps work on whatever
                // getDatevHealth returns.
                result = funcs.getDatevHealth(negModuleList, sqlCheckEnabled, startTime, username, password, domain, ignoreWarnings, result);
            }
            catch (Exception ex)
            {
                log4.Error("DatevHealth execute", ex);
                result.State = ResultState.Failed;
                result.Message = "No Datev Health check could be made. Initialisation failed!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Failed));
            }

            // Added after the try/catch so the summary mirrors the final state, Failed or not.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);

            return result;
        }

        private List<String> getNegModuleList(String moduleString)
        {
            String[] moduleArray;
            // Without the separator the whole string becomes one entry, so empty pieces are
            // dropped only in the split branch.
            if (moduleString.Contains(SPLIT_STRING))
            {
                moduleArray = moduleString.Split(new String[] { SPLIT_STRING }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                moduleArray = new String[] { moduleString };
            }
            List<String> negList = new List<string>(moduleArray);

            return negList;
        }

        /// <summary>
        /// get the module names from the Datev Healthchecker executable
        /// </summary>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                Dictionary<String, String> dict = funcs.getModuleNamesFromServerTool();
                foreach(KeyValuePair<String,String> pair in dict)
                {
                    remoteData.addValue(pair.Key, pair.Value);
                }
            }
            catch (Exception ex)
            {
                // Values copied before the exception stay in remoteData alongside the error
                // message.
                remoteData.setError(ex.Message.ToString());
            }
            return remoteData;
        }
    }
}
