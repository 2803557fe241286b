/*
 * Checks that a file placed in a local sync folder shows up on a WebDAV server. getWebDAVSyncInfo
 * normalizes the server URL and reuses a stored marker file or creates a new empty one. The
 * marker's path is kept in the sensor DB, and a same-named copy goes under the common application
 * data folder. The caller then blocks on a shared ManualResetEvent twice: first while a helper
 * thread sleeps for 90% of the check interval, then while another sleeps 30 s after a WebDAV
 * listing is started. The listing callback replaces currentFiles, and the result is Ok only if one
 * listed name equals the marker's file name. Fields are reset on each call, so calls on one
 * instance must not overlap.
 */
using QuaneVex.Agent.Common.WebDAV;
using QuaneVex.Agents.Helpers.Sensor;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Linq;

namespace QuaneVex.Agents.WebDavSyncAgent
{
    internal class WebDAVFuncs
    {
        /// <summary>
        /// The logger is keyed to the agent type, so these messages appear under the agent's logger
        /// name.
        /// </summary>
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(WebDavSyncAgent));
        /// <summary>
        /// Holds a copy of each generated marker; cleanUpFiles uses this folder's listing to know
        /// which marker names to remove from the sync folder.
        /// </summary>
        private static readonly String CHECK_FILE_SAVE_PATH = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\QuaneVex3\\WebDAV";
        /// <summary>
        /// Builds the report text, which is reset on each call and assigned to result.Message at
        /// the end.
        /// </summary>
        private StringBuilder oldMessage = new StringBuilder();
        /// <summary>
        /// Names from the latest WebDAV listing; client_ListComplete replaces the whole list.
        /// </summary>
        private List<string> currentFiles = new List<string>();
        /// <summary>
        /// One event serves both wait phases: each sleeper thread Sets it, and the caller Resets it
        /// after waking so that the next WaitOne blocks again.
        /// </summary>
        private ManualResetEvent resetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Milliseconds; getWebDAVSyncInfo overwrites it from the interval on every call.
        /// </summary>
        private int waitingTime = 50000;
        /// <summary>
        /// Fixed wait in milliseconds for the listing callback to arrive.
        /// </summary>
        private int waitListCheckTime = 30000;
        private SensorDB db;

        /// <summary>
        /// Mutates and returns the passed result. The check body runs only while result.State is
        /// Ok, so an unparsable server address skips it and reports Critical.
        /// </summary>
        public Result getWebDAVSyncInfo(string server, string username, string password, string basepath, string localWebDavDir, int interval, SensorDB db, Result result)
        {
            WebDAVClient clientWebDav = null;
            // The interval is in minutes; for example, 5 gives 5 × 60000 = 300000 ms, and × 0.9
            // that is 270000 ms of waiting before the listing.
            waitingTime = (int)(0.9 * (interval * 60000));
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("WebDAV Sync Information");
            oldMessage.AppendLine("-----------------------------------");
            resetEvent = new ManualResetEvent(false);
            this.db = db;

            try
            {
                log4.Debug("Original server URL: " + server);

                Uri uri;
                // Try to create an absolute URI from the provided server address
                if (Uri.TryCreate(server, UriKind.Absolute, out uri))
                {
                    // The path is lowercased so the endpoint tests below match regardless of case;
                    // the host test uses OrdinalIgnoreCase instead.
                    string path = uri.AbsolutePath.ToLower();

                    // Check if the host contains "webdav" as one of its subdomains (case insensitive)
                    bool hasWebdavSubdomain = uri.Host.Split('.').Any(s => s.Equals("webdav", StringComparison.OrdinalIgnoreCase));

                    // Check if the path contains "/remote.php", "/dav", or "/webdav"
                    bool hasDavEnding = path.Contains("/remote.php") || path.Split('/').Any(s => s == "dav" || s == "webdav");

                    // Append "/remote.php/webdav" if no known DAV endpoint is detected
                    if (!hasWebdavSubdomain && !hasDavEnding)
                    {
                        // For a server given as scheme and host only, this yields
                        // ".../remote.php/webdav". A host with a "webdav" label, or a path
                        // containing a "dav" or "webdav" segment or "/remote.php", is left
                        // unchanged.
                        if (!server.EndsWith("/"))
                        {
                            server += "/";
                        }
                        server += "remote.php/webdav";
                    }
                }
                else
                {
                    // Setting the state to Critical here is what makes the State == Ok test below
                    // skip the whole check.
                    log4.Warn("Invalid URI format, synchronization failed: " + server);
                    oldMessage.AppendLine("-- Error: Synchronization failed! The URL is invalid!");
                    result.addValue("invalidUriFormat", new ResultValue(ResultState.Critical));
                    result.State = ResultState.Critical;
                }

                log4.Debug("Final server URL: " + server);
                log4.Debug("BasePath: " + basepath);
                if (result.State == ResultState.Ok)
                {
                    // The folder must exist because cleanUpFiles lists it, and Directory.GetFiles
                    // throws on a missing folder.
                    if (!Directory.Exists(CHECK_FILE_SAVE_PATH))
                    {
                        Directory.CreateDirectory(CHECK_FILE_SAVE_PATH);
                    }

                    // Gets the marker path from the previous run, or an empty string. cleanUpFiles
                    // then deletes every saved copy whose name differs from it, together with the
                    // matching file in the sync folder. With an empty path, all saved copies go.
                    string currentFile = loadCurrentFile();
                    //delete old xxx.txt
                    cleanUpFiles(currentFile, localWebDavDir);

                    currentFiles = new List<string>();
                    if (currentFile != string.Empty)
                    {
                        if (File.Exists(currentFile))
                        {
                            DateTime fileCreation = File.GetCreationTime(currentFile);
                            // A marker created more than 30 minutes ago is deleted and a new one
                            // is made. Its saved copy is removed by the next run's cleanUpFiles,
                            // because the stored name will have changed by then.
                            if (fileCreation.AddMinutes(30) < DateTime.Now)
                            {
                                File.Delete(currentFile);
                                currentFile = string.Empty;
                            }
                        }
                        else
                        {
                            currentFile = string.Empty;
                        }
                    }
                    string file = string.Empty;
                    if (currentFile == string.Empty)
                    {   // file to sync does not exist
                        //create file and sync exisitng file
                        string fileName = "quanevex" + Path.GetRandomFileName();
                        log4.Debug("generated random file: " + fileName);

                        // Path.GetRandomFileName makes each new marker name distinct, so the
                        // listing match below cannot hit an older marker.
                        file = Path.Combine(localWebDavDir, fileName + ".txt");

                        log4.Debug("generated full file: " + file);

                        // The empty file is created here first and then copied into the sync
                        // folder. The saved copy's name is what later cleanups compare against.
                        string savePathFile = Path.Combine(CHECK_FILE_SAVE_PATH, fileName + ".txt");

                        using (FileStream fs = File.Create(savePathFile))
                        {
                            fs.Close();
                        }

                        // File.Copy without overwrite throws if the target already exists; the
                        // outer catch then reports the run as Critical.
                        File.Copy(savePathFile, file);

                        currentFile = file;

                        // Stores the path so later runs reuse this marker until it is 30 minutes
                        // old or deleted.
                        saveCurrentFile(currentFile);
                    }
                    else
                    {
                        file = currentFile;
                        log4.Debug("existed full file: " + file);
                    }

                    Thread newThreadWaitFile = new Thread(waitFileCheck);
                    newThreadWaitFile.Start();
                    log4.Debug("wait for: " + file);
                    // Blocks for waitingTime so the sync client has time to upload the marker
                    // before the server is listed.
                    resetEvent.WaitOne();
                    resetEvent.Reset();
                    log4.Debug("continue for: " + file);

                    //############################################
                    //create client
                    clientWebDav = new WebDAVClient();
                    clientWebDav.Server = server;
                    clientWebDav.User = username;
                    clientWebDav.Pass = password;
                    log4.Debug("WebDAV Client Server set to: " + clientWebDav.Server);

                    if (!string.IsNullOrEmpty(basepath))
                    {
                        clientWebDav.BasePath = basepath;
                        log4.Debug("WebDAV Client BasePath set to: " + clientWebDav.BasePath);
                    }

                    // The handler is attached before List so that the callback fills currentFiles.
                    // If no callback arrives within the 30 s wait, the list stays empty and the
                    // run reports the file as not found.
                    clientWebDav.ListComplete += client_ListComplete;
                    clientWebDav.List();
                    log4.Debug("after List: " + file);

                    //############################################
                    Thread newThread = new Thread(waitListCheck); //wait because it takes a bit time
                    newThread.Start();
                    resetEvent.WaitOne();
                    resetEvent.Reset();
                    log4.Debug("continue for 2: " + file);

                    bool foundIt = false;
                    foreach (string currentfile in currentFiles)
                    {
                        // Only file names are compared, so listing entries that carry a path
                        // prefix still match; the comparison is case-sensitive.
                        if (Path.GetFileName(currentfile) == Path.GetFileName(file))
                        {
                            foundIt = true;
                            break;
                        }
                    }
                    if (foundIt)
                    {
                        oldMessage.AppendLine("--( " + file + " ) - OK: Synced testfile has been found!");
                        result.addValue("foundFile", new ResultValue(ResultState.Ok));
                        try
                        {
                            // Removing the local marker after a success means the stored path no
                            // longer exists next time, so a fresh marker is made. A second delete
                            // is tried after 5 s if the file remains.
                            File.Delete(file);
                            log4.Debug("( " + file + " ) - Deleted file " + file);
                            if (File.Exists(file))
                            {
                                log4.Debug("( " + file + " ) - Still exists, Deleted file " + file);
                                System.Threading.Thread.Sleep(5000);
                                if (File.Exists(file))
                                {
                                    log4.Debug("( " + file + " ) - Still exists, Deleted file " + file);
                                    File.Delete(file);
                                }
                            }
                        }
                        catch (Exception exF)
                        {
                            log4.Debug("( " + file + " ) - Delete operation failed", exF);
                        }
                    }
                    else
                    {
                        // On a miss, every listed entry is logged so the marker name can be
                        // compared by hand.
                        oldMessage.AppendLine("--( " + file + " ) - Error: Synced testfile has not been found!");
                        result.addValue("fileNotFound", new ResultValue(ResultState.Critical));
                        result.State = ResultState.Critical;
                        log4.Debug("( " + file + " ) - File searching for: " + Path.GetFileName(file));
                        foreach (string currentfile in currentFiles)
                        {
                            log4.Debug("( " + file + " ) - file or dir in webdav: " + currentfile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log4.Error("WebDAVSync funcs", ex);
                oldMessage.AppendLine("Unknown error occured while executing our WebDAV Sync check!");
                result.State = ResultState.Critical;
                result.addValue("unknownErr", new ResultValue(ResultState.Critical));
            }
            finally
            {
                // clientWebDav is still null when the check body was skipped or failed before the
                // client was built; the empty catch absorbs that case.
                try
                {
                    clientWebDav.ListComplete -= client_ListComplete;
                    clientWebDav = null;
                }
                catch (Exception)
                {
                }
            }

            // Set the result message
            result.Message = oldMessage.ToString();

            return result;
        }
        /// <summary>
        /// Listing callback. statusCode is only logged, so a failed listing shows up as "not found"
        /// rather than as an error. A null list throws here, is logged, and leaves currentFiles
        /// unchanged.
        /// </summary>
        private void client_ListComplete(List<string> files, int statusCode)
        {
            try
            {
                log4.Debug("StatusCode from WebDAV: " + statusCode.ToString());
                log4.Debug("Filecount from WebDAV: " + files.Count.ToString());
                currentFiles = files;
            }
            catch (Exception exlc)
            {
                log4.Error("WebDAVSync, in listcomplete", exlc);
            }
        }
        /// <summary>
        /// Releases the first wait in getWebDAVSyncInfo after waitingTime.
        /// </summary>
        private void waitFileCheck()
        {
            Thread.Sleep(waitingTime);
            resetEvent.Set();
        }
        private void waitListCheck()
        {
            Thread.Sleep(waitListCheckTime);
            resetEvent.Set();
        }
        
        /// <summary>
        /// A null db or a save error leaves nothing stored, so the next run creates a new marker.
        /// </summary>
        private void saveCurrentFile(string currentFile)
        {
            try
            {
                if (db != null)
                {
                    db.saveInDB("currentFile", currentFile);
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Treats a stored literal "null" like a missing value. Any read error also returns empty,
        /// which leads to a new marker.
        /// </summary>
        private string loadCurrentFile()
        {
            try
            {
                if (db != null)
                {
                    string file = db.readFromDB("currentFile");
                    if (!string.IsNullOrEmpty(file) && file != null && file != "null")
                    {
                        return file;
                    }
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Failures on single files are logged and skipped, so one locked file does not stop the
        /// rest of the cleanup.
        /// </summary>
        private void cleanUpFiles(string currentFile, string localWebDavDir)
        {
            string fileName = Path.GetFileName(currentFile);
            string[] savePathFiles = System.IO.Directory.GetFiles(CHECK_FILE_SAVE_PATH);

            foreach (string savePathFile in savePathFiles)
            {
                string name = Path.GetFileName(savePathFile);
                if (name != fileName)
                {
                    string file = Path.Combine(localWebDavDir, name);
                    if (File.Exists(file))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception exFd)
                        {
                            log4.Debug("( " + file + " ) - cleaning wedDav operation failed", exFd);
                        }
                    }
                    try
                    {
                        File.Delete(savePathFile);
                    }
                    catch (Exception exFd)
                    {
                        log4.Debug("( " + savePathFile + " ) - cleaning savePath operation failed", exFd);
                    }

                }
            }
        }
    }
}
