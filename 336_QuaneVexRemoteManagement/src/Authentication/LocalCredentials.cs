/*
 * Stores a domain, user name and password for local sign-in. The password is kept only in the form
 * CryptoService encrypts it to and is decrypted again on every read of Password. Equals compares
 * all three values, using the decrypted passwords.
 */
using NLog;
using QuaneVex.Crypto;
using System;

namespace QuaneVex.RemoteManagement.Authentication
{
    class LocalCredentials
    {
        public string Domain { get; }
        public string UserName { get; }

        private String password { get; }

        public String Password
        {
            get
            {
                try
                {
                    return CryptoService.Instance.decrypt(this.password);
                }
                catch (Exception)
                {
                    // A failed decrypt is swallowed and yields an empty string, so two credentials
                    // whose passwords both fail to decrypt match on that field.
                    return String.Empty;
                }
            }
        }

        public LocalCredentials(string domain, string userName, string password)
        {
            // A null domain becomes empty so that Equals can call Domain.Equals without a null
            // check.
            if (domain == null)
            {
                domain = String.Empty;
            }
            this.Domain = domain;
            this.UserName = userName;
            this.password = CryptoService.Instance.encrypt(password);
        }

        public override bool Equals(object obj)
        {
            if (obj is LocalCredentials)
            {
                LocalCredentials other = obj as LocalCredentials;
                return other.Domain.Equals(this.Domain) && other.UserName.Equals(this.UserName) && other.Password.Equals(this.Password);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
