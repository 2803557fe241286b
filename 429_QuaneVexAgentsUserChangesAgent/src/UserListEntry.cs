using System;

namespace QuaneVex.Agents.UserChangesAgent
{
    /// <summary>
    /// One user account as UserChangesFuncs lists it (directory or "net user") and saves it as JSON
    /// between runs. Two entries are equal when they name the same account (SamAccountName, case
    /// ignored as Windows does), so Except finds added and deleted accounts while a new password
    /// date or state of the same account is no addition.
    /// </summary>
    public class UserListEntry : IEquatable<UserListEntry>
    {
        public string Username { get; set; }
        public string SamAccountName { get; set; }
        public bool Enabled { get; set; }
        public DateTime LastChanged { get; set; }

        public bool Equals(UserListEntry other)
        {
            return other != null && string.Equals(SamAccountName, other.SamAccountName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UserListEntry);
        }

        public override int GetHashCode()
        {
            return SamAccountName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(SamAccountName);
        }
    }
}
