using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Receives log messages from the bMA (the software agent whose scripts bdsrun runs) through a
    /// Windows mailslot and hands each one to a callback (CommandProcessor.Bma2Log4net). The mailslot is
    /// Windows' own API (kernel32 CreateMailslot/ReadFile); where kernel32 is not there (Mono on Linux)
    /// the constructor throws, and CommandProcessor ends a software-scope run with
    /// InitializeExtendedLoggingFailed, as it does on Windows when the mailslot cannot be opened.
    /// Messages arrive on MailslotName as "&lt;Level&gt;|&lt;text&gt;" in UTF-8 (Parse).
    /// </summary>
    [Obsolete("bMA logging through a mailslot is kept only for bMA versions that cannot log themselves.")]
    public sealed class BmaMailslotLogger : IDisposable
    {
        public enum BmaLogLevel
        {
            Trace,
            Debug,
            Info,
            Warning,
            Error
        }

        public const string MailslotName = @"\\.\mailslot\bMA\welraTo";

        private const uint MailslotWaitForever = 0xFFFFFFFF;
        private readonly Action<BmaLogLevel, string> _onMessage;
        private readonly SafeFileHandle _slot;
        private readonly Thread _reader;
        private volatile bool _stopping;

        /// <exception cref="Win32Exception">The mailslot could not be created.</exception>
        public BmaMailslotLogger(Action<BmaLogLevel, string> onMessage)
        {
            _onMessage = onMessage ?? throw new ArgumentNullException(nameof(onMessage));
            _slot = CreateMailslot(MailslotName, 0, MailslotWaitForever, IntPtr.Zero);
            if (_slot.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateMailslot '" + MailslotName + "' failed");
            }
            _reader = new Thread(ReadLoop) { IsBackground = true, Name = "BmaMailslotLogger" };
            _reader.Start();
        }

        /// <summary>"Warning|text" gives (Warning, "text"); a missing or unknown level gives Info.</summary>
        public static (BmaLogLevel Level, string Text) Parse(string message)
        {
            var separator = message.IndexOf('|');
            if (separator > 0 && Enum.TryParse(message.Substring(0, separator), true, out BmaLogLevel level))
            {
                return (level, message.Substring(separator + 1));
            }
            return (BmaLogLevel.Info, message);
        }

        private void ReadLoop()
        {
            using (var stream = new FileStream(_slot, FileAccess.Read, 1))
            {
                var buffer = new byte[64 * 1024];
                while (!_stopping)
                {
                    int read;
                    try
                    {
                        // Each read returns exactly one message.
                        read = stream.Read(buffer, 0, buffer.Length);
                    }
                    catch (Exception) when (_stopping)
                    {
                        return;
                    }
                    catch (IOException)
                    {
                        return;
                    }
                    if (read > 0)
                    {
                        var (level, text) = Parse(Encoding.UTF8.GetString(buffer, 0, read).TrimEnd('\0', '\r', '\n'));
                        _onMessage(level, text);
                    }
                }
            }
        }

        public void Dispose()
        {
            _stopping = true;
            _slot.Dispose();
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateMailslot(string name, uint maxMessageSize, uint readTimeout, IntPtr securityAttributes);
    }
}
