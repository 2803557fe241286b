/*
 * Watches a directory for text appended to its files and checks that each new stretch of text
 * contains a configured keyword. On the first run of action, initFiles only records each file's
 * last write time and current length through saveInDB, keyed by the full path and by the path plus
 * LAST_POS. On later runs, checkFiles compares the stored write time with the current one. New
 * files are read from offset 0, changed files from their stored offset, and unchanged files are
 * skipped. outputDifference does the reading, records files that miss the keyword in the shared
 * errorOccured and errorMsg fields, and saves the new offset and write time. checkFiles then fires
 * either one failed event naming those files or one success event.
 */
using System;
using System.IO;
using System.Collections.Generic;

using QuaneVex.DataTypes.Agents;
using log4net;
using QuaneVex.Agent.Generics;
using QuaneVex.DataTypes.Events;
using System.Text;





namespace QuaneVex.Agents.LogfileDirectoryAgent
{
    [Agent("LogfileDirectoryAgent", "342C53CB-0E08-4c39-A117-951841EE10FD", false,
        Author = "John Doe", Version = "1.0", CreateDate = "07.04.2009",
        Category = "Operating System")]
    public class LogfileDirectoryAgent : GenericAgent
    {
        private const string START_DATE = "NEW_FILE_DATE";
        /// <summary>
        /// Suffix added to a file's full path to form the key under which its last read byte offset
        /// is stored.
        /// </summary>
        private const string LAST_POS = "LAST_POS";
        private static readonly ILog log4 = LogManager.GetLogger(typeof(LogfileDirectoryAgent));

        private string dirpath;
        private string keyword;
        private bool recursive;
        private DirectoryInfo dirInfo;
        private Dictionary<string, long> lastPosition = new Dictionary<string, long>();
        private bool firstStart;
        private string succesMsg = "All files OK";
        /// <summary>
        /// Grows during a run as file names are appended with a trailing comma, and is reset to
        /// NEG_MSG after it is reported.
        /// </summary>
        private string errorMsg = "The following files doesnt contain the keyword : ";
        private string fileEncoding;
        private SearchOption opt;
        private const string POS_MSG = "All files OK";
        private const string NEG_MSG = "The following files doesnt contain the keyword : ";

        private bool errorOccured;

        
        /// <summary>
        /// firstStart begins true, so the first action call only records a baseline and searches
        /// nothing.
        /// </summary>
        public LogfileDirectoryAgent()
            : base()
        {
            dirpath = string.Empty;
            keyword = string.Empty;
            firstStart = true;
            string UniNo = 2.ToString() + "015";
            UniqueNumber = Int32.Parse(UniNo);
        }


        public override void action()
        {
            // If dirpath or keyword is empty, the run ends without firing any event.
            if (no_arguments())
            {
                return;
            }

            try
            {
                // A missing directory returns before firstStart changes, so the baseline is still
                // taken on the first run that finds the directory.
                if (Directory.Exists(Parameter["dirpath"]) == false)
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(1), Guid, "Directory " + Parameter["dirpath"] + " doesnt exist"));
                    return;
                }

                dirpath = Parameter["dirpath"];
                keyword = Parameter["keyword"];

                // An empty value means non-recursive. bool.Parse accepts only true or false in any
                // letter case, and anything else throws, which reaches the catch below as code 2.
                if (Parameter["recursive"].Equals(string.Empty))
                {
                    recursive = false;
                }
                else
                {
                    recursive = bool.Parse(Parameter["recursive"]);
                }


                // Names that match no case in outputDifference's switch also fall back to
                // Encoding.Default.
                if (isParameterEmpty("Encoding"))
                {
                    fileEncoding = "default";
                }
                else
                {
                    fileEncoding = Parameter["Encoding"];
                }

                dirInfo = new DirectoryInfo(dirpath);


                if (recursive)
                {
                    opt = SearchOption.AllDirectories;
                }
                else
                {
                    opt = SearchOption.TopDirectoryOnly;
                }


                // The baseline run fires no success event. Only later runs report results.
                if (firstStart)
                {
                    initFiles();
                    firstStart = false;
                }
                else
                {
                    checkFiles();
                }
                
            }
            catch (Exception ex)
            {
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(2), Guid, ex.Message));
            }
    
        }


        private void initFiles()
        {
            foreach (FileInfo file in dirInfo.GetFiles("*.*", opt))
            {
                if (!saveInDB(file.FullName, file.LastWriteTimeUtc.ToString()))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(3), Guid, "Saving Files to DB failed"));
                    return;
                }

                // Opening with FileShare.ReadWrite lets files that another process is still
                // writing be opened. The current length becomes the starting offset, so content
                // that existed before the baseline is never searched.
                FileStream filestream = new FileStream(file.FullName,
                                    FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                long fileLength = filestream.Length;
                filestream.Close();

                if (!saveInDB(file.FullName + LAST_POS, fileLength.ToString()))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(4), Guid, "Saving Files to DB failed"));
                    return;
                }

            }

        }


        public bool no_arguments()
        {
            if (isParameterEmpty("dirpath") == true || isParameterEmpty("keyword") == true)
            {
                return true;
            }
            return false;

        }


        private void checkFiles()
        {
            // Reset on each run, so only failures from this pass are reported.
            errorOccured = false;
            foreach (FileInfo file in dirInfo.GetFiles("*.*", opt))
            {
                // A file whose stored write-time entry reads back empty is treated as new.
                if (readDbColumn(file.FullName).Equals(string.Empty))
                {


                    if (!saveInDB(file.FullName, file.LastWriteTimeUtc.ToString()))
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(5), Guid, "Saving Files to DB failed"));
                        return;
                    }

                    // Storing offset 0 makes outputDifference search the whole new file.
                    if (!saveInDB(file.FullName + LAST_POS, "0"))
                    {
                        FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(6), Guid, "Saving Files to DB failed"));
                        return;
                    }

                    outputDifference(file, 0);
                }
                else if (!readDbColumn(file.FullName).Equals(file.LastWriteTimeUtc.ToString()))
                {
                    // For example, a stored offset of 100 on a file now 160 bytes long means bytes
                    // 100 to 159 are searched.
                    long saveLength = long.Parse(readDbColumn(file.FullName + LAST_POS));
                    
                    outputDifference(file, saveLength);
                }

            }

            if (errorOccured)
            {
                // Strips the trailing comma, so "…keyword : a.log,b.log," becomes "…keyword :
                // a.log,b.log".
                errorMsg = errorMsg.Substring(0, errorMsg.Length - 1);

                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(7), Guid, errorMsg));

                errorMsg = NEG_MSG;
            }
            else
            {
                FireExecuteSuccessEvent(this, new ExecuteEventArgs(ExecuteCode(8), Guid, succesMsg));
            }

        }


        private void outputDifference(FileInfo file, long lastPosition)
        {
            StreamReader streamReader = null;
            FileStream filestream = null;
            filestream = new FileStream(file.FullName,
                                            FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                Encoding enc;

                switch (fileEncoding)
                {
                    case "utf7":
                        enc = Encoding.UTF7;
                        break;
                    case "utf8":
                        enc = Encoding.UTF8;
                        break;
                    case "utf32":
                        enc = Encoding.UTF32;
                        break;
                    case "uni":
                        enc = Encoding.Unicode;
                        break;
                    case "bigendian":
                        enc = Encoding.BigEndianUnicode;
                        break;
                    case "ascii":
                        enc = Encoding.ASCII;
                        break;
                    default:
                        enc = Encoding.Default;
                        break;
                }
                streamReader  = new StreamReader(filestream,enc);
                // The byte offset is set on the underlying stream before the first read, so
                // decoding starts at the stored position and only text appended since the last
                // save is searched; a file now shorter than that offset is read from the start.
                streamReader.BaseStream.Position = lastPosition > streamReader.BaseStream.Length ? 0 : lastPosition;
                // A file whose write time changed but which gained no bytes yields an empty
                // string. Because no_arguments rejects an empty keyword, such a file is always
                // listed as missing the keyword.
                if (!streamReader.ReadToEnd().Contains(keyword))
                {
                    errorOccured = true;
                    errorMsg = errorMsg + file.Name + ",";
                }

                // After ReadToEnd the stream sits at the end of the file, so that position becomes
                // the offset for the next run.
                if (!saveInDB(file.FullName + LAST_POS, streamReader.BaseStream.Position.ToString()))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(9), Guid, "Saving Files to DB failed"));
                    return;
                }

                if (!saveInDB(file.FullName, file.LastWriteTimeUtc.ToString()))
                {
                    FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(10), Guid, "Saving Files to DB failed"));
                    return;
                }

            }
            catch (Exception ex)
            {
                // When the exception comes before the saves, the offset and write time stay as
                // they were, so the next run searches the same range again.
                log4.Debug("Agent Error", ex);
                FireExecuteFailedEvent(this, new ExecuteEventArgs(ExecuteCode(11), Guid, ex.Message));
            }
            streamReader.Close();
        }



    #region Agent Members

        public override string getList(string information)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        public override List<QuaneVex.Agent.AgentConfiguration> getConfigurations()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion

    }
}
