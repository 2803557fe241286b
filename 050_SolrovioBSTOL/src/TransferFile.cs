/*
 * Packages a job record and a set of named text files into a ZIP archive, and reads such archives
 * back. Building an instance for a new job fills the record with system attributes from WMI and
 * the environment. The stream constructor instead rebuilds the record from the DCDF.json entry and
 * loads every other entry as a string. Callers add files and set status, then Serialize turns
 * everything into ZIP bytes, which SaveSoftwareScanResults writes to disk. The patch scan result
 * entry is kept out of the archive and saved as its own file by SavePatchesScanResults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Solrovio.BSTOL.Consts;

namespace Solrovio.BSTOL
{
	public class TransferFile : ITransferFile
	{
        /// <summary>
        /// Entry name of the serialized job record. Reading compares it with entry names only,
        /// ignoring folders, and fails unless exactly one entry carries it.
        /// </summary>
        private const string _DcdfFileName = "DCDF.json";

		/// <summary>
		/// With the two extensions below, job "a/b" becomes Job[a_b].running while it is being
		/// written and Job[a_b].result once it is complete.
		/// </summary>
		private const string _FileNameTemplate = "Job[{0}]";
		private const string _FileNameExtensionTemp = ".running";
		private const string _FileNameExtensionFinal = ".result";

		static ILog _log = LogManager.GetLogger(typeof(TransferFile));


		/// <summary>
		/// Job record written as DCDF.json; most public properties read or write it directly.
		/// </summary>
		private readonly DCDF _dcdf;
		/// <summary>
		/// Other archive entries, keyed by entry name and holding their text. Keys are unique, so
		/// AddFile with an existing name replaces the earlier text.
		/// </summary>
		private readonly Dictionary<string, string> _fileEntries;

		#region "Properies"


		public static string ProtocolVersion { get { return DCDF.ProtocolVersion; } }
		
		
		/// <summary>
		/// MajorVersion and MinorVersion parse this value for IsVersionAtLeast, so it must hold at
		/// least two numeric parts.
		/// </summary>
		public string TransferFileVersion
		{
            get { return _dcdf.DCDFVersion; }
            set { _dcdf.DCDFVersion = value;  }
        }

		public string JobId { get { return _dcdf.JobId; } }

		public string ClientId
		{
			get { return _dcdf.ClientId; }
            set { _dcdf.ClientId = value; }
		}

		public Dictionary<string, string> CustomAttributes { get { return _dcdf.CustomAttributes;  } }

        public TimeSpan ExecutionTime {
            get { return _dcdf.ExecutionTime;  }
            set { _dcdf.ExecutionTime = value; }
        }

        /// <summary>
        /// Read-only here; SetStatus changes it together with StatusCommand, StatusDetail and
        /// Timestamp.
        /// </summary>
        public ExecutionStatus Status { get { return _dcdf.Status; } }

        public TransferCommand StatusCommand { get { return _dcdf.StatusOrigin; } }

        public string StatusDetail { get { return _dcdf.StatusDetail; } }
        
        public DateTime Timestamp { get { return _dcdf.Timestamp; } }

        #endregion

        #region "Static methods"

        /// <summary>
        /// Builds a host ID from the OS serial number followed by the DNS host name, hashed with
        /// SHA-1 and Base64-encoded without padding. The 20-byte hash gives 28 characters ending in
        /// one '=', so 27 remain. With no WMI row the serial part stays empty; a WMI failure is
        /// logged and rethrown.
        /// </summary>
        public static string GetHostIdentification()
		{
			using (var hashAlgo = new SHA1CryptoServiceProvider()) {
				var uniquePart = string.Empty;

				try {
					using (var query = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_OperatingSystem")) {
						foreach (var obj in query.Get()) {
							uniquePart = obj.GetPropertyValue("SerialNumber") as string;
							break;
						}
					}
				}
				catch (ManagementException fromWmi) {
					_log.Error(string.Format(
						"WMI query 'Win32_OperatingSystem.SerialNumber' failed (ErrorCode: {0}): {1}",
						fromWmi.ErrorCode, fromWmi.Message));
					throw;
				}

				var hostInfo = Dns.GetHostEntry(Environment.MachineName);
				uniquePart += hostInfo != null ? hostInfo.HostName : Environment.MachineName;

				var hash = hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(uniquePart));
				return Convert.ToBase64String(hash).TrimEnd('=');
			}
		}

		public static TransferFile FromByteArray(byte[] data)
		{
			using (var stream = new MemoryStream(data)) {
				return new TransferFile(stream);
			}
		}

		/// <summary>
		/// A value without a letter code falls back to its number; for example, a command whose
		/// value is 7 gives "7".
		/// </summary>
		public static string GetCommandAbbreviation(TransferCommand command)
		{
			switch (command) {
				case TransferCommand.Scan:
					return "S";
				case TransferCommand.Install:
					return "I";
				case TransferCommand.ScanAfterInstall:
					return "S+I";
				default:
					return ((int)command).ToString();
			}
		}

		/// <summary>
		/// Each character that is invalid in a file name becomes '_', so "a/b" gives "a_b". Null or
		/// empty input throws.
		/// </summary>
		public static string SanitizeAsFilename(string jobId)
		{
			if (string.IsNullOrEmpty(jobId)) {
				throw new ArgumentNullException("jobId");
			}
			var ret = jobId;
			foreach (var invalidFileNameChar in Path.GetInvalidFileNameChars()) {
				ret = ret.Replace(invalidFileNameChar, '_');
			}
			return ret;
		}
		#endregion


		/// <summary>
		/// Gathers the system attributes at once, so WMI errors from the OS version, product type
		/// or host ID queries propagate out of this constructor.
		/// </summary>
		public TransferFile(string jobId)
		{
			if (string.IsNullOrEmpty(jobId)) {
				throw new ArgumentNullException("jobId");
			}
		    _dcdf = new DCDF {
		        JobId = jobId
		    };
		    _fileEntries = new Dictionary<string, string>();

			AddSystemInfoAttributes();
		}

		/// <summary>
		/// The stream constructor closes the opened stream, also when reading fails.
		/// </summary>
		public TransferFile(FileInfo file):this(File.OpenRead(file.FullName))
		{	
		}

		public TransferFile(Stream dataStream)
		{
			if (dataStream == null) {
				throw new ArgumentNullException("dataStream");
			}

			try {
				_fileEntries = new Dictionary<string, string>();
				using (var archive = new ZipArchive(dataStream, ZipArchiveMode.Read, false, Encoding.UTF8)) {
					// SingleOrDefault also throws when several entries share this name, for
					// example two DCDF.json files in different folders.
					var dcdfFile = archive.Entries.SingleOrDefault(x => x.Name == _DcdfFileName) ?? throw new InvalidOperationException("Archive does not contain 'DCDF.json'.");
                    _dcdf = dcdfFile.DeserializeObject<DCDF>();
                    // Entries are keyed by Name, so two files with the same name in different
                    // folders make Add throw.
                    foreach (var zipEntry in archive.Entries) {
						if (zipEntry != dcdfFile) {
							_fileEntries.Add(zipEntry.Name, zipEntry.ExtractToString());
						}
					}
				}
			} finally {
				// The caller's stream is closed whether or not reading succeeded, so it cannot be
				// used afterwards.
				dataStream.Close();
			}
		}

        #region Private "helper" methods

        private static int MajorVersion(TransferFile self)
		{
			// Takes the first piece of TransferFileVersion split at ArrayConsts.Dot; int.Parse
			// throws if that piece is not a number.
			var ret = int.Parse(self.TransferFileVersion.Split(ArrayConsts.Dot)[0]);
			return ret;
		}

		private static int MinorVersion(TransferFile self)
		{
			// Takes the second piece; a version without a separator throws
			// IndexOutOfRangeException here.
			var ret = int.Parse(self.TransferFileVersion.Split(ArrayConsts.Dot)[1]);
			return ret;
		}

		/// <summary>
		/// Builds the multi-line text stored under the SytemInfo attribute: one padded label per
		/// line, then one line per fixed drive.
		/// </summary>
		private static string GetSystemInfo()
		{
			var sb = new StringBuilder();
			var executingAssembly = Assembly.GetExecutingAssembly();
			var systemDrive = Path.GetPathRoot(Environment.SystemDirectory);

			sb.AppendFormat("Local time        : {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss \"GMT\"zzz", CultureInfo.InvariantCulture)).AppendLine();
			sb.AppendFormat("UCID              : {0}", GetHostIdentification()).AppendLine();
			sb.AppendFormat("Current process   : {0}", Process.GetCurrentProcess().MainModule.FileName).AppendLine();
			sb.AppendFormat("Program Version   : {0}", executingAssembly.GetName().Version).AppendLine();
			sb.AppendFormat(".net version      : {0}", Environment.Version).AppendLine();
			sb.AppendFormat("Windows version   : {0} ({1})", GetFriendlyOSName(), Environment.OSVersion).AppendLine();
			sb.AppendFormat("Architecture      : {0}", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit").AppendLine();
			sb.AppendFormat("Processor cores   : {0}", Environment.ProcessorCount).AppendLine();
			
			// The WMI value is in KB, so >> 10 gives MB: 16777216 KB becomes 16384 MB. When the
			// query found nothing, -1 >> 10 stays -1.
			var totalMemSize = SystemUtil.GetTotalSystemMemoryKB();
		    sb.AppendFormat("Total Memory      : {0} MB", totalMemSize >> 10).AppendLine();

			var allocMemSize = Environment.WorkingSet;
		    // WorkingSet is in bytes, so >> 20 gives MB.
		    sb.AppendFormat("Working set       : {0} MB", allocMemSize >> 20).AppendLine();

			sb.AppendFormat("Hard discs").AppendLine();
		    foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed)) {
		        sb.AppendFormat("  >  {0}           : ", drive.RootDirectory.Name.TrimEnd(ArrayConsts.DoubleBackslash));
		        if (drive.IsReady) {
		            // Byte sizes shifted right by 30 give whole GB, rounded down. The drive whose
		            // root equals the system directory's root is marked.
		            sb.AppendFormat("{0:###0} / {1:###0} GB {2}\n", drive.AvailableFreeSpace >> 30, drive.TotalSize >> 30, drive.RootDirectory.Name == systemDrive ? "(System Drive)" : string.Empty);
		        }
		        else {
		            sb.AppendLine("[not ready]");
		        }
		    }

		    sb.AppendLine();
		    
            var ret = sb.ToString();
			return ret;
		}

		/// <summary>
		/// A ManagementException or an empty result falls back to Environment.OSVersion; other
		/// exceptions are not caught.
		/// </summary>
		private static string GetFriendlyOSName()
		{
			try {
				using (var query = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem")) {
					using (var resultCollection = query.Get().GetEnumerator()) {
						if (resultCollection.MoveNext()) {
							return resultCollection.Current.GetPropertyValue("Caption").ToString().Trim();
						}
					}
				}
			}
			catch (ManagementException ex) {
				_log.Warn(string.Format(
					"WMI query 'Win32_OperatingSystem.Caption' failed (ErrorCode: {0}): {1}. Falling back to Environment.OSVersion.",
					ex.ErrorCode, ex.Message));
			}

			return Environment.OSVersion.VersionString;
		}

		/// <summary>
		/// For example, basePath D:\out and job "42" give D:\out\Job[42]; the caller appends the
		/// extension.
		/// </summary>
		private static string GenerateBaseFileName(string basePath, string jobId) {
			var sanitizedJobId = SanitizeAsFilename(jobId);
			var fileName = string.Format(_FileNameTemplate, sanitizedJobId);
			return Path.Combine(basePath, fileName);
		}


		private static Version GetOsVersion()
		{
			try {
				using (var query = new ManagementObjectSearcher("SELECT Version FROM Win32_OperatingSystem")) {
					var resultCollection = query.Get().OfType<ManagementObject>();
					var p0 = resultCollection.FirstOrDefault() ?.GetPropertyValue("Version") ?? "0.0.0.0";
					var ret = new Version(p0.ToString());
					return ret;
				}
			}
			catch (ManagementException fromWmi) {
				_log.Error(string.Format(
					"WMI query 'Win32_OperatingSystem.Version' failed (ErrorCode: {0}): {1}", fromWmi.ErrorCode,
					fromWmi.Message));
				throw;
			}
		}

		private static bool IsServerOperatingSystem()
		{
			try {
				using (var query = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem")) {
					var resultCollection = query.Get().OfType<ManagementObject>();
					// A missing row defaults to 1, so the OS then counts as a workstation.
					var productType = (uint)(resultCollection.FirstOrDefault()?.GetPropertyValue("ProductType") ?? 1u);

					//The product is a domain controller. 
					//The product is a server that is not a domain controller.
					//The product is a workstation.
					var ret = productType != 1;

					return ret;
				}
			}
			catch (ManagementException fromWmi) {
				_log.Error(string.Format(
					"WMI query 'Win32_OperatingSystem.ProductType' failed (ErrorCode: {0}): {1}", fromWmi.ErrorCode,
					fromWmi.Message));
				throw;
			}
		}

		/// <summary>
		/// Only an existing file is touched, and a failed delete is only logged, so the later write
		/// to that path may still fail.
		/// </summary>
		private static void DeleteFile(string filePath, string fileType = "transfer")
		{
			if (File.Exists(filePath)) {
				_log.Warn("Removing existing " + fileType + " file '" + filePath + "'");
				try {
					File.Delete(filePath);
				}
				catch (Exception exception) {
					_log.Error("Deleting file '" + filePath + "' failed with error: " + exception.Message);
				}
			}
		}

		#endregion

		/// <summary>
		/// The name comes from formatting TransferFileConsts.PatchResultFileName with the sanitized
		/// JobId. It is also the _fileEntries key that Serialize leaves out and
		/// SavePatchesScanResults writes.
		/// </summary>
		public string GetPatchScanResultFileName()
		{
			return string.Format(CultureInfo.InvariantCulture, TransferFileConsts.PatchResultFileName, SanitizeAsFilename(JobId));
		}

		/// <summary>
		/// For major 1 and minor 8: (1,5) gives true, since the majors match and 8 &gt;= 5; (2,0)
		/// gives false; (0,9) gives true on the major alone.
		/// </summary>
		public bool IsVersionAtLeast(int major, int minor)
		{
			if (MajorVersion(this) > major) {
				return true;
			}
			if (MajorVersion(this) < major) {
				return false;
			}
			return MinorVersion(this) >= minor;
		}

		public void AddFile(string key, string value)
		{
			_fileEntries[key] = value;
		}

		public string GetFile(string key)
		{
			string ret;
			// A missing key gives null rather than an exception.
			if (_fileEntries.TryGetValue(key, out ret)) {
				return ret;
			}
			return null;
		}

		public string[] GetFileNames()
		{
			return _fileEntries.Keys.OfType<string>().ToArray();
		}

		/// <summary>
		/// Every call resets Timestamp to now, and a null or empty statusDetail replaces any
		/// earlier detail with an empty string.
		/// </summary>
		public void SetStatus(ExecutionStatus status, TransferCommand statusOrigin, string statusDetail = null)
		{
		    _dcdf.Status = status;
		    _dcdf.Timestamp = DateTime.UtcNow;
		    _dcdf.StatusOrigin = statusOrigin;
		    _dcdf.StatusDetail = string.Empty;
			if (!string.IsNullOrEmpty(statusDetail)) {
			    _dcdf.StatusDetail = statusDetail;
			}
		}

		public string SaveSoftwareScanResults(string basePath)
		{
			_log.Debug("Save file to '" + basePath + "'");

			var baseFileName = GenerateBaseFileName(basePath, JobId);
			// Writing a .running file and then renaming it means a .result file only appears once
			// complete. The old result is deleted first because File.Move fails when the target
			// exists.
			var tempFileName = baseFileName + _FileNameExtensionTemp;
			var finalFileName = baseFileName + _FileNameExtensionFinal;
			DeleteFile(finalFileName);

			var textData = Serialize();

			_log.DebugFormat("Serialized file size is {0} KB", textData.Length >> 10);

			try {
				File.WriteAllBytes(tempFileName, textData);
				File.Move(tempFileName, finalFileName);
				_log.InfoFormat("Successfully wrote transfer file '{0}'", finalFileName);
				return finalFileName;
			}
			catch (PathTooLongException pathTooLongException) {
				_log.Error("Saving file '" + finalFileName + "' failed because the path is too long: " +
				           pathTooLongException.Message);
				throw;
			}
			catch (Exception exception) {
				_log.Error("Saving file '" + finalFileName + "' failed with error: " + exception.GetType().Name + " " + exception.Message);
				throw;
			}
		}

		public void SavePatchesScanResults(string path)
		{
			_log.Debug("Save file to '" + path + "'");

			var patchResultFileName = GetPatchScanResultFileName();
			var finalFileName = Path.Combine(path, patchResultFileName);
			// The old file is removed even when no entry exists, so a missing entry leaves no
			// patch result on disk. The file name also serves as the log label.
			DeleteFile(finalFileName, patchResultFileName);

			string patchScanResults;
			if (!_fileEntries.TryGetValue(patchResultFileName, out patchScanResults)) {
				_log.Debug("Key '" + patchResultFileName + "' not found");
				return;
			}

			try {
				File.WriteAllText(finalFileName, patchScanResults);
				_log.Info("Successfully wrote transfer file '" + finalFileName + "'");
			}
			catch (Exception exception) {
				_log.Error("Saving file '" + finalFileName + "' failed with error " + exception.Message + ".");
				throw;
			}
		}

		/// <summary>
		/// Writes DCDF.json first, then every file entry except the patch scan result, all as
		/// UTF-8.
		/// </summary>
		public byte[] Serialize()
		{
		    JsonSerializerSettings serializerSettings = new JsonSerializerSettings {
		        Formatting = Formatting.Indented,
		        Culture = CultureInfo.InvariantCulture
		    };

            using (var stream = new MemoryStream()) {
				// The archive must be disposed before ToArray, because disposing writes the
				// central directory. MemoryStream.ToArray still works after the archive has closed
				// the stream.
				using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, false, Encoding.UTF8)) {
					try {
                        var dcdfFile = archive.CreateEntry(_DcdfFileName);
                        using (var writer = new StreamWriter(dcdfFile.Open(), Encoding.UTF8)) {
					        writer.Write(JsonConvert.SerializeObject(_dcdf, serializerSettings));
                        }

                        foreach (var entry in _fileEntries.Where(e => e.Key != GetPatchScanResultFileName())) {
							var file = archive.CreateEntry(entry.Key, CompressionLevel.Optimal);
							using (var writer = new StreamWriter(file.Open(), Encoding.UTF8)) {
								writer.Write(entry.Value);
							}
						}
					} catch (Exception e) {
						_log.Error("Creating result file failed with error: " + e.GetType().Name + " " + e.Message);
						throw;
					}
				}
				return stream.ToArray();
			}
		}

		public override string ToString()
		{
			return string.Format("Status='{0}'; JobId='{1}'; ClientId='{2}'", Enum.GetName(typeof (ExecutionStatus), Status), JobId, ClientId);
		}

		/// <summary>
		/// Uses Add, so it relies on CustomAttributes being empty, as it is for a new record.
		/// </summary>
		private void AddSystemInfoAttributes()
		{
			var osVersion = GetOsVersion();
			CustomAttributes.Add("OSVersion", osVersion.ToString());
			CustomAttributes.Add("OSVersionMajor", osVersion.Major.ToString());
			CustomAttributes.Add("OSVersionMinor", osVersion.Minor.ToString());
			CustomAttributes.Add("OSVersionBuild", osVersion.Build.ToString());
			CustomAttributes.Add("OSServicePack", Environment.OSVersion.ServicePack);
			CustomAttributes.Add("OSIs64Bit", Environment.Is64BitOperatingSystem ? "1" : "0");
			CustomAttributes.Add("OSIsServer", (IsServerOperatingSystem() ? "1" : "0"));
			CustomAttributes.Add("SytemInfo", GetSystemInfo());
		}

	    /// <summary>
	    /// Written as DCDF.json with Json.NET; the two enum properties are stored as names.
	    /// </summary>
	    private sealed class DCDF
	    {
	        public const string ProtocolVersion = "1.8";

	        public readonly Dictionary<string, string> CustomAttributes = new Dictionary<string, string>();

	        public string DCDFVersion { get; set; }

	        public DateTime Timestamp { get; set; }

	        public string JobId { get; set; }

	        public string ClientId { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
	        public ExecutionStatus Status { get; set; }

            [JsonConverter(typeof(StringEnumConverter))]
            public TransferCommand StatusOrigin { get; set; }

            public string StatusDetail { get; set; }
	     
	        public TimeSpan ExecutionTime { get; set; }

            /// <summary>
            /// Defaults for a new job; when the record is read from an archive, values present in
            /// DCDF.json replace them.
            /// </summary>
            public DCDF()
	        {
	            DCDFVersion = ProtocolVersion;
	            Timestamp = DateTime.UtcNow;
	            Status = ExecutionStatus.Undetermined;
            }
	    }
    }


    public static class ZipExtensions
    {
        public static T DeserializeObject<T>(this ZipArchiveEntry entry) {

            // Parses the entry's text with the invariant culture, matching the settings Serialize
            // uses when it writes DCDF.json.
            return JsonConvert.DeserializeObject<T>(entry.ExtractToString(), new JsonSerializerSettings { Culture = CultureInfo.InvariantCulture });
        }

        public static string ExtractToString(this ZipArchiveEntry entry) {
            using (var reader = new StreamReader(entry.Open())) {
                return reader.ReadToEnd();
            }
        }
    }
}
