/*
 * Installs a backup product on the local machine and then drives it. The setup program is fetched
 * through the container link's file depot and run silently with a license key. Backup profile and
 * schedule files are then written from resource templates into the product's install folder, and
 * product and schedule status is read back as JSON from its command-line tool. The install folder
 * comes from the executable path of the AipService Windows service, and the tool path derived from
 * it is cached in aipControl the first time a CLI-calling method needs it. Each CLI call starts a
 * separate process, reads all of its standard output and keeps the text from the first brace on,
 * swallowing any exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using log4net;
using QuaneVex.Client.MAB.Properties;
using QuaneVex.Utilities;

namespace QuaneVex.Client.MAB.NetJapan
{
	public class ManagedNetJapan
	{
		/// <summary>
		/// Source handed to FileDownload with the link's file depot. The copy keeps the file name
		/// Setup_AIP.exe, which is also the process name IsSetupRunning looks for.
		/// </summary>
		private const string NetJapan_SETUP = "https://download.netjapan.eu/downloads/Products/AIP-quanevex/Setup_AIP.exe";
		private static readonly ILog log4 = LogManager.GetLogger(typeof(ManagedNetJapan));
		/// <summary>
		/// Full path of the CLI executable, empty until detectCLI sets it. Every CLI-calling method
		/// checks this first, so the service lookup runs once per instance.
		/// </summary>
		private string aipControl = string.Empty;

		/// <summary>
		/// Returns -5 when a setup process is already running, -1 when the download step throws, -2
		/// when starting the installer throws, and otherwise the installer's own exit code. A
		/// failed download callback or a file that is too small leaves the result at 0 with nothing
		/// run, so 0 alone does not show that an install happened.
		/// </summary>
		public int install(string licenseKey, QuaneVex.Agent.ContainerLink.IContainerLink link)
		{
			var dataDirectory = PathTools.getDataFolder();
			var netJapanDirectory = Path.Combine(dataDirectory, "NetJapan");
			int exitCode = 0;
			if (IsSetupRunning())
			{
				exitCode = -5;
				log4.Debug("Setup is already running");
			}
			else
			{
				try
				{
					// A failure here is only logged. The copy below then fails inside its own
					// handler, the existence check finds no file, and the method returns 0.
					if (!Directory.Exists(netJapanDirectory))
					{
						Directory.CreateDirectory(netJapanDirectory);
					}
				}
				catch (Exception e)
				{
					log4.Debug("Error creating NetJapan directory in ProgramData", e);
				}

				string localDownloadPath = Path.Combine(netJapanDirectory, "Setup_AIP.exe");
				bool doInstall = false;
				try
				{

					// Turns the callback-based download into a blocking call: both the success and
					// the failure callback set this event, and WaitOne below has no timeout.
					ManualResetEvent wait = new ManualResetEvent(false);
					FileDownload.Instance.download(NetJapan_SETUP, new TimeSpan(24, 0, 0), (file) =>
					{
						try
						{
							// Overwrites any earlier copy. A copy error is logged, and the event
							// is still set so that WaitOne returns.
							File.Copy(file, localDownloadPath, true);
						}
						catch (Exception ex)
						{
							log4.Debug("ManagedNetJapan copy setup", ex);
						}
						wait.Set();
					}, (ex) =>
					{
						log4.Debug("ManagedNetJapan download failed", ex);
						wait.Set();
					}, null, link.findFiledepot());
					wait.WaitOne();

					// Only existence and size are tested, so a file left by an earlier call also
					// passes, even when this download failed.
					if (!File.Exists(localDownloadPath))
					{
						log4.Debug("skipped due to file exists");
					}
					else
					{
						FileInfo file = new FileInfo(localDownloadPath);
						// For example, a 1,500,000-byte file is below this limit: it is not run,
						// and the method returns 0.
						const int MINIMUM_NETJAPAN_SETUP_SIZE_IN_BYTE = 2000000;
						if (file.Length < MINIMUM_NETJAPAN_SETUP_SIZE_IN_BYTE) // check if enough bytes
						{
							log4.Debug("skipped due to size");
						}
						else
						{
							doInstall = true;
						}
					}
				}
				catch (Exception ex)
				{
					log4.Debug("Error downloading NetJapan setup to folder", ex);
					exitCode = -1;
				}

				log4.Debug("doInstall: " + doInstall);

				if (doInstall)
				{
					try
					{
						using (Process p = new Process())
						{
							// Silent install switches. Only the license key comes from the caller,
							// and it is quoted so that a key with spaces or quotes stays one
							// argument. An empty or null key adds nothing after /Prodkey=.
							p.StartInfo = new ProcessStartInfo(localDownloadPath, "/S /AipReboot=NO /AipAgent=ADD /ImageExplorer=ADD /AipConsole=ADD /Prodkey=" + quoteArgument(licenseKey) + " /AutoActivate=YES");
							p.StartInfo.UseShellExecute = false;
							p.StartInfo.CreateNoWindow = true;
							p.StartInfo.WorkingDirectory = netJapanDirectory;
							p.Start();
							// Waits with no timeout, and the installer's exit code becomes the
							// method result unchanged.
							p.WaitForExit();
							exitCode = p.ExitCode;
						}
					}
					catch (Exception ex)
					{
						log4.Debug("Error installing NetJapan setup", ex);
						exitCode = -2;
					}

				}
			}
			return exitCode;
		}

		/// <summary>
		/// Fixes the schedule time at 20:00, which fills placeholder {0} in the schedule template.
		/// </summary>
		public void createSchedulesAndProfiles(string username, string password, string backupPath)
		{
			createSchedulesAndProfiles(username, password, "20:00", backupPath);
		}

		/// <summary>
		/// Writes a full profile, an incremental profile and one schedule, each from a resource
		/// template whose {0} is the backup path or the time, then restarts the AipControl service.
		/// An exception from any step before the restart is not caught here and leaves the later
		/// files unwritten.
		/// </summary>
		public void createSchedulesAndProfiles(string username, string password, string time, string backupPath)
		{
			ServiceControllerEx agentService = new ServiceControllerEx("AipService");
			// Quotes are stripped from the service's executable path before taking its folder; for
			// example, "C:\Prog\svc.exe" in quotes yields C:\Prog.
			string dirName = Path.GetDirectoryName(agentService.PathName.Replace("\"", ""));

			string profileDirectory = Path.Combine(dirName, "Profiles");

			string content = string.Format(Resources.Backup_QuaneVexFULL, backupPath);
			FileTools.WriteAlltext(Path.Combine(profileDirectory, "Backup_QuaneVex.xml"), content, true);
			// Credentials are sent only when both are non-empty. The CLI call names the profile
			// just written by its file name without the .xml extension.
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
			{
				encryptPassword("Backup_QuaneVex", username, password);
			}

			content = string.Format(Resources.Backup_QuaneVexINC, backupPath);
			FileTools.WriteAlltext(Path.Combine(profileDirectory, "Backup_QuaneVexINC.xml"), content, true);
			if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
			{
				encryptPassword("Backup_QuaneVexINC", username, password);
			}


			string scheduleDirectory = Path.Combine(dirName, "Schedules");
			// The schedule template gets only the time; it does not receive the backup path.
			content = string.Format(Resources.Backup_QuaneVexSchedule, time);
			FileTools.WriteAlltext(Path.Combine(scheduleDirectory, "Backup_QuaneVex.xml"), content, true);

			try
			{
				// Stop, then wait up to 30 seconds, then Start. If Stop throws, for example
				// because the service is not running, or the wait times out, Start is skipped and
				// only a log line remains.
				var control = new ServiceController("AipControl");
				control.Stop();
				control.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
				control.Start();
			}
			catch (Exception)
			{
				log4.Debug("Could not start AIPControl service");
			}
		}

		/// <summary>
		/// Returns an empty list when the CLI produced no output, which is also what any failure to
		/// run it gives. Missing JSON keys throw from the casts or from the Value accesses below.
		/// </summary>
		public List<BackupJob> getBackupJobs()
		{
			List<BackupJob> foundJobs = new List<BackupJob>();

			if (string.IsNullOrEmpty(aipControl))
			{
				detectCLI();
			}

			string json = getOutputFromAIP(aipControl, "schedules_json");

			if (!string.IsNullOrEmpty(json))
			{
				// getOutputFromAIP cuts everything before the first '{', so output holding a brace
				// reaches the parser. Output without any brace is passed unchanged as the
				// CLIException text.
				if (!json.Contains("{") && !json.Contains("}"))
				{
					throw new CLIException("CLI error on schedules_json", json);
				}

				JArray schedules = (JArray)JObject.Parse(json)["schedules"];

				foreach (var scheduleAsObject in schedules)
				{
					JObject schedule = (JObject)scheduleAsObject;
					BackupJob job = new BackupJob();
					job.Name = ((JValue)schedule["name"]).Value.ToString();

					string lastRunString = ((JValue)schedule["last_run"]).Value.ToString();
					// Any value other than "0" is parsed as a Unix timestamp and converted to
					// local time. A non-numeric value throws FormatException.
					if (lastRunString != "0")
					{
						job.LastRunTime = DateTools.UnixTimeStampToDateTime(long.Parse(lastRunString)).ToLocalTime();
					}

					if (((JValue)schedule["enabled"]).Value.ToString() == "1")
					{
						job.IsEnabled = true;
					}

					// Only 0 counts as OK, and every other code counts as Failed. For example,
					// -141 gives Failed with the message "No matching schedule found".
					int result = int.Parse(((JValue)schedule["last_result"]).Value.ToString());
					if (result == 0)
					{
						job.LastResult = BackupState.OK;
					}
					else
					{
						job.LastResult = BackupState.Failed;
					}
					job.LastStatusMessage = convertExitCodeToStatusMessage(result);

					foundJobs.Add(job);
				}

			}

			return foundJobs;
		}


		/// <summary>
		/// Returns null when the CLI produced no output. Otherwise it returns name, version,
		/// remaining license days and the schedule list, the last from a second CLI call that can
		/// throw on its own.
		/// </summary>
		public NetJapanProduct getProductInfo()
		{
			NetJapanProduct product = null;

			if (string.IsNullOrEmpty(aipControl))
			{
				detectCLI();
			}

			string json = getOutputFromAIP(aipControl, "serviceinfo_json");

			if (!string.IsNullOrEmpty(json))
			{
				if (!json.Contains("{") && !json.Contains("}"))
				{
					throw new CLIException("CLI error on serviceinfo_json", json);
				}

				product = new NetJapanProduct();

				log4.Debug("JSON Product: " + json);

				JObject o = (JObject)JObject.Parse(json)["serviceinfo"];

				product.ProductName = ((JValue)o["product_name"]).Value.ToString();
				product.Version = ((JValue)o["version"]).Value.ToString();
				// The value is trimmed before int.Parse, so surrounding whitespace is accepted,
				// but a non-number throws FormatException.
				product.RemainingLicenseInDays = int.Parse(((JValue)o["time_limit"]).Value.ToString().Trim());
				product.Jobs = getBackupJobs();
			}

			return product;
		}

		/// <summary>
		/// Counts processes named like the downloaded installer. If the process query throws, the
		/// result is false, so install goes ahead.
		/// </summary>
		private bool IsSetupRunning()
		{
			bool result = false;
			try
			{
				result = Process.GetProcessesByName("Setup_AIP").Length > 0;
			}
			catch (Exception e)
			{
				log4.Debug("Check if setup is running failed", e);
			}
			return result;
		}

		private void encryptPassword(string profileName, string username, string password)
		{
			if (string.IsNullOrEmpty(aipControl))
			{
				detectCLI();
			}

			// The profile name is not quoted, while the credentials are. The CLI output is
			// discarded, so a rejected password goes unnoticed here.
			getOutputFromAIP(aipControl, "profileuser " + profileName + " " + quoteArgument(username) + " " + quoteArgument(password));
		}

		/// <summary>
		/// Quotes one argument by the C runtime's Windows command-line rules. Null, empty, and
		/// values without space, tab or double quote come back unchanged. For example, a"b c
		/// becomes "a\"b c" and x y\ becomes "x y\\".
		/// </summary>
		private static string quoteArgument(string value)
		{
			if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
			{
				return value;
			}

			StringBuilder quoted = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				// Backslashes are only counted here, because how many to emit depends on the next
				// character.
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				// A run of n backslashes before a quote becomes 2n+1, so both the backslashes and
				// the quote stay literal; before any other character the n backslashes are kept as
				// they are. For example, one backslash followed by a quote gives three backslashes
				// and the quote.
				quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				backslashes = 0;
				quoted.Append(c);
			}
			// Trailing backslashes are doubled so the closing quote below is not read as escaped.
			quoted.Append('\\', backslashes * 2);
			quoted.Append('"');
			return quoted.ToString();
		}

		private void detectCLI()
		{
			ServiceControllerEx agentService = new ServiceControllerEx("AipService");
			string dirName = Path.GetDirectoryName(agentService.PathName.Replace("\"", ""));
			// The file is not checked for existence, so a wrong path only shows later as empty
			// output from getOutputFromAIP.
			aipControl = Path.Combine(dirName, "AIPControl.exe");
			log4.Debug("Detected CLI: " + aipControl);
		}

		/// <summary>
		/// Returns the tool's standard output from the first '{' on. If the process cannot start or
		/// reading fails, the exception is swallowed and the result is empty.
		/// </summary>
		private string getOutputFromAIP(string cliPath, string command)
		{
			Process process = null;
			string data = string.Empty;
			try
			{
				process = new Process();
				process.StartInfo = new ProcessStartInfo(cliPath, command);
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.Start();

				// ReadToEnd returns only when the output stream closes, and there is no timeout.
				// Standard error is neither redirected nor read.
				data = process.StandardOutput.ReadToEnd();

				if (data.Contains("{"))
				{
					// Drops leading text before the first brace; for example, a banner line
					// followed by {"schedules":[]} leaves only the JSON. Output without a brace is
					// returned whole.
					data = data.Remove(0, data.IndexOf("{"));
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				try
				{
					// Close runs whether or not an error occurred, and its own errors are ignored
					// so that the text read so far is still returned.
					if (process != null)
						process.Close();
				}
				catch (Exception)
				{
				}
			}
			return data;
		}

		/// <summary>
		/// Maps a CLI result code to text. Any code not listed, for example 2 or -100, yields
		/// "Unknown status".
		/// </summary>
		private string convertExitCodeToStatusMessage(int code)
		{
			string message = "Unknown status";
			switch (code)
			{
				case 0:
					message = "No error";
					break;
				case 1:
					message = "Data did not all fit in the pipe";
					break;
				case -1:
					message = "Operation cancelled by user";
					break;
				case -2:
					message = "partial success";
					break;
				case -99:
					message = "Invalid command to service";
					break;
				case -101:
					message = "Bad parameter(s) to the Service";
					break;
				case -103:
					message = "Service not installed or enabled";
					break;
				case -105:
					message = "All pipes are busy";
					break;
				case -107:
					message = "Error reading pipe";
					break;
				case -111:
					message = "Service disabled";
					break;
				case -115:
					message = "Access denied to service";
					break;
				case -117:
					message = "Buffer was too small to hold data";
					break;
				case -121:
					message = "Copy Engine failed to start";
					break;
				case -131:
					message = "No such AIP.ini configuration parameter";
					break;
				case -133:
					message = "Invalid configuration value";
					break;
				case -135:
					message = "Can't write to AIP.ini";
					break;
				case -137:
					message = "AIP.ini configuration parameter is empty";
					break;
				case -141:
					message = "No matching schedule found";
					break;
				case -150:
					message = "Windows update is running";
					break;
				case -151:
					message = "USB HDD destination unplugged";
					break;
				case -161:
					message = "Task not found";
					break;
				case -162:
					message = "Task is pending";
					break;
				case -201:
					message = "No drive found";
					break;
				case -203:
					message = "Removable drive found";
					break;
				case -205:
					message = "Unsupported drive found";
					break;
				case -211:
					message = "No volume mounted on device";
					break;
				case -213:
					message = "Device has volume mounted";
					break;
				case -215:
					message = "Volume already mounted";
					break;
				case -217:
					message = "Volume in-use - cannot lock";
					break;
				case -231:
					message = "Error getting or setting drive partition";
					break;
				case -233:
					message = "Error no partition in drive layout";
					break;
				case -235:
					message = "Error no extended partition in drive layout";
					break;
				case -237:
					message = "Error no logical partitions in drive layout";
					break;
				case -239:
					message = "Error delete a system partition.";
					break;
				case -241:
					message = "Many partitions on a disk";
					break;
				case -243:
					message = "Many disks on a system";
					break;
				case -245:
					message = "Invalid disk info";
					break;
				case -301:
					message = "Invalid Profile";
					break;
				case -303:
					message = "Profile file not found";
					break;
				case -305:
					message = "Profile string too long";
					break;
				case -307:
					message = "Can't write to profile";
					break;
				case -309:
					message = "Invalid profile name";
					break;
				case -311:
					message = "Could not start VSS";
					break;
				case -312:
					message = "snapshot not found";
					break;
				case -321:
					message = "Error running script";
					break;
				case -330:
					message = "launch a program but failed";
					break;
				case -331:
					message = "(unsupported client version)";
					break;
				case -340:
					message = "Do replication error";
					break;
				case -341:
					message = "No enough free space on target";
					break;
				case -401:
					message = "Image file not found";
					break;
				case -403:
					message = "Path to image file not found";
					break;
				case -405:
					message = "Access denied to image file";
					break;
				case -407:
					message = "Image chunk not found";
					break;
				case -409:
					message = "Image file version unsupported";
					break;
				case -411:
					message = "Bad magic in image file -probably not an image file";
					break;
				case -413:
					message = "Image corrupt or truncated";
					break;
				case -415:
					message = "Image password is not correct";
					break;
				case -417:
					message = "Image name is invalid";
					break;
				case -419:
					message = "Device not found.Is aip.sys installed?";
					break;
				case -421:
					message = "Mount attempted on existing drive";
					break;
				case -423:
					message = "Mount failed";
					break;
				case -425:
					message = "All devices in use";
					break;
				case -427:
					message = "Restore target volume not found";
					break;
				case -429:
					message = "Restore source volume in image not found";
					break;
				case -431:
					message = "Restore target volume too small";
					break;
				case -433:
					message = "Restore target volume wrong size";
					break;
				case -435:
					message = "The base image of a differential has been modified";
					break;
				case -437:
					message = "The image could not be mounted writable because it has dependent images";
					break;
				case -438:
					message = "The image is used";
					break;
				case -439:
					message = "A dependent incremental image is missing or inaccessible";
					break;
				case -441:
					message = "Could not assign a drive letter to a volume";
					break;
				case -443:
					message = "Error creating new target volume";
					break;
				case -445:
					message = "Cannot use Restore Disk to restore a Dynamic Disk";
					break;
				case -447:
					message = "Source volume must be NTFS to restore to a Dynamic Disk";
					break;
				case -449:
					message = "The size of volume has changed since base image was created";
					break;
				case -451:
					message = "The source for an Incremental or Differential image does not match the base image.";
					break;
				case -452:
					message = "$AIPMAP missing.";
					break;
				case -455:
					message = "Create source volume or disk in computer not found";
					break;
				case -456:
					message = "Unsupportted image filesystem";
					break;
				case -457:
					message = "The remote path is not a directory";
					break;
				case -459:
					message = "Connection to remote path refused";
					break;
				case -461:
					message = "directory not empty";
					break;
				case -463:
					message = "copy process failed";
					break;
				case -465:
					message = "copy folder to sub folder(dead loop)";
					break;
				case -501:
					message = "Schedule file not found";
					break;
				case -503:
					message = "Invalid schedule name";
					break;
				case -505:
					message = "Schedule corrupt";
					break;
				case -507:
					message = "Can't write to schedule";
					break;
				case -509:
					message = "Invalid schedule parameter";
					break;
				case -521:
					message = "Dedup error";
					break;
				case -551:
					message = "File not found";
					break;
				case -552:
					message = "file path name too long";
					break;
				case -553:
					message = "No open file";
					break;
				case -555:
					message = "File already open";
					break;
				case -557:
					message = "End of file";
					break;
				case -559:
					message = "Error writing to file";
					break;
				case -571:
					message = "Socket error";
					break;
				case -572:
					message = "Communication data from wire is not as suppose";
					break;
				case -573:
					message = "wrong password for remote control";
					break;
				case -574:
					message = "(remote user priviledge)";
					break;
				case -575:
					message = "communication data from wire is not as suppose";
					break;
				case -581:
					message = "Error connecting to remote computer";
					break;
				case -583:
					message = "Error logging on a remote user";
					break;
				case -585:
					message = "User is not an admin of remote computer";
					break;
				case -587:
					message = "WebDAV error";
					break;
				case -588:
					message = "FTP error";
					break;
				case -591:
					message = "Error logging on as network user";
					break;
				case -593:
					message = "Password is incorrect";
					break;
				case -594:
					message = "Error in response from the HTTP server";
					break;
				case -601:
					message = "Sector Tracking driver not installed";
					break;
				case -603:
					message = "Source volume is not being tracked";
					break;
				case -605:
					message = "Tracking was started using a different base image";
					break;
				case -611:
					message = "E-mail not configured";
					break;
				case -612:
					message = "E-mail Server return an error";
					break;
				case -701:
					message = "(Pipeline Error)";
					break;
				case -702:
					message = "Disk full";
					break;
				case -704:
					message = "missing the file 'rfehelper.exe'";
					break;
				case -705:
					message = "invalid username&password for local pc";
					break;
				case -706:
					message = "empty username for remote pc";
					break;
				case -707:
					message = "invalid username &password for remote pc";
					break;
				case -708:
					message = "Target path is not directory";
					break;
				case -709:
					message = "Connection failed";
					break;
				case -710:
					message = "Same Name error for file / folder copy and rename";
					break;
				case -711:
					message = "Connection timeout";
					break;
				case -712:
					message = "Connection refused";
					break;
				case -713:
					message = "Path not found";
					break;
				case -714:
					message = "Open directory failed";
					break;
				case -720:
					message = "MySQL is not running";
					break;
				case -730:
					message = "Error connecting to MySQL";
					break;
				case -740:
					message = "No new updates are available";
					break;
				case -741:
					message = "Error occured in the HTTP/ HTTPS request";
					break;
				case -742:
					message = "HTTP lib is not initalized";
					break;
				case -750:
					message = "(AU None)";
					break;
				case -800:
					message = "Virtual disk partition layout couldn't be read.";
					break;
				case -901:
					message = "No Protection";
					break;
				case -902:
					message = "License or evaluation term has expired";
					break;
				case -903:
					message = "License is already activated.";
					break;
				case -904:
					message = "Serial number or activation key is invalid.";
					break;
				case -905:
					message = "The activation is success.";
					break;
				case -906:
					message = "License term has expired for the IT Pro edition";
					break;
				case -990:
					message = "Time out error";
					break;
				case -999:
					message = "Some unexpected Windows error";
					break;
				//Wrapping license interface error code
				case -910:
					message = "Common license error";
					break;
				case -911:
					message = "Product key missing in registry";
					break;
				case -912:
					message = "Product key tampered in registry";
					break;
				case -913:
					message = "Product key not support";
					break;
				case -914:
					message = "Invalid license key";
					break;
				case -915:
					message = "Error during run online activation";
					break;
				//NJMount
				case -920:
					message = "Drive to map is invalid or in use";
					break;
				//NetJapan.NetworkCard.Dll
				case -930:
					message = "Get Adapters info failed";
					break;
				// -930 and -931 give the same text, so the message alone cannot tell them apart.
				case -931:
					message = "Get Adapters info failed";
					break;
				case -932:
					message = "Set ip failed";
					break;
				case -933:
					message = "Set dns failed";
					break;
				case -934:
					message = "IP already used";
					break;
				case -935:
					message = "Write registry failed";
					break;
				case -936:
					message = "Release IP failed";
					break;
				case -937:
					message = "Renew IP failed";
					break;
				case -938:
					message = "Load Adapter interface info failed";
					break;
				case -950:
					message = "Dll not found";
					break;
				case -951:
					message = "Function in Dll not found";
					break;
			}
			return message;
		}
	}
}
