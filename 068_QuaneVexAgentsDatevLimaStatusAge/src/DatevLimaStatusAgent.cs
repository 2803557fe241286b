/*
 * Runs an external license-status command-line tool, reads the report file it writes and turns
 * that report into a monitoring Result with a text message, nested result values and optional
 * license-usage measurements. DatevLimaStatusAgent.execute reads the two optional parameters and
 * hands them to DatevLimaStatusFuncs.getDatevLimaStatus. That method resolves the tool path from
 * the registry or the manual path, runs the tool through getLogFileFromLimaStatusCLI, maps its
 * exit code and, on exit code 0, parses the report with parseLimaFile. getConfigurations offers a
 * configuration only when the same registry-based path lookup finds an existing executable. Every
 * failure is caught and turned into a CriticalError state rather than thrown to the caller.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using System;
using System.Collections.Generic;
using QuaneVex.Agent;
using System.Text;

namespace QuaneVex.Agents.DatevLimaStatusAgent
{
    /// <summary>
    /// Agent class that the host discovers through AgentAttribute; it only gathers parameters and
    /// delegates all checking to DatevLimaStatusFuncs.
    /// </summary>
    [QuaneVex.DataTypes.Agents.AgentAttribute("DatevLimaStatusAgent", "AC745EE6-5525-4F10-B1A2-1595D9FABC9C", true, Author = "Alex Example", Version = "1.0", CreateDate = "21.09.2015", Category = "Operating System")]
    public class DatevLimaStatusAgent : GenericAgent
    {

        /// <summary>
        /// Shared logger for the agent; DatevLimaStatusFuncs uses the same logger type, so messages
        /// from both classes appear under one logger name.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(DatevLimaStatusAgent));
        /// <summary>
        /// One helper instance per agent; it holds no state between calls, so reusing it across
        /// executions is fine.
        /// </summary>
        private DatevLimaStatusFuncs funcs = new DatevLimaStatusFuncs();

        /// <summary>
        /// Builds the check result: a missing or unparsable parameter falls back to its default,
        /// then the helper fills in state, values and message.
        /// </summary>
        public override Result execute()
        {
            // Starting Result that the helper mutates and returns; its initial State must be
            // Success for the helper to run the tool, since the helper checks State after path
            // resolution.
            Result result = new Result("main", 100, base.Guid);

            try
            {
                // Defaults to false, so license-usage measurements are only produced when the
                // parameter is present and parses as a boolean.
                bool checkLicenseUsage = false;
                string manualToolPath = string.Empty;

                // Each parameter is read in its own try so a failure reading one does not discard
                // the other.
                try
                {
                    if (!isParameterEmpty("checkLicenseUsage"))
                    {
                        // TryParse leaves checkLicenseUsage false on text such as "yes" or "1";
                        // only "true" or "false" in any letter case are accepted.
                        bool.TryParse(Parameter["checkLicenseUsage"], out checkLicenseUsage);
                    }
                }

                catch (Exception) { }

                try
                {
                    if (!isParameterEmpty("manualToolPath"))
                    {
                        // Used only when the registry lookup finds no executable; may be a folder
                        // or a full path to the executable.
                        manualToolPath = Parameter["manualToolPath"];
                    }
                }

                catch (Exception)
                {
                    manualToolPath = string.Empty;
                }

                // The helper returns the same Result instance it received, now carrying State,
                // Message and the nested values.
                result = funcs.getDatevLimaStatus(checkLicenseUsage, manualToolPath, result);
            }

            catch (Exception ex)
            {
                // Only reached if something outside the helper's own catch blocks throws, for
                // example reading the Parameter dictionary itself.
                log4.Error("DatevLimaStatusAgent in execute", ex);
                result.Message = "An unknown error occured during the initialisation of our Datev Lima check!";
                result.State = ResultState.CriticalError;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalError));
            }

            // Added after all other values so "summary" always mirrors the final overall state,
            // whichever path produced it.
            result.addValue("summary", new ResultValue(result.State));

            return result;
        }



        /// <summary>
        /// Offers exactly one configuration when an existing status executable is found through the
        /// registry, otherwise an empty list; exceptions are swallowed so discovery never fails.
        /// </summary>
        public override List<AgentConfiguration> getConfigurations()
        {
            List<AgentConfiguration> configs = new List<AgentConfiguration>();

            try
            {
                // isInstalled ignores any manual path, so a machine where the tool is only
                // reachable through manualToolPath gets no automatic configuration.
                if (funcs.isInstalled())
                {
                    AgentConfiguration agentConfiguration = new AgentConfiguration(base.AgentType, "Datev LiMa Health", 120);
                    configs.Add(agentConfiguration);
                }
            }
            catch (Exception) { }

            return configs;
        }
    }

    /// <summary>
    /// Holds the path lookup, tool execution, report parsing and result building used by the agent.
    /// </summary>
    internal class DatevLimaStatusFuncs
    {

        /// <summary>
        /// Logs under the agent's type name, so helper and agent entries share one logger.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(DatevLimaStatusAgent));

        /// <summary>
        /// Parser state: which report section the current line belongs to; it starts at Server and
        /// changes only when a recognized section header line is seen.
        /// </summary>
        internal enum LimaLogfileMode { Server, LizPoolState, LizPoolStateDetail };

        /// <summary>
        /// Exit codes of the status tool in declaration order, so NoError is 0, NotReachable 1,
        /// WrongParam 2, WrongDLL 3 and Inconsistent 4; the switch in getDatevLimaStatus compares
        /// the process exit code against these casts.
        /// </summary>
        internal enum LimaCLIState { NoError, NotReachable, WrongParam, WrongDLL, Inconsistent };


        /// <summary>
        /// Convenience overload without a manual path, so only the registry lookup can locate the
        /// tool.
        /// </summary>
        public Result getDatevLimaStatus(bool checkLicenseUsage,Result result)
        {
            return this.getDatevLimaStatus(checkLicenseUsage, string.Empty, result);
        }

        /// <summary>
        /// Runs in two phases: first resolve the executable path, then, only if State is still
        /// Success, run the tool and translate its exit code and report into nested ResultValues;
        /// Message is always set at the end, even after errors.
        /// </summary>
        public Result getDatevLimaStatus(bool checkLicenseUsage, string manualToolPath, Result result)
        {


            StringBuilder message = new StringBuilder();
            message.AppendLine("Datev License Manager Overview");
            message.AppendLine("---------------------------------------");

            // Stays empty if neither the registry nor the manual path yields a location; the
            // second phase is then skipped because State is already CriticalError.
            string pathToLimaTool = string.Empty;


            //check installation
            try
            {
                // getDatevDataDir returns either an existing file path or an empty string, so a
                // non-empty value here needs no further existence check.
                pathToLimaTool = getDatevDataDir();
                log4.Debug("Determined DATEV Path: " + pathToLimaTool);
                if (string.IsNullOrEmpty(pathToLimaTool))
                {
                    log4.Debug("Checking user entered path... ");
                    if (!string.IsNullOrEmpty(manualToolPath))
                    {
                        log4.Debug("has entered something... ");
                        // Case-insensitive check: a folder such as C:\Tools becomes
                        // C:\Tools\limastatus.exe, while C:\Tools\LimaStatus.EXE is used as given.
                        if (!manualToolPath.ToLower().EndsWith("limastatus.exe"))
                        {
                            manualToolPath = System.IO.Path.Combine(manualToolPath, "limastatus.exe");
                        }
                        // Assigned even if the file does not exist; in that case State is set to
                        // CriticalError just below, which keeps the second phase from running.
                        pathToLimaTool = manualToolPath;

                        if (!System.IO.File.Exists(pathToLimaTool))
                        {
                            result.State = ResultState.CriticalError;
                            result.addValue("notInstalled", new ResultValue(ResultState.CriticalError));
                            message.AppendLine("--ERROR: We could not any Datev installation!");
                        }
                    }
                    else
                    {
                        // Registry lookup failed and no manual path was given, so there is nothing
                        // to run.
                        result.State = ResultState.CriticalError;
                        result.addValue("notFound", new ResultValue(ResultState.CriticalError));
                        message.AppendLine("--ERROR: We could not find limastatus.exe ! Please specifz the path to this tool in the sensor settings. ");
                    }
                    
                }
            }
            catch (Exception ex)
            {
                log4.Error("Datev Lima Status, in init path", ex);
                result.State = ResultState.CriticalError;
                result.addValue("unknownInitErr", new ResultValue(ResultState.CriticalError));
                message.AppendLine("An unknown error occured during the initialisation of our Datev Lima check!");
            }


            // Gate for the second phase: any error from path resolution, or a non-Success State
            // passed in by the caller, skips running the tool.
            if (result.State == ResultState.Success)
            {
                try
                {

                    // Three groups that end up as "limaCommonInfo", "limaPools" and "limaStats";
                    // they are only attached to the result when the report was parsed.
                    ResultValue serverReachavilityState = new ResultValue();
                    ResultValue sWMStatesState = new ResultValue();
                    ResultValue licPoolConsistState = new ResultValue();

                    // Per-group validity flag: set false by a failing check, used for that group's
                    // "summaryState" and then reset to true so the next group starts clean.
                    bool checkIsValid = true;



                    // Element 0 is the process exit code and element 1 the report text; either may
                    // be null when running the tool or reading the file failed.
                    object[] returnData = getLogFileFromLimaStatusCLI(pathToLimaTool);
                    // If the process could not be started, element 0 is null and this unboxing
                    // throws, which lands in the catch below as an unknown execution error.
                    int resultValue = (int)returnData[0];
                    string fileContent = (string)returnData[1];

                    ResultValue cliInfo = new ResultValue();

                    bool cliWrong = false;

                    switch (resultValue)
                    {
                        case (int)LimaCLIState.NoError:
                            cliInfo.addValue("cliStat", new ResultValue(result.State));
                            message.AppendLine("--OK: LimaStatus has no errors.");
                            // This flag is set only for exit code 0 and is what makes the
                            // "cliInfo" summaryState Success below.
                            cliWrong = true;
                            break;
                        case (int)LimaCLIState.NotReachable:
                            result.State = ResultState.CriticalError;
                            cliInfo.addValue("cliSrvNotReach", new ResultValue(ResultState.CriticalError));
                            message.AppendLine("--ERROR: LimaStatus could not reached the Lima server.");
                            checkIsValid = false;
                            break;
                        case (int)LimaCLIState.WrongParam:
                            result.State = ResultState.CriticalError;
                            cliInfo.addValue("cliWrongParam", new ResultValue(ResultState.CriticalError));
                            message.AppendLine("--ERROR: LimaStatus tool failed due to wrong parameters.. Please contact our support!"); ;
                            checkIsValid = false;
                            break;
                        case (int)LimaCLIState.WrongDLL:
                            result.State = ResultState.CriticalError;
                            cliInfo.addValue("cliWrongDLL", new ResultValue(ResultState.CriticalError));
                            message.AppendLine("--ERROR: LimaStatus tool failed due to DLL problems.. Please make sure the LimaStatus.exe tool is valid in comparism to the base Datev files!"); ;
                            checkIsValid = false;
                            break;
                        case (int)LimaCLIState.Inconsistent:
                            result.State = ResultState.CriticalError;
                            cliInfo.addValue("cliInconLima", new ResultValue(ResultState.CriticalError));
                            message.AppendLine("--ERROR: LimaStatus is reporting an inconsistent LiMa server!"); ;
                            checkIsValid = false;
                            break;
                        // Any exit code outside 0 to 4 marks the check critical but adds no
                        // message line and no specific cliInfo entry.
                        default:
                            result.State = ResultState.CriticalError;
                            break;
                    }

                    if (cliWrong)
                    {
                        cliInfo.addValue("summaryState", ResultState.Success);
                    }
                    else
                    {
                        cliInfo.addValue("summaryState", ResultState.CriticalError);
                    }

                    result.addValue("cliInfo", cliInfo);

                    // The detailed report is only evaluated for exit code 0; for every other code
                    // only "cliInfo" is attached.
                    if (resultValue == 0)
                    {
                        //check content:
                        message.AppendLine("");
                        message.AppendLine("Detailed LiMa Report");
                        message.AppendLine("-----------------------------------");
                        // The tool exited cleanly but the report file was missing or unreadable,
                        // so element 1 stayed null.
                        if (string.IsNullOrEmpty(fileContent))
                        {
                            result.State = ResultState.CriticalError;
                            message.Append("--ERROR: Something went wrong while executing the LiMa server tool!");
                            result.addValue("cliLimaErr", new ResultValue(ResultState.CriticalError));
                        }
                        else
                        {
                            // parseLimaFile can throw, for example on a count line whose value is
                            // not an integer; that exception is handled by the catch below.
                            LimaStatus status = parseLimaFile(fileContent);
                            message.AppendLine("--Server product: " + status.ServerProductName + "(" + status.ServerProductVers + ")");
                            serverReachavilityState.addValue("srvProdName", status.ServerProductName);
                            serverReachavilityState.addValue("srvProdVers", status.ServerProductVers);


                            message.AppendLine("----Address: " + status.ServerAddress);
                            serverReachavilityState.addValue("srvAddr", status.ServerAddress);
                            message.AppendLine("----Username: " + status.ServerUsername);
                            serverReachavilityState.addValue("srvUser", status.ServerUsername);
                            message.AppendLine("----Workstation: " + status.ServerWSName);
                            serverReachavilityState.addValue("srvWS", status.ServerWSName);

                            message.AppendLine();
                            // checkIsValid is always true here because this block runs only on
                            // exit code 0, so reachability alone decides this group's summary.
                            if (status.IsServerReachable)
                            {
                                message.AppendLine("--OK: LiMa Server is reachable!");
                                serverReachavilityState.addValue("srvReachState", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: LiMa Server is not reachable!");
                                serverReachavilityState.addValue("srvReachState", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (checkIsValid)
                            {
                                serverReachavilityState.addValue("summaryState", ResultState.Success);
                            }
                            else
                            {
                                serverReachavilityState.addValue("summaryState", ResultState.CriticalError);
                                // Reset so the license-pool group's summary reflects only its own
                                // checks.
                                checkIsValid = true;
                            }

                            ResultValue licPoolState = new ResultValue();

                            message.AppendLine();
                            message.AppendLine("--License pool summary: " + status.LicPoolSummary);
                            licPoolState.addValue("poolSum", status.LicPoolSummary);

                            if (status.LicPoolConsistent)
                            {
                                message.AppendLine("--OK: License pool is consistent!");
                                licPoolState.addValue("poolCons", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: License pool is not consistent!");
                                licPoolState.addValue("poolCons", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            // An empty pool is an error independently of consistency, so both can
                            // mark the pool group invalid.
                            if (status.IsLicPoolEmpty)
                            {
                                message.AppendLine("--ERROR: License pool is empty!");
                                licPoolState.addValue("poolEmpty", ResultState.CriticalError);
                                checkIsValid = false;
                                result.State = ResultState.CriticalError;
                            }
                            else
                            {
                                message.AppendLine("--OK: License pool is not empty!");
                                licPoolState.addValue("poolEmpty", ResultState.Success);
                            }

                            // Both branches record "poolLicRz" as Warning, so this entry is
                            // informational; only "poolLicRzYes" tells the two cases apart.
                            if (status.LicensesFromRZLoaded)
                            {
                                message.AppendLine("--INFO: Licenses are loaded from rz!");
                                licPoolState.addValue("poolLicRz", ResultState.Warning);
                                licPoolState.addValue("poolLicRzYes", "Yes");
                            }
                            else
                            {
                                message.AppendLine("--INFO: Licenses are not loaded from rz!");
                                licPoolState.addValue("poolLicRz", ResultState.Warning);
                            }

                            if (checkIsValid)
                            {
                                licPoolState.addValue("summaryState", ResultState.Success);
                            }
                            else
                            {
                                licPoolState.addValue("summaryState", ResultState.CriticalError);
                                // Reset so the consistency group below starts clean; the pool
                                // summary has already been written at this point.
                                checkIsValid = true;
                            }

                            // Runs after the pool group's summaryState was written, so an overrun
                            // sets checkIsValid false for the following consistency group rather
                            // than the pool group.
                            if (checkLicenseUsage)
                            {
                                // Equal counts pass: 10 allowed and 10 used is OK, 10 allowed and
                                // 11 used is an error.
                                if (status.UsedLicenses > status.AllowedLicenses)
                                {
                                    message.AppendLine("--ERROR: License usage exceeded ( " + status.AllowedLicenses.ToString() + " allowed, " + status.UsedLicenses.ToString() + "  used )");
                                    result.State = ResultState.CriticalError;
                                    checkIsValid = false;
                                    licPoolState.addValue("licUseState", ResultState.CriticalError);
                                }
                                else
                                {
                                    message.AppendLine("--OK: License usage ( " + status.AllowedLicenses.ToString() + " allowed, " + status.UsedLicenses.ToString() + "  used )");
                                    licPoolState.addValue("licUseState", ResultState.Success);
                                }

                                licPoolState.addValue("licUsed", status.UsedLicenses);
                                licPoolState.addValue("licAllow", status.AllowedLicenses);
                                // Replaces any existing measurements with a new set whose base
                                // value is the allowed count; for 10 allowed and 7 used the values
                                // are 7 used and 3 free, and an overrun such as 12 used gives -2
                                // free.
                                result.MeasurementValues = new MeasurementValues((double)status.AllowedLicenses, MeasurementUnit.Custom);
                                result.MeasurementValues.setValue("Licences used", (double)status.UsedLicenses);
                                result.MeasurementValues.setValue("Licences free", (double)(status.AllowedLicenses - status.UsedLicenses));
                            }

                            message.AppendLine("----Master SWM ID: " + status.MasterSWMID);
                            licPoolConsistState.addValue("poolSWMId", status.MasterSWMID);

                            message.AppendLine();
                            if (status.IsSWMOK)
                            {
                                message.AppendLine("--OK: SWM is OK!");
                                licPoolConsistState.addValue("swmOK", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: SWM is NOT OK!");
                                licPoolConsistState.addValue("swmOK", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (status.IsLicenseOK)
                            {
                                message.AppendLine("--OK: Licenses are OK!");
                                licPoolConsistState.addValue("licOK", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: Licenses are NOT OK!");
                                licPoolConsistState.addValue("licOK", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (status.AreLoanedFilesOK)
                            {
                                message.AppendLine("--OK: Loaned files are OK!");
                                licPoolConsistState.addValue("loanFileOK", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: Loaned files are NOT OK!");
                                licPoolConsistState.addValue("loanFileOK", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (status.AreDirectoriesOK)
                            {
                                message.AppendLine("--OK: Directories are OK!");
                                licPoolConsistState.addValue("dirsOK", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: Directories are NOT OK!");
                                licPoolConsistState.addValue("dirsOK", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (status.IsCaseConsumptionOK)
                            {
                                message.AppendLine("--OK: Case consumption is OK!");
                                licPoolConsistState.addValue("caseConsOK", ResultState.Success);
                            }
                            else
                            {
                                message.AppendLine("--ERROR: Case consumption is NOT OK!");
                                licPoolConsistState.addValue("caseConsOK", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            // Reported only as a warning; unlike the other detail checks it
                            // neither changes result.State nor checkIsValid.
                            if (status.InErrorBecauseOfheredityOfPacketFiles)
                            {
                                message.AppendLine("--INFO: Heredity of packet licenses is invalid!");
                                licPoolConsistState.addValue("errorHeredity", ResultState.Warning);
                            }

                            if (status.WrongLicenseForSelectedSWM)
                            {
                                message.AppendLine("--ERROR: Wrong license for used SWM!");
                                licPoolConsistState.addValue("errorSWM", ResultState.CriticalError);
                                result.State = ResultState.CriticalError;
                                checkIsValid = false;
                            }

                            if (checkIsValid)
                            {
                                licPoolConsistState.addValue("summaryState", ResultState.Success);
                            }
                            else
                            {
                                licPoolConsistState.addValue("summaryState", ResultState.CriticalError);
                            }

                            // The three groups are attached only when the report was parsed, so
                            // consumers must expect these keys to be absent after any earlier
                            // failure.
                            result.addValue("limaCommonInfo", serverReachavilityState);
                            result.addValue("limaPools", licPoolState);
                            result.addValue("limaStats", licPoolConsistState);

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers failures in running the tool, unboxing its exit code and parsing the
                    // report; values already added to the result before the exception stay in
                    // place.
                    log4.Error("Datev Lima Status, in process of limastatus.exe", ex);
                    result.State = ResultState.CriticalError;
                    result.addValue("unknownErr", new ResultValue(ResultState.CriticalError));
                    message.AppendLine("An unknown error occured during the execution of our Datev Lima check!");
                }

            }

            // Set on every path, so the caller always gets the accumulated text, including the
            // error lines.
            result.Message = message.ToString();
            return result;
        }

        #region Executed Limastatus
        /// <summary>
        /// Reads the report line by line, switching sections on header lines, and fills a
        /// LimaStatus from key=value lines by substring match; fields whose lines never appear keep
        /// their LimaStatus defaults.
        /// </summary>
        private LimaStatus parseLimaFile(string content)
        {
            LimaStatus status = new LimaStatus();

            // Lines before the first recognized header are treated as the server section.
            LimaLogfileMode mode = LimaLogfileMode.Server;

            using (var sr = new System.IO.StringReader(content))
            {
                string line = string.Empty;
                while ((line = sr.ReadLine()) != null)
                {
                    // The header line itself is then processed in the new mode; since it carries
                    // no '=' value, none of the key checks below match it.
                    if (line.Contains("[LizPool_State]")) mode = LimaLogfileMode.LizPoolState;
                    // Two different header texts lead to the same detail mode, so either spelling
                    // in the report is accepted.
                    if (line.Contains("[LizPool_State_Details]") || line.Contains("[LizPool_State_Intern]")) mode = LimaLogfileMode.LizPoolStateDetail;

                    switch (mode)
                    {
                        case LimaLogfileMode.Server:
                            {
                                if (line.Contains("Erreichbar"))
                                {
                                    // Split('=')[1] takes the text between the first and second
                                    // '=': for Key=Ja it gives Ja, and any value that is not
                                    // exactly Ja, including different case or trailing spaces,
                                    // counts as false.
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsServerReachable = true;
                                    }
                                    else
                                    {
                                        status.IsServerReachable = false;
                                    }
                                }
                                // Matching uses Contains, so a key only has to appear somewhere in
                                // the line; a line holding the key text but no '=' would make
                                // Split('=')[1] throw.
                                if (line.Contains("ServerName"))
                                {
                                    string serverName = line.Split('=')[1];
                                    status.ServerName = serverName;
                                }
                                if (line.Contains("ServerProductName"))
                                {
                                    string prodName = line.Split('=')[1];
                                    status.ServerProductName = prodName;
                                }
                                if (line.Contains("ServerProductVersion"))
                                {
                                    string prodVers = line.Split('=')[1];
                                    status.ServerProductVers = prodVers;
                                }
                                if (line.Contains("ServerAddress"))
                                {
                                    string adress = line.Split('=')[1];
                                    status.ServerAddress = adress;
                                }
                                if (line.Contains("ServerUserName"))
                                {
                                    string userName = line.Split('=')[1];
                                    status.ServerUsername = userName;
                                }
                                if (line.Contains("ServerWSName"))
                                {
                                    string wsName = line.Split('=')[1];
                                    status.ServerWSName = wsName;
                                }
                                break;
                            }
                        case LimaLogfileMode.LizPoolState:
                            {
                                if (line.Contains("Summary"))
                                {
                                    status.LicPoolSummary = line.Split('=')[1];
                                }
                                if (line.Contains("LizPool_konsistent"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.LicPoolConsistent = true;
                                    }
                                    else
                                    {
                                        status.LicPoolConsistent = false;
                                    }
                                }
                                if (line.Contains("Lizenzpool_leer"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsLicPoolEmpty = true;
                                    }
                                    else
                                    {
                                        status.IsLicPoolEmpty = false;
                                    }
                                }

                                if (line.Contains("Lizenzen_aus_Rz_geladen"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.LicensesFromRZLoaded = true;
                                    }
                                    else
                                    {
                                        status.LicensesFromRZLoaded = false;
                                    }
                                }

                                // The second condition keeps the available-count line, whose key
                                // also ends in the same text, from overwriting the allowed count.
                                if (line.Contains("PC-Zaehler=") && !line.Contains("aktuell_verfuegbarer_PC-Zaehler"))
                                {
                                    string pcCount = line.Split('=')[1];
                                    // int.Parse throws on empty or non-numeric text; the exception
                                    // propagates to the caller's catch and the report groups are
                                    // not attached.
                                    status.AllowedLicenses = int.Parse(pcCount);
                                }

                                if (line.Contains("Master-SWM_ID"))
                                {
                                    string idTest = line.Split('=')[1];
                                    status.MasterSWMID = line.Split('=')[1];
                                }
                                break;
                            }
                        // Detail-section flags; these feed the "limaStats" group in
                        // getDatevLimaStatus.
                        case LimaLogfileMode.LizPoolStateDetail:
                            {
                                if (line.Contains("SWM_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsSWMOK = true;
                                    }
                                    else
                                    {
                                        status.IsSWMOK = false;
                                    }
                                }
                                if (line.Contains("Poolsicherung_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsPoolBackupOK = true;
                                    }
                                    else
                                    {
                                        status.IsPoolBackupOK = false;
                                    }
                                }
                                if (line.Contains("Lizenzen_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsLicenseOK = true;
                                    }
                                    else
                                    {
                                        status.IsLicenseOK = false;
                                    }
                                }
                                if (line.Contains("Ausleihfiles_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.AreLoanedFilesOK = true;
                                    }
                                    else
                                    {
                                        status.AreLoanedFilesOK = false;
                                    }
                                }
                                if (line.Contains("Verzeichnisse_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.AreDirectoriesOK = true;
                                    }
                                    else
                                    {
                                        status.AreDirectoriesOK = false;
                                    }
                                }
                                if (line.Contains("Fallverbrauch_OK"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.IsCaseConsumptionOK = true;
                                    }
                                    else
                                    {
                                        status.IsCaseConsumptionOK = false;
                                    }
                                }
                                if (line.Contains("Fehler_beim_Vererben_der_PaketLizenzen"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.InErrorBecauseOfheredityOfPacketFiles = true;
                                    }
                                    else
                                    {
                                        status.InErrorBecauseOfheredityOfPacketFiles = false;
                                    }
                                }
                                if (line.Contains("Abgerufene_Lizenzen_passen_nicht_zum_angesteckten_SWM"))
                                {
                                    if (line.Split('=')[1] == "Ja")
                                    {
                                        status.WrongLicenseForSelectedSWM = true;
                                    }
                                    else
                                    {
                                        status.WrongLicenseForSelectedSWM = false;
                                    }
                                }
                                // The trailing '=' restricts the match to the key itself rather
                                // than other lines merely mentioning it.
                                if (line.Contains("aktuell_verfuegbarer_PC-Zaehler="))
                                {
                                    string pcCount = line.Split('=')[1];
                                    status.FreeLicenses = int.Parse(pcCount);
                                }
                                break;
                            }
                        default:
                            {
                                break;
                            }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Runs the tool once and returns { exit code, report text }; either element stays null on
        /// failure, and the method itself never throws.
        /// </summary>
        private object[] getLogFileFromLimaStatusCLI(string path)
        {
            object[] returnValue = new object[2];

            bool isOK = true;
            // Fixed report location under the machine-wide application data folder, so every run
            // writes to and reads from the same file.
            string outputFile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3\\Datev");
            if (!System.IO.Directory.Exists(outputFile))
            {
                try
                {
                    // A failed create is ignored; the tool then cannot write the file and the
                    // existence check below reports it as missing.
                    System.IO.Directory.CreateDirectory(outputFile);
                }
                catch (Exception) { }
            }

            outputFile = outputFile + "\\LimaStatus.info";

            try
            {
                log4.Debug("Starting " + path);
                log4.Debug("complete args: " + "-d +i \"" + outputFile + "\"");

                // The tool is told to write its report to outputFile; the path is quoted because
                // the application data folder can contain spaces.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(path, "-d +i \"" + outputFile + "\"");
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // UseShellExecute must be false for CreateNoWindow to take effect.
                startInfo.UseShellExecute = false;

                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo = startInfo;
                process.Start();
                // Blocks without a timeout until the tool exits, so a hanging tool also blocks
                // this check.
                process.WaitForExit();
                returnValue[0] = process.ExitCode;
            }
            catch (Exception ex)
            {
                log4.Error("DatevLimaStatus, run process", ex);
            }

            try
            {
                // If the file is not there after exit, waits ten seconds once and gives up if it
                // still does not exist.
                if (!System.IO.File.Exists(outputFile))
                {
                    System.Threading.Thread.Sleep(10000);
                    if (!System.IO.File.Exists(outputFile))
                    {
                        log4.Debug("Datev LimaStatus.exe generated file does not exists..!");
                        isOK = false;
                    }
                }

                if (isOK)
                {
                    try
                    {
                        // ReadWrite sharing lets the read succeed even if another process still
                        // holds the file open for writing.
                        using (System.IO.FileStream fs = System.IO.File.Open(outputFile, System.IO.FileMode.Open,
                                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
                        {
                            returnValue[1] = sr.ReadToEnd();
                        }
                    }
                    catch
                    {
                        // Second and last attempt after ten seconds; if this also throws, the
                        // outer catch logs it and element 1 stays null.
                        System.Threading.Thread.Sleep(10000);
                        using (System.IO.FileStream fs = System.IO.File.Open(outputFile, System.IO.FileMode.Open,
                                                        System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                        using (System.IO.StreamReader sr = new System.IO.StreamReader(fs))
                        {
                            returnValue[1] = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("DatevLimaStatus, get file content", ex);
            }
            return returnValue;
        }
        #endregion

        /// <summary>
        /// True only when the registry lookup yields an existing executable; a manual path is not
        /// considered.
        /// </summary>
        public bool isInstalled()
        {
            bool success = false;
            // getDatevDataDir returns either an existing path or string.Empty, so this comparison
            // is enough.
            if (getDatevDataDir() != string.Empty)
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Reads a system directory from one of two registry keys, chosen by OS architecture,
        /// derives the executable path from it and returns that path only if the file exists,
        /// otherwise string.Empty.
        /// </summary>
        private string getDatevDataDir()
        {
            string reVal = string.Empty;
            // Fixed fallback location, used only when the registry has a value but the derived
            // path does not exist.
            string echtePath = @"C:\Program Files (x86)\DATEV\PROGRAMM\SWS\LiMaStatus.exe";
            Microsoft.Win32.RegistryKey key = null;
            try
            {

                // On 64-bit systems the 32-bit registry view under Wow6432Node is read; in both
                // branches the second key is tried only if the first is missing.
                if (QuaneVex.Utilities.OSTools.getArchitecture() == 64)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Datev\Directories");
                    log4.Debug("key = SOFTWARE\\Wow6432Node\\Datev\\Directories");

                    if (key == null)
                    {
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DATEVeG\ProtectedDirectories");
                        log4.Debug("key = SOFTWARE\\WOW6432Node\\DATEVeG\\ProtectedDirectories is null!");
                    }
                }
                else
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Datev\Directories");
                    log4.Debug("key = SOFTWARE\\Datev\\Directories (else)");
                    if (key == null)
                    {
                        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DATEVeG\ProtectedDirectories");
                        log4.Debug("key = SOFTWARE\\DATEVeG\\ProtectedDirectories (else)");
                    }
                }

                if (key != null)
                {
                    log4.Debug("!key is not null!");
                    // A missing "SystemDir" value gives the default "", which skips the path
                    // derivation below.
                    reVal = key.GetValue("SystemDir", "").ToString();
                    log4.Debug("!pathToLimaTool! " + reVal);
                    if (!string.IsNullOrEmpty(reVal))
                    {
                        // String.Replace is case-sensitive and replaces every occurrence:
                        // D:\App\SYSTEM becomes D:\App\PROGRAMM\sws\LimaStatus.exe, while a value
                        // with "System" in another case is left unchanged and then fails the
                        // existence check.
                        reVal = reVal.Replace("SYSTEM", @"PROGRAMM\sws\LimaStatus.exe");
                        if (!System.IO.File.Exists(reVal))
                        {
                            log4.Debug("Something found in reg, but file not existing! " + reVal);
                            
                            // The fallback replaces the derived path only if it exists; otherwise
                            // the non-existing derived path is kept and rejected at the end.
                            if(System.IO.File.Exists(echtePath))
                            {
                                log4.Debug("Found: " + reVal);
                                reVal = echtePath;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("DatevLimaStatus, pathtoDatevDir failure", ex);
            }
            finally
            {
                try
                {
                    if (key != null)
                    {
                        // Closed in finally so the registry handle is released on both the normal
                        // and the exception path.
                        key.Close();
                        key = null;
                    }
                }
                catch (Exception) { }

            }
            
            // Final gate: File.Exists returns false for an empty or missing path, so callers only
            // ever receive an existing file or string.Empty.
            if (System.IO.File.Exists(reVal))
            {
                return reVal;
            }

            return string.Empty; 
        }
    }

}
