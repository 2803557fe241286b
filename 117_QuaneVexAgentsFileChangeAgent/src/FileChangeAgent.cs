/*
 * Runs one file-change check per call: execute reads the "filepath" parameter and the optional
 * "username", "password" and "domain" parameters, passes them to a FileChangeFuncs instance held
 * in a field, and adds a "summary" value that mirrors the final state. Because that instance
 * outlives each call, every execute on the same agent compares against the content read by the
 * previous run. Exceptions thrown during the check are logged and turned into an error result.
 */
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using QuaneVex.Agent.Generics;

namespace QuaneVex.Agents.FileChangeAgent
{
    [AgentAttribute("FileChangeAgent", "88B9B33D-27CA-473a-8042-2B9FC0D7C192",
        true, Author = "Alex Example", Version = "1.0", CreateDate = "11.08.2008",
        Category = "Operating System")]
    public class FileChangeAgent : GenericAgent
    {
        /// <summary>
        /// Holds the comparison baseline across execute calls, so a new agent object starts
        /// monitoring from scratch.
        /// </summary>
        FileChangeFuncs funcs = new FileChangeFuncs();

        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FileChangeAgent));

        public FileChangeAgent()
            : base()
        {
            // The decimal value of AgentAreas.Base gets "009" appended; if Base were 2, nr becomes
            // "2009" and UniqueNumber 2009.
            string nr = ((int)AgentAreas.Base).ToString();
            nr += "009";
            this.UniqueNumber = int.Parse(nr);
        }

        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);
            // Without a file path the result goes back untouched, with no "summary" value added.
            if (no_arguments())
                return result;

            string filePath = "";
            MeasurementValues measurement = new MeasurementValues(1, MeasurementUnit.null_Type);

            try
            {
                filePath = this.Parameter["filepath"];
                string username = "", password = "", domain = "";
                if (!isParameterEmpty("username"))
                    username = this.Parameter["username"];
                if (!isParameterEmpty("password"))
                    password = this.Parameter["password"];
                if (!isParameterEmpty("domain"))
                    domain = this.Parameter["domain"];

                // The returned result replaces the local one, carrying any values and state the
                // check set.
                result = funcs.getFileChangeFuncs(filePath, username, password, domain, result);

                if (result.MeasurementValues != null)
                {
                    measurement = result.MeasurementValues;
                }
            }
            catch (Exception ex)
            {
                log4.Error("FileChange main", ex);
                result.Message = "Could not check file";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // This runs after the catch as well, so an error result still gets a "summary".
            ResultValue resultValue = new ResultValue(result.State);
            result.addValue("summary", resultValue);

            return result;
        }

        public override String getList(String information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// True only when "filepath" is empty; the credential parameters are optional.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("filepath"))
                return true;
            return false;
        }

        public override List<Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
