/*
 * Runs a file-count check on one directory and records the outcome on the Result passed in. The
 * path always gets a trailing backslash. For a UNC path with username, password and domain all
 * given, it first connects through NetworkShareAccesser and maps the connection's last error to
 * result values. Each later stage runs only while result.State is still ok: first the existence
 * check, then the count from DirectorySize.GetDirectorySize compared against maxFiles. Message
 * lines collect in a StringBuilder and are written to result.Message once, at the end.
 */
using System;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agents.Helpers.NetworkInfo;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.DirectoryFilesCountAgent
{
    public class DirectoryCountFuncs
    {
        /// <summary>
        /// The logger is keyed on the agent type, so entries from these functions appear under the
        /// agent's logger name.
        /// </summary>
        private static readonly ILog log4 = log4net.LogManager.GetLogger(typeof(DirectoryFilesCountAgent));
        //received from msdn: https://msdn.microsoft.com/en-us/library/aa378740(VS.85).aspx
        const int SESSION_CREDENTIAL_CONFLICT = 1219;
        const int BAD_USERNAME_OR_PASSWORD = 1326;
        const int BAD_NETPATH = 53;
        private NetworkShareAccesser netAccDir;

        public Result getDirectoryCountInfo(string dirPath, bool recursive, bool ignoreMissingDirectory, int maxFiles, string username, string password,
                                            string domain, Result result)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine("Directory Files Count Overview");
            message.AppendLine("----------------------------------------------------------------");
            bool dirExistance = true;

            try
            {
                result.MeasurementValues = new DataTypes.Agents.MeasurementValues(maxFiles, DataTypes.Enums.MeasurementUnit.Count);

                // The trailing backslash makes Path.GetDirectoryName return the directory itself
                // later: "C:\data" becomes "C:\data\", whose directory name is "C:\data".
                if (!dirPath.EndsWith("\\"))
                {
                    dirPath = dirPath + "\\";
                }
                //if we have an unc path lets try to connect to it (we have to check this before the directory dirPath check, because a unc path without this check will lead always to an error)
                if (NetworkShareAccesser.isUNCPath(dirPath))
                {
                    try
                    {
                        // A connection is tried only when all three credentials are non-empty;
                        // otherwise a UNC path goes straight to the plain existence check below.
                        if (!(username == string.Empty) && !(password == string.Empty) && !(domain == string.Empty))
                        {
                            string pc = NetworkShareAccesser.getComputerFromUNCPath(dirPath);
                            netAccDir = NetworkShareAccesser.Access(pc, domain, username, password);
                            //check direcotry existance
                            if (!System.IO.Directory.Exists(dirPath))
                            {
                                // LastError is read only when the directory is still not visible
                                // after connecting.
                                int lastError = netAccDir.LastError;

                                switch (lastError)
                                {
                                    case SESSION_CREDENTIAL_CONFLICT:
                                    case 85:
                                        break;
                                    case 5: //Error code 5: Access denied
                                    case 1216:
                                    case BAD_USERNAME_OR_PASSWORD: //Bad username or password
                                        message.AppendLine("--ERROR: The given username password combination was not correct or the user has not the rights to access the given path!");
                                        result.addValue("uncPassErr", new ResultValue(ResultState.crit));
                                        result.State = ResultState.crit;
                                        //no reason to test the dir existance if we even do not have the access to it
                                        break;
                                    case 67:
                                    case 1200:
                                    case 1203:
                                        dirExistance = false;
                                        if (ignoreMissingDirectory)
                                        {
                                            message.AppendLine("--DEBUG: The given unc path seems not to be valid. Could not access path");
                                            result.addValue("badPath", new ResultValue(ResultState.debug));
                                        }
                                        else
                                        {
                                            message.AppendLine("--ERROR: The given unc path seems not to be valid. Could not access path");
                                            result.addValue("badPath", new ResultValue(ResultState.crit));
                                            result.State = ResultState.crit;
                                        }
                                        break;
                                    default:
                                        message.AppendLine("--ERROR: Unknown error occured while trying to connect to unc path. Last error was: " + lastError.ToString() + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                        ResultValue unknownError = new ResultValue(ResultState.crit);
                                        unknownError.addValue("errCode", lastError);
                                        result.addValue("uncUnknownErr", unknownError);
                                        result.State = ResultState.crit;
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Connection exceptions are only logged and leave the state unchanged, so
                        // the existence check below still runs.
                        log4.Debug("UNC Exception dir: " + ex.ToString());
                    }
                }
                // Skipped when a UNC credential or path error has already set the state to crit.
                if (result.State == ResultState.ok)
                {
                    //check if directory exists
                    try
                    {
                        if (!System.IO.Directory.Exists(dirPath))
                        {
                            dirExistance = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing existence check is treated the same as a missing directory.
                        log4.Error("DirectorySize, check dir for existance", e);
                        dirExistance = false;
                    }
                    //if the directory does not exists or access to the directory is prohibted: Stop checking
                    if (dirExistance == false)
                    {
                        if (ignoreMissingDirectory)
                        {
                            message.AppendLine("--DEBUG: Directory could not be found!");
                            result.addValue("noDir", new ResultValue(ResultState.debug));
                        }
                        else
                        {
                            result.State = ResultState.crit;
                            message.AppendLine("--ERROR: Directory could not be found!");
                            result.addValue("noDir", new ResultValue(ResultState.crit));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception outside the inner handlers, for example on a null dirPath, marks
                // the whole check crit before counting.
                log4.Error("DirectoryCount, init check", e);
                result.State = ResultState.crit;
                message.AppendLine("--An unknown error occured during the initialisation of our directory file count check!");
                result.addValue("unknownInitErr", new ResultValue(ResultState.crit));
            }

            // Counting needs both an ok state and a directory that was found to exist.
            if (result.State == ResultState.ok && dirExistance)
            {
                try
                {
                    // Computes the dirsize and recurs into sub folders if recursive is not defined
                    System.IO.SearchOption opt = System.IO.SearchOption.AllDirectories;
                    // recursive false limits the count to files directly in the directory.
                    // Otherwise subfolders are walked, reparse-point folders are skipped, and
                    // folders that deny access add zero.
                    if (!recursive)
                    {
                        opt = System.IO.SearchOption.TopDirectoryOnly;
                    }
                    // Despite the method's name, the value returned is a number of files, not
                    // bytes.
                    long fileCount = DirectorySize.GetDirectorySize(new System.IO.DirectoryInfo(dirPath), opt);
                    
                    result.MeasurementValues.setValue("File count", fileCount);

                    //hack time! because the check will only check the drive on which the service is running a dedicated result value will be generated fo the wanted directory with a separate result state
                    ResultValue dirInfoResult = null;

                    // The limit is inclusive: with maxFiles 100, a count of 100 is ok and 101 is
                    // crit.
                    if (fileCount > maxFiles)
                    {
                        dirInfoResult = new ResultValue(ResultState.crit);
                        message.AppendLine("--ERROR: File count in directory " + System.IO.Path.GetDirectoryName(dirPath) + " is " + fileCount + " but defined max value is " + maxFiles);
                        result.State = ResultState.crit;
                    }
                    else
                    {
                        dirInfoResult = new ResultValue(ResultState.ok);
                        message.AppendLine("--OK: File count in directory " + System.IO.Path.GetDirectoryName(dirPath) + " is " + fileCount + " and defined max value is " + maxFiles);
                    }

                    // GetDirectoryName returns null for a root such as "C:\", so the normalized
                    // path itself is used then.
                    string dirPathForResult = System.IO.Path.GetDirectoryName(dirPath) ?? dirPath;
                    //--> here the workaround comes in
                    //beacause the output length for the result package is limited to 64 a > 64 dir path output will not be parsed correctly (webinterface could not map the result to a related quanevex check)
                    //due to this we have to reduce the output to a length of <= 64. 
                    string tmp = dirPathForResult;
                    // Paths longer than 57 characters become exactly 57: the first 15 characters,
                    // the 7-character marker, and the last 35. An 80-character path keeps
                    // characters 0 to 14 and 45 to 79.
                    if(tmp.Length > 57)
                    {
                        string start = tmp.Substring(0, 15);
                        string end = tmp.Substring(tmp.Length - 35, 35);
                        dirPathForResult = start + "[. . .]" + end;
                    }

                    dirInfoResult.addValue("dir", dirPathForResult);
                    dirInfoResult.addValue("fileCnt", fileCount);
                    // "dirInfo" carries its own state, the shortened path and the count, apart
                    // from the overall result state.
                    result.addValue("dirInfo", dirInfoResult);
                }
                catch (Exception e)
                {
                    log4.Error("DirectoryCount, exec check", e);
                    result.State = ResultState.crit;
                    message.AppendLine("--An unknown error occured during the execution of our directory file count check!");
                    result.addValue("unknownErr", new ResultValue(ResultState.crit));
                }
            }

            // The message is written on every path, including after errors, so it always holds the
            // header and any lines added.
            result.Message = message.ToString();

            return result;
        }
    }
}
