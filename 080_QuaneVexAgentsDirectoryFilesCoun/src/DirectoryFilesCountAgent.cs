/*
 * Serves as the agent's entry point. It reads the agent parameters, fills in defaults, passes them
 * to DirectoryCountFuncs, and adds a "summary" value that mirrors the final state.
 */
using System;
using log4net;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DirectoryFilesCountAgent
{
    [Agent("DirectoryFilesCountAgent", "8E38B247-C149-4185-8A94-25F31569EB08", true, Author = "Jane Example", Version = "1.0", CreateDate = "02.09.2011", Category = "Operating System")]
    public class DirectoryFilesCountAgent : GenericAgent
    {
        #region agent stuff

        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof (DirectoryFilesCountAgent));
        private DirectoryCountFuncs funcs = new DirectoryCountFuncs();

        public override Result execute()
        {
            Result ret = new Result("main", 100, Guid);

            // Without directoryPath or maxFileCount the result is returned as unknown, with no
            // message and no summary value.
            if (no_arguments())
            {
                ret.State = ResultState.unknown;
                return ret;
            }
            try
            {
                string directoryPath = Parameter["directoryPath"];
                // A non-numeric maxFileCount throws here, and the catch below turns that into
                // crit.
                int maxFiles = int.Parse(Parameter["maxFileCount"]);
                
                bool recursive = true;
                bool ignoreMissing = false;
                if (isParameterEmpty("ignoreMissingDirectory") == false)
                {
                    // bool.TryParse sets the output to false on failure, so an unreadable value
                    // leaves ignoreMissing false.
                    bool.TryParse(Parameter["ignoreMissingDirectory"], out ignoreMissing);
                }

                if (isParameterEmpty("recursive") == false)
                {
                    // An unreadable "recursive" value also becomes false, which turns off
                    // recursion despite the true default.
                    bool.TryParse(Parameter["recursive"], out recursive);
                }

                string username = string.Empty;
                string password = string.Empty;
                string domain = string.Empty;

                if (isParameterEmpty("username") == false)
                {
                    username = Parameter["username"];
                }

                if (isParameterEmpty("password") == false)
                {
                    password = Parameter["password"];
                }

                if (isParameterEmpty("domain") == false)
                {
                    domain = Parameter["domain"];
                }

                // The same Result is passed in and returned, so its Guid and name are kept.
                ret = funcs.getDirectoryCountInfo(directoryPath, recursive, ignoreMissing, maxFiles, username, password, domain, ret);
            }
            catch (Exception ex)
            {
                log4.Error("DirectoryCount, init", ex);
                ret.State = ResultState.crit;
                // This replaces any message text already set.
                ret.Message = "--An unknown error occured during the initialisation of our directory file count check!";
                ret.addValue("unknownInitErr", new ResultValue(ResultState.crit));
            }

            //provide a result summary for the colm service
            ret.addValue("summary", new ResultValue(ret.State));

            // The summary value added above appears on both normal and failed runs, but not on the
            // early unknown return.
            return ret;
        }

        public bool no_arguments()
        {
            // An empty path or maximum count counts as missing arguments.
            return isParameterEmpty("directoryPath") || isParameterEmpty("maxFileCount");
        }
        #endregion
    }
}
