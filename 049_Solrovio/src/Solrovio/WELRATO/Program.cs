/*
 * Entry point of welraTo. The static constructor prepares the logger, a machine-wide named mutex,
 * the invariant UI culture and the log4net configuration. Main then parses the arguments, logs a
 * startup header and runs three guards in order: single instance, administrator rights, and a
 * secure standard program directory. Next it writes the crash-dump registry settings and drives a
 * CommandProcessor through Validate, InitBmaLogger and Run. Every failure is turned into a numeric
 * exit code: a TerminationException supplies its own, a WMI failure maps to WmiIsCorrupted, and
 * anything else returns 101.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Solrovio.WELRATO.CommandLine;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.Exceptions.BaseExceptions;
using Solrovio.WELRATO.Processors;
using Solrovio.WELRATO.UtilityClasses;
using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace Solrovio.WELRATO
{
    internal class Program
    {
        static readonly ILog _log;
        /// <summary>
        /// Created in the static constructor without being owned; EnsureSingleInstance acquires it
        /// before any work starts.
        /// </summary>
        static readonly Mutex _applicationMutex;

        static Program()
        {
            _log = LogManager.GetLogger(typeof(Program));
            _applicationMutex = CreateApplicationMutex();

            // is required in order that Wuapi works correctly with messages in different languages
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            // Read log4net configuration settings.
            XmlConfigurator.Configure();
        }

        /// <param name="args"></param>
        /// <term>0</term>
        /// <description>Ok</description>
        /// <term>1</term>
        /// <description>Invalid commandline parameter(s)</description>
        /// <term>2</term>
        /// <description>Input file doesn't exist</description>
        /// <term>3</term>
        /// <description>Error while reading input file</description>
        /// <term>4</term>
        /// <description>Reserved</description>
        /// <term>5</term>
        /// <description>Reserved</description>
        /// <term>6</term>
        /// <description>File IO error</description>
        /// <term>98</term>
        /// <description>Operation requires elevation, welraTo started as nonelevated process</description>
        /// <term>99</term>
        /// <description>Could not start command processor thread for unknown reasons</description>
        /// <term>100</term>
        /// <description>The pipe write operation timed out</description>
        /// <term>101</term>
        /// <description>Unexpected exception</description>
        /// <term>102</term>
        /// <description>Operation failed</description>
        /// <term>103</term>
        /// <description>Pipe related error</description>
        /// <term>104</term>
        /// <description>Another instance of welraTo is already running</description>
        /// <term>105</term>
        /// <description>Timed out to get application lock</description>
        /// <term>106</term>
        /// <description>Application version outdated</description>
        /// <term>107</term>
        /// <description>Commonservice version error</description>
        /// <term>109</term>
        /// <description>Json validation error</description>
        /// <term>111</term>
        /// <description>Reserved</description>
        /// <term>112</term>
        /// <description>Plugin not found</description>
        /// <term>113</term>
        /// <description>Plugin error</description>
        /// <term>114</term>
        /// <description>OS not supported</description>
        /// <term>115</term>
        /// <description>Failed because system is low on resources</description>
        /// <term>116</term>
        /// <description>Failed because WMI is corrupted</description>
        /// <term>120</term>
        /// <description>Insecure directory.</description>
        static int Main(string[] args)
        {
            try
            {
                // Parsing comes first, so an exception here ends Main before the startup header is
                // logged or any guard runs.
                ApplicationArguments arguments = CommandLineParser.ParseCommandLine(args);

                LogStartupHeader(args);

                // The single-instance check comes before the admin and directory checks, so a
                // second instance exits before it touches the directory or the registry.
                EnsureSingleInstance();
                EnsureRunningAsAdministrator();
                EnsureStandardSolrovioDirExistsAndIsSecure();

                SetDumpRegistrySettings();
                // The using block disposes the processor even when Validate, InitBmaLogger or Run
                // throws.
                using (CommandProcessor commandProcessor = new CommandProcessor(arguments,_log))
                {
                    commandProcessor.Validate();
                    // Writes the same three dump values again after validation; each call
                    // overwrites the values in place.
                    SetDumpRegistrySettings();
                    commandProcessor.InitBmaLogger();
                    commandProcessor.Run();
                }

                // Zero is returned only when every step above completed without an exception.
                return 0;
            }
            catch (TerminationException exception)
            {
                // The exception carries the code chosen where it was thrown; for example, a
                // detected second instance yields OtherRunningInstanceDetected.
                return (int)exception.ExitCode;
            }
            catch (ManagementException)
            {
                // A WMI failure that reaches this point, anywhere in the try block, is reported as
                // WmiIsCorrupted.
                return (int)ExitCode.WmiIsCorrupted;
            }
            catch (Exception exception)
            {
                // Only the message is logged here, not the stack trace.
                _log.Fatal(exception.Message);
                // 101 is the code for any other unhandled exception.
                return 101;
            }
        }

        private static void LogStartupHeader(string[] args)
        {
            foreach (var line in BuildStartupHeaderLines())
            {
                _log.Info(line);
            }

            // Null or empty arguments are logged as "(none)"; otherwise the arguments are joined
            // with single spaces.
            var commandLine = args?.Length > 0 ? string.Join(" ", args) : "(none)";
            _log.Info("Command line: " + commandLine);
        }

        private static string[] BuildStartupHeaderLines()
        {
            // A missing entry assembly leaves the name empty and the version blank rather than
            // throwing.
            var assemblyName = Assembly.GetEntryAssembly()?.GetName();
            return new[]
            {
                "========================================================================",
                FormatHeaderLine("Application", assemblyName?.Name ?? string.Empty),
                FormatHeaderLine("Version", assemblyName?.Version?.ToString()),
                FormatHeaderLine("OS", GetOperatingSystemInfo()),
                FormatHeaderLine("Time zone", GetTimeZoneInfo()),
                "========================================================================"
            };
        }

        private static string GetTimeZoneInfo()
        {
            // Takes the offset in effect now, so daylight saving time is reflected.
            var offset = TimeZoneInfo.Local.GetUtcOffset(DateTimeOffset.Now);
            var sign = offset < TimeSpan.Zero ? "-" : "+";
            // The TimeSpan custom format prints no sign, so the absolute duration is formatted and
            // the sign added separately; an offset of -05:30 prints "UTC-05:30".
            return $"{TimeZoneInfo.Local.Id} (UTC{sign}{offset.Duration():hh\\:mm})";
        }

        /// <summary>
        /// Prefers the WMI caption and build number, for example "Caption (Build 1234) (64 Bit)".
        /// It falls back to Environment.OSVersion when there is no record, the caption is empty, or
        /// WMI throws a ManagementException; other exceptions propagate.
        /// </summary>
        private static string GetOperatingSystemInfo()
        {
            var architecture = Environment.Is64BitOperatingSystem ? "64 Bit" : "32 Bit";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
                {
                    var osRecord = searcher.Get().OfType<ManagementObject>().FirstOrDefault();
                    if (osRecord != null)
                    {
                        var caption = osRecord["Caption"]?.ToString().Trim();
                        var buildNumber = osRecord["BuildNumber"]?.ToString();
                        if (!string.IsNullOrEmpty(caption))
                        {
                            var build = string.IsNullOrEmpty(buildNumber) ? string.Empty : " (Build " + buildNumber + ")";
                            return caption + build + " (" + architecture + ")";
                        }
                    }
                }
            }
            catch (ManagementException)
            {
                // fall through to the Environment-based fallback below
            }

            return $"{Environment.OSVersion} ({architecture})";
        }

        private static string FormatHeaderLine(string label, string value)
        {
            // Pads the label to 12 characters, left-aligned, so the colons line up in the header
            // block.
            return $"{label,-12}: {value}";
        }

        /// <summary>
        /// Writes three values under the welraTo dump key: two DWORDs and one folder path stored as
        /// ExpandString, so environment variables in it expand when it is read.
        /// </summary>
        private static void SetDumpRegistrySettings()
        {
            RegistrySetter.SetRegistryValue(RegistryConsts.DumpSettings.WelratoKey,
                RegistryConsts.DumpSettings.DumpTypeKeyItemName, RegistryConsts.DumpSettings.DumpTypeKeyItemValue,
                RegistryValueKind.DWord, _log);
            RegistrySetter.SetRegistryValue(RegistryConsts.DumpSettings.WelratoKey,
                RegistryConsts.DumpSettings.DumpCountKeyItemName, RegistryConsts.DumpSettings.DumpCountKeyItemValue,
                RegistryValueKind.DWord, _log);
            RegistrySetter.SetRegistryValue(RegistryConsts.DumpSettings.WelratoKey,
                RegistryConsts.DumpSettings.DumpFolderKeyItemName, RegistryConsts.DumpSettings.DumpFolderKeyItemValue,
                RegistryValueKind.ExpandString, _log);
        }

        /// <summary>
        /// The name combines the entry assembly name with its major and minor version; for example
        /// "App" at version 3.2 gives "Global\App_3.2". Builds that differ only in build or
        /// revision share one mutex, while other major or minor versions use a different one. The
        /// Global prefix makes the name visible across sessions.
        /// </summary>
        private static Mutex CreateApplicationMutex()
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            Version welratoVersion = entryAssembly.GetName().Version;
            string applicationMutexName = string.Format("Global\\{0}_{1}.{2}", entryAssembly.GetName().Name,
                welratoVersion.Major, welratoVersion.Minor);
            // With initiallyOwned false, creating the mutex does not acquire it. The
            // isFirstApplicationInstance flag is only logged and does not decide anything.
            Mutex applicationMutex = new Mutex(initiallyOwned: false, applicationMutexName,
                out bool isFirstApplicationInstance);
            _log.DebugFormat("Created Application Mutex '{0}'; firstInstance={1}", applicationMutexName,
                isFirstApplicationInstance);

            return applicationMutex;
        }

        /// <summary>
        /// Tries up to five 50 ms waits, about 250 ms in total. A successful wait leaves
        /// retriesLeft above zero; five timeouts bring it to zero, which closes the mutex and
        /// terminates with OtherRunningInstanceDetected.
        /// </summary>
        private static void EnsureSingleInstance()
        {
            var exitcode = (int)ExitCode.OtherRunningInstanceDetected;

            const int singleInstanceMutexSleepDuration = 50;
            const int singleInstanceMutexRetries = 5;
            var retriesLeft = singleInstanceMutexRetries;

            while (retriesLeft > 0)
            {
                if (_applicationMutex.WaitOne(singleInstanceMutexSleepDuration))
                {
                    break;
                }
                retriesLeft--;
            }

            if (retriesLeft == 0)
            {
                _applicationMutex.Close();
                _log.Error($"Detected another running instance of welraTo; exitcode={exitcode}");
                throw new TerminationException(ExitCode.OtherRunningInstanceDetected);
            }
        }

        /// <summary>
        /// The admin check is delegated entirely to StartupEnvironmentValidator.
        /// </summary>
        private static void EnsureRunningAsAdministrator()
        {
            var validator = new StartupEnvironmentValidator();
            validator.ValidateAdminPermissions();
        }

        /// <summary>
        /// A missing directory is created with security rules and is not scanned. An existing one
        /// gets the standard rules reapplied only when the hardlink scan finds no hardlinked files
        /// and hits no exceptions; otherwise the application terminates.
        /// </summary>
        private static void EnsureStandardSolrovioDirExistsAndIsSecure()
        {
            var dir = DirConsts.StandardSolrovioDir;
            if (!Directory.Exists(dir))
            {
                FileUtils.CreateDirectoryWithSecurityRulesIfNotExists(dir, _log);
                return;
            }

            var securityEvaluation = FileUtils.FindMultiplyHardlinkedFiles(dir, _log);

            var hardlinkedFiles = securityEvaluation.HardlinkedFiles;
            var notEvaluatedFiles = securityEvaluation.ExceptionsOccurred;

            if (hardlinkedFiles.Count == 0 && notEvaluatedFiles.Count == 0)
            {
                FileUtils.SetStandardSecurityRules(dir, _log);
                return;
            }

            LogInsecureOrNotEvaluatedFilesAndExitApplication(hardlinkedFiles, notEvaluatedFiles);
        }

        /// <summary>
        /// Logs each non-empty list separately and then always throws
        /// InsecureContentInProgramFolder, even when only evaluation errors occurred.
        /// </summary>
        private static void LogInsecureOrNotEvaluatedFilesAndExitApplication(List<string> hardlinkedFiles, List<(string File, string ExceptionMessage)> notEvaluatedFiles)
        {
            if (hardlinkedFiles.Count > 0)
            {
                _log.Error($"Hardlinks detected in the following files:\n{string.Join("\n", hardlinkedFiles)}" +
                           "\nThis is considered insecure. Application exits.");
            }

            // if there is an error reading the security of folders and sub-folders, then exit as well
            if (notEvaluatedFiles.Count > 0)
            {
                // Each file that could not be evaluated is listed on its own line as "path:
                // exception message".
                _log.Error($"Some files could not be evaluated due to exceptions:\n{string.Join("\n", notEvaluatedFiles.Select(e => e.File + ": " + e.ExceptionMessage))}" +
                           "\nApplication exits.");
            }
            throw new TerminationException(ExitCode.InsecureContentInProgramFolder);
        }
    }
}
