/*
 * Deletes every directory under the user's temp folder, at any depth, whose name matches a fixed
 * wildcard pattern, and logs each deletion. Returns true once the sweep finishes and false after
 * logging any exception, so callers learn only whether the whole sweep got through.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;

namespace ErrorReportV2.Logic
{
    /// <summary>
    /// Delete TempData from ErrorReport
    /// </summary>
    public static class CleanUp
    {
        #region Variables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        public static bool cleanTempDataFromConversationFeat()
        {
            try
            {

                string path = Path.GetTempPath();

                string findName = "quanevex_toolkit_*";
                DirectoryInfo directory = new DirectoryInfo(path);
                // All matches, nested ones included, are collected into one list before any of
                // them is deleted.
                foreach (DirectoryInfo subdir in directory.GetDirectories(findName, SearchOption.AllDirectories).ToList())
                {
                    // The recursive delete also removes the folder's contents. Any exception here,
                    // such as a file still in use, ends the loop, and the folders after it are
                    // left in place.
                    subdir.Delete(true);
                    log.Debug($"Delete tempfolder {subdir.FullName}");
                }

                return true;
            }
            catch (Exception e)
            {
                log.Error(String.Format("Error in CleanTempDataFromConversationFeat, {0}", e));

            }
            return false;
        }
    }
}
