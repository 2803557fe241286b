using System;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Runs an action now and another one on Dispose, so a using block can bracket work
    /// (Log4NetExtensions.Method, SoftwareScanModule's temp file).
    /// </summary>
    public sealed class UsingWrapper : IDisposable
    {
        private Action _exit;

        /// <summary>Either action may be null.</summary>
        public UsingWrapper(Action enter, Action exit)
        {
            _exit = exit;
            enter?.Invoke();
        }

        /// <summary>Runs the exit action once, however often Dispose is called.</summary>
        public void Dispose()
        {
            var exit = _exit;
            _exit = null;
            exit?.Invoke();
        }
    }
}
