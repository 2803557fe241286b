/*
 * Runs a file size check: execute makes sure the file path and both size limits are present,
 * gathers optional credentials, the recursion flag and the check mode from the agent parameters,
 * and passes them to FileSizeFuncs, which fills in the shared Result. If a required parameter is
 * missing, the check ends early with an Unknown state. Otherwise a summary value that mirrors the
 * final state is appended before returning.
 */
using System;
using System.IO;
using System.Collections.Generic;

using QuaneVex.DataTypes.Agents;

using QuaneVex.Agent.Generics;

using log4net;

namespace QuaneVex.Agents.FileSizeAgent
{
    /// <summary>
    /// small agent that checks the size of one or more files
    /// </summary>
	[QuaneVex.DataTypes.Agents.Agent("FileSizeAgent", "DE70BDC4-7DB5-447b-BAA7-C2A66217934C", false, Author = "Jane Doe", Version = "1.0", CreateDate = "07.08.2008", Category = "Operating System")]
    public class FileSizeAgent : GenericAgent
    {
        /// <summary>
        /// One helper per agent instance; the helper also keeps, in its own field, any share
        /// connection it opens.
        /// </summary>
        FileSizeFuncs funcs = new FileSizeFuncs();
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FileSizeAgent));

        public override Result execute()
        {
            Result result = new Result("main", 100, base.Guid);

            // If file, filesizeMax or filesizeMin is empty, this returns Unknown before the
            // summary value is added, so such results carry no summary.
            if (no_arguments())
            {
                result.State = ResultState.Unknown;

                return result;
            }
            try
            {
                String filePathMax = base.Parameter ["filesizeMax"];
                String filePathMin = base.Parameter ["filesizeMin"];

                String file = String.Empty;
                file = base.Parameter ["file"];

                // Credentials stay empty strings unless given; the UNC login in FileSizeFuncs runs
                // only when all three are non-empty.
                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;

                if (!base.isParameterEmpty("username"))
                {
                    username = base.Parameter ["username"];
                }
                if (!base.isParameterEmpty("password"))
                {
                    password = base.Parameter ["password"];
                }
                if (!base.isParameterEmpty("domain"))
                {
                    domain = base.Parameter ["domain"];
                }
                bool recursive = false;
                // When the text is not a boolean, e.g. "yes", TryParse sets recursive to false.
                if (!base.isParameterEmpty("recursive"))
                {
                    bool.TryParse(base.Parameter["recursive"], out recursive);
                }

                String checkMode = "normal";

                // A failure while reading checkMode is ignored and the check keeps "normal";
                // FileSizeFuncs treats only "latest" differently.
                try 
                {
                    if (!base.isParameterEmpty("checkMode"))
                    {
                        checkMode = base.Parameter ["checkMode"];
                    }
               
                }
                catch (Exception){}

               // The helper writes state, message and values into the result it is given and
               // returns it.
               result = funcs.getFileSizeInformation(file, filePathMin, filePathMax, username, password, domain, checkMode, recursive, result);
                                 
                    
            }
            catch (Exception e)
            {
                // Reached when something throws outside the helper's own handlers, e.g. a
                // parameter lookup; the result is forced to Error.
                log4.Error("Filesize, init", e);

                result.Message = "An unknown error occured during the execution of our File size check";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Error));
                result.State = ResultState.Error;
            }
            // Runs after both the success path and the catch, so the summary always carries the
            // state the result ends with.
            result.addValue("summary", new QuaneVex.DataTypes.Agents.ResultValue(result.State));
            return result;
        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented."); 
        }

        /// <summary>
        /// Only the three required parameters are checked; credentials, recursive and checkMode may
        /// be absent.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("file") || isParameterEmpty("filesizeMax") || isParameterEmpty("filesizeMin") ) 
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented."); 
        }
    }
}
