/*
 * Checks user accounts for changes and serves user lists to a remote caller, relying on the helper
 * object held in funcs for both. The execute path reads agent parameters, applying defaults where
 * a parameter is empty, and passes them with the agent Guid to funcs.getUserChanges along with the
 * shared Result. getRemoteData either lists users for the chosen mode or rewrites the stored list
 * through funcs.saveListJSON. Both paths catch every exception, log it and report an error state
 * instead of throwing.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using System;

namespace QuaneVex.Agents.UserChangesAgent
{
    [Agent("UserChangesAgent", "C88FE8AE-B292-4F3A-A61F-A8A6E64FED4D", true, Author = "Sample Author", Version = "1.1", CreateDate = "05.05.2015", Category = "Operating System")]
    public class UserChangesAgent : GenericAgent
    {
        private UserChangesFuncs funcs = new UserChangesFuncs();
        
        bool debugOverrideListWriter = false;
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UserChangesAgent));


        override public Result execute()
        {
            Result result = new Result("main", 101, base.Guid);

            try
            {
                bool checkAddedUsers = true;
                bool ignoreDisabledUsers = false;

                string samAccount = null;

                if (!base.isParameterEmpty("checkAddedUsers"))
                {
                    // bool.TryParse sets its output to false when the text does not parse, so a
                    // malformed value turns this check off rather than keeping the default of
                    // true.
                    bool.TryParse(base.Parameter["checkAddedUsers"], out checkAddedUsers);
                }
                if (!base.isParameterEmpty("ignoreDisabledUsers"))
                {
                    bool.TryParse(base.Parameter["ignoreDisabledUsers"], out ignoreDisabledUsers);
                }
                string userMode = "standard";

                try
                {
                    // A failed userMode lookup is swallowed and leaves the default "standard" in
                    // place instead of aborting the whole check.
                    if (!base.isParameterEmpty("userMode"))
                    {
                        userMode = base.Parameter["userMode"];
                    }
                }
                catch (Exception) { }

                if (debugOverrideListWriter)
                {
                    funcs.saveListJSON(checkAddedUsers, userMode, base.Guid);
                }

                // Defaults to true, so password changes are ignored unless the parameter parses as
                // false; an unparsable value also yields false.
                bool ignorePasswordChange = true;
                if (!base.isParameterEmpty("ignorePasswordChange"))
                {
                    bool.TryParse(base.Parameter["ignorePasswordChange"], out ignorePasswordChange);
                }

                string ignoringUsers = null;
                if (!base.isParameterEmpty("ignoringUsers"))
                {
                    ignoringUsers = base.Parameter["ignoringUsers"];
                }
                string guid =  base.Guid;

                // The check receives the shared result object, and the summary added below reports
                // its state.
                funcs.getUserChanges(result, checkAddedUsers, ignoreDisabledUsers, samAccount, ignorePasswordChange, userMode, ignoringUsers,guid);
            }
            catch (Exception exp)
            {
                log4.Error("Unknown Error occured." + Environment.NewLine + exp.Message, exp);
                result.Message = "Unknown Error occured.";
                result.State = ResultState.Unknown;
                // Records the Unknown state as its own value, so the failure shows up next to the
                // summary.
                result.addValue("unknowniniterr", new ResultValue(result.State));
            }
            // Added on both the success and the failure path, so the summary always carries the
            // final result state.
            ResultValue summary = new ResultValue(result.State);
            result.addValue("summary", summary);
            log4.Debug("userchange result: " + result);
            return result;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData data = new RemoteData();
            try
            {
                bool checkAddedUsers = true;

                if (!base.isParameterEmpty("checkAddedUsers"))
                {
                    bool.TryParse(base.Parameter["checkAddedUsers"], out checkAddedUsers);
                }

                string userMode = "standard";

                try
                {
                    if (!base.isParameterEmpty("userMode"))
                    {
                        userMode = base.Parameter["userMode"];
                    }
                }
                catch (Exception) { }

                // An "ignoringUsers" request returns Username to SamAccountName pairs for the
                // mode; any other request string rewrites the saved list instead.
                if (information == "ignoringUsers")
                {
                    foreach (UserListEntry entry in funcs.createUserList(userMode))
                    {
                        data.addValue(entry.Username, entry.SamAccountName);
                    }
                }
                else
                {
                    funcs.saveListJSON(checkAddedUsers, userMode, Guid);
                    // The empty key holds only a status message for the caller.
                    data.addValue("", "Userlist refreshed");
                }
            }
            catch (Exception exp)
            {
                log4.Error("UserChange Exception:" + Environment.NewLine +
                    "Error in Remote Data" + Environment.NewLine + exp.Message, exp);
                // The error is set on the data object, so the caller still gets a RemoteData back
                // rather than an exception.
                data.setError("Error in Remote Data");
            }
            return data;
        }
    }
}
