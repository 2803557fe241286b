/*
 * Performs the file existence check for the agent and records its outcome on a Result supplied by
 * the caller. getFileInfo first seeds the measurement value. For UNC paths with a full set of
 * credentials, it opens a network session and maps the accessor's last error to error values on
 * the result. Only while the state is still OK does it pick wildcardFileExists or fileExists,
 * depending on whether the path contains * or ?. Both helpers append to the shared buffer
 * oldMessage, which getFileInfo replaces at the start and copies into result.Message at the end,
 * so the helpers rely on being called from within it.
 */
using log4net;
using System;
using System.Linq;
using System.Text;
using System.IO;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;


namespace QuaneVex.Agents.FileAgent
{
    public class FileFuncs
    {
        /// <summary>
        /// Logs under the FileAgent type, so messages from both classes share one logger name.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(FileAgent));

        /// <summary>
        /// Error codes compared with the network accessor's LastError after the directory check
        /// fails.
        /// </summary>
        private const int SESSION_CREDENTIAL_CONFLICT = 1219;
        private const int BAD_USERNAME_OR_PASSWORD = 1326;
        private const int BAD_NETPATH = 53;

        /// <summary>
        /// Collects the readable report for one call; replaced at the start of getFileInfo and read
        /// into result.Message at its end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();

        /// <summary>
        /// Holds the network session opened for the most recent UNC check; it stays on the instance
        /// after getFileInfo returns.
        /// </summary>
        private  Helpers.NetworkInfo.NetworkShareAccesser netAccDir;

        /// <summary>
        /// Returns the same Result it was given, after changing it. The setup phase and the check
        /// phase are caught separately, so each sets ERROR with its own value key: unknownInitErr
        /// for setup and unknownErr for the check.
        /// </summary>
        public Result getFileInfo(string path, bool shouldExist, string username, string password, string domain, Result result)
        {
            this.oldMessage = new StringBuilder();
            this.oldMessage.AppendLine("File Overview");
            this.oldMessage.AppendLine("----------------------------");

            try
            {
                if (shouldExist)
                {
                    // Starts at the failing value (0 if the file should exist, 1 if it should be
                    // absent). The existence check later overwrites it with the actual outcome
                    // as 0 or 1.
                    result.MeasurementValues = new MeasurementValues(0, MeasurementUnit.NONE);
                }
                else
                {
                    result.MeasurementValues = new MeasurementValues(1, MeasurementUnit.NONE);
                }

                // Local paths go straight to the existence check. UNC paths are only authenticated
                // when username, password and domain are all given; otherwise the check runs with
                // the process's own access rights.
                if (Helpers.NetworkInfo.NetworkShareAccesser.isUNCPath(path))
                {
                    try
                    {
                        if (username != string.Empty && password != string.Empty && domain != string.Empty)
                        {
                            // The session is opened for the computer parsed from the path, not for
                            // the file itself.
                            string computerName = Helpers.NetworkInfo.NetworkShareAccesser.getComputerFromUNCPath(path);

                            this.netAccDir = Helpers.NetworkInfo.NetworkShareAccesser.Access(computerName, domain, username, password);

                            // The connection error is only inspected when the file's parent
                            // directory is still unreachable after Access; if the directory
                            // exists, any LastError is ignored.
                            if (!Directory.Exists(Path.GetDirectoryName(path)))
                            {
                                int lerr = this.netAccDir.LastError;

                                // A LastError of SESSION_CREDENTIAL_CONFLICT or 85 is not treated
                                // as a failure, so the state stays unchanged and the existence
                                // check still runs.
                                if (lerr != SESSION_CREDENTIAL_CONFLICT && lerr != 85)
                                {
                                    // Codes are grouped into credential failures (uncPassErr) and
                                    // bad paths (badPath). Any other code is reported under
                                    // uncUnkownErr, with the raw number attached as errCode.
                                    switch (lerr)
                                    {
                                        case 5:
                                        case 1216:
                                        case BAD_USERNAME_OR_PASSWORD:

                                            this.oldMessage.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                            result.addValue("uncPassErr", new ResultValue(Result.ERROR));
                                            break;
                                        case 67:
                                        case 1200:
                                        case 1203:

                                            this.oldMessage.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                            result.addValue("badPath", new ResultValue(Result.ERROR));
                                            break;
                                        default:
                                            this.oldMessage.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + lerr + "!. " +
                                                           "Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");

                                            ResultValue unknownErr = new ResultValue(Result.ERROR);
                                            unknownErr.addValue("errCode", lerr);
                                            result.addValue("uncUnkownErr", unknownErr);
                                            break;
                                    }

                                    // Setting ERROR here makes the state test below skip the
                                    // existence check, so the measurement keeps its seeded failing
                                    // value.
                                    result.State = Result.ERROR;
                                }
                            }
                        }
                    }
                    catch (Exception exUNC)
                    {
                        // Failures while connecting are only logged at debug level and leave the
                        // state untouched, so the existence check still runs afterwards.
                        log4.Debug("UNC Exception dir: " + exUNC.ToString());

                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("File Info,init", ex);
                result.State = Result.ERROR;
                this.oldMessage.AppendLine("--An unknown error occured during the initialisation of our file existance check!");
                result.addValue("unknownInitErr", new ResultValue(Result.ERROR));
            }

            // Any ERROR set earlier leaves the result with only the error lines and values, and
            // without the fileInfo value.
            if (result.State == Result.OK)
            {
                try
                {
                    // Either character anywhere in the path selects the pattern search.
                    if (path.Contains("*") || path.Contains("?"))
                    {
                        result = this.wildcardFileExists(path, shouldExist, result);
                    }
                    else
                    {
                        result = this.fileExists(path, shouldExist, result);
                    }
                }
                catch (Exception exFile)
                {
                    log4.Error("File Info,exec", exFile);
                    result.State = Result.ERROR;
                    this.oldMessage.AppendLine("--An unknown error occured during the execution of our file existance check!");
                    result.addValue("unknownErr", new ResultValue(Result.ERROR));
                }
            }

            // Reached on every path, including the error paths, so the message always begins with
            // the two header lines.
            result.Message = this.oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Check if a file exists or not
        /// </summary>
        /// <param name="file">File path</param>
        /// <param name="shouldExist">True, if the file should exist or False if the file should not exist</param>
        /// <param name="result">The result object, which should be initialised</param>
        /// <returns>Returns a result object which contents all information about the file</returns>
        private Result fileExists(string file, bool shouldExist, Result result)
        {
            ResultValue resVal = null;

            // File.Exists returns false for a directory or an inaccessible path, so either case
            // counts as a missing file.
            if (File.Exists(file))
            {
                if (shouldExist)
                {
                    oldMessage.AppendLine("--OK: File exists");
                    resVal = new ResultValue(Result.OK);
                }
                else
                {
                    oldMessage.AppendLine("--Error: File exists, but shouldn't!");
                    resVal = new ResultValue(Result.ERROR);
                    result.State = Result.ERROR;
                }

                resVal.addValue("exists", 1);
                result.MeasurementValues.setValue("File", 1);
            }
            else
            {
                result.MeasurementValues.setValue("File", 0);

                if (shouldExist)
                {
                    oldMessage.AppendLine("--Error: File doesn't exist, but it should!");
                    result.State = Result.ERROR;
                    resVal = new ResultValue(Result.ERROR);
                }
                else
                {
                    oldMessage.AppendLine("--OK: File doesn't exist!");
                    resVal = new ResultValue(Result.OK);
                }
                // The value key differs by outcome: exists when the file is found and notExist
                // when it is missing, each holding 1.
                resVal.addValue("notExist", 1);
            }

            if (resVal != null)
            {
                result.addValue("fileInfo", resVal);
            }
            
            return result;
        }

        /// <summary>
        /// Check if a file (with wildcards) exists
        /// </summary>
        /// <param name="wildcardFile">Wildcard file</param>
        /// <param name="shouldExist">True, if the file should exist or False if the file should not exist</param>
        /// <returns>Returns a result object which contents all information about the file</returns>
        private Result wildcardFileExists(string wildcardFile, bool shouldExist, Result result)
        {
            // Splits at the last separator and uses only the file-name part as the search pattern.
            // For example, C:\logs\app*.log searches C:\logs for app*.log.
            string path = Path.GetDirectoryName(wildcardFile);
            string file = Path.GetFileName(wildcardFile);
            // Searches only that directory, not subdirectories. A missing directory throws, and
            // getFileInfo reports that as unknownErr.
            string[] foundFiles = Directory.GetFiles(path, file);
            ResultValue resVal = null;
            

            // Any match counts as existing. For example, three matches give File = 1 and times =
            // 3.
            if (foundFiles.Length != 0)
            {
                result.MeasurementValues.setValue("File", 1);

                if (shouldExist)
                {
                    oldMessage.AppendLine("--OK: File exists (" + foundFiles.Length + ") times)");
                    resVal = new ResultValue(Result.OK);
                }
                else
                {
                    oldMessage.AppendLine("--Error: File exists, but shouldn't! (" + foundFiles.Length + ") times)");
                    result.State = Result.ERROR;
                    resVal = new ResultValue(Result.ERROR);
                }

                resVal.addValue("times", foundFiles.Length);
            }
            else
            {
                result.MeasurementValues.setValue("File", 0);

                if (shouldExist)
                {
                    oldMessage.AppendLine("--Error: File doesn't exist, but it should!");
                    result.State = Result.ERROR;
                    resVal = new ResultValue(Result.ERROR);
                }
                else
                {
                    oldMessage.AppendLine("--OK: File doesn't exist!");
                    resVal = new ResultValue(Result.OK);
                }
                resVal.addValue("notExist", 1);
            }

            if (resVal != null)
            {
                result.addValue("fileInfo", resVal);
            }
            
            return result;
        }


       
    }



}
