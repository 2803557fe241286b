/*
 * Holds a folder path, its file count and a flag saying whether it is a user directory; every
 * field can be read and changed after construction.
 */
using System;
using System.Linq;

namespace QuaneVex.Agents.TobitDavidHealthAgent
{
    public class OverSizeFolder
    {
        int fileCount;
        string path;
        bool isUserDir;

        public OverSizeFolder(string path, int count, bool isUserDir)
        {
            this.fileCount = count;
            this.path = path;
            this.isUserDir = isUserDir;
        }

        /// <summary>
        /// Derives the user flag from the path with a case-sensitive match, so a path containing
        /// "USER" sets it true, one containing only "user" leaves it false, and a null path throws.
        /// </summary>
        public OverSizeFolder(string path, int count)
        {
            this.fileCount = count;
            this.path = path;

            if(path.Contains("USER"))
                this.isUserDir = true;
            else
                this.isUserDir = false;

        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public bool IsUserDir
        {
            get { return isUserDir; }
            set { isUserDir = value; }
        }

        public int FileCount
        {
            get { return fileCount; }
            set { fileCount = value; }
        }
    }

}
