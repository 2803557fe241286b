/*
 * Checks whether a text file, local or on a UNC share, contains a given keyword, and reports the
 * outcome as an agent success or failure event. The agent's action reads its parameters, returns
 * early when the path or keyword is missing, and hands the work to LogfileFuncs. That helper
 * optionally logs on to the share, opens the file for shared reading, decodes it with the chosen
 * encoding and searches the whole text. Every outcome, including exceptions, ends up in one
 * AgentResult whose IsError flag and message text decide which event fires.
 */
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.UNCAccess;


namespace QuaneVex.Agents.LogfileAgent
{
    [Agent("LogfileAgent", "41329D6E-7551-4c7a-9A8C-08E0262EAF18", false, Author = "Alex Example", Version = "1.0", CreateDate = "07.04.2009", Category = "Operating System")]
    public class LogfileAgent : GenericAgent
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LogfileAgent));
        /// <summary>
        /// One helper instance per agent; it keeps the UNC connection object from its most recent
        /// call in a field.
        /// </summary>
        private LogfileFuncs funcs = new LogfileFuncs();

        public LogfileAgent()
        {

        }

        /// <summary>
        /// Each run fires exactly one execute event, success or failure, unless a required
        /// parameter is missing.
        /// </summary>
        public override void action()
        {
            // A missing filepath or keyword ends the run silently, with neither event fired.
            if (no_arguments())
                return;
            // Created before the try so the catch block can still report on it if reading
            // parameters throws.
            AgentResult result = new AgentResult();
            try
            {
                String path = Parameter["filepath"];
                String keyword = Parameter["keyword"];

                // An absent Encoding parameter leaves "default", which matches no case in the
                // helper's switch and so selects Encoding.Default.
                String enc = "default";
                if (isParameterEmpty("Encoding"))
                    enc = "default";
                else
                    enc = Parameter["Encoding"];

                String username = String.Empty;
                String password = String.Empty;
                String domain = String.Empty;

                // Credentials that are not supplied stay empty strings, and the helper then treats
                // a failed UNC login as non-fatal.
                if (!isParameterEmpty("username"))
                    username = Parameter["username"];
                if (!isParameterEmpty("password"))
                    password = Parameter["password"];
                if (!isParameterEmpty("domain"))
                    domain = Parameter["domain"];

                // Replaces the placeholder result entirely, so only messages produced by the
                // helper are reported.
                result = funcs.getLogfileResult(path, enc, keyword ,username, password, domain);
            }
            catch (Exception e)
            {
                log4.Error("Logfile action", e);
                result.Message.AppendLine("Could not read file");
                result.IsError = true;
            }
            // The event carries id 0, the agent's Guid and the accumulated message text.
            if (result.IsError)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(0, Guid, result.Message.ToString()));

            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(0, Guid, result.Message.ToString()));

            }
        }
        /// <summary>
        /// Returns true when either required parameter, filepath or keyword, is empty.
        /// </summary>
        public bool no_arguments()
        {
            if (isParameterEmpty("filepath") || isParameterEmpty("keyword"))
                return true;
            return false;

        }

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

    }



    /// <summary>
    /// Does the file work for the agent and returns every outcome as an AgentResult instead of
    /// throwing.
    /// </summary>
    public class LogfileFuncs
    {

        private static readonly ILog log4 = LogManager.GetLogger(typeof(LogfileAgent));
        /// <summary>
        /// Reassigned on each UNC call; the catch below reads its LastError.
        /// </summary>
        private QuaneVex.Agent.Common.UNCAccess.UNCAccess uncAccess;

        /// <summary>
        /// Win32 error codes compared with UNCAccess.LastError after a failed login.
        /// </summary>
        private const int SESSION_CREDENTIAL_CONFLICT = 1219;
        private const int BAD_USERNAME_OR_PASSWORD = 1326;
        private const int BAD_NETPATH = 53;

        // Parameters : filepath: Pfad zur Datei, Keyword: Wort welches in Datei
        // vorhanden sein soll
        //
        // Checks if specified keyword is anywhere in a file
        //
        // Returns an error result if no file or keyword found
        public AgentResult getLogfileResult(string filepath, string encoding, string keyword, 
                                            string username, string password, string domain)
        {
            // Stays error-free unless a step below marks it, so an empty message with IsError
            // false never leaves this method.
            AgentResult result = new AgentResult();

            try
            {
                // A UNC path passes this test even when the file is not yet visible, letting the
                // login run before existence is checked again further down.
                if (File.Exists(filepath) || QuaneVex.Agent.Common.UNCAccess.UNCAccess.isUNCPath(filepath))
                {
                    //Check if we need UNC connection
                    try
                    {
                        if (QuaneVex.Agent.Common.UNCAccess.UNCAccess.isUNCPath(filepath))
                        {
                            try
                            {
                                // A failed login is reported only when username, password and
                                // domain are all non-empty and the error is not
                                // SESSION_CREDENTIAL_CONFLICT; in every other case execution
                                // continues to the existence check.
                                uncAccess = new QuaneVex.Agent.Common.UNCAccess.UNCAccess();
                                //If login was not possible and use set credentials
                                if(!uncAccess.login(Path.GetDirectoryName(filepath), username, domain, password) &&
                                   username!=String.Empty &&
                                   password!=String.Empty &&
                                   domain!=String.Empty &&
                                   uncAccess.LastError!= SESSION_CREDENTIAL_CONFLICT )
                                {
                                    // BAD_NETPATH and BAD_USERNAME_OR_PASSWORD get specific
                                    // messages; any other code is reported with its number.
                                    switch (uncAccess.LastError)
                                    {
                                        case BAD_NETPATH:
                                            result.Message.AppendLine("The given unc path seems not to be valid. Could not access path");
                                            break;
                                        case BAD_USERNAME_OR_PASSWORD:
                                            result.Message.AppendLine("The given username password combination was not correct!");
                                            break;
                                        default:
                                            result.Message.AppendLine("Unknown error occured while trying to connect to unc path. Last error was: " + uncAccess.LastError.ToString() + "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                            break;
                                    }
                                    result.IsError = true;
                                }
                            }
                            catch (Exception e)
                            {
                                // Exceptions from the login are only logged at debug level and
                                // leave IsError unchanged.
                                log4.Debug("UNC Exception: " + e.ToString());
                                log4.Debug("Last Error was: " + uncAccess.LastError.ToString());
                            }

                        }

                    }
                    catch (Exception)
                    {
                        
                    }
                    // Rechecks existence after any login, so a UNC file that still cannot be seen
                    // is reported as not found.
                    if (result.IsError == false && !File.Exists(filepath))
                    {
                        result.Message.AppendLine("Logfile could not be found");
                        result.IsError = true;
                    }
                    if (result.IsError == false)
                    {

                        // FileShare.ReadWrite lets the file be read while another process keeps it
                        // open for writing.
                        var logFileStream = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    
                        Encoding stenc;
                        // The match is case-sensitive: "utf8" selects UTF8, but "UTF8" falls to
                        // the default case and uses Encoding.Default.
                        switch (encoding)
                        {
                            case "utf8":
                                stenc = Encoding.UTF8;
                                break;
                            case "utf7":
                                stenc = Encoding.UTF7;
                                break;
                            case "utf32":
                                stenc = Encoding.UTF32;
                                break;
                            case "ascii":
                                stenc = Encoding.ASCII;
                                break;
                            case "uni":
                                stenc = Encoding.Unicode;
                                break;
                            case "bigendian":
                                stenc = Encoding.BigEndianUnicode;
                                break;
                            default:
                                stenc = Encoding.Default;
                                break;
                        }



                        // Disposing the reader also closes the stream it wraps.
                        using (var sr = new StreamReader(logFileStream, stenc))
                        {
                            string content = sr.ReadToEnd();
                            log4.Debug("Content:" + content);
                            log4.Debug("Keyword is " + keyword);
                            // The whole file is read into one string and searched with an ordinal,
                            // case-sensitive Contains, so the keyword "Error" does not match a
                            // line holding only "error".
                            if (content.Contains(keyword))
                            {
                                result.Message.AppendLine("File okay (contains keyword)");
                            }
                            else
                            {
                                result.IsError = true;
                                result.Message.AppendLine("File error (does not contains keyword)");
                            }
                        }
                    }
                }
                else
                {
                    // Reached for a local, non-UNC path that does not exist.
                    result.Message.AppendLine("Logfile could not be found");
                    result.IsError = true;
                }
            }
            catch (Exception e)
            {
                // Any exception from opening, decoding or reading ends here and becomes an error
                // result instead of propagating to the agent.
                log4.Error("Logfile Funcs, open file", e);
                result.Message.AppendLine("Could not access log file");
                result.IsError = true;
            }
            return result;
        }
    }

}
