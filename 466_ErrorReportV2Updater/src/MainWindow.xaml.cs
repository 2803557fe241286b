/*
 * Updates the toolkit that sits one folder above this updater and then relaunches it. When the
 * window loads, the work moves to a thread-pool thread, which reads an update number from a
 * server, downloads and unpacks that update's archive into a new temp folder, and copies the
 * unpacked files over the install folder. Failures are logged and turned into a sentinel value (""
 * or -1) or a false result, which StartUpdate turns into an exception so its catch blocks can pick
 * the error text. All UI changes from that thread go through Dispatcher.Invoke.
 */
using log4net;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Permissions;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace ErrorReportV2Updater
{
    public partial class MainWindow : Window
    {
        #region Properties and Fields
        /// <summary>
        /// Logger named after MainWindow; it only writes output once the constructor has configured
        /// log4net.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Endpoint whose plain-text body must parse as an integer update number, which
        /// UpdateNumber reads.
        /// </summary>
        private string toolkitVersionUrl = @"https://update.quanevex.example/download/toolkit/currentVersion";
        #endregion

        #region Constructors
        public MainWindow()
        {
            this.InitializeComponent();
            // Configures log4net from the application config before the first log.Info call below.
            log4net.Config.XmlConfigurator.Configure();
            log.Info($"QuaneVex.Toolkit.Updater Version {Assembly.GetExecutingAssembly().GetName().Version.ToString()}");
            lblVersion.Content = String.Format($"QuaneVex.Toolkit.Updater Version {Assembly.GetExecutingAssembly().GetName().Version.ToString()}");
            // The error area starts hidden and empty; StartUpdate fills it on failure and makes it
            // visible when it finishes.
            txtBlockError.Visibility = Visibility.Collapsed;
            txtBlockError.Text = "";
            lblErrorIcon.Visibility = Visibility.Collapsed;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;

            // Runs the update off the UI thread so the window stays responsive. StartUpdate
            // contains no await, so all of its work runs on that worker thread.
            await Task.Run(() =>
            {
                StartUpdate();
            });
        }

        /// <summary>
        /// On success with the toolkit executable present, this process is killed right after the
        /// launch, so nothing after the first try block runs. The second launch attempt and the
        /// final UI reveal are reached only after an exception or when the executable is missing.
        /// </summary>
        private async void StartUpdate()
        {
            log.Debug("Start Update");

            try
            {
                int updateNumber = UpdateNumber();
                // -1 is UpdateNumber's failure sentinel, so a server that answers "-1" is also
                // treated as a failure. Throwing WebException sends control to the catch that
                // shows the download error text.
                if (updateNumber == -1)
                {
                    throw new WebException();
                }
                string tempDirectory = TempDirectory();
                // "" is TempDirectory's failure sentinel; a plain Exception leads to the general
                // error text.
                if (tempDirectory == "")
                {
                    throw new Exception();
                }
                // A failed download does not stop the run: no files are replaced, but the toolkit
                // is still launched below.
                if (DownloadFiles(tempDirectory, $@"https://update.quanevex.example/download/toolkit/{updateNumber.ToString()}.zip") != "")
                {
                    if (!ReplaceFiles(tempDirectory, updateNumber))
                    {
                        throw new Exception();
                    }
                    log.Debug("Replaced files successfully");
                }
                else
                {               
                    log.Warn($"Download failed, zip file could not be found");
                }
                // The install folder is the parent of the updater's base directory, the same
                // destination that ReplaceFiles writes to.
                DirectoryInfo currentDir = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..")));
                log.Debug(currentDir.FullName);
                if (File.Exists(Path.Combine(currentDir.FullName, "QuaneVex.Toolkit.exe")))
                {
                    log.Debug("QuaneVex.Toolkit.exe exists");
                    Process p1 = new Process();
                    p1.StartInfo.FileName = Path.Combine(currentDir.FullName, "QuaneVex.Toolkit.exe");
                    if (p1.Start())
                    {
                        log.Debug("Toolkit started");
                    }
                    else
                    {
                        log.Warn("Toolkit could not be started");
                    }
                    // Ends the updater whether or not Start reported success.
                    Process.GetCurrentProcess().Kill();
                }
                else
                {
                    log.Debug($"QuaneVex.Toolkit.exe could not be found in: { Path.Combine(currentDir.FullName, "QuaneVex.Toolkit.exe")}");
                }
            }
            catch (WebException ex)
            {
                // The catch runs on the worker thread, so UI elements must be changed through the
                // Dispatcher. The error text is set here, but it only becomes visible in the final
                // Invoke.
                Dispatcher.Invoke(() =>
                {
                    loadingSpinner.Visibility = Visibility.Collapsed;
                    txtBlockError.Text = Properties.Resources.updateDownloadError;
                    lblErrorIcon.Visibility = Visibility.Visible;
                });
                log.Error($"Webexception: {ex?.ToString()}");
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    loadingSpinner.Visibility = Visibility.Collapsed;
                    txtBlockError.Text = Properties.Resources.updateGeneralError;
                    lblErrorIcon.Visibility = Visibility.Visible;
                });
                log.Error($"UpdateGeneralError: {ex?.ToString()}");
            }
            // Reached only when the process was not killed above, so this tries again to start the
            // toolkit after a failed update.
            try
            {
                DirectoryInfo currentDir = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..")));
                log.Debug(currentDir.FullName);
                if (File.Exists(Path.Combine(currentDir.FullName, "QuaneVex.Toolkit.exe")))
                {
                    log.Debug("QuaneVex.Toolkit.exe exists");
                    Process p1 = new Process();
                    p1.StartInfo.FileName = Path.Combine(currentDir.FullName, "QuaneVex.Toolkit.exe");
                    if (p1.Start())
                    {
                        log.Debug("Toolkit started");
                    }
                    else
                    {
                        log.Warn("Toolkit could not be started");
                    }
                }
            }
            catch(Exception ex)
            {
                log.Error($"Error while trying to start Toolkit: {ex?.ToString()}");
            }
            // Ends in a state with no spinner and the window buttons shown, so the user can close
            // the window. If no error occurred, txtBlockError becomes visible but still holds the
            // empty text set in the constructor.
            Dispatcher.Invoke(() =>
            {
                loadingSpinner.Visibility = Visibility.Collapsed;
                txtblockInfo.Visibility = Visibility.Collapsed;
                txtBlockError.Visibility = Visibility.Visible;
                windowControlButtons.Visibility = Visibility.Visible;
            });
        }

        private string TempDirectory()
        {
            try
            {
                // GetRandomFileName gives a fresh folder name under the temp path, so leftovers
                // from earlier runs never mix with this run's unpacked files.
                string tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Directory.CreateDirectory(tempDir);
                log.Debug("Created temp directory");
                return tempDir;
            }
            catch (Exception ex)
            {
                log.Error($"Couldnt create temp directory: {ex?.ToString()}");
                return "";
            }            
        }

        /// <summary>
        /// Saves the download as updatefiles.zip in the given folder and returns that full path, or
        /// "" on any exception or if the file is missing afterwards. Only the exception message is
        /// logged.
        /// </summary>
        private string DownloadFiles(string directory, string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, Path.Combine(directory, "updatefiles.zip"));
                }
                
                if (File.Exists(Path.Combine(directory, "updatefiles.zip")))
                {
                    log.Info($"Downloaded path: {Path.Combine(directory, "updatefiles.zip")}");
                    return Path.Combine(directory, "updatefiles.zip");
                }
                return "";
            }
            catch (Exception ex)
            {
                log.Error($"Error while trying to download file: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Extracts the archive, then deletes it, so later scans of the folder no longer see the
        /// .zip. Returns false instead of throwing.
        /// </summary>
        private bool UnzipFilesTo(string directory, string zipPath)
        {
            try
            {               
                ZipFile.ExtractToDirectory(zipPath, directory);
                File.Delete(zipPath);
                log.Info("Unziped file");
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Unzipping failed: {ex?.ToString()}");
                return false;
            }            
        }

        private int UpdateNumber()
        {
            string s;
            int updateNumber;
            try
            {
                using (WebClient client = new WebClient())
                {
                    s = client.DownloadString(toolkitVersionUrl);
                }
                log.Info($"UpdateNumber: { Convert.ToInt32(s)}");
                // Convert.ToInt32 throws on a non-numeric body; the catch maps that and any
                // network error to -1.
                updateNumber = Convert.ToInt32(s);
            }
            catch (Exception ex)
            {
                log.Info($"Couldnt get update number: {ex?.ToString()}");
                updateNumber = -1;
            }
            return updateNumber;
        }

        /// <summary>
        /// The download is expected to contain a second archive named after the update number. With
        /// number 42, updatefiles.zip is unpacked into the temp folder, then 42.zip is unpacked and
        /// deleted too. Both archives are thus gone before the copy steps.
        /// </summary>
        private bool ReplaceFiles(string tempdir, int updateNumber)
        {
            try
            {
                DirectoryInfo dirSource = new DirectoryInfo(tempdir);
                log.Debug($"Tempdir: {dirSource.FullName}");
                DirectoryInfo dirDest = new DirectoryInfo(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..")));
                log.Debug($"Currentdir: {dirDest.FullName}");
                FileInfo updateFile = new FileInfo(Path.Combine(dirSource.FullName, "updatefiles.zip"));
                log.Debug(updateFile.FullName);
                if (!UnzipFilesTo(dirSource.FullName, Path.Combine(dirSource.FullName, "updatefiles.zip")))
                {
                    return false;
                }
                updateFile = new FileInfo(Path.Combine(dirSource.FullName, updateNumber.ToString() + ".zip"));
                log.Debug(updateFile.FullName);
                if (!UnzipFilesTo(dirSource.FullName, Path.Combine(dirSource.FullName, updateNumber.ToString() + ".zip")))
                {
                    return false;
                }

                log.Debug("Comparing and replacing files");
                // Only top-level files in the temp folder are checked here. A file with the same
                // name in the install folder is deleted and replaced by a copy.
                foreach (FileInfo newFile in dirSource.GetFiles())
                {
                    foreach (FileInfo oldFile in dirDest.GetFiles())
                    {
                        if (newFile.Name == oldFile.Name)
                        {
                            log.Debug($"Match found, replacing {oldFile.FullName} with {newFile.FullName}");
                            oldFile.Delete();
                            newFile.CopyTo(Path.Combine(dirDest.FullName, newFile.Name));
                            break;
                        }
                    }
                }
                log.Debug("Compared and replaced files");
                log.Debug("Comparing and deleting/moving folders");
                //Create all on destination

                foreach (string dirPath in Directory.GetDirectories(dirSource.FullName, "*", SearchOption.AllDirectories))
                {
                    // Maps each source subfolder to the install folder by replacing the
                    // temp-folder prefix, so <temp>\sub becomes <install>\sub.
                    Directory.CreateDirectory(dirPath.Replace(dirSource.FullName, dirDest.FullName));
                    log.Debug($"Created directory: {dirPath}");
                }
                //Copy all files to (destination / newfiles)
                foreach (string newPath in Directory.GetFiles(dirSource.FullName, "*.*", SearchOption.AllDirectories))
                {
                    // Copies every unpacked file, top-level ones included, with overwrite enabled.
                    // Files already replaced above are simply written again, and new files are
                    // added.
                    File.Copy(newPath, newPath.Replace(dirSource.FullName, dirDest.FullName), true);
                    log.Debug($"Created file: {newPath}");
                }
                log.Debug("Compared and deleted/moved folders");
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Something went wrong while trying to replace files: {ex?.ToString()}");
                return false;
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets a left-button press anywhere on the window drag it; any exception DragMove
            // throws is discarded.
            if (e.ChangedButton == MouseButton.Left)
                try
                {
                    DragMove();
                }
                catch { }
        }
        #endregion
    }
}
