/*
 * Finds at most one Windows PowerShell 5.1 and at most one PowerShell 7 executable by trying fixed
 * default locations under the Windows and Program Files folders. Each candidate path goes through
 * TryValidateCandidate, which applies these gates in order: normalize, reject paths starting with
 * two backslashes, require an exact allow-list match, skip duplicates, require the file to exist,
 * run it to print its version and edition, and check those against the expected runtime. Both
 * searches share one duplicate set that is created fresh on each Detect call. Detect runs under a
 * lock and returns an empty list if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using log4net;

namespace QuaneVex.Client.Container.ClientContainerNS.Module.ScheduledTask
{
    /// <summary>
    /// Detects installed PowerShell runtimes
    /// </summary>
    public sealed class PowerShellDetector
    {
        /// <summary>
        /// Per-instance lock, so concurrent Detect calls on the same detector run one after another
        /// and never launch overlapping version-check processes.
        /// </summary>
        private readonly object _detectSyncRoot = new object();
        private static readonly ILog log = LogManager.GetLogger(typeof(PowerShellDetector));

        /// <summary>
        /// Pairs a path to try with a label that is copied into PowerShellInfo.DiscoverySource;
        /// every candidate built in this class is labelled "DefaultPath".
        /// </summary>
        private sealed class CandidatePath
        {
            public CandidatePath(string path, string source)
            {
                Path = path;
                Source = source;
            }

            public string Path { get; private set; }
            public string Source { get; private set; }
        }

        /// <summary>
        /// Holds the first two non-blank output lines of the version probe: line one is the version
        /// text and line two is the edition.
        /// </summary>
        private sealed class VersionCheckResult
        {
            public string Version { get; set; }
            public string Edition { get; set; }
        }

        /// <summary>
        /// Detects installed PowerShell runtimes and returns their information
        /// </summary>
        public IList<PowerShellInfo> Detect()
        {
            lock (_detectSyncRoot)
            {
                try
                {
                    var result = new List<PowerShellInfo>();
                    // Lives only for this call and is shared by both searches; it is
                    // case-insensitive, so differently cased spellings of one path count as a
                    // single entry, as Windows file names do.
                    var checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // 5.1 is searched first, so when both runtimes are found it is the first entry
                    // in the returned list.
                    PowerShellInfo classicPowerShell = DetectWindowsPowerShell51(checkedPaths);
                    if (classicPowerShell != null)
                    {
                        result.Add(classicPowerShell);
                    }

                    PowerShellInfo pwsh = DetectPowerShell7(checkedPaths);
                    if (pwsh != null)
                    {
                        result.Add(pwsh);
                    }

                    // Finding nothing is logged as a warning, but the caller still gets an empty
                    // list rather than null.
                    if (result.Count == 0)
                    {
                        log.Warn("No PowerShell runtimes were detected on the system.");
                    }
                    else
                    {
                        log.Info($"Detected {result.Count} PowerShell runtime(s) on the system.");
                        foreach (PowerShellInfo powerShellInfo in result)
                        {
                            log.Info($"- {powerShellInfo}");
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Any unexpected exception discards partial results, so callers cannot tell
                    // this case apart from a machine with no runtimes.
                    log.Error("An error occurred while detecting PowerShell runtimes.", ex);
                    return new List<PowerShellInfo>();
                }
            }
        }

        /// <summary>
        /// Detects the classic Windows PowerShell 5.1 runtime
        /// </summary>
        private PowerShellInfo DetectWindowsPowerShell51(HashSet<string> checkedPaths)
        {
            // The first candidate that validates wins and the rest are never probed; because the
            // candidate sequence is lazy, later paths are not even built.
            foreach (CandidatePath candidate in GetCandidatesForWindowsPowerShell51())
            {
                PowerShellInfo result = TryValidateCandidate(checkedPaths, candidate, PowerShellRuntimeKind.WINDOWS_POWER_SHELL_5_1);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Detects the PowerShell 7 runtime
        /// </summary>
        private PowerShellInfo DetectPowerShell7(HashSet<string> checkedPaths)
        {
            foreach (CandidatePath candidate in GetCandidatesForPowerShell7())
            {
                PowerShellInfo result = TryValidateCandidate(checkedPaths, candidate, PowerShellRuntimeKind.POWER_SHELL_7);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds possible executable paths for Windows PowerShell 5.1
        /// </summary>
        private IEnumerable<CandidatePath> GetCandidatesForWindowsPowerShell51()
        {
            // If the Windows folder cannot be resolved, no candidates are yielded and the 5.1
            // search returns null.
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrWhiteSpace(windowsDir))
            {
                // The System32 copy is tried before the SysWOW64 copy, so the System32 copy is
                // preferred whenever both validate.
                yield return new CandidatePath(
                    Path.Combine(windowsDir, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"),
                    "DefaultPath");

                // The SysWOW64 candidate is only produced on a 64-bit OS.
                if (Environment.Is64BitOperatingSystem)
                {
                    yield return new CandidatePath(
                        Path.Combine(windowsDir, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe"),
                        "DefaultPath");
                }
            }
        }

        /// <summary>
        /// Builds possible executable paths for PowerShell 7
        /// </summary>
        private IEnumerable<CandidatePath> GetCandidatesForPowerShell7()
        {
            // Program Files and Program Files (x86) are resolved independently, so a missing one
            // does not suppress the other candidate.
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrWhiteSpace(programFiles))
            {
                yield return new CandidatePath(
                    Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe"),
                    "DefaultPath");
            }

            if (Environment.Is64BitOperatingSystem)
            {
                // When ProgramFiles and ProgramFilesX86 resolve to the same folder, both
                // candidates normalize to one path and the second is dropped by the duplicate
                // check.
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (!string.IsNullOrWhiteSpace(programFilesX86))
                {
                    yield return new CandidatePath(
                        Path.Combine(programFilesX86, "PowerShell", "7", "pwsh.exe"),
                        "DefaultPath");
                }
            }
        }

        /// <summary>
        /// Validates a candidate executable and creates a PowerShellInfo instance if valid
        /// </summary>
        private PowerShellInfo TryValidateCandidate(
            HashSet<string> checkedPaths,
            CandidatePath candidate,
            PowerShellRuntimeKind runtimeKind)
        {
            // Cheap string checks come before any file-system access or process launch.
            if (candidate == null || string.IsNullOrWhiteSpace(candidate.Path))
            {
                return null;
            }

            string normalizedPath;
            try
            {
                // NormalizePath ends in Path.GetFullPath, which can throw on malformed input; any
                // such failure just drops this candidate.
                normalizedPath = NormalizePath(candidate.Path);
            }
            catch
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return null;
            }

            // Security: do not trust UNC/network paths
            if (IsUncPath(normalizedPath))
            {
                // The test runs on the normalized path, so any full path beginning with two
                // backslashes is rejected, including device-style prefixes.
                log.Warn($"Rejected PowerShell candidate because UNC/network paths are not allowed: {normalizedPath}");
                return null;
            }

            // Security: only accept paths from the expected allow-list mapped to the runtime kind
            if (!IsAllowedDefaultPath(normalizedPath, runtimeKind))
            {
                log.Warn($"Rejected PowerShell candidate outside allowed default paths: {normalizedPath}");
                return null;
            }

            // Skip duplicates
            if (!checkedPaths.Add(normalizedPath))
            {
                // HashSet.Add returns false for a path already seen. The path is recorded before
                // the existence check and the probe, so one Detect call never probes a failing
                // path twice.
                return null;
            }

            // A path that passes the allow-list but has no file behind it simply yields null, with
            // nothing logged.
            if (!File.Exists(normalizedPath))
            {
                return null;
            }

            // The executable is actually started here; only paths that matched the allow-list
            // above reach this point.
            VersionCheckResult versionResult = GetPowerShellVersion(normalizedPath);
            // Null covers a failed start, a timeout, a nonzero exit code, fewer than two output
            // lines and any exception inside the probe.
            if (versionResult == null || string.IsNullOrWhiteSpace(versionResult.Version))
            {
                return null;
            }

            // Validate executable name and version technically
            if (!MatchesRuntime(runtimeKind, normalizedPath, versionResult))
            {
                return null;
            }

            string fileVersion = null;
            try
            {
                // Reads the file's version resource without running the file; on failure
                // FileVersion stays null and the entry is still returned.
                fileVersion = FileVersionInfo.GetVersionInfo(normalizedPath).FileVersion;
            }
            catch
            {
                // Keep null, version check is more important
            }

            PowerShellInfo info = new PowerShellInfo
            {
                RuntimeKind = runtimeKind,
                Edition = versionResult.Edition,
                Version = versionResult.Version,
                ExecutablePath = normalizedPath,
                FileVersion = fileVersion,
                DiscoverySource = candidate.Source,
                Architecture = DetermineArchitectureFromPath(normalizedPath)
            };

            return info;
        }

        /// <summary>
        /// Verifies that the normalized path exactly matches the expected default path for the runtime
        /// </summary>
        private bool IsAllowedDefaultPath(string normalizedPath, PowerShellRuntimeKind runtimeKind)
        {
            // Any exception thrown while building or normalizing the expected paths is logged and
            // treated as not allowed.
            try
            {
                if (string.IsNullOrWhiteSpace(normalizedPath))
                {
                    return false;
                }

                // The expected paths are rebuilt from the special folders and normalized the same
                // way as the candidate, so the checks below are plain case-insensitive string
                // equality.
                string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

                switch (runtimeKind)
                {
                    case PowerShellRuntimeKind.WINDOWS_POWER_SHELL_5_1:
                    {
                        if (string.IsNullOrWhiteSpace(windowsDir))
                        {
                            return false;
                        }

                        string allowedSystem32 = NormalizePath(Path.Combine(windowsDir, "System32", "WindowsPowerShell", "v1.0", "powershell.exe"));
                        string allowedSysWow64 = NormalizePath(Path.Combine(windowsDir, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe"));

                        return string.Equals(normalizedPath, allowedSystem32, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(normalizedPath, allowedSysWow64, StringComparison.OrdinalIgnoreCase);
                    }

                    // At least one Program Files folder must resolve; if neither does, no
                    // PowerShell 7 path can match.
                    case PowerShellRuntimeKind.POWER_SHELL_7:
                    {
                        // Check if at least one folder can be resolved
                        if (string.IsNullOrWhiteSpace(programFiles) && string.IsNullOrWhiteSpace(programFilesX86))
                        {
                            log.Warn("Cannot validate PowerShell 7 default path because neither Program Files nor Program Files (x86) could be resolved.");
                            return false;
                        }

                        // An unresolved folder leaves its expected path null, and string.Equals
                        // against null is false for the non-null candidate, so that branch simply
                        // never matches.
                        string allowedProgramFiles = !string.IsNullOrWhiteSpace(programFiles)
                            ? NormalizePath(Path.Combine(programFiles, "PowerShell", "7", "pwsh.exe"))
                            : null;

                        string allowedProgramFilesX86 = !string.IsNullOrWhiteSpace(programFilesX86)
                            ? NormalizePath(Path.Combine(programFilesX86, "PowerShell", "7", "pwsh.exe"))
                            : null;

                        return string.Equals(normalizedPath, allowedProgramFiles, StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(normalizedPath, allowedProgramFilesX86, StringComparison.OrdinalIgnoreCase);
                    }

                    // Reached for any enum value other than the two handled kinds.
                    default:
                        log.Warn($"Unknown PowerShell runtime kind while validating default path: {runtimeKind}");
                        return false;
                }
            }
            catch (Exception ex)
            {
                log.Warn($"Failed to validate PowerShell candidate against default-path allow-list. Path={normalizedPath}, RuntimeKind={runtimeKind}, Error={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks if the path is a UNC/network path (starts with \\)
        /// </summary>
        private bool IsUncPath(string path)
        {
            // For example, a share path such as \\server\share\pwsh.exe starts with two
            // backslashes and returns true; a drive-letter path returns false.
            return !string.IsNullOrWhiteSpace(path) &&
                path.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks whether the file name and version output match the expected runtime
        /// </summary>
        private bool MatchesRuntime(
            PowerShellRuntimeKind runtimeKind,
            string path,
            VersionCheckResult versionResult)
        {
            // Both output lines must be present, because edition is checked as strictly as
            // version.
            if (string.IsNullOrWhiteSpace(versionResult.Version) ||
                string.IsNullOrWhiteSpace(versionResult.Edition))
            {
                return false;
            }

            // Only the text before the first hyphen is parsed: "7.4.1-preview.2" becomes 7.4.1, so
            // Major is 7. Version.TryParse needs at least major and minor, so a bare "7" fails
            // here.
            if (!Version.TryParse(versionResult.Version.Split('-')[0], out Version parsedVersion))
            {
                return false;
            }

            string fileName = Path.GetFileName(path);

            switch (runtimeKind)
            {
                case PowerShellRuntimeKind.WINDOWS_POWER_SHELL_5_1:
                    // 5.1 requires file name powershell.exe, edition "Desktop" and exactly major
                    // 5, minor 1; for example, "5.1.19041.4522" passes and "5.0.10586" fails.
                    return string.Equals(fileName, "powershell.exe", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(versionResult.Edition, "Desktop", StringComparison.OrdinalIgnoreCase) &&
                        parsedVersion.Major == 5 &&
                        parsedVersion.Minor == 1;

                case PowerShellRuntimeKind.POWER_SHELL_7:
                    // For PowerShell 7, any minor or build number is accepted as long as the file
                    // is pwsh.exe and the edition is "Core".
                    return string.Equals(fileName, "pwsh.exe", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(versionResult.Edition, "Core", StringComparison.OrdinalIgnoreCase) &&
                        parsedVersion.Major == 7;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the PowerShell version and editon by executing the executable
        /// </summary>
        private VersionCheckResult GetPowerShellVersion(string exePath)
        {
            try
            {
                // -NoProfile skips profile scripts, -NonInteractive keeps the process from waiting
                // for input, and the command prints the version and then the edition on separate
                // lines. Output is redirected so it can be parsed.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments =
                        "-NoLogo -NoProfile -NonInteractive -Command \"$PSVersionTable.PSVersion.ToString(); $PSVersionTable.PSEdition\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    WorkingDirectory = Environment.SystemDirectory
                };

                using (Process proc = new Process())
                {
                    proc.StartInfo = startInfo;

                    StringBuilder stdoutBuilder = new StringBuilder();
                    StringBuilder stderrBuilder = new StringBuilder();

                    // Output is collected line by line through events; a null Data value marks end
                    // of stream and is skipped.
                    proc.OutputDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            stdoutBuilder.AppendLine(e.Data);
                        }
                    };

                    proc.ErrorDataReceived += (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            stderrBuilder.AppendLine(e.Data);
                        }
                    };

                    if (!proc.Start())
                    {
                        log.Warn($"PowerShell version check failed for {exePath}. Process could not be started.");
                        return null;
                    }

                    // Both redirected streams are read asynchronously from right after the start,
                    // so the child cannot stall on a full pipe while the parent waits for it to
                    // exit.
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();

                    // A 5000 ms limit; on timeout the process is killed. Kill errors, such as the
                    // process having just exited, are swallowed, and null is returned.
                    if (!proc.WaitForExit(5000))
                    {
                        try
                        {
                            proc.Kill();
                        }
                        catch
                        {
                            // Ignore errors
                        }

                        log.Warn($"PowerShell version check failed for {exePath}. Process timed out.");
                        return null;
                    }

                    // After the timed wait succeeds, this parameterless wait lets the asynchronous
                    // output handlers finish, so the builders hold the complete output before they
                    // are read.
                    proc.WaitForExit();

                    string stdout = stdoutBuilder.ToString();
                    string stderr = stderrBuilder.ToString();

                    // A nonzero exit code is treated as failure, and whatever stderr collected is
                    // included in the log.
                    if (proc.ExitCode != 0)
                    {
                        log.Warn($"PowerShell version check failed for {exePath}. ExitCode={proc.ExitCode}, Error={stderr}");
                        return null;
                    }

                    // Output is split on CRLF or LF, trimmed, and blank lines are dropped; for
                    // example, "5.1.19041.4522\r\nDesktop\r\n" gives ["5.1.19041.4522",
                    // "Desktop"]. Lines after the second are ignored.
                    string[] lines = stdout
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .ToArray();

                    if (lines.Length < 2)
                    {
                        log.Warn($"PowerShell version check returned unexpected output for {exePath}. Output={stdout}");
                        return null;
                    }

                    return new VersionCheckResult
                    {
                        Version = lines[0],
                        Edition = lines[1]
                    };
                }
            }
            catch (Exception ex)
            {
                log.Warn($"PowerShell version check failed for {exePath}. Error={ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Normalizes the path (unquotes, trims and makes it absolute)
        /// </summary>
        private string NormalizePath(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return null;
            }

            // Whitespace is trimmed first, then any leading or trailing double quotes; for
            // example, a path wrapped in quotes and spaces ends up bare. Spaces inside the quotes
            // are kept.
            string trimmed = rawPath.Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return null;
            }

            // GetFullPath collapses segments such as ".." so an equivalent spelling still equals
            // the allow-list entry; a relative input resolves against the current directory.
            return Path.GetFullPath(trimmed);
        }

        /// <summary>
        /// Determines the architecture of a PowerShell path
        /// </summary>
        private string DetermineArchitectureFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "unknown";
            }

            // SysWOW64 is checked before System32, so a SysWOW64 path is always reported as x86.
            if (path.IndexOf(@"\SysWOW64\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "x86";
            }

            if (path.IndexOf(@"\System32\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // For a System32 path, the result follows OS bitness, not the bitness of the
                // current process.
                return Environment.Is64BitOperatingSystem ? "x64" : "x86";
            }

            if (path.IndexOf(@"\Program Files (x86)\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "x86";
            }

            // The pattern ends in a backslash right after "Files", so it does not match paths
            // under "Program Files (x86)".
            if (path.IndexOf(@"\Program Files\", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "x64";
            }

            // Reached for any path outside the four recognized folders.
            return "unknown";
        }
    }
}
