/*
 * Runs an Office 365 health check as a pluggable agent: it reads string parameters, rejects the
 * run when any of four required ones is empty, parses the optional ones with fallbacks, and hands
 * everything to Office365Funcs.getOffice365Health. The Result built at the start is passed into
 * that call and replaced by whatever it returns. Any exception becomes a warning result instead of
 * propagating. Except for the early failure return, every run ends by adding a "summary" value
 * that mirrors the final state.
 */
using System;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Security;

using Newtonsoft.Json;

using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;

using QuaneVex.Utilities;

using QuaneVex.Agent.Generics;

using log4net;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;

namespace QuaneVex.Agents.Office365HealthAgent
{
    [Agent("Office365HealthAgent", "CF85FACE-0D59-430A-A7A0-EC92173C0F53", true, Author = "Alex Example", Version = "1.0.420.0", CreateDate = "07.03.2017", Category = "Operating System")]
    public class Office365HealthAgent : GenericAgent
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(Office365HealthAgent));
        /// <summary>
        /// Each agent instance keeps its own helper, which does the actual health check and builds
        /// the returned Result.
        /// </summary>
        private Office365Funcs funcs = new Office365Funcs();

        public override Result execute()
        {
            // Created before validation so that every path, including the early failure, has a
            // Result tied to this agent's Guid to return.
            Result result = new Result("main", 101, Guid);
            try
            {
                // This path returns before the "summary" value at the end is added, so a failure
                // for missing arguments carries no summary.
                if (no_arguments())
                {
                    result.State = ResultState.failure;
                    return result;
                }
                else
                    try
                    {
                        String username = Parameter["username"];
                        String password = Parameter["password"];

                        // bool.Parse accepts only "true" or "false" (any case). Other text throws,
                        // and the inner catch turns that into a warning.
                        bool checkArchive = bool.Parse(Parameter["checkArchive"]);
                        bool checkLitigationHold = false;
                        String maxMailBoxSize = Parameter["maxMailBoxSize"];
                        bool useMailBoxQuota = false;
                        // -1 stays only when the parameter is empty. A non-numeric value makes
                        // TryParse set it to 0. For example, "abc" yields 0, not -1.
                        int minDaysBeforePWExpire = -1;
                        try
                        {
                            if (!isParameterEmpty("minDaysBeforePWExpire"))
                            {
                                Int32.TryParse(Parameter["minDaysBeforePWExpire"], out minDaysBeforePWExpire);
                            }
                        }
                        catch (Exception) { }
 
                        // A supplied value replaces this whole default string rather than being
                        // merged with it.
                        String selectedServiceEvents = "ServiceIncidents|,|Maintenance|,|MessageCenterComm";
                        try
                        {
                            if (!isParameterEmpty("selectedServiceEvents"))
                            {
                                selectedServiceEvents = Parameter["selectedServiceEvents"];
                            }
                        }
                        catch (Exception) { }

                        bool useOffice365Germany = false;
                        try
                        {
                            // Each optional flag is parsed in its own try, so a bad value like
                            // "yes" leaves that flag at false and the other settings are still
                            // read.
                            if (!isParameterEmpty("useOffice365Germany"))
                            {
                                useOffice365Germany = bool.Parse(Parameter["useOffice365Germany"]);
                            }
                        }
                        catch (Exception) { }

                        try
                        {
                            if (!isParameterEmpty("useMailBoxQuota"))
                            {
                                useMailBoxQuota = bool.Parse(Parameter["useMailBoxQuota"]);
                            }
                        }
                        catch (Exception) { }
                        

                        try
                        {
                            if (!isParameterEmpty("useMailBoxQuota"))
                            {
                                useMailBoxQuota = bool.Parse(Parameter["useMailBoxQuota"]);
                            }
                        }
                        catch (Exception) { }

                        try
                        {
                            if (!isParameterEmpty("checkLitigationHold"))
                            {
                                checkLitigationHold = bool.Parse(Parameter["checkLitigationHold"]);
                            }
                        }
                        catch (Exception) { }

                        // The current result is passed in, and the returned object becomes the
                        // result whose state the summary reports.
                        result = funcs.getOffice365Health(username, password, maxMailBoxSize, useMailBoxQuota, checkArchive, checkLitigationHold, minDaysBeforePWExpire, selectedServiceEvents, useOffice365Germany, Guid, ContainerLink, result);
                    }

                    catch (Exception execInner)
                    {
                        log.Error("Office365, execute", execInner);
                        result.Message = "An unknown error occured while executing our Office365 health check!";
                        result.State = ResultState.warning;
                        result.addValue("unknownInitErr", new ResultValue(ResultState.warning));
                    }
            }
            catch (Exception exec)
            {
                log.Error("Office365, execute", exec);
                result.Message = "An unknown error occured while executing our Office365 health check!";
                result.State = ResultState.warning;
                result.addValue("unknownInitErr", new ResultValue(ResultState.warning));
            }
            // Reached on every path except the early return for missing arguments.
            result.addValue("summary", new ResultValue(result.State));
            return result;
        }

        public bool no_arguments()
        {
            // These four are required. The remaining parameters are optional and fall back to
            // defaults in execute.
            return isParameterEmpty("username") || isParameterEmpty("password") || isParameterEmpty("checkArchive") || isParameterEmpty("maxMailBoxSize");
        }
    }

    /// <summary>
    /// Explicit values start at 1, so this enum's default value of 0 matches no named member.
    /// </summary>
    public enum Office365ServiceStatus
    {
        Degraded = 1,
        RestoringService = 2,
        ExtendedRecovery = 3,
        Investigating = 4,
        NoIssues = 5,
        FalsePositive = 6
    }
}
