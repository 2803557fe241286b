/*
 * Runs the external welrato.exe to apply one patch job described by a JSON object, and reports
 * start, result and failure details to the patch manager. The constructor does all preparation: it
 * reads the time limit and patch name, writes any embedded patch action or base64 install file to
 * the temp folder, and assembles welrato's argument string, including file depot and auth options.
 * doExecute then checks requirements, starts the process and waits up to the time limit. On a
 * non-zero exit it reads welrato's JSON status files, keeps only a few fields per entry, and sends
 * them with the failure report.
 */
using System.Diagnostics;
using System.IO;
using QuaneVex.Utilities;
using log4net;
using QuaneVex.PatchManagement.Progress;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using QuaneVex.PatchManagement.Models;

namespace QuaneVex.PatchManagement.Jobs
{
	internal class WelratoJob : Job
	{
		private static readonly ILog log4 = LogManager.GetLogger(typeof (WelratoJob));
		/// <summary>
		/// Built from the job's "required" section in the constructor; doExecute stops before
		/// starting welrato if its check fails.
		/// </summary>
		private RequirementsChecker requirementsChecker;
		private string command;
		/// <summary>
		/// Time limit in milliseconds passed to Process.WaitForExit, derived from "maxExecTime"
		/// given in minutes.
		/// </summary>
		private int maxWaitForExit;
		private string patchName;

        /// <summary>
        /// The second file written wins: when both meta files are present, the software install
        /// file path replaces the patch action file path. doExecute uses this file's directory to
        /// find per-software status files.
        /// </summary>
        private string installFile; // installFile is / can be patchActionFile or softwareInstallFile
        private string softwareInstallFile; // file with encoded MSI
        private string patchActionFilePath; // file with patch action
        private string softwareInstallFilePath; // file with encoded MSI
        private readonly DownloadMethod downloadMethod;

		/// <summary>
		/// The three progress types come from the caller, so the same job class can report its
		/// start, progress and end under whatever types the caller chooses.
		/// </summary>
		private ProgressType jobStart;
		private ProgressType jobProgress;
		private ProgressType jobFinished;

		public WelratoJob(JObject json, IPatchManager manager, ProgressType jobStart, ProgressType jobProgress, ProgressType jobFinished) : base(json, manager)
		{
            log4.InfoFormat("Created welrato job with the id {0}", JobId);

            patchActionFilePath = Path.Combine(Path.GetTempPath(), "patchActionFile.json");
            softwareInstallFilePath = Path.Combine(Path.GetTempPath(), "softwareInstallFile.result");

            this.jobStart = jobStart;
			this.jobProgress = jobProgress;
			this.jobFinished = jobFinished;
			requirementsChecker = new RequirementsChecker(this, manager);
			requirementsChecker.parseRequirements(json?["required"]);

			try
			{
				// A missing key gives null and the 2h default; a value that cannot convert to int
				// throws and falls into the catch, which also uses the default.
				int? maxExecTime = json?["maxExecTime"]?.Value<int>();
                if (maxExecTime.HasValue)
                {
                    // For example maxExecTime 30 gives 30 * 60000 = 1,800,000 ms.
                    maxWaitForExit = maxExecTime.Value * 60000; // minutes
                }
                else
                {
                    maxWaitForExit = 7200000; // 2h default
                }
			}
			catch (Exception e)
			{
				log4.Error("could not determine max wait for time", e);
				maxWaitForExit = 7200000; // 2h default
			}

			try
			{
				if(json.ContainsKey("patchName")){
					patchName = json["patchName"].Value<string>();
				}
			}   
			catch (Exception e)
			{
				log4.Error(e);
			}

            command = json?["meta"]?["cmd"]?.Value<string>();
            // replaceCommonPaths runs before any option is appended, so only the text from
            // meta.cmd passes through it.
            command = replaceCommonPaths(command);

            // create patchActionFile if it exists
            if (json["meta"]?["patchactionfile"] != null)
            {
                var cont = ((JObject)json["meta"]["patchactionfile"]).ToString();
                File.WriteAllText(patchActionFilePath, cont);
                installFile = patchActionFilePath;

                // The option is added only if the write actually produced the file.
                if (File.Exists(patchActionFilePath))
                {
                    command += " --patchactionfile:\"" + patchActionFilePath+ "\"";
                }
            }

            // create softwareInstallFile if it exists
            if (json["meta"]?["softwareinstallfile"] != null)
            {
                // The JSON value is base64 text; saveInstallFile decodes it and writes the raw
                // bytes to softwareInstallFilePath.
                installFile = saveInstallFile(json["meta"]["softwareinstallfile"]?.Value<string>());

                if (File.Exists(softwareInstallFilePath))
                {
                    // The named placeholder is filled from the anonymous object's property of the
                    // same name, giving the quoted temp file path.
                    command += " --softwareinstallfile:\"{softwareInstallFile}\"".FormatWith(new { softwareInstallFile = softwareInstallFilePath });
                }
            }

            string fileDepotURL = string.Empty;
            downloadMethod = DownloadMethodParser.parse(json["meta"]?["downloadMethod"]?.Value<string>());
            // The file depot is only considered when the download method allows it; for any other
            // method fileDepotURL stays empty.
            if(downloadMethod == DownloadMethod.ANY || downloadMethod == DownloadMethod.FILEDEPOT_ONLY)
            {
                string filedepot = manager.findFileDepot();
                if (!string.IsNullOrEmpty(filedepot))
                {
                    using (var client = new WebClient())
                    {
                        try
                        {
                            // A depot counts as usable only if GET {depot}/status returns text
                            // containing "filedepot running"; otherwise, or on a WebException, no
                            // FileDepotUrl option is built.
                            if (!client.DownloadString($"{filedepot}/status").Contains("filedepot running"))
                            {
                                filedepot = string.Empty;
                                log4.Error("Could not verify filedepot.");
                            }
                            else
                            {
                                fileDepotURL = "--FileDepotUrl=\"{fileDepotUrl}\"".FormatWith(new { fileDepotUrl = filedepot });
                            }
                        }
                        catch (WebException e)
                        {
                            log4.Error("Could not connect to fileDepot to retreive status.", e);
                            filedepot = string.Empty;
                        }
                    }
                }

                // With ANY welrato is told it may fall back from the depot; FILEDEPOT_ONLY gets no
                // fallback flag.
                if(downloadMethod != DownloadMethod.FILEDEPOT_ONLY)
                {
                    command += " --UseFileDepotFallback=true";
                }
            }

            // The depot option is placed where meta.cmd has the {filedepot} placeholder; if the
            // depot was not verified it is replaced by an empty string. The download route and
            // auth header are added only for commands that contain the placeholder.
            if (command.Contains("{filedepot}"))
            {
                command = command.FormatWith(new { filedepot = fileDepotURL });
                command += " --DownloadRoute=authDownload";
                command += " --AuthHeader=" + FileDownload.Instance.createAuthHeader();
            }
		}

        /// <summary>
        /// Overwrites the same fixed temp file on every call and returns its path. Invalid base64
        /// makes Convert.FromBase64String throw, and this method does not catch it.
        /// </summary>
        private string saveInstallFile(string encodedData)
        {
			
            string dataFile = softwareInstallFilePath;
            log4.DebugFormat("Generate temp file: {0}", dataFile);

            byte[] messageBytes = Convert.FromBase64String(encodedData);
            File.WriteAllBytes(dataFile, messageBytes);
            log4.DebugFormat("Written {0}bytes to file '{1}'", messageBytes.Length, dataFile);

            return dataFile;
        }

        /// <summary>
        /// Keeps only HRESULT, OperationResultCode and Message in each entry. The property list is
        /// copied first because removing properties while enumerating entry.Properties() directly
        /// would throw. Each element must be a JObject or the cast in the loop throws; doExecute
        /// catches that.
        /// </summary>
        private JArray modifyStatusResults(JArray originalResults)
        {
            JArray returnValue = new JArray();
            foreach (JObject entry in originalResults)
            {
                // only report the GUID and status code back for every installed package
                foreach (JProperty prop in new List<JProperty>(entry.Properties()))
                {
                    if (prop.Name != "HRESULT" && prop.Name != "OperationResultCode" && prop.Name != "Message")
                    {
                        entry.Remove(prop.Name);
                    }
                }
                returnValue.Add(entry);
            }

            return returnValue;
        }

        private void sendStatusResult(int exitCode, JToken statusJSON)
        {
            // Always reports the job as failed, with the fixed error code, welrato's exit code and
            // the filtered status.
            Manager.sendProgress(this, jobFinished, false, null,new
            {
                errorCode = "WELRATO_FAILED",
                welratoExitCode = exitCode,
                status = statusJSON
            });
            log4.ErrorFormat("welrato exit code: {0}", exitCode);
        }

        protected override bool doExecute()
		{
			bool result = false;
			// Sent before the requirement check, so a job that fails its requirements still
			// reports a start followed by a failed finish.
			Manager.sendProgress(this, jobStart, true, null, new
			{
				startTime = DateTools.getMilliseconds(DateTime.Now)
			});

			if (!requirementsChecker.check())
			{
				Manager.sendProgress(this, jobFinished, false);
				log4.Warn("Job requirements not met");
				return false;
			}

			try
			{
				if (!string.IsNullOrEmpty(patchName))
				{
					// Records the running patch name in the data folder; a write failure is only
					// logged and does not stop the job.
					File.WriteAllText(PathTools.getDataFolder("current.job"), patchName);
				}
			}
			catch (Exception e)
			{
				log4.Error(e);
			}

			// The auth header value is masked before logging.
			log4.DebugFormat("Starting welrato with: {0}", Regex.Replace(command ?? string.Empty, "--AuthHeader=\\S+", "--AuthHeader=***"));
			Process process = Process.Start(new ProcessStartInfo
			{
				FileName = Path.Combine(PathTools.getWelratoPath(), "welrato.exe"),
				Arguments = command,
				CreateNoWindow = true,
				WorkingDirectory = PathTools.getWelratoPath()
			});
			// On timeout the job is reported as "timeout" and fails. The log divides milliseconds
			// by 1000, so the 2h default shows as 7200 seconds.
			if (!process.WaitForExit(maxWaitForExit))
			{
				Manager.sendProgress(this, jobFinished, false, "timeout");
				log4.ErrorFormat("welrato did not finish within {0} seconds", maxWaitForExit / 1000);
				return false;
			}
			int exitCode = process.ExitCode;
			if (exitCode == 0)
			{
				Manager.sendProgress(this, jobFinished, true);
				result = true;
				log4.Info("welrato exited successfully");
			}
			else
			{
                // For example JobId 42 gives "Patch[42].json" in the welrato folder.
                string statusFilePath = Path.Combine(PathTools.getWelratoPath(), "Patch[" + JobId + "].json");
                
                // welrato returns either a statuscode for the whole patchaction (non-MSI updates, in this case the status files "Patch[" + JobId + "].json" are in the working directory)
                // or a statuscode for every software that has been supposed to be installed (if software is an MSI, in this case the status files are located next to the installation file in a subfolder named after the JobId)
                if (File.Exists(statusFilePath))
                {
                    JObject statusJSON = new JObject();
                    try
                    {
                        // read file and only collect the interesting results
                        JObject origJSON = JObject.Parse(File.ReadAllText(statusFilePath));
                        JArray installResult = origJSON["InstallationResult"] as JArray;
                        if (installResult != null)
                        {
                            statusJSON["InstallationResult"] = modifyStatusResults(installResult);
                        }
                        JArray downloadResult = origJSON["DownloadResult"] as JArray;
                        if (downloadResult != null)
                        {
                            statusJSON["DownloadResult"] = modifyStatusResults(downloadResult);
                        }
                        log4.Debug($"will upload the following status: {statusJSON}");
                    }
                    catch (Exception e)
                    {
                        log4.Error("Could not access / parse status files for jobID " + JobId, e);
                    }

                    // return status
                    sendStatusResult(exitCode, statusJSON);
                    result = false;
                }
                else
                {
                    /*
                     * extract the real status information per software and send back a new JObject informing the patchmanagement service, that several patches failed
                     */   
                    JArray dirStatus = new JArray();
                    try
                    {
                        log4.Info($"Pfad: {Path.Combine(Path.GetDirectoryName(installFile), JobId)}");
                        // For example an install file in the temp folder and JobId 42 gives the
                        // subfolder "42" there. If neither meta file was given, installFile is
                        // null, the resulting exception is caught below, and an empty array is
                        // sent.
                        string parentPath = Path.Combine(Path.GetDirectoryName(installFile), JobId);
                        if (Directory.Exists(parentPath))
                        {
                            string[] statusFiles = Directory.GetFiles(parentPath, "*.json");
                            foreach (string path in statusFiles)
                            {
                                // get status info for each software that should be installed
                                JObject inner = JObject.Parse(File.ReadAllText(path));
                                foreach (JProperty prop in new List<JProperty>(inner.Properties()))
                                {
                                    // Only Success, Name, ReturnCode, ReturnCodeType, Message and
                                    // Prefix survive. The property list is copied so it can be
                                    // changed while looping.
                                    if (prop.Name != "Success" && 
                                        prop.Name != "Name" && prop.Name != "ReturnCode" && prop.Name != "ReturnCodeType" && 
                                        prop.Name != "Message" && prop.Name != "Prefix")
                                    {
                                        inner.Remove(prop.Name);
                                    }

                                }
                                dirStatus.Add(inner);
                            }
                            log4.Debug($"will upload the following status: {dirStatus}");
                        }
                    }
                    catch (Exception e)
                    {
                        // A parse error in one file stops the loop, but the entries gathered
                        // before it are still sent.
                        log4.Error("Could not access / parse status files for jobID " + JobId, e);
                    }

                    // return status
                    sendStatusResult(exitCode, dirStatus);
                    result = false;
                }
				
			}

			return result;
		}
	}
}
