/*
 * Collects the requirements of a patch job from a JSON array and later evaluates them all in one
 * pass. parseRequirements reads each entry's "type" and files it into a per-kind list: file
 * existence, maximum file age, file hash, or registry setting. File paths are resolved through the
 * job first, and any exception while parsing marks the whole set as failed. check() runs every
 * file check without stopping early, so each one reports progress through the patch manager. It
 * then applies the registry entries, saving the current state first and restoring it on failure,
 * so parseRequirements must run before check.
 */
using log4net;
using Newtonsoft.Json.Linq;
using QuaneVex.PatchManagement.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaneVex.PatchManagement
{
    public class RequirementsChecker
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(RequirementsChecker));

        private List<string> FileExitsRequirement = new List<string>();
        /// <summary>
        /// Holds anonymous objects with file and maxSeconds members, stored as dynamic so check()
        /// can read those members by name; FileHashRequirement does the same with file and hash.
        /// </summary>
        private List<dynamic> FileMaxAgeRequirement = new List<dynamic>();
        private List<dynamic> FileHashRequirement = new List<dynamic>();
        private List<Helpers.RegistryOption> RegistryRequirement = new List<Helpers.RegistryOption>();

        private Job job;

        private IPatchManager manager;

        /// <summary>
        /// Once set, check() returns false without running any check, even though entries parsed
        /// before the failure stay in the lists.
        /// </summary>
        private bool parseFailed = false;

        public RequirementsChecker(Job job, IPatchManager manager)
        {
            this.job = job;
            this.manager = manager;
        }

        /// <summary>
        /// A null token adds nothing, so a later check() with no other entries returns true.
        /// Repeated calls add to the existing lists, and parseFailed is never reset.
        /// </summary>
        public void parseRequirements(JToken reqs)
        {
            if (reqs == null) return;

            log4.Info("Parsing requirements for job " + job.JobId);
            log4.Info(reqs.ToString());

            try {
                // Any exception while reading an entry ends the loop for all remaining entries and
                // is caught below.
                foreach (var req in reqs.ToList())
                {
                    switch (req["type"].Value<string>())
                    {
                        case "FILE_EXISTS":
                            {
                                string path = req["file"].Value<string>();
                                path = job.replaceCommonPaths(path);
                                addFileExits(path);

                                break;
                            }
                        case "FILE_AGE":
                            {
                                // maxSeconds is optional here; a missing value reaches addFileAge
                                // as null and is replaced there.
                                long? secs = req["maxSeconds"]?.Value<long>();
                                string path = req["file"].Value<string>();
                                path = job.replaceCommonPaths(path);
                                addFileAge(path, secs);

                                break;
                            }
                        case "FILE_HASH":
                            {
                                string hash = req["hash"]?.Value<string>();
                                string path = req["file"].Value<string>();
                                path = job.replaceCommonPaths(path);
                                addFileHash(path, hash);
                                
                                break;
                            }
                        case "REGISTRY":
                            {
                                // Registry paths are used as given; unlike file paths they are not
                                // passed through replaceCommonPaths.
                                string path = req["path"]?.Value<string>();
                                string key = req["key"]?.Value<string>();
                                // The value stays as the raw JSON token; turning it into a
                                // registry value is left to the registry helpers together with the
                                // parsed kind.
                                Object value = req["value"];
                                string valueKind = req["valueKind"]?.Value<string>();
                                Microsoft.Win32.RegistryValueKind regValueKind = Helpers.RegistryHelpers.ParseRegistryValueType(valueKind);

                                addRegistry(path, key, value, regValueKind);

                                break;
                            }
                        default:
                            // Unknown types are only logged; they neither set parseFailed nor
                            // affect the result of check().
                            log4.WarnFormat("unsupported requirement '{0}' for patch job", req["type"].Value<string>());
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not parse requirements", e);
                this.parseFailed = true;
            }
        }

        private void addRegistry(string path, string key, Object value, Microsoft.Win32.RegistryValueKind valueKind)
        {

            Helpers.RegistryOption registryOption = new Helpers.RegistryOption
            {
                path = path,
                key = key,
                value = value,
                valueKind = valueKind,
            };

            this.RegistryRequirement.Add(registryOption);
        }

        private void addFileExits(string filename)
        {
            this.FileExitsRequirement.Add(filename);
        }

        private void addFileAge(string filename, long? maxAge)
        {
            if (!maxAge.HasValue)
            {
                // With 0 seconds the check in checkFileAge needs an age below zero, which a file
                // last written in the past never has.
                log4.ErrorFormat("No max age for file requirement found. Assuming 0 seconds. Check will fail");
                maxAge = 0;
            }
            dynamic r = new
            {
                file = filename,
                maxSeconds = maxAge
            };
            this.FileMaxAgeRequirement.Add(r);
        }

        private void addFileHash(string filename, string hash)
        {
            if (hash == null)
            {
                log4.Error("No hash for file requirement found. Assuming empty hash. Check will fail.");
                hash = "";
            }
            dynamic r = new
            {
                file = filename,
                hash = hash
            };
            this.FileHashRequirement.Add(r);
        }

        /// <summary>
        /// Runs the kinds in a fixed order: existence, age, hash, then registry. Age and hash
        /// checks call checkFileExists again, so such a file also sends its own existence progress.
        /// </summary>
        public bool check()
        {
            if (this.parseFailed)
            {
                log4.Error("Could not parse requirements. Check failed.");
                return false;
            }

            bool allFulfilled = true;

            foreach (var file in this.FileExitsRequirement)
            {
                // The check comes before && so it still runs, and still reports, after an earlier
                // requirement has already failed.
                allFulfilled = checkFileExists(file) && allFulfilled;
            }
            foreach (var age in this.FileMaxAgeRequirement)
            {
                allFulfilled = checkFileAge(age.file, age.maxSeconds) && allFulfilled;
            }
            foreach (var hash in this.FileHashRequirement)
            {
                allFulfilled = checkFileHash(hash.file, hash.hash) && allFulfilled;
            }

            if (this.RegistryRequirement.Count > 0)
            {
                // Registry changes are applied even when file checks failed, because
                // changeRegistry is evaluated before allFulfilled.
                allFulfilled = changeRegistry(this.RegistryRequirement) && allFulfilled;
            }

            return allFulfilled;
        }

        /// <summary>
        /// Saves the current settings, then applies the new ones; the apply step is skipped if
        /// saving fails. Any failure, whether a false result or an exception, triggers a restore
        /// attempt. Restore errors are only logged, and the result stays false.
        /// </summary>
        private bool changeRegistry(List<Helpers.RegistryOption> registryOptions)
        {
            bool allSuccess = true;
            if (registryOptions.Count > 0)
            {
                try
                {
                    if (!Helpers.RegistryHelpers.saveRegistrySettings(registryOptions))
                    {
                        allSuccess = false;
                    }
                    else if (!Helpers.RegistryHelpers.changeRegistrySettings(registryOptions))
                    {
                        allSuccess = false;
                    }
                }
                catch (Exception e)
                {
                    log4.Error("Could not apply Registry settings", e);
                    allSuccess = false;
                }
                // Restoring runs for a failed save as well as a failed apply.
                if (!allSuccess)
                {
                    log4.Error("Could not apply Registry settings, restoring saved registry state.");
                    try
                    {
                        if (!Helpers.RegistryHelpers.restoreRegistrySettings())
                        {
                            log4.Error("Could not restore Registry settings");
                        }
                    }
                    catch (Exception e)
                    {
                        log4.Error("Could not restore Registry settings", e);
                    }
                    log4.Error("Cancelling job due to failed registry changes.");
                }
            }
            return allSuccess;
        }

        /// <summary>
        /// A missing file returns false after only the existence progress has been sent; no hash
        /// progress is reported for it.
        /// </summary>
        private bool checkFileHash(string file, string hash)
        {
            bool allOk = true;
            try
            {
                if (!checkFileExists(file))
                {
                    allOk = false;
                    return allOk;
                }

                string calculatedHash = Utilities.FileTools.getHash(file);

                // Sent with the progress so the receiver sees both the computed and the required
                // hash.
                var p = new
                {
                    path = file,
                    calculatedHash = calculatedHash,
                    requiredHash = hash,
                };

                // Plain string equality, so the required hash must match getHash's output exactly,
                // including letter case.
                if (calculatedHash == hash)
                {
                    manager.sendProgress(job, Progress.ProgressType.REQUIREMENT_FILE_HASH, true, null, p);
                }
                else
                {
                    manager.sendProgress(job, Progress.ProgressType.REQUIREMENT_FILE_HASH, false, null, p);
                    allOk = false;
                    log4.WarnFormat("Requirement not met. Hash for: {0} not {1}", file, hash);
                }
            }
            catch (Exception e)
            {
                log4.Error("Could not determine file hash", e);
                log4.ErrorFormat("Requirement not met. General error for: {0}", file);
                // On an exception only the path and the exception message are reported.
                this.manager.sendProgress(this.job, Progress.ProgressType.REQUIREMENT_FILE_HASH, false, e.Message, new { path = file });
                allOk = false;
            }
            return allOk;
        }

        private bool checkFileAge(string file, long maxAgeSeconds)
        {
            bool allOk = true;

            try
            {
                if (!checkFileExists(file))
                {
                    allOk = false;
                    return allOk;
                }

                System.IO.FileInfo f = new System.IO.FileInfo(file);

                // Age is measured from the last write time in local time. For example, a file
                // written 90 seconds ago with maxSeconds 60 fails (90 < 60 is false), while with
                // maxSeconds 120 it passes.
                double actualAge = (DateTime.Now - f.LastWriteTime).TotalSeconds;

                var p = new
                {
                    path = file,
                    fileAgeSeconds = actualAge,
                    requiredAgeSeconds = maxAgeSeconds
                };

                // Strict comparison: an age exactly equal to maxSeconds fails.
                if (actualAge < maxAgeSeconds)
                {
                    this.manager.sendProgress(this.job, Progress.ProgressType.REQUIREMENT_FILE_AGE, true, null, p);
                }
                else
                {
                    this.manager.sendProgress(this.job, Progress.ProgressType.REQUIREMENT_FILE_AGE, false, null, p);
                    allOk = false;
                    log4.WarnFormat("Requirement not met. Age for: {0} not within {1} seconds", file, maxAgeSeconds);
                }

            }
            catch (Exception e)
            {
                log4.Error("Could not determine file age", e);
                log4.ErrorFormat("Requirement not met. General error for: {0}", file);
                this.manager.sendProgress(this.job, Progress.ProgressType.REQUIREMENT_FILE_AGE, false, e.Message, new { path = file });
                allOk = false;
            }

            return allOk;
        }

        /// <summary>
        /// Every call sends a progress message, whether the file exists or not, and logs a warning
        /// only when it is missing.
        /// </summary>
        private bool checkFileExists(string file)
        {
            bool exists = System.IO.File.Exists(file);
            this.manager.sendProgress(this.job, Progress.ProgressType.REQUIREMENT_FILE_EXISTS, exists, null, new { path = file });
            if (!exists) log4.WarnFormat("Requirement not met. File not found: {0}", file);
            return exists;
        }
    }
}
