/*
 * Applies staged file updates: a marker file in the update folder holds the path of a directory of
 * JSON item files, each naming a downloaded file, a target path and an expected SHA-256 hash. Main
 * sets up logging and runs executeUpdate, which reads the marker, hands each item file to
 * processUpdateItem, then deletes the task directory and the marker. processUpdateItem copies a
 * file over its target only when getHash matches the expected hash. Each step catches and logs its
 * own failure, so one bad item does not stop the rest.
 */
using log4net;
using log4net.Config;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace QuaneVex.ERS.UpdaterAction
{
    internal class UpdaterAction
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(UpdaterAction));

        private static void Main(string[] args)
        {
            // Logging must be configured before the first log call, or the start and failure
            // messages are lost.
            XmlConfigurator.Configure();
            log4.Info("Update check started");
            try
            {
                UpdaterAction updaterAction = new UpdaterAction();
                updaterAction.executeUpdate();
            }
            catch (Exception ex)
            {
                log4.Fatal("Unkown error in UpdateAction", ex);
            }
            finally
            {
                try
                {
                    // Runs after early returns and escaped exceptions alike, so the marker is gone
                    // whatever happened; File.Delete does not throw when the file is already
                    // absent.
                    File.Delete(Path.Combine(PathTools.getUpdateV2Path(), "update_available"));
                }
                catch (Exception ex)
                {
                    log4.Error("could not delete update marker", ex);
                }
            }
        }

        private UpdaterAction()
        {
        }

        private void executeUpdate()
        {
            string updateMarker = Path.Combine(PathTools.getUpdateV2Path(), "update_available");
            if (!File.Exists(updateMarker))
            {
                log4.Error("Update was started without marker file");
                return;
            }

            string pathWithToDoTasks;

            try
            {
                // The marker's whole text is taken as the task directory path, with no trimming.
                pathWithToDoTasks = File.ReadAllText(updateMarker);
            }
            catch (Exception ex)
            {
                log4.Error("could not read marker file", ex);
                return;
            }

            // Starts empty so that a failed directory read skips the loop but still reaches the
            // cleanup of directory and marker.
            string[] updable = new string[] { };
            try
            {
                updable = Directory.GetFiles(pathWithToDoTasks);
            }
            catch (Exception ex)
            {
                log4.Error("Could not read directory:  " + pathWithToDoTasks, ex);
            }

            foreach (string item in updable)
            {
                try
                {
                    // Each item gets its own try, so an exception moves on to the next item rather
                    // than ending the run.
                    processUpdateItem(item);
                }
                catch (Exception ex)
                {
                    log4.Error("Unkown error processing updateable item ", ex);
                }
            }

            try
            {
                // Recursive, so item files left behind (for example after a parse failure) are
                // removed too.
                Directory.Delete(pathWithToDoTasks, true);
            }
            catch (Exception ex)
            {
                log4.Error("could not delete update directory", ex);
            }
            try
            {
                File.Delete(updateMarker);
            }
            catch (Exception ex)
            {
                log4.Error("could not delete update marker", ex);
            }
        }

        private static void processUpdateItem(string item)
        {
            string file;
            string destinationFile;
            string expectedHash;
            try
            {
                log4.InfoFormat("Parsing item {0}", item);
                // A missing key gives null rather than an exception, which then fails inside the
                // copy loop and uses up the attempts.
                JObject confObject = JObject.Parse(File.ReadAllText(item));
                file = confObject.Value<string>("DownloadedFile");
                destinationFile = confObject.Value<string>("TargetFile");
                expectedHash = confObject.Value<string>("ExpectedHash");
            }
            catch (Exception ex)
            {
                log4.Error("Could not parse updateable item information.", ex);
                return;
            }

            int retries = 0;
            bool success = false;
            // At most three attempts: retries is 1, 2, 3 as each begins, and a one-second pause
            // follows every failed one, including the last.
            while (retries < 3 && !success)
            {
                retries++;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                }
                catch (Exception ex)
                {
                    log4.Error("could not create path", ex);
                }

                try
                {
                    log4.InfoFormat("copy file {0} to {1}", file, destinationFile);
                    // A mismatch ends the loop at once with no pause, since a corrupt download
                    // will not change; the comparison is case-sensitive, so the expected hash must
                    // be lower-case.
                    if (getHash(file) != expectedHash)
                    {
                        log4.ErrorFormat("The downloaded file {0} is corrupt. Skipping.", file);
                        break;
                    }
                    File.Copy(file, destinationFile, overwrite: true);
                    success = true;
                }
                catch (Exception ex)
                {
                    log4.Error("Copy failed", ex);
                }

                if (!success)
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }

            try
            {
                // Reached after success, a hash mismatch or three failed attempts; only a parse
                // failure returns before it.
                File.Delete(item);
            }
            catch (Exception ex)
            {
                log4.Error("could not delete updgradeItemFile", ex);
            }
        }

        /// <summary>
        /// SHA-256 of the file's bytes as lower-case hex, the form the update item's hash is written in.
        /// </summary>
        private static string getHash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                // For example bytes 0xAB, 0x01 become "AB-01", then "ab01".
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
