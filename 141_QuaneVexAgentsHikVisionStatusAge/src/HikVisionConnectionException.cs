namespace QuaneVex.Agents.HikVisionStatusAgent
{
    using System;

    /// <summary>
    /// Neither basic nor digest authentication reached the device's ISAPI; carries the exception of
    /// each way when there was one.
    /// </summary>
    public class HikVisionConnectionException : Exception
    {
        public Exception baseAuthEx;
        public Exception digestAuthEx;

        public HikVisionConnectionException(string message) : base(message)
        {
        }
    }
}
