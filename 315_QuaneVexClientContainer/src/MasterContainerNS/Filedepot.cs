/*
 * Runs a helper executable as a separate local process that serves files over HTTP on a given
 * port, and exposes it through one shared instance. startup first checks under a lock whether a
 * process id is already recorded. If none is, it kills stray copies, replaces the executable when
 * its hash differs from the one published online, opens the port in the firewall and hands the
 * command line to FiledepotStarter. The recorded pid is the shared state: startup sets it,
 * shutdown and the exit callback reset it to zero, and isRunning reads it, all under the same
 * lock.
 */
using log4net;
using System;
using System.IO;
using System.Text;
using System.Threading;

using QuaneVex.Client.Container.Networking;
using QuaneVex.DataTypes;
using QuaneVex.Utilities;

namespace QuaneVex.Client.Container.MasterContainerNS
{
    internal class Filedepot
    {
        /// <summary>
        /// Resolves the executable path once. When the service path contains "it solution" in any
        /// letter case, the data folder is used instead. The static log4 field is declared after
        /// Instance, and static initializers run in textual order, so log4 is still null while this
        /// constructor runs from Instance's initializer; nothing here may log.
        /// </summary>
        private Filedepot()
        {
            string dir = PathTools.getServicePath();

            if(dir.ToLower().Contains("it solution"))
            {
                dir = PathTools.getDataFolder();
            }

            filepath = Path.Combine(dir, FILENAME);

            return;
        }

        #region consts

        const string PROCESSNAME = "QuaneVex.Filedepot";
        const string FILENAME = "QuaneVex.Filedepot.exe";
        
        //parameter: filedepot directory, log directory, port, proxy config hash
        const string ARGS_FORMAT = "--cachedir \"{0}\" --logdir \"{1}\" --port {2} {3}";

        const string URL_FORMAT = "http://{0}:{1}";

        /// <summary>
        /// Each download and hash source has a primary and a legacy address, and the primary one is
        /// always tried first.
        /// </summary>
        const string FILEDEPOT_DOWNLOAD_URL_LEGACY = "https://config.vendor.example/download/update/QuaneVex.Filedepot.exe";
        const string FILEDEPOT_DOWNLOAD_URL        = "https://update.vendor.example/download/update/QuaneVex.Filedepot.exe";

        const string FILEDEPOT_HASH_URL_LEGACY     = "https://config.vendor.example/download/update/QuaneVex.Filedepot.exe.hash";
        const string FILEDEPOT_HASH_URL            = "https://update.vendor.example/download/update/QuaneVex.Filedepot.exe.hash";
        #endregion

        #region fields
        /// <summary>
        /// Full path of the executable. It is fixed by the constructor and is the target of both
        /// the hash comparison and the copy after a download.
        /// </summary>
        string filepath;
        string url;
        /// <summary>
        /// Process id reported by FiledepotStarter. Zero means no process is known and is the only
        /// running flag isRunning looks at.
        /// </summary>
        int pid;

        /// <summary>
        /// Guards pid across startup, shutdown, isRunning and the process-exit callback, which can
        /// run on different threads.
        /// </summary>
        readonly object locker = new object();
        #endregion

        #region public methods

        /// <summary>
        /// Returns true at once, without touching Url, when a pid is already recorded. Otherwise it
        /// returns false when the requirements fail or the starter reports pid 0. The lock is held
        /// for the whole call, including the blocking download, so concurrent shutdown or isRunning
        /// calls wait until it finishes.
        /// </summary>
        public bool startup(string host, int port, string filedepotPath, ProxyConfig proxyConfig, bool disableUpdate, string ipWhitelist)
        {
            log4.Info($"starting filedepot host={host} port={port} path={filedepotPath} proxyType={proxyConfig?.Type} disableUpdate={disableUpdate}");

            lock (locker)
            {
                //check if filedepot runs already
                if (isRunning())
                {
                    return true;
                }

                //check all requirements (check if there is an update, download if needed, firewall rules, ect)
                if (!fullfillRequirements(disableUpdate))
                {
                    return false;
                }

                // Runs on every real start, only after the executable is known to be in place.
                FirewallManager.Instance.addRule("QuaneVex (Filedepot)", "The QuaneVex Filedepot hosts a REST server on this port. Sensorhubs can download files using the Filedepot.", port);

                //all requirements are fulfilled start filedepot
                log4.Debug("requirements fulfilled, handing off to FiledepotStarter");
                // Example: cache path C:\d, log path L, port 8080 and no proxy give --cachedir
                // "C:\d" --logdir "L" --port 8080 followed by a trailing space, because the proxy
                // part is an empty string.
                string args = string.Format(ARGS_FORMAT, filedepotPath, PathTools.getLogPath(), port, getProxyHash(proxyConfig));

                if (!string.IsNullOrWhiteSpace(ipWhitelist))
                {
                    // The whitelist is appended exactly as given, without quotes.
                    args += " --ipwhitelist " + ipWhitelist;
                }

                //hand off to the actually starter component
                string startType;
                // p_Exited is passed so that pid returns to zero when the process ends on its own.
                // A returned pid of 0 is treated as a failed start.
                this.pid = new FiledepotStarter().start(filepath, args, filedepotPath, p_Exited, out startType);
                if (this.pid == 0)
                {
                    return false;
                }

                //excellent, all did work better then hoped
                log4.Info($"filedepot started via {startType}, pid {this.pid}");
                // Url is assigned only here, so it reflects the host and port of the last
                // successful start.
                this.url = formatUrl(host, port);
                return true;
            }
        }
        
        /// <summary>
        /// Returns true when no pid is recorded. The pid is cleared only when killProcess reports
        /// success, so after a failed kill isRunning stays true and a later shutdown can retry. Url
        /// is left unchanged.
        /// </summary>
        public bool shutdown()
        {
            lock (locker)
            {
                if(this.pid != 0)
                {
                    //shutdown filedepot process
                    var ret = ProcessTools.killProcess(pid);
                    if (ret)
                    {
                        this.pid = 0;
                    }
                    return ret;
                }

                return true;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Fetches the expected hash before downloading, and makes no download attempt if the hash
        /// is unavailable. The caller blocks on wait until the success or the error callback sets
        /// it, and the outcome comes back through the captured fullfilled flag.
        /// </summary>
        private bool downloadFiledepot(string sourceUrl)
        {
            bool fullfilled = false;
            ManualResetEvent wait = new ManualResetEvent(false);

            var expectedHash = this.getOnlineHash();
            if (string.IsNullOrEmpty(expectedHash))
            {
                log4.Error("can not get hash of filedepot, download from " + sourceUrl + " is not verifiable");
                return false;
            }

            FileDownload.Instance.download(sourceUrl, default(TimeSpan), (file) =>
            {
                //move finished file to the right place once it matches the online hash
                try
                {
                    var downloadedHash = FileTools.getHash(file);
                    // On a mismatch nothing is copied. Because fullfillRequirements deletes the
                    // old copy before calling this, filepath is left without an executable unless
                    // that delete failed.
                    if (downloadedHash != expectedHash)
                    {
                        log4.Error($"downloaded filedepot hash {downloadedHash} does not equal online hash {expectedHash}");
                        fullfilled = false;
                    }
                    else
                    {
                        // Overwrite is enabled, so a leftover file at filepath does not block the
                        // copy.
                        File.Copy(file, filepath, true);
                        fullfilled = true;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("can not copy file " + file + " to " + filepath);
                    log4.Error(e);
                    fullfilled = false;
                }

                wait.Set();
            },
            (ex) => {
                log4.Error("can not download filedepot from " + sourceUrl);
                log4.Error(ex);
                fullfilled = false;
                wait.Set();
            }, null, null);

            wait.WaitOne();
            return fullfilled;
        }

        /// <summary>
        /// Queries the legacy hash source only when the primary returns null or empty. The result
        /// can still be null or empty when both fail, which callers treat as "hash unavailable".
        /// </summary>
        private string getOnlineHash() {
            HttpRequest r1 = new HttpRequest(FILEDEPOT_HASH_URL);
            HttpRequest r2 = new HttpRequest(FILEDEPOT_HASH_URL_LEGACY);

            var hash = r1.send(NetworkTools.SelectedProxy);
            if (string.IsNullOrEmpty(hash))
            {
                return r2.send(NetworkTools.SelectedProxy);
            }

            return hash;
        }

        /// <summary>
        /// Decides as follows: if the file is missing, it always downloads, even with disableUpdate
        /// set; if the file is present and disableUpdate is set or the online hash is unavailable,
        /// it keeps the local copy; if the file is present and the hashes differ, it replaces it.
        /// It returns false only when both download sources fail.
        /// </summary>
        bool fullfillRequirements(bool disableUpdate)
        {
            bool update = false;

            //kill all processes to ensure filedepot is stopped before update / startup
            ProcessTools.killAllProcesses(PROCESSNAME);
            //kill filedepot started via agentmodule exchange task
            ProcessTools.killAllProcesses("filedepot");

            // check if update is needed
            // if update needed shutdown, delete, download filedepot
            // if no update needed: procede and startup

            if (File.Exists(filepath))
            {
                //compare checksums
                var onlineHash = this.getOnlineHash();
                // localHash is used only in the log message below.
                var localHash = FileTools.getHash(filepath);

                if(disableUpdate || string.IsNullOrEmpty(onlineHash))
                {
                    update = false;
                }
                //do we have the newest filedepot?
                else if(onlineHash != FileTools.getHash(filepath))
                {
                    log4.Info($"filedepot online hash {onlineHash} does not equal local hash {localHash}");
                    
                    //no: do update
                    update = true;
                }
            }
            else
            {
                //no file found, download
                update = true;
            }

            if (update)
            {
                //first kill all filedepot processes
                try
                {
                    // Kills again right before the delete so that no running copy holds the file.
                    // A failed delete is only logged, and the download still runs because the copy
                    // overwrites the file.
                    ProcessTools.killAllProcesses(PROCESSNAME);
                    File.Delete(filepath);
                }
                catch (Exception e)
                {
                    log4.Error("can not stop and delete old QuaneVex.Filedepot", e);
                }

                // The legacy source is tried only when the primary download fails, and its result
                // becomes the overall result.
                if (!downloadFiledepot(FILEDEPOT_DOWNLOAD_URL))
                {
                    return downloadFiledepot(FILEDEPOT_DOWNLOAD_URL_LEGACY);
                }
            }

            return true;
        }

        /// <summary>
        /// Only an httpAuth config produces an argument: the five connection fields are serialized
        /// as a JSON object, UTF-8 encoded and Base64 encoded after "--proxy". A null config, any
        /// other proxy type or a serialization failure yields an empty string, and the process then
        /// starts with no proxy argument.
        /// </summary>
        string getProxyHash(ProxyConfig config)
        {
            if(config == null)
            {
                return string.Empty;
            }

            if(config.Type == DataTypes.Enums.ProxyType.httpAuth)
            {
                try
                {
                    Newtonsoft.Json.Linq.JObject o = new Newtonsoft.Json.Linq.JObject();
                    o.Add("domain", config.Domain);
                    o.Add("username", config.Username);
                    o.Add("password", config.Password);
                    o.Add("host", config.Host);
                    o.Add("port", config.Port);

                    return "--proxy " + System.Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString()));
                }
                catch(Exception e)
                {
                    log4.Warn("have not been able to create filedepot proxy settings", e);
                }
            }

            return string.Empty;
        }
        #endregion

        #region public properties

        public static Filedepot Instance = new Filedepot();

        private static readonly ILog log4 = LogManager.GetLogger(typeof(Filedepot));

        /// <summary>
        /// Takes the lock so that a pid written by another thread, such as the exit callback, is
        /// seen.
        /// </summary>
        public bool isRunning()
        {
            lock (locker)
            {
                return this.pid != 0;
            }
        }

        /// <summary>
        /// Builds a plain http URL as host, colon and port, with no path or trailing slash.
        /// </summary>
        public string formatUrl(string host, int port)
        {
            return string.Format(URL_FORMAT, host, port);
        }

        /// <summary>
        /// Null until the first successful startup. It is not cleared by shutdown or by the process
        /// exiting.
        /// </summary>
        public string Url { get { return url; } }
        #endregion

        #region events

        /// <summary>
        /// Raised when the started process exits, possibly on another thread, hence the lock.
        /// Resetting pid lets the next startup launch a fresh process instead of returning early.
        /// </summary>
        void p_Exited(object sender, EventArgs e)
        {
            log4.Info($"process filedepot exited");

            lock (locker)
            {
                //process exited
                this.pid = 0;
            }
        }
        #endregion
    }
}
