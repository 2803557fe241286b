/*
 * Exception type the logger raises for its own failures, such as exhausted fallback files or
 * unresolvable assembly paths.
 */
using System;

namespace QuaneVex.Logger
{
    [Serializable]
    public class SELoggerException : Exception
    {
        public SELoggerException() { }
        public SELoggerException(string message) : base(message) { }
        public SELoggerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
