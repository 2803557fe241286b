/*
 * Watches a directory for file changes between successive runs by hashing each file's contents
 * with MD5 and comparing those hashes with the ones from the previous run. The agent's execute
 * reads the directory, the recursion flag and optional share credentials from its parameters. It
 * hands them to a DirectoryChangeFuncs instance held in a field, so the stored lists survive from
 * one execute call to the next. The first successful run only records a baseline and reports that
 * monitoring started; later runs compare a fresh scan with the baseline and then make that scan
 * the new baseline. Outcomes go into the shared Result as named values, plus a text message built
 * up in one StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Agents;
using QuaneVex.Agent;
using QuaneVex.Agent.Common.UNCAccess;
using System.IO;
using QuaneVex.Agent.Common;
namespace QuaneVex.Agents.DirectoryChangeAgent
{
    [Agent(nameof(DirectoryChangeAgent), "62FE97E1-1F14-47ec-9EBF-8E526F5EE9B7", false, Author = "Alex Example", Version = "1.0", CreateDate = "11.08.2008",Category = "Operating System")]
    public class DirectoryChangeAgent : GenericAgent
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DirectoryChangeAgent));
        /// <summary>
        /// The helper keeps the previous scan's names and hashes, so this one instance must live as
        /// long as the agent for changes to be detected across calls.
        /// </summary>
        DirectoryChangeFuncs funcs = new DirectoryChangeFuncs();
        private bool compareState;
        private System.Security.Cryptography.MD5 md5;
        private bool recursive = false;
        #region Agent Methods
        public override QuaneVex.DataTypes.Agents.Result execute()
        {
            // Starts from a fresh result on each call; every later step adds named values to it
            // and may raise its state.
            QuaneVex.DataTypes.Agents.Result result = new QuaneVex.DataTypes.Agents.Result("main", 100, Guid);
            // Without a "dir" parameter there is nothing to watch, so the call ends with an Error
            // state and no values.
            if (no_arguments())
            {
                result.State = QuaneVex.DataTypes.Agents.ResultState.Error;
                return result;
            }
            string dirPath = Parameter["dir"];
            recursive = false;
            // TryParse leaves recursive false when the parameter is missing or is not "true" or
            // "false", and the scan then covers only the top directory.
            bool.TryParse(Parameter["recursive"], out recursive);
            // Credentials default to empty strings; the share login below reports credential
            // errors only when all three are non-empty.
            var username = String.Empty;
            var password = String.Empty;
            var domain = String.Empty;

            if (!isParameterEmpty("username"))
            {
                username = Parameter["username"];
            }
            if (!isParameterEmpty("password"))
            {
                password = Parameter["password"];
            }
            if (!isParameterEmpty("domain"))
            {
                domain = Parameter["domain"];
            }
            // FindFiles rethrows any I/O failure, which lands here and is reported as a Critical
            // initialisation error instead of escaping execute.
            try {
                result = funcs.getDirectoryChangedInfo(dirPath, recursive, username,password,domain, result);
            }
            catch (Exception myException) {
                log4.Debug("Directory Change Agent - inititialisation failed", myException);
                result.addValue("unknownInitErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
                result.Message = "--Error: An unknown error has occured during the initialisation of our Directory Change Agent check!";
            }
            // The summary mirrors whatever final state the check or the catch block left on the
            // result.
            result.addValue("summary", new ResultValue(result.State));
            log4.Debug("JSON: " + result.ToString());
            return result;
        }
        #endregion
        #region Custom Methods
        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns true exactly when the "dir" parameter is empty.
        /// </summary>
        public bool no_arguments() {
            if (isParameterEmpty("dir"))
            {
                return true;
            }
            return false;
        }
        #endregion
        #region Config
        public override List<AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }
        #endregion
    }
    #region agent functions
    public class DirectoryChangeFuncs
    {
        /// <summary>
        /// fileName and hashCode2 hold the baseline from the previous scan, and compareFileName and
        /// hashCode1 hold the current scan; entries at the same index belong to the same file.
        /// </summary>
        List<string> fileName;
        List<string> compareFileName;
        List<string> hashCode1;
        List<string> hashCode2;
        System.Text.StringBuilder oldMessage = new System.Text.StringBuilder();
        System.Security.Cryptography.MD5 md5;
        int countFiles;
        /// <summary>
        /// False until the first scan finishes; while it is false, scanned files also go straight
        /// into the baseline.
        /// </summary>
        bool fullyRead;
        UNCAccess uncAccess;
        /// <summary>
        /// Windows error codes that are compared with UNCAccess.LastError after a failed share
        /// login.
        /// </summary>
        const int SESSION_CREDENTIAL_CONFLICT = 1219;
        const int BAD_USERNAME_OR_PASSWORD = 1326;
        const int BAD_NETPATH = 53;
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(DirectoryChangeAgent));
        public DirectoryChangeFuncs()
        {
            fileName = new List<string>();
            compareFileName = new List<string>();
            md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            hashCode1 = new List<string>();
            hashCode2 = new List<string>();
        }
        public Result getDirectoryChangedInfo(String dirPath, bool recursive, String username, String password, String domain, Result result)
        {
            // The message builder is replaced on each call so that text from the previous run does
            // not carry over.
            oldMessage = new StringBuilder();
            // A share path is logged into first, and its existence is tested after the login.
            if (UNCAccess.isUNCPath(dirPath) || System.IO.Directory.Exists(dirPath))
            {
                try {
                    if (UNCAccess.isUNCPath(dirPath)) {
                        try {
                            uncAccess = new UNCAccess();
                            // Logs in to the parent of dirPath, as returned by
                            // Path.GetDirectoryName, not to dirPath itself.
                            if (!uncAccess.login(Path.GetDirectoryName(dirPath),username,domain,password))
                            {
                                // A credential conflict is not reported as a failure, and if any
                                // credential is empty no error is added here; the existence check
                                // below then decides the outcome.
                                if (username != String.Empty && password != String.Empty && domain != String.Empty && uncAccess.LastError != SESSION_CREDENTIAL_CONFLICT)
                                {
                                    if (uncAccess.LastError == BAD_USERNAME_OR_PASSWORD)
                                    {
                                        oldMessage.AppendLine("The given username password combination was not correct!");
                                        result.addValue("credErr", new ResultValue(ResultState.Critical));
                                    }
                                    else if (uncAccess.LastError == BAD_NETPATH)
                                    {
                                        oldMessage.AppendLine("The given unc path seems not to be valid. Could not access path");
                                        result.addValue("uncPathErr", new ResultValue(ResultState.Critical));
                                    }
                                    else
                                    {
                                        oldMessage.AppendLine("Unknown error occured while trying to connect to unc path. Last error was: " + uncAccess.LastError+ "!. Please check the msdn article for more information http://msdn.microsoft.com/en-us/library/windows/desktop/ms681382(v=vs.85).aspx");
                                        ResultValue unknownUNCErrVal = new ResultValue(ResultState.Critical);
                                        unknownUNCErrVal.addValue("lastError", uncAccess.LastError);
                                        result.addValue("unknownUNCErr", unknownUNCErrVal);
                                    }
                                    result.State = ResultState.Critical;
                                }
                            }
                        } catch (Exception uncException)
                        {
                            result.State = ResultState.Critical;
                            log4.Debug("UNC Exception: " + uncException.ToString());
                            log4.Debug("Last Error was: " + uncAccess.LastError);
                        }
                    }

                }catch (Exception){
                    //ignore
                }
                // Checked again after any login, since a share may only become reachable once
                // logged in; a local path that vanished since the first check also ends here.
                if (!System.IO.Directory.Exists(dirPath))
                {
                    oldMessage.AppendLine("Directory doesn't exist");
                    // When a login error has already made the result Critical, its own error value
                    // stands and no uncPathErr is added.
                    if (result.State != ResultState.Critical)
                    {
                        result.addValue("uncPathErr", new ResultValue(ResultState.Critical));
                    }
                    result.State = ResultState.Critical;
                    result.Message = oldMessage.ToString();
                    return result;
                }
                oldMessage.AppendLine("Directory Change Overview");
                oldMessage.AppendLine("------------------------------------");
                // Only the current-scan lists are cleared; the baseline lists keep the previous
                // run's data until the copy below.
                hashCode1.Clear();
                compareFileName.Clear();
                FindFiles(dirPath, recursive);
                if (fullyRead)
                {
                    result = fileCompare(result);
                }
                else
                {
                    oldMessage.AppendLine("Monitoring  started");
                    result.addValue("monstarted", new ResultValue(ResultState.OK));
                }
                // From here on, every call compares. The copies make the baseline into separate
                // lists, so clearing the current lists on the next run does not empty it.
                fullyRead = true;
                hashCode2 = new List<string>(hashCode1); fileName = new List<string>(compareFileName);
            }
            else
            {
                oldMessage.AppendLine("Directory doesn't exist");
                result.addValue("uncPathErr", new ResultValue(ResultState.Critical));
                result.State = ResultState.Critical;
            }
            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Fills the current-scan lists with one lowercase hex MD5 per file, in the order GetFiles
        /// returns them, and on the first run copies each entry into the baseline too. Failures are
        /// logged and rethrown to the caller.
        /// </summary>
        public void FindFiles(String dirpath, bool recursive)
        {
            System.IO.DirectoryInfo dirInfo = null;
            try
            {
                dirInfo = new System.IO.DirectoryInfo(dirpath);
            }
            catch (Exception myException)
            {
                log4.Error("Directory Change , getting path", myException);
                throw myException;
            }
            System.IO.SearchOption sOpt = System.IO.SearchOption.TopDirectoryOnly;
            if (recursive)
            {
                sOpt = System.IO.SearchOption.AllDirectories;
            }
            else
            {
                sOpt = System.IO.SearchOption.TopDirectoryOnly;
            }
            try
            {
                foreach (System.IO.FileInfo f in dirInfo.GetFiles("*.*", sOpt))
                {
                    string hash = string.Empty;
                    // FileShare.ReadWrite lets the hash be read even from files that other
                    // processes hold open for writing.
                    System.IO.FileStream fs = new System.IO.FileStream(f.FullName,
                            System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    byte[] hashValue = md5.ComputeHash(fs);
                    fs.Close();
                    fs.Dispose();
                    // BitConverter gives dash-separated upper-case pairs, so the bytes 0xAB and
                    // 0x01 become "AB-01" and then "ab01".
                    hash = BitConverter.ToString(hashValue).Replace("-", "").ToLower();
                    hashCode1.Add(hash);
                    // Only the bare file name is stored, so with recursion two files of the same
                    // name in different subfolders look the same in the messages and in name
                    // lookups.
                    compareFileName.Add(f.Name);
                    if (!fullyRead)
                    {
                        hashCode2.Add(hash);
                        fileName.Add(f.Name);
                        countFiles++;
                    }
                }
            }
            catch (Exception myException)
            {
                log4.Error("Directory Change Find Files", myException);
                throw myException;
            }
        }
        /// <summary>
        /// Compares the current scan with the baseline and marks the result Critical on any change
        /// in file count, an empty directory or a differing hash.
        /// </summary>
        private Result fileCompare( Result result)
        {
            // Example: a baseline of 3 files and a scan of 4 gives "Number of Files have changed
            // from 3 to 4", followed by the deleted and new names.
            if (hashCode2.Count != hashCode1.Count) { oldMessage.AppendLine("Number of Files have changed from  " + hashCode2.Count + " to " + hashCode1.Count); oldMessage.AppendLine(fileDiffOutput().ToString()); result.State = ResultState.Critical; }
            if (hashCode1.Count == 0) { oldMessage.AppendLine("No files in this Directory"); ResultValue result2 = new ResultValue(ResultState.Critical); result.addValue("noFilesErr", (result2)); result.State = ResultState.Critical; }
            // The per-file comparison runs only when nothing above set Critical, which also
            // guarantees equal counts, so indexing hashCode2 by i stays in range.
            if (result.State != ResultState.Critical)
            {
                int countSuccesFull = 0;
                List<ResultValue> fileCompareList = new List<ResultValue>();
                for (int i = 0; i < hashCode1.Count; i++)
                { 
                    ResultValue reValue = null; 
                    String compareFile = String.Empty; 
                    // Files are paired by position, so this relies on GetFiles listing the
                    // directory in the same order on both runs.
                    if (hashCode1[i].CompareTo(hashCode2[i]) == 0) 
                    { 
                        oldMessage.AppendLine("----OK: FileContent: " + fileName[i] + " has not changed! "); 
                        reValue = new ResultValue(ResultState.OK); 
                        // An unchanged file is labelled with its baseline name, and a changed one
                        // with its current name.
                        compareFile = fileName[i]; 
                        countSuccesFull++; 
                    } 
                    else 
                    { 
                        oldMessage.AppendLine("----ERROR:FileContent: " + compareFileName[i] + " has changed! "); 
                        reValue = new ResultValue(ResultState.Critical); 
                        result.State = ResultState.Critical; 
                        compareFile = compareFileName[i]; 
                    } 
                    reValue.addValue("file", compareFile); 
                    fileCompareList.Add((reValue)); 
                }
                // The list cannot be empty here, because an empty scan has already made the result
                // Critical.
                if(fileCompareList.Count >0){
                    ResultValue fileCompareOOVal = null;
                    // The group is OK only when every file matched; for example, 5 files with 4
                    // matches gives a Critical group with succCnt 4.
                    if (fileCompareList.Count == countSuccesFull)
                    {
                            fileCompareOOVal = new ResultValue(ResultState.OK);
                    }
                    else
                    {
                            fileCompareOOVal = new ResultValue(ResultState.Critical);
                            result.State = ResultState.Critical;
                    }
                    fileCompareList.ForEach(items => fileCompareOOVal.addValue("items", items));
                    fileCompareOOVal.addValue("succCnt", countSuccesFull);
                    result.addValue("fileCompare", (fileCompareOOVal)); 
                }
                
            }
            return result;
        }
        /// <summary>
        /// Writes deleted names (in the baseline but not in the current scan) and new names (the
        /// reverse) straight into the shared message builder, and returns that same builder.
        /// </summary>
        private System.Text.StringBuilder fileDiffOutput()
        {
                foreach (string fa in fileName)
                {
                    if (!compareFileName.Contains(fa)) 
                    { 
                        oldMessage.AppendLine("File  " + fa + " was deleted! "); 
                    }
                }
                foreach (string f in compareFileName)
                {
                    if (!fileName.Contains(f)) 
                    { 
                        oldMessage.AppendLine("File  " + f + " is new in Directory! "); 
                    }
                }
            return oldMessage;
        }
    }
    #endregion
}
