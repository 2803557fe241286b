/*
 * Runs one file existence check as an agent. execute reads the file path, the expected outcome and
 * optional network credentials from the agent's parameters. It passes them, with a fresh Result,
 * to FileFuncs.getFileInfo, which fills in the state, message and values. An empty file parameter
 * short-circuits to an UNKNOWN result, and an exception while reading parameters or checking turns
 * the result into ERROR. Every run that passes the parameter check ends with a summary value
 * holding the final state.
 */
using log4net;
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.Agents.FileAgent
{
    [Agent("FileAgent", "8BE21B73-B2BC-4002-BFCB-BD703CB6DFB2", default(bool),
    Author = "Alex Example,Sam Sample",
    Version = "1.0",
    CreateDate = "01.07.2008", Category = "Operating System")]
    public class FileAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FileAgent));

        /// <summary>
        /// Created once per agent instance and reused on each execute. getFileInfo replaces its
        /// message buffer at the start of every call, so text from earlier runs does not carry into
        /// later messages.
        /// </summary>
        FileFuncs funcs = new FileFuncs();

        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            Result result = new Result("main", 100, Guid);
            // This branch returns before the summary value is added, so an UNKNOWN result gets no
            // summary.
            if (no_arguments())
            {
                result.State = ResultState.UNKNOWN;
                return result;
            }
            else
            {
                try
                {
                    bool shouldExist = true;
                    // If "shouldExist" is absent or not a valid boolean, the flag keeps its default
                    // of true, so the check then expects the file to exist.
                    bool parsedShouldExist;
                    if (!this.isParameterEmpty("shouldExist") && bool.TryParse(this.Parameter["shouldExist"], out parsedShouldExist))
                    {
                        shouldExist = parsedShouldExist;
                    }
                    string filePath = this.Parameter["file"];

                    // The credentials stay empty strings unless supplied, and getFileInfo only
                    // uses them when all three are non-empty.
                    string username = string.Empty;
                    string password = string.Empty;
                    string domain = string.Empty;

                    if (!this.isParameterEmpty("username"))
                    {
                        username = this.Parameter["username"];
                    }

                    if (!this.isParameterEmpty("password"))
                    {
                        password = this.Parameter["password"];
                    }

                    if (!this.isParameterEmpty("domain"))
                    {
                        domain = this.Parameter["domain"];
                    }

                    result = funcs.getFileInfo(filePath, shouldExist, username, password, domain, result);
                }
                catch (Exception ex)
                {
                    log4.Debug("File Agent main", ex);
                    result.State = Result.ERROR;
                    result.Message = "--An unknown error occured during the initialisation of our file existance check!";
                    result.addValue("unknownInitErr", new ResultValue(Result.ERROR));
                }
            }

            // Added after both the normal path and the catch handler, so it reflects the final
            // state, including an ERROR set by the handler above.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// True only when the file parameter is empty; every other parameter is optional.
        /// </summary>
        public bool no_arguments()
        {
            if (this.isParameterEmpty("file"))
            {
                return true;
            }

            return false;
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
