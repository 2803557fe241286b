/*
 * Runs the DiskInfo executable from its service folder and turns the per-drive Smart.ini files it
 * writes into CrystalResult objects. The constructor picks the 32- or 64-bit executable.
 * getDiskInfo calls executeCLIAndGetResult, which deletes old SMART output, runs the tool with
 * /CopyExit, waits, and maps each drive folder name to its ini path. getDiskInfo then reads
 * HealthStatus and, when present, Life from the ini section named after each drive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using log4net;

using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.HDD {
	public class CrystalDiskInfo {
		private static readonly ILog log4 = LogManager.GetLogger(typeof(CrystalDiskInfo));
		/// <summary>
		/// Holds the executables and serves as the tool's working directory, under which its Smart
		/// output folder is read.
		/// </summary>
		private string basePath = PathTools.getServicePath("CrystalDiskInfo");

		private const string FILENAME64BIT = "DiskInfo64.exe";
		private const string FILENAME32BIT = "DiskInfo32.exe";
		private const string FILENAME_INI = "Smart.ini";
		private const string CLI_ARGS = "/CopyExit";

		private string currentFileName = string.Empty;

		public CrystalDiskInfo() {
			currentFileName = getFullPathToCLI();
		}

		public List<CrystalResult> getDiskInfo() {
			List<CrystalResult> result = new List<CrystalResult>();
			foreach (KeyValuePair<string, string> pair in executeCLIAndGetResult()) {
				CrystalResult theResult = new CrystalResult();
				theResult.Drive = pair.Key;

				IniFile ini = new IniFile(pair.Value);
				string health = ini.read(pair.Key, "HealthStatus");
				// A missing or non-numeric HealthStatus makes int.Parse throw out of getDiskInfo.
				theResult.Health = (HealthState)(int.Parse(health));

				string ssdLife = ini.read(pair.Key, "Life");
				// Without a Life value, SsdLife keeps its default of -1.
				if (!string.IsNullOrEmpty(ssdLife)) { theResult.SsdLife = int.Parse(ssdLife); }

				result.Add(theResult);
			}

			return result;
		}

		private Dictionary<string, string> executeCLIAndGetResult() {
			Dictionary<string, string> drivesAndFolders = new Dictionary<string, string>();

			if (string.IsNullOrEmpty(currentFileName)) { currentFileName = getFullPathToCLI(); }

			string smartPath = Path.Combine(basePath, "Smart");
			try {
				// Deleting first keeps folders from an earlier run out of the result; if the
				// delete fails it is only logged and those folders may still be read.
				if (Directory.Exists(smartPath)) { Directory.Delete(smartPath, true); }
			} catch (Exception) {
				log4.Debug("Deleting old SMART data failed");
			}

			using (Process proc = new Process()) {
				proc.StartInfo = new ProcessStartInfo(currentFileName, CLI_ARGS);
				proc.StartInfo.CreateNoWindow = true;
				proc.StartInfo.UseShellExecute = false;
				proc.StartInfo.WorkingDirectory = basePath;
				proc.Start();
				proc.WaitForExit();
			}
			
			// A fixed 10-second wait after the process exits, so every call takes at least that
			// long.
			Thread.Sleep(10000);

			log4.Debug("Finished executing CrystalDiskInfo, now validating result");
			if (Directory.Exists(smartPath)) {
				foreach (string drive in Directory.GetDirectories(smartPath)) {
					string iniPath = Path.Combine(drive, FILENAME_INI);
					if (File.Exists(iniPath)) {
						// The key is just the folder name, e.g. Smart\Disk0 gives Disk0, which
						// getDiskInfo uses as both Drive and the ini section name.
						if (!drivesAndFolders.ContainsKey(drive)) { drivesAndFolders.Add(Path.GetFileName(drive), iniPath); }
					} else {
						log4.Debug("Smart.ini not found : " + iniPath);
					}
				}
			} else {
				log4.Debug("Could not find the smartPath " + smartPath);
			}

			return drivesAndFolders;
		}

		private string getFullPathToCLI() {
			string fullFileName = string.Empty;
			// 64 selects DiskInfo64.exe; any other value selects DiskInfo32.exe.
			if (OSTools.getArchitecture() == 64) {
				fullFileName = Path.Combine(basePath, FILENAME64BIT);
			} else {
				fullFileName = Path.Combine(basePath, FILENAME32BIT);
			}
			return fullFileName;
		}
	}

	public class CrystalResult {
		private string drive = string.Empty;
		private int ssdLife = -1;
		private HealthState health = new HealthState();

		public string Drive {
			get { return drive; }
			set { drive = value; }
		}
		public int SsdLife {
			get { return ssdLife; }
			set { ssdLife = value; }
		}
		public HealthState Health {
			get { return health; }
			set { health = value; }
		}
	}
}
