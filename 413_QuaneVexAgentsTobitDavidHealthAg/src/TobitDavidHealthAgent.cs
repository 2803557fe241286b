/*
 * Reads optional agent parameters, hands them to one shared TobitDavidFuncs instance and returns
 * the Result it builds, with a summary value added. execute turns any exception into an Unknown
 * result. getConfigurations offers a default configuration only when funcs.isInstalled reports an
 * installation. getRemoteData answers the "ignoreUserList" and "checkUserDirs" requests with
 * choice lists.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using QuaneVex.Agent;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;

using log4net;


namespace QuaneVex.Agents.TobitDavidHealthAgent
{
    /// <summary>
    /// This agent checks the system for problems and reports all that have been detrected.
    /// </summary>
    [global::QuaneVex.DataTypes.Agents.Agent("TobitDavidHealthAgent", "2C4B7E5D-6982-4480-B23E-D67D218D73AF", true, Author = "John Doe", Version = "1.0.0.404", CreateDate = "24.01.2014", Category = "Operating System")]
    public class TobitDavidHealthAgent : GenericAgent
    {
        TobitDavidFuncs funcs = new TobitDavidFuncs();
        static readonly ILog log4 = LogManager.GetLogger(typeof(TobitDavidHealthAgent));
        public override Result execute()
        {
            // Starts as Ok; this object is passed into getTobitDavidHealthV2, and whatever it
            // returns replaces it.
            Result result = new Result("main", ResultState.Ok, base.Guid);
            try
            {
                // These defaults hold when a parameter is empty, but int.TryParse writes 0 on bad
                // text, so "abc" for maxCountInArchive yields 0, not 5000.
                int processTldCount = 5000;
                int processLastXDaysCount = -1;
                string userIgnoreList = string.Empty;
                string UserDirList = string.Empty;

                #region configParams
                // The maxCountInArchive parameter feeds processTldCount, and the processTldCount
                // parameter feeds processLastXDaysCount.
                if (!isParameterEmpty("maxCountInArchive"))
                    int.TryParse(Parameter["maxCountInArchive"], out processTldCount);

                if (!isParameterEmpty("processTldCount"))
                    int.TryParse(Parameter["processTldCount"], out processLastXDaysCount);

                // bool.TryParse also writes false for text such as "yes", so only "true", in any
                // letter case, enables a flag.
                bool countIsInfo = false;
                if (!isParameterEmpty("countIsInfo"))
                    bool.TryParse(Parameter["countIsInfo"], out countIsInfo);

                try
                {
                    if (!isParameterEmpty("ignoredUsers"))
                        userIgnoreList = Parameter["ignoredUsers"];
                }
                catch (Exception) { }

                try
                {
                    // Without a checkUserDirs parameter the list falls back to "in|,|out"; if
                    // reading the parameter throws, it stays empty.
                    if (!isParameterEmpty("checkUserDirs"))
                        UserDirList = Parameter["checkUserDirs"];
                    else UserDirList = "in|,|out";
                }
                catch (Exception) { }

                bool ignoreWebAPIState = false;
                try
                {
                    if (!isParameterEmpty("ignoreWebAPIState"))
                        bool.TryParse(Parameter["ignoreWebAPIState"], out ignoreWebAPIState);
                }
                catch { }

                int backupDayDifference = -1;
                if (!isParameterEmpty("maxBackupDay"))
                    int.TryParse(Parameter["maxBackupDay"], out backupDayDifference);

                bool checkPrintQueue = false;
                try
                {
                    if (!isParameterEmpty("checkPrintQueue"))
                        bool.TryParse(Parameter["checkPrintQueue"], out checkPrintQueue);
                }
                catch { }
               // Exceptions from this call, or from the unguarded parameter reads, land in the
               // outer catch.
               result = funcs.getTobitDavidHealthV2(processTldCount, processLastXDaysCount, countIsInfo, userIgnoreList, ignoreWebAPIState, UserDirList, backupDayDifference, checkPrintQueue, result);

                #endregion configParams
            }
            catch (Exception ex)
            {
                log4.Error("Tobit David execute", ex);
                // This call is the last step in the try, so any failure leaves the initial result,
                // which is switched to Unknown and tagged with unknownInitErr.
                result.State = ResultState.Unknown;
                result.Message = "Failed to initalize Tobit David check!";
                result.addValue("unknownInitErr", new ResultValue(ResultState.Unknown));
            }
            // This text is logged before the summary value is added, so it never contains it.
            log4.Debug("JSON: " + result.ToString());

            // The summary mirrors the final overall state on both the success and failure paths.
            ResultValue summaryState = new ResultValue(result.State);
            result.addValue("summary", summaryState);
            return result;
        }


        public override System.Collections.Generic.List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> ret = new List<AgentConfiguration>();
            // The list comes back empty when no installation is detected or detection throws; the
            // error is only logged.
            try
            {
                //check if Tobit is installed
                if (funcs.isInstalled())
                {
                    AgentConfiguration ac = new AgentConfiguration(this.AgentType, "Tobit Health", 10);
                    ac.addSetting("maxCountInArchive", "140");
                    ac.addSetting("processTldCount", "-1");
                    ret.Add(ac);
                    log4.Debug("added tobit config");
                }
            }
            catch (Exception ex)
            {
                log4.Error("Tobit getConfigurations error", ex);
            }
            return ret;
        }

        public override RemoteData getRemoteData(string information)
        {
            RemoteData rData = new RemoteData();
            try
            {
                // Unknown keys return an empty RemoteData, and an exception is reported through
                // setError instead of propagating.
                switch (information)
                {
                    case "ignoreUserList":
                        foreach (KeyValuePair<string, string> user in funcs.getUserList())
                        {
                            rData.addValue(user.Key, user.Value);
                        }
                        break;
                    case "checkUserDirs":
                        // Four fixed directory choices, each using the same text as key and value.
                        List<string> dirs = new List<string>();
                        dirs.Add("cal");
                        dirs.Add("in");
                        dirs.Add("out");
                        dirs.Add("all");
                        foreach (string userdir in dirs)
                        {
                            rData.addValue(userdir, userdir);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                rData.setError(ex.Message);
            }
            return rData;
        }
    }
}
