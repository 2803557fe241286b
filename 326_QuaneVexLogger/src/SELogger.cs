/*
 * Implements an ILogger that formats each message into one line and writes it to the console and
 * to a log file that rolls over by size, through a background queue. The static LogX helpers
 * prefix the message as "file|line|message" with the caller's source file and line, and pass it
 * through the standard logger extensions into Log. Log filters by level, splits that prefix back
 * out with a regex, formats the record and queues it together with the current target path. One
 * background consumer, started once per process, drains the queue, retries on I/O errors, switches
 * to fallback file names when the file stays locked and rotates numbered backups. The writer, the
 * paths and the instance used by the static helpers and the consumer are all static, so the most
 * recently constructed logger's options govern all output.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace QuaneVex.Logger;

public class SELogger : ILogger
{
    /// <summary>
    /// Fixed directory for unhandled-exception dumps. Unlike the main log path, it is not run
    /// through formatLogfilePath, so placeholders and the Linux slash conversion do not apply to
    /// it.
    /// </summary>
    private const string LOGGER_EMERGENCY_DIRECTORY = "C:\\ProgramData\\quanevex\\SELogger\\logs";

    private const string LOGGER_EMERGENCY_FILENAME = "SELoggerFatal";


    /// <summary>
    /// Source of every option read on the logging path, from the level filter to the size limit, so
    /// option changes take effect on the next record.
    /// </summary>
    protected readonly SELoggerProvider seLoggerProvider;

    /// <summary>
    /// The most recently constructed instance. Both the static LogX helpers and the background
    /// consumer go through it, so an instance must have been constructed before any static helper
    /// is called.
    /// </summary>
    private static SELogger logger;

    /// <summary>
    /// A failing write is tried 4 times in total (attempts 0 to 3) before switching to a fallback
    /// file.
    /// </summary>
    private const int MAX_RETRY_ATTEMPTS = 3;
    /// <summary>
    /// Base delay: the wait grows linearly with the attempt, giving 50, 100 and 150 ms, which is
    /// 300 ms before the fallback is tried.
    /// </summary>
    private const int RETRY_DELAY_MS = 50;
    /// <summary>
    /// Fallback suffixes run from 0 to this value inclusive, so 6 candidate names are tried:
    /// _fallback and _fallback_1 through _fallback_5.
    /// </summary>
    private const int MaxFallbackFiles = 5;

    #region Concurrent Write Properties

    /// <summary>
    /// Unbounded queue that decouples callers from file I/O: Log returns as soon as the record is
    /// enqueued, and every console and file write happens on the one reader.
    /// </summary>
    private static readonly Channel<(string TargetFilePath, string LogRecord, LogLevel LogLevel)> _logChannel =
        Channel.CreateUnbounded<(string TargetFilePath, string LogRecord, LogLevel LogLevel)>(
            new UnboundedChannelOptions
            {
                SingleReader = true // Nur ein Consumer
            });

    /// <summary>
    /// ExecutionAndPublication guarantees ConsumeLogChannel is started only once per process,
    /// however many instances are constructed.
    /// </summary>
    private static readonly Lazy<Task> _writerTask = new(
        () => ConsumeLogChannel(),
        LazyThreadSafetyMode.ExecutionAndPublication
    );

    #endregion

    public SELogger([NotNull] SELoggerProvider loggerProvider)
    {
        seLoggerProvider = loggerProvider;
        // Validation runs before the path is built, so a missing FolderPath or FileName fails here
        // with a configuration message rather than inside Path.Combine.
        checkConfigurationOptions();
        setupLoggerPath();

        if (seLoggerProvider.options is INotifyPropertyChanged obj)
        {
            // Any option change recomputes the log path, so placeholders such as {DATE} or {TIME}
            // are re-evaluated then. Otherwise they keep the values taken at construction.
            obj.PropertyChanged += delegate
            {
                setupLoggerPath();
            };
        }

        // Set before the consumer is started, so records it reads from this point on find a logger
        // with options.
        logger = this;
        // Reading Value starts the consumer task on first construction. Later instances only reuse
        // the running task.
        _ = _writerTask.Value;

        //Catch all fatal problems for debugging
        AppDomain.CurrentDomain.UnhandledException += GlobalUnhandledExceptionHandler;

        // AppContext.BaseDirectory ends with a separator, so GetDirectoryName yields the directory
        // itself: "C:\app\" becomes "C:\app". formatLogRecord uses this when ShortenSourceFile is
        // off.
        currentExePath = Path.GetDirectoryName(AppContext.BaseDirectory);
    }

    private void setupLoggerPath()
    {
        // Stores the resolved path in the static field that Log stamps onto every queued record.
        logFilePath = formatLogfilePath(Path.Combine(seLoggerProvider.options.FolderPath, seLoggerProvider.options.FileName));

        // The parent of the file path is the folder that holds the log, e.g. "/var/log/app/x.log"
        // gives "/var/log/app". CreateDirectory also creates any missing intermediate folders.
        var logDir = new DirectoryInfo(logFilePath).Parent.FullName;

        if (Directory.Exists(logDir) == false)
        {
            Directory.CreateDirectory(logDir);
        }
    }

    /// <summary>
    /// Each constructed instance subscribes this handler again. Every unhandled exception in the
    /// process is written to its own file named with a second-resolution timestamp, which uses
    /// hyphens in place of colons so the name is valid on Windows.
    /// </summary>
    private void GlobalUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
    {
        var e = (Exception)args.ExceptionObject;

        if (Directory.Exists(LOGGER_EMERGENCY_DIRECTORY) == false)
        {
            Directory.CreateDirectory(LOGGER_EMERGENCY_DIRECTORY);
        }

        var logFilePath = Path.Combine(LOGGER_EMERGENCY_DIRECTORY, LOGGER_EMERGENCY_FILENAME) + "_" + DateTime.Now.ToString("yyyy-MM-ddTHH-mm-ss") + ".log";
        File.WriteAllText(logFilePath, $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss,fffzz} Fatal problem in logger: {e}");
    }

    /// <summary>
    /// Rejects a backup count or size limit below 1, or an empty FolderPath or FileName. The
    /// rotation in writeLogToFileInternal and the path building in setupLoggerPath rely on these
    /// values.
    /// </summary>
    private void checkConfigurationOptions()
    {
        if (seLoggerProvider.options.MaxRollBackupFiles < 1)
        {
            throw new ArgumentException("SELogger configuration error: The number of rollbackup files need to be higher or equal to 1 (Setting: MaxRollBackupFiles)");
        }

        if (seLoggerProvider.options.MaxFileSizeKB < 1)
        {
            throw new ArgumentException("SELogger configuration error: The maximum file size needs to be at least 1KB (Setting: MaxFileSizeKB)");
        }

        if (string.IsNullOrEmpty(seLoggerProvider.options.FolderPath))
        {
            throw new ArgumentNullException("SELogger configuration error: The folderpath has not been set (Setting: FolderPath");
        }

        if (string.IsNullOrEmpty(seLoggerProvider.options.FileName))
        {
            throw new ArgumentNullException("SELogger configuration error: The filename has not been set (Setting: FileName");
        }
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        // Scopes are not tracked: the state is ignored and no scope object is returned.
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // LogLevel.None has the highest value, so it is excluded explicitly and never logs, even
        // when MinimumLogLevel is None. With a minimum of Warning, Error passes and Information
        // does not.
        return logLevel >= seLoggerProvider.options.MinimumLogLevel && logLevel != LogLevel.None;
    }

    /// <summary>
    /// The compiler fills fileName and lineNumber at the call site. Log relies on the "file|line|"
    /// prefix built here and drops any message that lacks it, including one whose line number is
    /// negative.
    /// </summary>
    public static void LogTrace(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogTrace($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogTrace(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogTrace($"{fileName}|{lineNumber}|{ex}");
    }

    /// <summary>
    /// The message and the exception are joined by a newline. The last regex group accepts
    /// newlines, so the full exception text survives the split in Log.
    /// </summary>
    public static void LogTrace(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogTrace($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    public static void LogDebug(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogDebug($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogDebug(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogDebug($"{fileName}|{lineNumber}|{ex}");
    }

    public static void LogDebug(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogDebug($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    public static void LogInformation(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogInformation($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogInformation(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogInformation($"{fileName}|{lineNumber}|{ex}");
    }

    public static void LogInformation(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogInformation($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    public static void LogWarning(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogWarning($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogWarning(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogWarning($"{fileName}|{lineNumber}|{ex}");
    }

    public static void LogWarning(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogWarning($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    public static void LogError(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogError($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogError(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogError($"{fileName}|{lineNumber}|{ex}");
    }

    public static void LogError(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogError($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    public static void LogCritical(string message, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogCritical($"{fileName}|{lineNumber}|{message}");
    }

    public static void LogCritical(Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogCritical($"{fileName}|{lineNumber}|{ex}");
    }

    public static void LogCritical(string message, Exception ex, [CallerFilePath] string fileName = "", [CallerLineNumber] int lineNumber = -1)
    {
        logger.LogCritical($"{fileName}|{lineNumber}|{message}{Environment.NewLine}{ex}");
    }

    /// <summary>
    /// Messages that reach Log through the standard ILogger extensions without the "file|line|"
    /// prefix do not match the regex and are dropped without output.
    /// </summary>
    public  void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (IsEnabled(logLevel) == false)
        {
            return;
        }

        // Example: "C:\src\Worker.cs|42|hello" yields group 1 = "C:\src\Worker.cs", group 2 = "42"
        // and group 3 = "hello".
        var match = rgx.Matches(formatter(state, exception));

        if (match.Count < 1)
        {
            return;
        }

        var fileName = match[0].Groups[1].Value.ToString();
        var lineNumber = Convert.ToInt32(match[0].Groups[2].Value);
        var message = match[0]?.Groups[3]?.Value.ToString();

        // Formatting runs on the caller's thread, so the thread ID and the stack walk in
        // GetNamespaceFromFile see the code that logged, not the consumer.
        var logRecord = formatLogRecord(logLevel, eventId, fileName, lineNumber, message);

        // The target path is taken now rather than when the record is written. After a path
        // change, new records name the new file, and the consumer reopens its writer when it sees
        // the path differ from lastFullFilePath.
        _logChannel.Writer.TryWrite((logFilePath, logRecord, logLevel));

    }

    private string formatLogRecord(LogLevel logLevel, EventId eventId, string fileName, int lineNumber, string message)
    {
        string logRecord = String.Format($"[{DateTime.Now:yyyy-MM-ddTHH:mm:ss,fffzz}][");

        if (seLoggerProvider.options.ShowEventID)
        {
            logRecord += $"{eventId.Id}:";
        }

        // The level is left-aligned and padded to 8 characters. Information becomes "Info" and is
        // padded to "Info    ", while Critical fills the width exactly.
        logRecord += logLevel == LogLevel.Information ? $"{"Info",-8}]" : $"{logLevel,-8}]";

        if (seLoggerProvider.options.ShowThreadID)
        {
            logRecord += $"[{Thread.CurrentThread.ManagedThreadId}]";
        }

        if (seLoggerProvider.options.ShowSourceFile)
        {
            // The stack lookup needs file information in the stack frames. If no frame matches the
            // source file, the namespace is empty and no prefix is added.
            var namespaceName = seLoggerProvider.options.ShowNamespace ? GetNamespaceFromFile(fileName) : string.Empty;

            var fullFileName = string.Empty;

            if (seLoggerProvider.options.ShortenSourceFile)
            {
                fullFileName = seLoggerProvider.options.ShowFileExtension
                    ? Path.GetFileName(fileName)
                    : Path.GetFileNameWithoutExtension(fileName);
            }
            else
            {
                // Only the bare source file name is kept and placed under the executable
                // directory, not under the original source path: "C:\app" and "Worker.cs" give
                // "C:\app\Worker.cs".
                fullFileName = Path.Combine(currentExePath, Path.GetFileName(fileName));

                if (seLoggerProvider.options.ShowFileExtension == false)
                {
                    // Passing null to ChangeExtension removes the extension, so "C:\app\Worker.cs"
                    // becomes "C:\app\Worker".
                    fullFileName = Path.ChangeExtension(fullFileName, null);
                }
            }

            if (!string.IsNullOrEmpty(namespaceName))
            {
                fullFileName = namespaceName + "." + fullFileName;
            }

            logRecord += "[" + fullFileName;

            if (seLoggerProvider.options.ShowLineNumber)
            {
                logRecord += $" {lineNumber}";
            }

            logRecord += "]";
        }

        logRecord += " - ";

        logRecord += message;
        return logRecord;
    }

    /// <summary>
    /// Only the single queue consumer calls this, so the colour swaps of different records never
    /// interleave. A level missing from LogLevels makes the dictionary lookup throw, and the
    /// consumer catches that.
    /// </summary>
    private void writeLogToConsole(LogLevel logLevel, string logRecord)
    {
        var originalColor = Console.ForegroundColor;
        Console.ForegroundColor = seLoggerProvider.options.LogLevels[logLevel];
        Console.WriteLine(logRecord);
        Console.ForegroundColor = originalColor;
    }

    /// <summary>
    /// Placeholders are replaced with values taken at the time of the call: {DATE} as "yyyy_MM_dd",
    /// {TIME} as "HH_mm_ss", and {HOURS}, {MINUTES} and {SECONDS} each as two digits. Platform
    /// folders are resolved for Linux or Windows only, and any other OS throws FormatException.
    /// </summary>
    private string formatLogfilePath(string path)
    {
        if (path.Contains("{DATE}"))
        {
            path = path.Replace("{DATE}", DateTimeOffset.Now.ToString("yyyy_MM_dd"));
        }

        if (path.Contains("{TIME}"))
        {
            path = path.Replace("{TIME}", DateTime.Now.ToString("HH_mm_ss"));
        }

        if (path.Contains("{ASSEMBLY}"))
        {
            // GetInitialAssembly walks the current stack, so the name is that of the assembly
            // outermost in the call chain that builds the path.
            var name = SELoggerHelper.GetInitialAssembly().GetName().Name;
            path = path.Replace("{ASSEMBLY}", name);
        }

        if (path.Contains("{HOURS}"))
        {
            path = path.Replace("{HOURS}", DateTime.Now.ToString("HH"));
        }

        if (path.Contains("{MINUTES}"))
        {
            path = path.Replace("{MINUTES}", DateTime.Now.ToString("mm"));
        }

        if (path.Contains("{SECONDS}"))
        {
            path = path.Replace("{SECONDS}", DateTime.Now.ToString("ss"));
        }

        if (path.Contains("{VERSION}"))
        {
            if (callerFileVersion == string.Empty)
            {
                var fileVersion = FileVersionInfo.GetVersionInfo(SELoggerHelper.GetInitialAssembly().Location);
                callerFileVersion = $"v{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}";
            }

            path = path.Replace("{VERSION}", callerFileVersion);
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            if (path.Contains("{PROGRAM_DATA}"))
            {
                // On Linux, {PROGRAM_DATA} is the only platform-folder placeholder that is mapped.
                // Every other one throws PlatformNotSupportedException.
                path = path.Replace("{PROGRAM_DATA}", "/var/log");
            }

            if (path.Contains("{COMMON_DESKTOP}"))
            {
                throw new PlatformNotSupportedException("The placeholder {COMMON_DESKTOP} is not supported on Linux");
            }

            if (path.Contains("{USER_DESKTOP}"))
            {
                throw new PlatformNotSupportedException("The placeholder {USER_DESKTOP} is not supported on Linux");
            }

            if (path.Contains("{COMMON_DOCUMENTS}"))
            {
                throw new PlatformNotSupportedException("The placeholder {COMMON_DOCUMENTS} is not supported on Linux");
            }

            if (path.Contains("{USER_DOCUMENTS}"))
            {
                throw new PlatformNotSupportedException("The placeholder {USER_DOCUMENTS} is not supported on Linux");
            }

            if (path.Contains("{PROGRAM_FILES}"))
            {
                throw new PlatformNotSupportedException("The placeholder {PROGRAM_FILES} is not supported on Linux");
            }

            if (path.Contains("{PROGRAM_FILES_X86}"))
            {
                throw new PlatformNotSupportedException("The placeholder {PROGRAM_FILES_X86} is not supported on Linux");
            }

            if (path.Contains("{PROGRAMS}"))
            {
                throw new PlatformNotSupportedException("The placeholder {PROGRAMS} is not supported on Linux");
            }

            if (path.Contains("{APPLICATION_DATA_LOCAL}"))
            {
                throw new PlatformNotSupportedException("The placeholder {APPLICATION_DATA_LOCAL} is not supported on Linux");
            }

            if (path.Contains("{APPLICATION_DATA_ROAMING}"))
            {
                throw new PlatformNotSupportedException("The placeholder {APPLICATION_DATA_ROAMING} is not supported on Linux");
            }

            // Backslashes become slashes, so paths configured in Windows style still resolve on
            // Linux.
            path = path.Replace("\\", "/");

            return path;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            if (path.Contains("{PROGRAM_DATA}"))
            {
                path = path.Replace("{PROGRAM_DATA}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }

            if (path.Contains("{COMMON_DESKTOP}"))
            {
                path = path.Replace("{COMMON_DESKTOP}", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
            }

            if (path.Contains("{USER_DESKTOP}"))
            {
                path = path.Replace("{USER_DESKTOP}", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            }

            if (path.Contains("{COMMON_DOCUMENTS}"))
            {
                path = path.Replace("{COMMON_DOCUMENTS}", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
            }

            if (path.Contains("{USER_DOCUMENTS}"))
            {
                path = path.Replace("{USER_DOCUMENTS}", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            }

            if (path.Contains("{PROGRAM_FILES}"))
            {
                // "{PROGRAM_FILES}" with its closing brace does not occur inside
                // "{PROGRAM_FILES_X86}", so the order of these two replacements does not matter.
                path = path.Replace("{PROGRAM_FILES}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            }

            if (path.Contains("{PROGRAM_FILES_X86}"))
            {
                path = path.Replace("{PROGRAM_FILES_X86}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
            }

            if (path.Contains("{PROGRAMS}"))
            {
                path = path.Replace("{PROGRAMS}", Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            }

            if (path.Contains("{APPLICATION_DATA_LOCAL}"))
            {
                // Local app data is derived as a sibling of Roaming:
                // "C:\Users\<user>\AppData\Roaming" gives "C:\Users\<user>\AppData\Local".
                path = path.Replace("{APPLICATION_DATA_LOCAL}", Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName, "Local"));
            }

            if (path.Contains("{APPLICATION_DATA_ROAMING}"))
            {
                path = path.Replace("{APPLICATION_DATA_ROAMING}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }

            return path;
        }

        throw new FormatException("Neither Windows nor Linux could be detected, formatting path failed");
    }

    private static async Task ConsumeLogChannel()
    {
        // The loop runs for as long as the channel stays open, taking one record at a time.
        // Records written by any instance are therefore emitted with the options of whichever
        // instance logger points to when the record is read.
        await foreach (var (targetFilePath, logRecord, logLevel) in _logChannel.Reader.ReadAllAsync())
        {
            // Null-conditional guards records read before logger is set; such records are consumed
            // and dropped. A write that throws loses only this record on that output; the loop
            // goes on with the next one.
            try
            {
                if (logger?.seLoggerProvider.options.ConsoleLogging ?? false)
                {
                    logger.writeLogToConsole(logLevel, logRecord);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (logger?.seLoggerProvider.options.FileLogging ?? false)
                {
                    logger.writeLogToFileInternal(targetFilePath, logRecord, 0);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The first write opens the writer. After a rollover, the file is truncated and reopened. When
    /// the target path changes, the old writer is flushed and replaced. Each record is flushed at
    /// once, so the size check below sees its bytes.
    /// </summary>
    private void writeLogToFileInternal(string targetFilePath, string logRecord, int attempt)
    {
        try
        {
            if (textWriter == null)
            {
                textWriter = initializeTextWriter(targetFilePath);
                lastFullFilePath = targetFilePath;
            }
            else if (forceReloadTextWriter)
            {
                //Close textwriter and refresh creation time of file (Meaning the File with the original file name will be the newest) 
                //Also results in a clean Archive with filenames in proper order (.1 newest, .2 older...)
                //If currentfile (without any number) is copied while the textwriter is active it will be a non empty placeholder logfile because the previous content has not yet been flushed)
                textWriter.Dispose();
                // FileMode.Create truncates the live file, whose content has just been copied to
                // the .1 backup. The file is then reopened in append mode.
                var placeholderLogfile = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                textWriter = new StreamWriter(placeholderLogfile);
                textWriter.Dispose();

                textWriter = initializeTextWriter(targetFilePath);
                lastFullFilePath = targetFilePath;
                forceReloadTextWriter = false;
            }
            else if (lastFullFilePath != targetFilePath)
            {
                textWriter.Flush();
                textWriter.Dispose();

                textWriter = initializeTextWriter(targetFilePath);
                lastFullFilePath = targetFilePath;
            }
    
            textWriter.WriteLine(logRecord);
            // Flushing after every line keeps the file length current for the rollover check and
            // loses no buffered records if the process stops.
            textWriter.Flush();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (IOException)
        {
            // Clearing the writer makes the next attempt open a new stream instead of reusing the
            // failed one.
            textWriter = null;
            if (attempt < MAX_RETRY_ATTEMPTS)
            {
                Thread.Sleep(RETRY_DELAY_MS * (attempt + 1));
                writeLogToFileInternal(targetFilePath, logRecord, attempt + 1);
            }
            else
            {
                switchToFallbackLog();
                // The fallback switch has updated logFilePath, so the record goes to the fallback
                // file and the attempt count starts again at 0.
                writeLogToFileInternal(logFilePath, logRecord, 0);
            }
        }

        var fileInfo = new FileInfo(targetFilePath);
        // The limit counts 1000 bytes per KB, so MaxFileSizeKB = 1024 rotates once the file passes
        // 1,024,000 bytes.
        if (fileInfo.Length > seLoggerProvider.options.MaxFileSizeKB * 1000)
        {
            //Close filestream
            textWriter.Dispose();
            forceReloadTextWriter = true;
            //RollBackup
            for (int i = seLoggerProvider.options.MaxRollBackupFiles; i >= 1; i--)
            {
                if (File.Exists(Path.ChangeExtension(targetFilePath, $".{i}.log")))
                {
                    if (i == seLoggerProvider.options.MaxRollBackupFiles)
                    {
                        File.Delete(Path.ChangeExtension(targetFilePath, $".{i}.log"));
                    }
                    else
                    {
                        File.Move(Path.ChangeExtension(targetFilePath, $".{i}.log"), Path.ChangeExtension(targetFilePath, $".{i + 1}.log"));
                    }

                }
            }

            //Copy Logfile to rollbakup1
            File.Copy(targetFilePath, Path.ChangeExtension(targetFilePath, ".1.log"));
        }
    }

    /// <summary>
    /// Tries base_fallback.log, then base_fallback_1.log up to base_fallback_5.log in the
    /// configured folder. The first one that opens becomes the new target for this writer, for
    /// options.FileName and for all paths queued later.
    /// </summary>
    private void switchToFallbackLog()
    {
        string original = Path.GetFileNameWithoutExtension(seLoggerProvider.options.FileName);

        // Entferne ggf. vorhandene "_fallback"- bzw. "_fallback_N"-Suffixe am Ende des Basisnamens
        original = Regex.Replace(original, @"(_fallback(_\d+)*)$", "");

        for (int i = 0; i <= MaxFallbackFiles; i++)
        {
            string suffix = i == 0 ? "_fallback" : $"_fallback_{i}";
            string candidateFile = original + suffix + ".log";

            // FolderPath is resolved again here, so time-based placeholders take their values at
            // the moment of the fallback. The original extension is always replaced by ".log".
            string candidatePath = formatLogfilePath(Path.Combine(seLoggerProvider.options.FolderPath, candidateFile));

            try
            {
                textWriter = initializeTextWriter(candidatePath);

                // Update Fallback-Informationen
                seLoggerProvider.options.FileName = candidateFile;
                logFilePath = candidatePath;
                lastFullFilePath = candidatePath;
                return;
            }
            catch (IOException)
            {
                // Only IOException, such as a sharing violation, moves on to the next candidate.
                // Other exceptions propagate to the consumer, which drops the record.
                continue;
            }
        }

        // This exception reaches the consumer loop, which drops the record and carries on with the
        // next one.
        throw new SELoggerException($"Unable to write to log file. All fallback files (up to {MaxFallbackFiles}) are locked or inaccessible. Original file: {seLoggerProvider.options.FileName}");
    }

    private TextWriter initializeTextWriter(string logFilePath)
    {
        // Append mode keeps existing content. FileShare.ReadWrite lets other processes read or
        // write the file while it is open. The static textWriter is assigned here as a side
        // effect, as well as being returned.
        var stream = new FileStream(logFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        // The synchronized wrapper locks each call on the writer.
        textWriter = TextWriter.Synchronized(new StreamWriter(stream));
        return textWriter;
    }

    private static string GetNamespaceFromFile(string filePath)
    {
        var trace = new StackTrace(true);

        // The stack is walked from the innermost frame, and the first frame from the same source
        // file wins, compared without regard to case.
        foreach (var frame in trace.GetFrames())
        {
            var frameFile = frame.GetFileName();
            var method = frame.GetMethod();
            if (method != null && method.DeclaringType != null &&
                !string.IsNullOrEmpty(frameFile) &&
                frameFile.Equals(filePath, StringComparison.OrdinalIgnoreCase))
            {
                return method.DeclaringType.Namespace ?? string.Empty;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Lazy first group stops at the first "|" before a line number; group 3 takes everything left, including newlines.
    /// </summary>
    private static Regex rgx = new Regex(@"^(.*?)\|(\d+?)\|([\S\s]*)");

    /// <summary>
    /// Stays null until the first file write, and is reset to null after an IOException so the next
    /// attempt reopens the file.
    /// </summary>
    private static TextWriter textWriter = null!;

    /// <summary>
    /// The path the open writer was created for. Comparing it with each record's target path
    /// detects a change of log path.
    /// </summary>
    private static string lastFullFilePath = string.Empty;

    /// <summary>
    /// Set after a rollover, so the next write truncates and reopens the live file.
    /// </summary>
    private static bool forceReloadTextWriter = false;

    private static string currentExePath = string.Empty;

    private static string callerFileVersion = string.Empty;

    /// <summary>
    /// The current resolved log path. setupLoggerPath and switchToFallbackLog update it, and Log
    /// reads it for every record.
    /// </summary>
    private static string logFilePath = string.Empty;
}
