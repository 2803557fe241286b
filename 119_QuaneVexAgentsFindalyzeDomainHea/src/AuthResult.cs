using System;

namespace QuaneVex.Agents.FindalyzeDomainHealthAgent
{
    /// <summary>
    /// Contains the authentification result. Successul authentification results in CustomerID, UserID and IsError = false.
    /// Unsuccessful authentification results in IsError = true and an error message in ErrMsg.
    /// </summary>
    public class AuthResult
    {
        public bool IsError { get; set; }

        /// <summary>
        /// Defaults to empty rather than null, so callers can read it safely whatever IsError
        /// holds.
        /// </summary>
        public string ErrMsg { get; set; } = String.Empty;

        public string CustomerID { get; set; } = String.Empty;

        public string UserID { get; set; } = String.Empty;
    }
}
