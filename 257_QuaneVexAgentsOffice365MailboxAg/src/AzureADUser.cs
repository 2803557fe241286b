using System;

namespace QuaneVex.Agents.Office365MailboxAgent
{
    /// <summary>
    /// Plain data holder for one directory user; string fields start as empty and PasswordPolicy as
    /// "None".
    /// </summary>
    public class AzureADUser
    {
        private string name = string.Empty;
        /// <summary>
        /// Usually a name or nickname
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        private string principial = string.Empty;
        /// <summary>
        /// UPN or Principial in AzureAD Mode
        /// </summary>
        public string Principial
        {
            get { return this.principial; }
            set { this.principial = value; }
        }

        /// <summary>
        /// DateTime.MinValue marks that no password change date was set.
        /// </summary>
        private DateTime lastPasswordChange = DateTime.MinValue;
        /// <summary>
        /// Last time of which the password of this user was changed
        /// </summary>
        public DateTime LastPasswordChange
        {
            get { return this.lastPasswordChange; }
            set { this.lastPasswordChange = value; }
        }

        private bool isLicensed;
        /// <summary>
        /// Has this user at least one license assigned?
        /// </summary>
        public bool IsLicensed
        {
            get { return this.isLicensed; }
            set { this.isLicensed = value; }
        }

        /// <summary>
        /// Defaults to "None", which per the property comment means the default expiration applies.
        /// </summary>
        private string passwordPolicy = "None";
        /// <summary>
        /// "None" means that the default AzureAD password expiration is used otherwise it can be "DisablePasswordExpiration"
        /// </summary>
        public string PasswordPolicy
        {
            get { return this.passwordPolicy; }
            set { this.passwordPolicy = value; }
        }
    }
}
