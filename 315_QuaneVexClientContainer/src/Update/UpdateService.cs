using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.Client.Communicator.Rest;
using QuaneVex.Interfaces.Communicator;
using QuaneVex.Utilities;
using QuaneVex.Utilities.FileWriter;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

/// <summary>
/// Namespace for the update operations
/// </summary>
namespace QuaneVex.Client.Container.Update
{
	public class UpdateService
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof(UpdateService));

		private Timer timer;
		private string servletUrl;
		private string containerId;
		private string[] downloadHosts;
		private int installedVersion;
		private int availableVersion;
		private RestDispatcher dispatcher;

		private readonly string APP_DIR;
		private readonly string UPDATE_DIR;
		private readonly string UPDATER_PATH;

		private int failedProcessStarts = 0;

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="containerId">ID of the container</param>
		/// <param name="servletUrl">URL for the update check</param>
		/// <param name="downloadHosts">URLs for downloading the updates</param>
		/// <param name="dispatcher">Call dispatcher</param>
		public UpdateService(string containerId, string servletUrl, string[] downloadHosts, IRequestDispatcher dispatcher)
		{
			this.servletUrl = servletUrl;
			this.downloadHosts = downloadHosts;
			this.containerId = containerId;

			installedVersion = GenericContainer.Version;

			if (!(dispatcher is RestDispatcher))
			{
				log4.Fatal("dispatcher is not of type RestDispatcher, Update won't work!");
			}

			this.dispatcher = (RestDispatcher)dispatcher;

			APP_DIR = PathTools.getRootPath();
			UPDATE_DIR = PathTools.getUpdatePath();
			UPDATER_PATH = Path.Combine(APP_DIR, Constants.EXECUTABLE_UPDATER_NAME);

			log4.InfoFormat("finished create updater with version {0}", installedVersion);
		}

		/// <summary>
		/// Check whether an update is available
		/// </summary>
		/// <returns>Boolean value which indicate that an update is available or not</returns>
		public bool isUpdateAvailable()
		{
			bool update = false;
			Dictionary<string, object> parameters = new Dictionary<string, object>();

			parameters.Add("installedVersion", installedVersion);

			try
			{
				IRestResult result = dispatcher.get(servletUrl, string.Format("/2/update/{0}", containerId), parameters, true);

				// Any failure of the request or a missing flag leaves the result false, so the
				// timer simply retries on the next tick.
				update = (bool)result.Json["update"];
				if (update)
				{
					try
					{
						availableVersion = (int)result.Json["availableVersion"];
						log4.InfoFormat("update version {0} available", availableVersion);
					}
					catch (Exception e)
					{
						log4.Error("error parsing version", e);
						// Reporting no update keeps update() from running with a stale
						// availableVersion.
						update = false;
					}
				}
			}
			catch (Exception e)
			{
				log4.Error("error reading update version", e);
			}

			return update;
		}

		/// <summary>
		/// Execute the updater and so update the software 
		/// </summary>
		public void update()
		{
			ReviveFileWriter.Instance.setLong(false);
			// A running updater keeps its executable locked, and the download below overwrites
			// that file in the application directory.
			killRunningUpdater();
			if (downloadFiles(availableVersion))
				callUpdater();
		}

		/// <summary>
		/// Kill all running updater processes
		/// </summary>
		private void killRunningUpdater()
		{
			Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Constants.EXECUTABLE_UPDATER_NAME));
			if (processes.Length < 1)
			{
				log4.InfoFormat("no process {0} found", Constants.EXECUTABLE_UPDATER_NAME);
				return;
			}

			log4.InfoFormat("{0} processes {1} found", processes.Length, Constants.EXECUTABLE_UPDATER_NAME);
			foreach (Process p in processes)
			{
				log4.InfoFormat("kill process {0} {1}", p.Id, Constants.EXECUTABLE_UPDATER_NAME);
				try
				{
					p.Kill();
					p.Dispose();
				}
				catch (Exception e)
				{
					log4.Error(e);
				}
			}
		}

		/// <summary>
		/// Method to start the timer service to check after every 6 hours
		/// </summary>
		public void startUpdateService()
		{
			log4.Debug("update timer started");
			// The first check happens six hours after start, not immediately. The field keeps the
			// timer referenced so it is not collected.
			timer = new Timer(timer_Elapsed, null, Constants.GetMSecByH(6), Constants.GetMSecByH(6));
		}

		/// <summary>
		/// Event method for the timer to call the update check
		/// </summary>
		/// <param name="sender"></param>
		private void timer_Elapsed(object sender)
		{
			if (isUpdateAvailable())
			{
				log4.Info("update is required");
				try
				{
					update();
				}
				catch (Exception e)
				{
					log4.Error(e);
				}
			}
		}

		/// <summary>
		/// Returns the first host whose probe answers OK, or servletUrl when none does or the array
		/// is empty. An exception from a probe ends the search and propagates.
		/// </summary>
		private string findDownloadHost(string[] hosts)
		{
			foreach (string download in hosts)
			{
				if (dispatcher.get(download, "/update/validTarget").IsOK)
				{
					return download;
				}
			}

			return servletUrl;
		}

		/// <summary>
		/// Download the update-files to the update-folder
		/// </summary>
		/// <returns>true, if the files where downloaded or false if no files where downloaded</returns>
		public bool downloadFiles(int version)
		{
			try
			{
				string download = findDownloadHost(downloadHosts);
				// The chosen host string must end with a slash, because "update/" is appended
				// directly.
				download += "update/";

				if (!Directory.Exists(UPDATE_DIR))
				{
					Directory.CreateDirectory(UPDATE_DIR);
				}

				// The updater executable and its config go into the application directory, and
				// only the zip goes into the update directory.
				downloadFile(download + Constants.EXECUTABLE_UPDATER_NAME, UPDATER_PATH);

				downloadFile(download + Constants.EXECUTABLE_UPDATER_NAME + ".config", UPDATER_PATH + ".config");

				downloadFile(download + "QuaneVexUpdate_" + version.ToString() + ".zip",
					Path.Combine(UPDATE_DIR, "QuaneVexUpdate_" + version.ToString() + ".zip"));
				return true;
			}
			catch (Exception e)
			{
				log4.Error(e);
				throw new Exception("Can't download update. Please contact the support");
			}
		}

		/// <summary>
		/// Check if the update-files exists in the update-folder
		/// </summary>
		/// <returns>True, if all files exists and false if not all files exists</returns>
		public bool hasUpdateFiles(int version)
		{
			string AppFolder = PathTools.getRootPath();
			string UpdateFolder = PathTools.getUpdatePath();

			List<String> Files = new List<String>();
			Files.Add(UPDATER_PATH);
			Files.Add(UPDATER_PATH + ".config");
			Files.Add(Path.Combine(UpdateFolder, "QuaneVexUpdate_" + version.ToString() + ".zip"));

			return hasFiles(Files);
		}

		/// <summary>
		/// Check if all given files exists in the filesystem
		/// </summary>
		/// <param name="files">files to check</param>
		/// <returns>all files exists</returns>
		private bool hasFiles(List<string> files)
		{
			// An empty list counts as all files existing.
			bool exists = true;
			foreach (string file in files)
				if (!File.Exists(file))
					exists = false;
			return exists;
		}

		private void copyIfNewer(string from, string to)
		{
			if (!File.Exists(to))
			{
				log4.InfoFormat("copy {0} to {1} because destination does not exist", from, to);
				File.Copy(from, to);
			}

			// File.Copy keeps the source's write time, so a file copied just above is not copied a
			// second time. An existing file is replaced only when the source is strictly newer.
			if (File.GetLastWriteTimeUtc(from) > File.GetLastWriteTimeUtc(to))
			{
				log4.InfoFormat("copy {0} to {1} because destination is older", from, to);
				File.Copy(from, to, true);
			}
		}

		/// <summary>
		/// Copy the update-files to the service update-folder
		/// </summary>
		/// <returns>true, if the files are correctly copied or previously existed</returns>
		public bool copyToServiceFolder(int version)
		{
			// if the update process is called from the runnign instance, the update files have to be 
			// copied to the update dir in the service app directory
			// otherwise the IO update process wont find them
			string serviceUpdatePath = Path.Combine(PathTools.getServicePath(), "update");
			string serviceUpdaterPath = System.IO.Path.Combine(serviceUpdatePath, Constants.EXECUTABLE_UPDATER_NAME);
			string serviceUpdaterConfigPath = System.IO.Path.Combine(serviceUpdatePath, Constants.EXECUTABLE_UPDATER_NAME) + ".config";
			string serviceUpdateZip = System.IO.Path.Combine(serviceUpdatePath, "QuaneVexUpdate_" + version.ToString() + ".zip");

			if (!Directory.Exists(serviceUpdatePath))
			{
				Directory.CreateDirectory(serviceUpdatePath);
			}

			//checkfile if they exist already
			List<string> serviceUpdateFiles = new List<string>();
			serviceUpdateFiles.Add(serviceUpdaterPath);
			serviceUpdateFiles.Add(serviceUpdaterConfigPath);
			serviceUpdateFiles.Add(serviceUpdateZip);

			// Existence is checked before copying, so a failed overwrite still counts as success
			// when the service folder already holds all three files, which may belong to an
			// earlier download.
			bool serviceUpdatePreviouslyExisten = hasFiles(serviceUpdateFiles);
			try
			{
				copyIfNewer(UPDATER_PATH, serviceUpdaterPath);
				copyIfNewer(UPDATER_PATH + ".config", serviceUpdaterConfigPath);
				copyIfNewer(Path.Combine(UPDATE_DIR, "QuaneVexUpdate_" + version.ToString() + ".zip"), serviceUpdateZip);
			}
			catch (Exception e)
			{
				if (serviceUpdatePreviouslyExisten)
				{
					log4.Warn("the update files could not be copied to the service directory, but they exist there. maybe the files are in use.", e);
					return serviceUpdatePreviouslyExisten;
				}

				log4.Error("the update files could not be copied to the service directory and don't exist there.", e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Download a single file from the download host
		/// </summary>
		/// <param name="url">URL of the file to download</param>
		/// <param name="saveto">Filepath where to save the downloaded file</param>
		/// <returns></returns>
		private bool downloadFile(string url, string saveto)
		{
			int tries = 0;
			// Never returns false: it loops until a download succeeds or tryDownloadFile throws.
			while (!tryDownloadFile(url, saveto, ref tries))
				Thread.Sleep(5000);
			return true;
		}

		/// <summary>
		/// Retries are counted through the ref argument: each failure increments it, and a failure
		/// seen with tries above 3 throws. With tries starting at 0 this allows five attempts, and
		/// the caller waits 5 s after each of the first four.
		/// </summary>
		private bool tryDownloadFile(string url, string saveto, ref int tries)
		{
			try
			{
				WebClient Client = new WebClient();
				// A fresh GUID query string makes every request URL distinct, so no HTTP cache
				// between client and host can answer it from an earlier request.
				Client.DownloadFile(url + "?" + Guid.NewGuid().ToString(), saveto);
				log4.InfoFormat("downloaded {0} to {1}", url, saveto);
				return true;
			}
			catch (Exception e)
			{
				log4.ErrorFormat("failed download {0} to {1}", url, saveto);
				log4.Error(e);

				if (tries > 3)
					throw new Exception("Can't download update file. Too many retries");

				tries = tries + 1;
			}
			return false;
		}

		/// <summary>
		/// Call the method from the update proggram to execute the updates
		/// </summary>
		private void callUpdater()
		{
			try
			{
				log4.InfoFormat("set update information to version " + availableVersion.ToString());
				UpdateFileWriter.Instance.setVersion(availableVersion);
			}
			catch (Exception ex)
			{
				log4.Error(ex);
				// The counter spans all calls and is never reset, so every failure from the fourth
				// onward throws.
				failedProcessStarts++;
				if (failedProcessStarts > 3)
					throw new Exception("Can't start update process. Please contact the support");
			}
		}
	}
}
