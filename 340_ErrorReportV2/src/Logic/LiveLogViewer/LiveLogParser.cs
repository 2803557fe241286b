/*
 * Tails a log file into a LiveLog collection, turning each new line into a LiveLogLine with a
 * running number and a detected severity. The constructor parses whatever the file already holds.
 * StartWatching then polls with a one-shot timer that re-arms itself every 100 ms and parses again
 * whenever the file length has changed. Parse resumes from the byte offset it reached last time
 * and adds lines through the WPF dispatcher, while parseLock keeps the constructor and the timer
 * callbacks from reading at the same time. Dispose stops the timer and clears the collected lines.
 */
using ErrorReportV2.Classes.LiveLogViewer;
using ErrorReportV2.Models.LiveLogViewer;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace ErrorReportV2.Logic.LiveLogViewer
{
    public class LiveLogParser : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Regex to get parse the ErrorLevel in a logline
        /// </summary>
        private static readonly Regex errorRegex = new Regex(@"((?'Trace'TRACE|Trace)|(?'Debug'DEBUG|Debug)|(?'Info'INFO(?:RMATION)?|Info(?:rmation)?)|(?'Warning'WARN(?:ING)?|Warn(?:ing)?)|(?'Error'ERROR|Error)|(?'Critical'CRITICAL|Critical|FATAL|Fatal))[\W\]]", RegexOptions.Compiled);
        /// <summary>
        /// The keys equal the regex group names and are compared ignoring case, so each named group
        /// maps to exactly one level.
        /// </summary>
        private static readonly Dictionary<string, ErrorLevel> errorLevelMap = new Dictionary<string, ErrorLevel>(StringComparer.OrdinalIgnoreCase)
        {
            { "Trace", ErrorLevel.Trace },
            { "Debug", ErrorLevel.Debug },
            { "Info", ErrorLevel.Info },
            { "Warning", ErrorLevel.Warning },
            { "Error", ErrorLevel.Error },
            { "Critical", ErrorLevel.Critical }
        };

        private LiveLog liveLog = new LiveLog();
        public LiveLog LiveLog {
            get { return liveLog;}
        }
        
        /// <summary>
        /// lastPosition is a byte offset into the file, so each Parse call reads only what was
        /// added since the last read. If the file shrinks below the offset, reading starts again
        /// from the beginning.
        /// </summary>
        private long lastFileSize;
        private long lastPosition = 0;
        private string filePath;
        /// <summary>
        /// lineNumber keeps counting across Parse calls. It is not reset when lastPosition falls
        /// back to zero.
        /// </summary>
        private int lineNumber;

        /// <summary>
        /// volatile because StopWatching clears this flag on one thread while the timer callback
        /// reads it on a thread-pool thread.
        /// </summary>
        private volatile bool watching;
        private bool disposed;
        private System.Timers.Timer fileChangeCheckTimer;
        private readonly int fileChangeCheckIntervalMs = 100;
        private readonly object parseLock = new object();

        public LiveLogParser(string filePath)
        {
            this.filePath = filePath;

            // Initial Parsing
            UpdateFileSizeAndParse();
        }

        private void Parse()
        {
            // The file can still vanish after this check, so the catch blocks below handle that
            // case as well.
            if (!File.Exists(this.filePath)) {
                log.Warn(this.filePath + " could not be found while trying to parse, was it moved or deleted?"); 
                return; 
            }

            lock (parseLock)
            {
                try
                {
                    // FileShare.ReadWrite allows the file to be opened while the program writing
                    // it still holds it open.
                    using (FileStream fileStream = new FileStream(this.filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // A length below the saved offset means the file was truncated or
                        // replaced, so reading restarts at zero. For example, an offset of 5000
                        // with a new length of 1200 rereads all 1200 bytes.
                        if (fileStream.Length < this.lastPosition)
                        {
                            this.lastPosition = 0;
                        }
                        fileStream.Position = this.lastPosition;
                        using (StreamReader streamReader = new StreamReader(fileStream))
                        {
                            string line;
                            while ((line = streamReader.ReadLine()) != null)
                            {
                                lineNumber++;
                                LiveLogLine parsedLine = ParseLine(line, lineNumber);

                                if (parsedLine != null)
                                {
                                    // Invoke waits until the dispatcher thread has added the line.
                                    // When Application.Current or its Dispatcher is null, the
                                    // null-conditional calls skip adding the line.
                                    Application.Current?.Dispatcher?.Invoke(() =>
                                    {
                                        liveLog.Lines.Add(parsedLine);
                                        liveLog.TryUpdateLongestLine(parsedLine);
                                    });
                                }
                            }

                            // The loop reads to the end of the stream, so this stores the file
                            // length as it was when reading finished.
                            this.lastPosition = fileStream.Position;
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    log.Warn(this.filePath + " could not be found while trying to parse, was it moved or deleted?");
                }
                catch (IOException)
                {
                    log.Warn(this.filePath + " was not accessible while trying to parse.");
                }
            }
        }

        private LiveLogLine ParseLine(string line, int lineNumber)
        {
            return new LiveLogLine
            {
                LineNumber = lineNumber,
                Timestamp = DetermineTimeStamp(line),
                Level = DetermineErrorLevel(line),
                Content = line,
            };
        }

        private ErrorLevel DetermineErrorLevel(string line)
        {

            // A level word must be followed by a non-word character or ], so "ERROR:" and "[Warn]"
            // match but "Errors" does not. Only the first match in the line is used.
            Match match = errorRegex.Match(line);

            if (!match.Success)
            {
                return ErrorLevel.None;
            }

            // The named groups are alternatives, so at most one of them succeeds. The unnamed
            // outer group "1" also succeeds, but it is not in the map, so the lookup skips it.
            foreach (string groupName in errorRegex.GetGroupNames())
            {
                // Ignore "0" as its the default capture group with the entire line
                if (groupName == "0" || !match.Groups[groupName].Success)
                {
                    continue;
                }

                if (errorLevelMap.TryGetValue(groupName, out ErrorLevel level))
                {
                    return level;
                }
            }

            return ErrorLevel.None;
        }

        private DateTime DetermineTimeStamp(string line)
        {
            return DateTime.MinValue;
        }

        public void StartWatching()
        {

            // Calls made while already watching or after Dispose do nothing, so only one timer
            // exists at a time.
            if (disposed || watching)
            {
                return;
            }

            watching = true;

            // With AutoReset false each start fires once. The handler restarts the timer after it
            // finishes, so checks never overlap even when a parse takes longer than 100 ms.
            fileChangeCheckTimer = new System.Timers.Timer(fileChangeCheckIntervalMs)
            {
                AutoReset = false
            };
            fileChangeCheckTimer.Elapsed += FileChangeCheckTimer_Elapsed;
            fileChangeCheckTimer.Start();
        }

        public void StopWatching()
        {

            watching = false;

            if (fileChangeCheckTimer != null)
            {
                fileChangeCheckTimer.Stop();
                fileChangeCheckTimer.Elapsed -= FileChangeCheckTimer_Elapsed;
                fileChangeCheckTimer.Dispose();
                fileChangeCheckTimer = null;
            }
        }
        
        private void FileChangeCheckTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!watching)
            {
                return;
            }

            try
            {
                UpdateFileSizeAndParse();
            }
            catch (IOException)
            {
                log.Warn(this.filePath + " was not accessible while checking for changes.");
            }

            // Only retrigger check of there are no open events
            if (watching)
            {
                // watching is checked again, and ?. is used, because StopWatching may have run
                // during the parse; it disposes the timer and sets the field to null.
                fileChangeCheckTimer?.Start();
            }
        }

        private void UpdateFileSizeAndParse()
        { 

            // FileInfo.Length throws FileNotFoundException, which is an IOException, when the file
            // is missing. The timer callback logs it, but from the constructor it propagates to
            // the caller.
            var currentSize = new FileInfo(this.filePath).Length;

            // Only a change in length triggers a parse. For example, growing from 2048 to 2300
            // bytes parses from the saved offset onward.
            if (lastFileSize != currentSize)
            {

                lastFileSize = currentSize;
                Parse();
            }
        }

        public void Dispose()
        {
            disposed = true;
            StopWatching();

            // Clearing on the dispatcher keeps the change on the same thread that Parse uses to
            // add lines.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                liveLog.Lines.Clear();
            });
        }
    }
}
