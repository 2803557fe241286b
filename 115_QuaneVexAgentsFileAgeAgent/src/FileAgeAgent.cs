/*
 * Runs a file age check as a monitoring agent. execute first confirms that the three required
 * parameters exist, then collects optional flags and credentials from the base parameter map and
 * hands everything to a FileAgeFuncs instance, which fills in the Result. An exception that
 * escapes parameter reading or the delegated check is caught here and turned into an Error result.
 * Every path except the missing-argument early exit ends by adding a summary value that carries
 * the final state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes;

namespace QuaneVex.Agents.FileAgeAgent
{
    /// <summary>
    /// Agent entry point: it gathers and validates parameters, delegates the whole check to the
    /// helper, and appends a summary mirroring the state the helper left.
    /// </summary>
    [AgentAttribute("FileAgeAgent", "60F99D94-861E-40b4-A746-53C62A619B70", false, Author = "Jane Roe",
       Version = "2.0", CreateDate = "20.07.2010", Category = "Operating System")]

    public class FileAgeAgent : GenericAgent
    {
        /// <summary>
        /// One helper per agent instance, so the share connection it stores in a field lives as
        /// long as the agent object.
        /// </summary>
        FileAgeFuncs funcs = new FileAgeFuncs();
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FileAgeAgent));

        public FileAgeAgent()
        {
        }

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 101, this.Guid);

            // If file, fileage or fileageclass is empty the check cannot run, so Unknown is
            // returned at once, without the summary value added at the end.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;
                return result;
            }

            try
            {
                string file = base.Parameter["file"];
                string fileAgeClass = base.Parameter["fileageclass"];
                string fileAge = base.Parameter["fileage"];
                // Defaults: a missing file counts as an error, and wildcard searches stay in the
                // top directory.
                bool fileDoesNotExistIsError = true;
                bool recursive = false;
                string ignoreFiletypesRaw = string.Empty;

                if (!base.isParameterEmpty("fileNotExistsIsError"))
                {
                    // Boolean.TryParse writes false when the text is not true or false in any
                    // casing, so a value such as yes turns the missing-file error off rather than
                    // keeping the default.
                    Boolean.TryParse(base.Parameter["fileNotExistsIsError"], out fileDoesNotExistIsError);
                }
                else
                {
                    fileDoesNotExistIsError = true;
                }

                string username = String.Empty;
                string password = String.Empty;
                string domain = String.Empty;

                if (!base.isParameterEmpty("username"))
                {
                    username = base.Parameter["username"];
                }
                if (!base.isParameterEmpty("password"))
                {
                    password = base.Parameter["password"];
                }
                if (!base.isParameterEmpty("domain"))
                {
                    domain = base.Parameter["domain"];
                }
                if (!base.isParameterEmpty("recursive"))
                {
                    // As above, text that does not parse as a boolean leaves recursive false.
                    Boolean.TryParse(base.Parameter["recursive"], out recursive);
                }

                // Only the value latest changes behaviour in the helper; anything else, including
                // normal, checks every matched file.
                string checkMode = "normal";
                try { 
                    if (!base.isParameterEmpty("checkMode"))
                    {
                        checkMode = base.Parameter["checkMode"];
                    }
                }
                catch(Exception) { }
                
                if (!base.isParameterEmpty("ignoreFiletypes"))
                {
                    ignoreFiletypesRaw = base.Parameter["ignoreFiletypes"];
                }

                // The helper receives the result built here and returns it with state, values and
                // message filled in.
                result = funcs.getFileAgeResult(file, fileAge, fileAgeClass, fileDoesNotExistIsError,checkMode, username, password, domain,  recursive, ignoreFiletypesRaw, result);

            }
            catch (Exception e)
            {
                log4.Error("File Age Agent, execute", e);

                // The state becomes Error and a dedicated value marks that the failure happened
                // outside the helper's own error handling.
                result.Message = "Unknown error occured while initalizing our File age check!";
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
            }

            // The summary copies whatever state the helper or the catch left, giving consumers one
            // value to read.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        private bool timeComparsion(TimeSpan timeSpan, GenericTime fileAge)
        {

            if (fileAge.UnitAsString.Equals("hours"))
            {
                if ((int)timeSpan.TotalHours >= fileAge.getAsHours())
                {
                    return true;
                }
                return false;
            }
            else if (fileAge.UnitAsString.Equals("days"))
            {
                if ((int)timeSpan.TotalDays >= fileAge.getAsDays())
                {
                    return true;
                }
                return false;
            }
            else if (fileAge.UnitAsString.Equals("months"))
            {
                if (((int)timeSpan.TotalDays / 30) >= fileAge.getAsMonths())
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// True when any of the three required parameters is empty; execute uses it as a guard
        /// before reading them by key.
        /// </summary>
        public bool no_arguments()
        {
            if (base.isParameterEmpty("file") || base.isParameterEmpty("fileage") || base.isParameterEmpty("fileageclass"))
            {
                return true;
            }
            return false;
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
