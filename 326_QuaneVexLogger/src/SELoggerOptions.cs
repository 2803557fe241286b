using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace QuaneVex.Logger
{
    /// <summary>
    /// Settings for the logger. Filled from code or from the "Logging:SELogger:Options" JSON
    /// section; properties left out of the JSON keep the defaults set here.
    /// </summary>
    public class SELoggerOptions
    {
        /// <summary>
        /// Lets the JSON give the level by name, such as "Warning", and not only as a number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel MinimumLogLevel { get; set; } = LogLevel.Information;

        private string fileName;
        public string FileName
        {
            get => fileName;
            set
            {
                // Raises PropertyChanged only when the value really differs, so setting the same
                // name again does not notify listeners.
                if (fileName != value)
                {
                    fileName = value;
                    OnPropertyChanged(nameof(FileName));
                }
            }
        }
        private string folderPath;
        public string FolderPath
        {
            get => folderPath;
            set
            {
                if (folderPath != value)
                {
                    folderPath = value;
                    OnPropertyChanged(nameof(FolderPath));
                }
            }
        }
        /// <summary>
        /// Only FileName and FolderPath raise this event; the other properties change silently.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Maximum filesize in Kilobytes
        /// </summary>
        public int MaxFileSizeKB { get; set; }

        /// <summary>
        /// 0 = disabled
        /// </summary>
        public int MaxRollBackupFiles { get; set; }

        /// <summary>
        /// Enable/disable console logging, when enabled all messages will be logged to the console screen.
        /// Detailed message(with filename, ...) only if ShowSourceFile enabled
        /// </summary>
        public bool ConsoleLogging { get; set; } = false;
        /// <summary>
        /// File output is on by default and console output is off.
        /// </summary>
        public bool FileLogging { get; set; } = true;

        /// <summary>
        /// Print the sourcecode file name at the end of the logging line
        /// </summary>
        public bool ShowSourceFile { get; set; } = false;
        public bool ShortenSourceFile { get; set; } = false;
        public bool ShowFileExtension { get; set; } = false;

        /// <summary>
        /// Print the sourcecode file line number at the end of the logging line, 
        /// </summary>
        public bool ShowLineNumber { get; set; } = false;
        public bool ShowNamespace { get; set; } = true;
        public bool ShowThreadID { get; set; } = false;
        /// <summary>
        /// Internal, so callers outside the assembly cannot switch it on.
        /// </summary>
        internal bool ShowEventID { get; set; } = false;

        /// <summary>
        /// Console color per level. A level with no entry has no color here; replacing the
        /// dictionary from JSON drops every default entry that is not listed again.
        /// </summary>
        public Dictionary<LogLevel, ConsoleColor> LogLevels { get; set; } = new Dictionary<LogLevel, ConsoleColor>() {
            { LogLevel.Debug, ConsoleColor.Gray},
            { LogLevel.Information, ConsoleColor.White},
            { LogLevel.Error, ConsoleColor.Red},
            { LogLevel.Critical, ConsoleColor.DarkRed},
            { LogLevel.Trace, ConsoleColor.DarkGray},
            { LogLevel.Warning, ConsoleColor.Yellow}
        };
    }
}
