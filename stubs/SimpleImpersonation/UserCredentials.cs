// Stand-in for SimpleImpersonation.UserCredentials (SimpleImpersonation v2/v3), which no package
// registry here serves. Only the members the tree calls: the (user, password) and
// (domain, user, password) constructors (agents 181, 230; 331 passes instances through).
using System;

namespace SimpleImpersonation
{
    /// <summary>
    /// A Windows account to log on with. A user name written "DOMAIN\user" or "user@domain" is
    /// split as SimpleImpersonation does; without a domain the local machine is meant.
    /// </summary>
    public sealed class UserCredentials
    {
        public UserCredentials(string username, string password)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("Username cannot be empty.", nameof(username));
            int slash = username.IndexOf('\\');
            int at = username.IndexOf('@');
            if (slash >= 0)
            {
                Domain = username.Substring(0, slash);
                Username = username.Substring(slash + 1);
            }
            else if (at >= 0)
            {
                Username = username.Substring(0, at);
                Domain = username.Substring(at + 1);
            }
            else
            {
                Username = username;
                Domain = null;
            }
            Password = password ?? string.Empty;
        }

        public UserCredentials(string domain, string username, string password)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("Username cannot be empty.", nameof(username));
            Domain = string.IsNullOrEmpty(domain) ? null : domain;
            Username = username;
            Password = password ?? string.Empty;
        }

        internal string Domain { get; }
        internal string Username { get; }
        internal string Password { get; }

        public override string ToString() => Domain == null ? Username : Domain + "\\" + Username;
    }
}
