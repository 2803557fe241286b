/*
 * Runs a software inventory in two steps. The constructor checks a preparation transfer file and
 * finds the helper executable beside the running assembly. PerformSoftwareScan first runs the
 * helper on the file's "ScanPreparationFile" entry, which it writes to a temp script, within
 * ExecutionTimeout, and then reads installed software through RegistryScanner. Along the way it
 * records diagnostics as sorted "key=value" strings that LastScanMetaInfo returns.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Reflection;
using log4net;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.UtilityClasses;
using Solrovio.BSTOL;
using Solrovio.BSTOL.Consts;
using Solrovio.BSTOL.DataTransfer;
using WUApiLib;

namespace Solrovio.WELRATO.Module
{
	/// <summary>
	/// Module to perform a scan
	/// </summary>
	public class SoftwareScanModule : BasePatchModule
	{
		public SoftwareScanModule(bool includesSoftware, string scanPreparationFileName)
		{
			// If includesSoftware is false or the name is null or empty, neither file is checked
			// and both readonly fields stay null.
			if (includesSoftware && !string.IsNullOrEmpty(scanPreparationFileName))
			{
				_scanPreparationFile = CreateSoftwareScanPreperationFile(scanPreparationFileName);
				_bdsRunExecutable = LocateBdsRunExecutable();
			}
			// One hour becomes 3,600,000 ms when ExecutePreparationFile converts it to an int
			// timeout. A TimeSpan beyond Int32.MaxValue milliseconds makes Convert.ToInt32 throw
			// OverflowException.
			ExecutionTimeout = TimeSpan.FromHours(1.0);
		}

		private readonly string _bdsRunExecutable;

		private readonly TransferFile _scanPreparationFile;

		private readonly List<string> _lastScanMetaInfo = new List<string>();

		public string[] LastScanMetaInfo
		{
			// Returns a copy, so callers can't change the stored list.
			get { return _lastScanMetaInfo.ToArray(); }
		}

		public TimeSpan ExecutionTimeout { get; set; }

		public List<WindowsSoftwareRegistryItem> PerformSoftwareScan()
		{
			using (_log.Method("PerformSoftwareScan"))
			{
				// Cleared at the start of each scan, so the meta info describes only the latest
				// run.
				_lastScanMetaInfo.Clear();
				_log.Info("Prepare software scan ...");
				// The preparation step runs before the registry scan and is synchronous. If it
				// throws, no registry scan happens.
				ExecutePreparationFile();
				_log.Info("Software scan started  ...");
				List<WindowsSoftwareRegistryItem> windowsSoftwareRegistryItems = RegistryScanner.ExecuteScan();
				_log.Info(string.Format("Software scan complete, found {0} entries", windowsSoftwareRegistryItems.Count));

				AddMetaInfo("SoftwareEntriesFound", windowsSoftwareRegistryItems.Count.ToString());

				return windowsSoftwareRegistryItems;
			}
		}

		/// <summary>
		/// Joins the items with ';' and trims trailing separators: "a","b" gives "a;b;" and then
		/// "a;b". An empty collection gives an empty string.
		/// </summary>
		private static string Zip(StringCollection collection)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string s in collection)
			{
				sb.Append(s).Append(';');
			}
			return sb.ToString().TrimEnd(ArrayConsts.Semicolon);
		}

		/// <summary>
		/// Same joining as the string overload, but it uses each identity's UpdateID.
		/// </summary>
		private static string Zip(HashSet<IUpdateIdentity> collection)
		{
			StringBuilder sb = new StringBuilder();
			foreach (IUpdateIdentity s in collection)
			{
				sb.Append(s.UpdateID).Append(';');
			}
			return sb.ToString().TrimEnd(ArrayConsts.Semicolon);
		}

		private static string LocateBdsRunExecutable()
		{
			string bRcsAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string bdsRunPath = Path.Combine(bRcsAssemblyDirectory, FileConsts.BBSRunExecutableFileName);
			// The helper must sit in the same directory as the executing assembly. Otherwise
			// construction fails with RequiredFileNotFoundException.
			if (!File.Exists(bdsRunPath))
			{
				throw new RequiredFileNotFoundException(bdsRunPath);
			}
			return bdsRunPath;
		}

		private TransferFile CreateSoftwareScanPreperationFile(string scanPreparationFileName)
		{
			using (_log.Method("SoftwareScanModule"))
			{
				// The checks run in order: the file exists, IsVersionAtLeast(1, 2) holds, and the
				// named entry is present. Each failure throws ArgumentException with the file
				// name.
				if (!File.Exists(scanPreparationFileName))
				{
					throw new ArgumentException("Scan preparation file '" + scanPreparationFileName +
					                            "' doesn't exist.");
				}
				TransferFile tf = new TransferFile(new FileInfo(scanPreparationFileName));
				if (!tf.IsVersionAtLeast(1, 2))
				{
					throw new ArgumentException("Scan preparation file '" + scanPreparationFileName +
					                            "' has wrong version <" + tf.TransferFileVersion + ">");
				}
				if (!tf.GetFileNames().Contains("ScanPreparationFile"))
				{
					throw new ArgumentException("Scan preparation file '" + scanPreparationFileName +
					                            "' doesn't contain the mandatory data.");
				}
				return tf;
			}
		}

		private void ExecutePreparationFile()
		{
			using (_log.Method("ExecutePreparationFile"))
			{
				string tempfile = null;
				// The wrapper gets one delegate that builds a unique temp path and another that
				// deletes that file.
				using (new UsingWrapper(
					       () =>
					       {
						       tempfile = Path.Combine(Path.GetTempPath() + "welraTo_" + Guid.NewGuid());
					       },
					       () => File.Delete(tempfile)))
				{
					int timeout = Convert.ToInt32(ExecutionTimeout.TotalMilliseconds);
					_log.DebugFormat("Max. execution time: <{0}>", timeout);
					string fileContentPreparationFile = _scanPreparationFile.GetFile("ScanPreparationFile");
					// Script text is written as ISO-8859-1, so characters outside Latin-1 won't
					// keep their value.
					File.WriteAllText(tempfile, fileContentPreparationFile, Encoding.GetEncoding("ISO-8859-1"));
					_log.Debug("Preparation data written to '" + tempfile + "'");
					if (!File.Exists(tempfile))
					{
						throw new ArgumentException("Failed to write preparation file '" + tempfile + "'");
					}

					AddMetaInfo("ExecutePreparationFile.Timeout", ExecutionTimeout.ToString());

					const string iniContent = "[BMSVars]\r\nBMSVersion=weltaVio";
					// install.ini is a relative path, so it is written to the process's current
					// directory, and its full path is passed through /Vars.
					File.WriteAllText(
						"install.ini",
						iniContent);
					string iniPath = new FileInfo("install.ini").FullName;
					ProcessStartInfo startInfo = new ProcessStartInfo(_bdsRunExecutable,
						"/Script:\"" + tempfile + "\" /Vars:\"" + iniPath + "\" /s /hideprogress" ?? string.Empty);
					startInfo.CreateNoWindow = true;
					startInfo.ErrorDialog = false;
					startInfo.UseShellExecute = false;
					startInfo.RedirectStandardError = true;
					startInfo.RedirectStandardInput = true;
					startInfo.RedirectStandardOutput = true;

					List<string> outputLines = new List<string>();

					if (!File.Exists(startInfo.FileName))
					{
						throw new ArgumentException("File '" + startInfo.FileName + "' doesn't exist.");
					}
					using (Process process = new Process())
					{
						process.StartInfo = startInfo;
						_log.Debug("Start process: " + process.StartInfo.FileName + " " + process.StartInfo.Arguments);
						process.Start();
						// start monitor thread for read out of console output
						ThreadPool.QueueUserWorkItem(
							_ =>
							{
								using (StreamReader sr = process.StandardOutput)
								{
									while (!sr.EndOfStream)
									{
										string line = sr.ReadLine();
										outputLines.Add(line);
									}
								}
							});

						bool wasExited = false;
						// The parameterless wait runs only after the timed wait has already seen
						// the process exit.
						if (process.WaitForExit(timeout))
						{
							process.WaitForExit();
							wasExited = true;
						}
						string consoleOutput = string.Join(Environment.NewLine, outputLines.ToArray());
						if (string.IsNullOrEmpty(consoleOutput.Trim()) == false)
						{
							AddMetaInfo("SoftwareScanConsoleOutput", consoleOutput);
						}
						// Three outcomes are possible. An exit within the timeout is checked for
						// exit code 0. An exit after the timed wait returned false raises
						// TimeoutException. A process still running is killed and raises
						// InvalidOperationException.
						if (process.HasExited)
						{
							if (wasExited)
							{
								// we need to sleep a few milliseconds to ensure
								// that the used EventLogAppender has finished
								// writing
								Thread.Sleep(1000);
								if (process.ExitCode == 0)
								{
									_log.Debug("Preparation process finished");
								}
								else
								{
									_log.Warn(string.Format("Software scan preparation command failed; ExitCode=<{0}>",
										process.ExitCode));
									_log.Debug("Console Output" + Environment.NewLine + consoleOutput);
									throw new InvalidOperationException("Failed to execute preparation command");
								}
							}
							else
							{
								_log.Debug("Console Output" + Environment.NewLine + consoleOutput);
								throw new TimeoutException(
										string.Format("Failed to execute preparation command within specified time of <{0}> seconds",
										ExecutionTimeout));
							}
						}
						else
						{
							_log.Debug("Console Output" + Environment.NewLine + consoleOutput);
							process.Kill();
							throw new InvalidOperationException(
								string.Format("Failed to execute preparation command; process did not finish within <{0}>",
									ExecutionTimeout));
						}
					}
				}
			}
		}

		private void AddMetaInfo(string key, string value)
		{
			// Locked because the console-reading thread and this thread both reach this method's
			// list.
			lock (_lastScanMetaInfo)
			{
				_lastScanMetaInfo.Add(key + "=" + value);
				// Sorts after every add, so "ExecutePreparationFile.Timeout=01:00:00" comes before
				// "SoftwareEntriesFound=12" whatever the order of insertion.
				_lastScanMetaInfo.Sort();
			}
		}
		private static readonly object _padlock = new object();
		private static ILog _log = LogManager.GetLogger(typeof(SoftwareScanModule));
	}
}
