/*
 * Detects whether a file's content differs from what the previous call on the same instance read.
 * getFileChangeFuncs optionally logs in to a UNC share, opens the file for reading and reads it
 * with readFile, then compares the text with fileContent from the last read. The first read, or
 * any read while the stored content is empty, only reports "Monitoring started". Later calls add
 * an OK or Error "fileChanged" value and a measurement of 1 (unchanged) or 0 (changed). Messages
 * collect in oldMessage, which is cleared at the start of each call and becomes result.Message, so
 * calls share state and depend on their order.
 */
using System;
using System.Linq;
using System.Text;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.Agent.Common.UNCAccess;
using System.IO;

namespace QuaneVex.Agents.FileChangeAgent
{
    public class FileChangeFuncs
    {
        /// <summary>
        /// Baseline text, empty until a read succeeds; reading an empty file keeps it empty, so the
        /// next call again reports "Monitoring started".
        /// </summary>
        private StringBuilder fileContent = new StringBuilder();
        StringBuilder oldMessage = new StringBuilder();

        UNCAccess uncAccess;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(FileChangeAgent));

        /// <summary>
        /// These Win32 error codes are compared with UNCAccess.LastError after a failed login.
        /// </summary>
        private const int SESSION_CREDENTIAL_CONFLICT = 1219;
        private const int BAD_USERNAME_OR_PASSWORD = 1326;
        private const int BAD_NETPATH = 53;

        public Result getFileChangeFuncs(string filePath,
            string username, string password, string domain, Result result)
        {
            MeasurementValues measurement = new MeasurementValues(1, MeasurementUnit.null_Type);
            oldMessage.Clear();

            // For UNC paths the existence check follows the login, so a share
            // that needs credentials is not reported as nonexistent.
            if (UNCAccess.isUNCPath(filePath) || File.Exists(filePath))
            {
                FileStream fileStream = null;
                try
                {
                    if (UNCAccess.isUNCPath(filePath))
                    {
                        try
                        {
                            uncAccess = new UNCAccess();
                            // The login targets the directory that contains the file, not the file
                            // itself.
                            if (!uncAccess.login(Path.GetDirectoryName(filePath),
                                username, domain, password))
                            {
                                // A failed login is reported only when all three credentials are
                                // non-empty and the error is not a session credential conflict.
                                // For example, a failure with an empty domain leaves the state
                                // unchanged, and the existence check below decides.
                                if (username != string.Empty && password != string.Empty && domain != string.Empty
                                    && uncAccess.LastError != SESSION_CREDENTIAL_CONFLICT)
                                {
                                    switch (uncAccess.LastError)
                                    {
                                        case BAD_NETPATH:
                                            oldMessage.AppendLine("The given unc path seems not to be valid. Could not access path");
                                            result.addValue("uncPathErr", new ResultValue(ResultState.Error)); ;
                                            break;

                                        case BAD_USERNAME_OR_PASSWORD:
                                            oldMessage.AppendLine("The given username password combination was not correct!");
                                            result.addValue("credErr", new ResultValue(ResultState.Error));
                                            break;

                                        default:
                                            oldMessage.AppendLine("Unknown error occured while trying to connect to unc path. Last error was: " + uncAccess.LastError.ToString() + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                            ResultValue rs = new ResultValue(ResultState.Error);
                                            rs.addValue("lastError", uncAccess.LastError);
                                            result.addValue("unknownUNCErr", rs);
                                            break;
                                    }
                                    // With the state set to Error, the existence check and the
                                    // comparison are skipped, but the file is still opened below;
                                    // if that open throws, the outer catch also adds "unknownErr".
                                    result.State = ResultState.Error;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the login are only logged, and the state stays as it
                            // was.
                            log4.Debug("UNC Exception: " + e.ToString());
                            log4.Debug("Last Error was: " + uncAccess.LastError);
                        }
                    }

                    // After the login a share path is checked for the file as a local path is above.
                    if (result.State != ResultState.Error && !File.Exists(filePath))
                    {
                        oldMessage.AppendLine("File don't exist");
                        result.State = ResultState.Error;
                        result.Message = oldMessage.ToString();
                        return result;
                    }

                    // FileShare.ReadWrite allows the read while another process has the file open
                    // for writing; the using block closes the stream on every path.
                    using (fileStream = File.Open(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                    {
                        if (result.State != ResultState.Error)
                        {
                            StringBuilder stringbuilder = readFile(fileStream);
                            ResultValue fileChanged = null;
                            try
                            {
                                if (fileContent.Length > 0)
                                {
                                    // A culture-sensitive CompareTo result of 0 counts as
                                    // unchanged.
                                    if (fileContent.ToString().CompareTo(stringbuilder.ToString()) == 0)
                                    {
                                        measurement.setValue("File changed", 1);

                                        fileChanged = new ResultValue(ResultState.OK);

                                        fileChanged.addValue("fileChangedStr", "Not changed");
                                        oldMessage.AppendLine("The File has not changed");
                                    }
                                    else
                                    {
                                        fileChanged = new ResultValue(ResultState.Error);

                                        fileChanged.addValue("fileChangedStr", "Changed");
                                        measurement.setValue("File changed", 0);
                                        oldMessage.AppendLine("The File has changed");
                                        // A detected change marks the whole result as Error, not
                                        // just the "fileChanged" value.
                                        result.State = ResultState.Error;
                                    }
                                    result.addValue("fileChanged", fileChanged);
                                    result.MeasurementValues = measurement;
                                }
                                else
                                {
                                    oldMessage.AppendLine("Monitoring started");
                                }
                            }
                            catch (Exception e)
                            {
                                log4.Debug("Agent Error", e);
                                oldMessage.AppendLine("Failure reading given file");
                                result.State = ResultState.Error;
                                result.addValue("unknownErr", new ResultValue(ResultState.Error));
                            }

                            // The new text always becomes the baseline, so a change is reported
                            // once. With contents A, B, B the calls report "Monitoring started",
                            // then "changed", then "not changed".
                            fileContent = stringbuilder;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures from the existence check, the open or readFile, which
                    // rethrows after logging.
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    log4.Debug("File Change Funcs openRead file", e);
                    oldMessage.AppendLine("Failure while opening given file");
                    result.State = ResultState.Error;
                }
            }
            else
            {
                // Only a local path that does not exist reaches here; UNC paths are checked after
                // the login.
                oldMessage.AppendLine("File don't exist");
                result.State = ResultState.Error;
            }

            result.Message = oldMessage.ToString();

            return result;
        }

        /// <summary>
        /// Reads 8192-byte chunks until Read returns 0 and decodes each chunk as ASCII. Since ASCII
        /// is single-byte, chunk boundaries cannot split a character, but bytes above 127 decode to
        /// '?', so changes confined to such bytes are not seen.
        /// </summary>
        private StringBuilder readFile(FileStream fileStream)
        {
            StringBuilder stringbuilder = new StringBuilder();
            string text = null;
            int bytesRead = 0;
            byte[] buffer = new byte[8192];
            do
            {
                try
                {
                    bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                    if (bytesRead != 0)
                    {
                        text = System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
                        stringbuilder.Append(text);
                    }
                }
                catch (Exception e)
                {
                    log4.Error("FileChange Func error in reading File", e);
                    // Logs here, then passes the exception to the caller's outer catch.
                    throw e;
                }
            }
            while (bytesRead > 0);

            return stringbuilder;
        }
    }
}
