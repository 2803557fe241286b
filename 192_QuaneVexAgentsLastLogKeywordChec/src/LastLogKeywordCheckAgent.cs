/*
 * Checks a text log for keywords and reports, through the agent's success and failure events,
 * whether the most recent line that matched any keyword was a bad or a good one. action validates
 * the parameters and fills the fields filepath, fileEncoding, keywordPositive and keywordNegative,
 * and only then calls checkFileForKeyword, which reads those fields, so they must be set before
 * the scan runs. checkFileForKeyword reads the whole file with shared read-write access, then
 * walks it line by line and returns a LogResult holding the last matching line and whether it
 * counted as an error. Failures are logged and turned into failed events.
 */
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;

using log4net;
using System.IO;
using QuaneVex.Agent;
using System.Text;

namespace QuaneVex.Agents.LastLogKeywordCheckAgent
{

    [Agent("LastLogKeywordCheckAgent", "FDF6C37B-AA99-4c0e-AC50-EF390174549E", true,
        Author = "John Doe",
        Version = "1.0",
        CreateDate = "25.07.2011",
        Category = "Operating System")]
    public class LastLogKeywordCheckAgent : GenericAgent
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(LastLogKeywordCheckAgent));

        /// <summary>
        /// Outcome of one scan: lastLine is the last line that contained any keyword, or empty if
        /// none did, and lastLineError tells whether that line's final verdict came from a negative
        /// keyword.
        /// </summary>
        private struct LogResult {
            public string lastLine;
            public bool lastLineError;
        }

        // Pfad zur zu prüfenden Datei
        private string filepath;
        // Liste der "guten" Zeilen, die nicht zum Fehlerzustand führen
        private string[] keywordPositive;
        // Liste der "schlechten" Zeilen, die zum Fehlerzustand führen
        private string[] keywordNegative;

        /// <summary>
        /// Encoding name set in action; checkFileForKeyword maps it case-sensitively to a .NET
        /// Encoding, and any name it does not know falls back to Encoding.Default.
        /// </summary>
        private string fileEncoding;

        public override void action()
        {
            // When any of the three required parameters is empty, the agent returns without firing
            // any event at all.
            if (no_arguments())
            {
                return;
            }

            // Dateipfad extrahieren
            if (!File.Exists(Parameter["filepath"]))
            {
                // A missing file is reported with the Fail code, before the encoding or keyword
                // parameters are read.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteCodes.Fail), Guid, "File doesn't exist"));
                return;
            }
            filepath = Parameter["filepath"];

            try
            {

                if (isParameterEmpty("Encoding"))
                {
                    // An empty Encoding parameter selects the "default" case in
                    // checkFileForKeyword, which uses the system default code page.
                    fileEncoding = "default";
                }
                else
                {
                    fileEncoding = Parameter["Encoding"];
                }

                // Opens and at once closes the file as a readability probe; a lock or permission
                // error here lands in the catch below and is reported as failing to read
                // parameters.
                FileStream testFileReader = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                testFileReader.Close();

                // Liste aufgeteilter Strings aus einem String extrahieren
                if (!Parameter["keywordAllow"].ToString().Contains(","))
                {
                    if (!Parameter["keywordAllow"].ToString().Equals(string.Empty))
                    {
                        keywordPositive = new string[1];
                        keywordPositive[0] = Parameter["keywordAllow"].ToString();
                    }
                }
                else
                {
                    // Split works on bare commas without trimming, so "ok, done" yields the
                    // keywords "ok" and " done" with its leading space.
                    keywordPositive = Parameter["keywordAllow"].ToString().Split(',');
                }
                if (!Parameter["keywordIgnore"].ToString().Contains(","))
                {
                    if (!Parameter["keywordIgnore"].ToString().Equals(string.Empty))
                    {
                        keywordNegative = new string[1];
                        keywordNegative[0] = Parameter["keywordIgnore"].ToString();
                    }
                }
                else
                {
                    keywordNegative = Parameter["keywordIgnore"].ToString().Split(',');
                }
            }
            catch (Exception ex)
            {
                log4.Error("LastLogKeywordCheck", ex);
                // Parameter and probe failures use the Error code, unlike the missing-file case
                // above, which uses Fail.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteCodes.Error), Guid, "Failed to read parameters"));
                return;
            }

            LogResult logResult = new LogResult();

            try
            {
                logResult = checkFileForKeyword(filepath);

            }
            catch (Exception ex)
            {
                log4.Error("LastLogKeywordCheck execute method", ex);
                // ex.Message is the wrapper text from checkFileForKeyword, either "Failed to
                // access log file" or "Failed to read log file"; the inner cause reaches only the
                // log.
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(ExecuteCodes.Error), Guid, ex.Message));

                return;
            }

            // A last matching line that hit a negative keyword is reported through the failed
            // event, with that line in the message.
            if (logResult.lastLineError == true)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCodes.Ok, Guid, "Error: " + logResult.lastLine));
                return;
            }

            // An empty lastLine means no line held any keyword, and the run still counts as a
            // success.
            if (logResult.lastLine.Equals(string.Empty))
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCodes.Ok, Guid, "No relevant changes (no bad or good keyword found"));
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCodes.Ok, Guid, "Success:" + logResult.lastLine));
            }
        }

        private LogResult checkFileForKeyword(string filepath)
        {
            // lastLine ist die neuste in Frage kommende Zeile mit ihrem Wert

            LogResult logResult = new LogResult();
            logResult.lastLine = string.Empty;
            logResult.lastLineError = false;

            StreamReader sr = null;
            FileStream logFileStream = null;

            string fileContent = string.Empty;
            string fileLine = string.Empty;
            bool returnError = false;
            string logReturnString = string.Empty;


            //Filestream is needed instead of sr.ReadToEnd, which doesn't delete the file content ever and also not while wrinting, so the file is freezed

            // http://social.msdn.microsoft.com/forums/en-US/clr/thread/6f5239e0-ec64-43fc-b643-23dba9d62e4b/
            //http://msdn.microsoft.com/de-de/library/system.io.streamreader.detectencodingfrombytordermarks.aspx

            try
            {
                // FileShare.ReadWrite lets the scan open a log that another process still holds
                // open for writing.
                logFileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Accepted names are utf7, utf8, utf32, uni (UTF-16 little endian), bigendian
                // (UTF-16 big endian), ascii and default.
                switch (fileEncoding)
                {
                    case "utf7":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.UTF7);
                        break;
                    case "utf8":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.UTF8);
                        break;
                    case "utf32":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.UTF32);
                        break;
                    case "uni":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.Unicode);
                        break;
                    case "bigendian":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.BigEndianUnicode);
                        break;
                    case "ascii":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.ASCII);
                        break;
                    case "default":
                        sr = new StreamReader(logFileStream, System.Text.Encoding.Default);
                        break;
                    default:
                        sr = new StreamReader(logFileStream, System.Text.Encoding.Default);
                        break;
                }

                // The whole file is loaded into memory at once, and the finally block closes both
                // handles before any line is parsed.
                fileContent = sr.ReadToEnd();
            }
            catch (Exception e)
            {
                log4.Error("LastLogKeywordCheck encoding choose", e);
                throw new Exception("Failed to access log file", e);
            }
            finally
            {
                try
                {
                    // Errors raised while closing are ignored, so they cannot replace an exception
                    // already thrown from the try block.
                    sr.Close();
                    logFileStream.Close();
                }
                catch (Exception)
                {

                }
            }

            try
            {
                StringReader sreader = new StringReader(fileContent);

                // Each line is tested against the negative keywords first and then the positive
                // ones, so a line holding both counts as good; since every matching line
                // overwrites the result, only the last matching line in the file decides. Example:
                // with allow "started" and ignore "failed", the lines "job started", "job failed",
                // "noise" end with returnError true and logReturnString "job failed".
                while ((fileLine = sreader.ReadLine()) != null)
                {

                    foreach (string keyword in keywordNegative)
                    {
                        if (fileLine.Contains(keyword))
                        {
                            returnError = true;
                            logReturnString = fileLine;

                        }
                    }

                    foreach (string keyword in keywordPositive)
                    {
                        if (fileLine.Contains(keyword))
                        {
                            returnError = false;
                            logReturnString = fileLine;

                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("LastLogKeywordCheck read information", e);
                throw new Exception("Failed to read log file", e);
            }

            // If no line matched, these keep their start values, false and the empty string.
            logResult.lastLineError = returnError;
            logResult.lastLine = logReturnString;
            return logResult;
        }

        public bool no_arguments()
        {
            // Any one of the three empty parameters is enough to stop the run in action.
            if(isParameterEmpty("filepath") || isParameterEmpty("keywordAllow") || isParameterEmpty("keywordIgnore"))
            {
                 return true;
            }
            else
            {
                return false;
            }
        }

        public override string getList( string information ) {
            throw new NotImplementedException();
        }

        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations() {
            throw new NotImplementedException();
        }


    }
}
