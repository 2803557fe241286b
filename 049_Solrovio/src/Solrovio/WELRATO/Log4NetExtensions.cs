/*
 * Wraps a stretch of code in trace logging. Each Method overload ends in the three-argument one.
 * Only when the logger has Trace enabled does it build a UsingWrapper whose enter and exit actions
 * log an arrow line, and on exit the elapsed milliseconds counted from this call. With Trace off
 * it returns a UsingWrapper holding no actions, so callers can write the same using block either
 * way.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Core;
using Solrovio.WELRATO.UtilityClasses;

namespace Solrovio.WELRATO
{
    public static class Log4NetExtensions
    {
        /// <summary>
        /// Traces the calling method by its own name (WindowsUpdateServiceHelper calls it so).
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static IDisposable Method(this ILog self)
        {
            // StackFrame(1) is the caller's frame, and NoInlining keeps this method's own frame on
            // the stack so that index 1 stays the caller; with no method found, "?" is logged.
            return self.Method(new System.Diagnostics.StackFrame(1, false).GetMethod()?.Name ?? "?", null);
        }

        public static IDisposable Method(this ILog self, string message)
        {
            return self.Method(message, null);
        }

        public static IDisposable Method(this ILog self, string message, params object[] p)
        {
            if (self.Logger.IsEnabledFor(Level.Trace))
            {
                // A null p, as the other two overloads pass, appends "()", so Method("Scan") logs
                // "---> Scan()"; otherwise message is a format string filled from p.
                var storedMessage = (p == null) ? $"{message}()" : $"{string.Format(message, p)}";
                var log = self;
                var startTicks = DateTime.UtcNow.Ticks;

                return new UsingWrapper(
                    enter: () => { log.Logger.Log(MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, $"---> {storedMessage}", null); }, 
                    exit: () =>
                    {
                        // Integer division truncates: 25,000 ticks gives 2 ms.
                        var deltaMs = ((DateTime.UtcNow.Ticks - startTicks) / TimeSpan.TicksPerMillisecond);
                        log.Logger.Log(
                            MethodBase.GetCurrentMethod().DeclaringType, Level.Trace, $"<--- {storedMessage} (dt={deltaMs}ms)",
                            null);
                    }
                );
            }

            return new UsingWrapper(null, null);
        }
    }
}
