/*
 * Stores, reads and clears a time limit for allowing unsigned plugins, together with the email of
 * the user who set it. Both values live under one HKLM key in the 64-bit registry view. The
 * constructor builds the Enigma2 cipher from a customer number and a secret key. Writing encrypts
 * the limit with it and reading decrypts it, while the email is stored as plain text. Each
 * registry method catches only UnauthorizedAccessException, returning false or null, so any other
 * failure reaches the caller. Writing and removing need administrator rights.
 */
using log4net;
using Microsoft.Win32;
using QuaneVex.Utilities;
using System;
using System.Reflection;
using System.Security.Cryptography;



namespace ErrorReportV2.Logic.CertificateSkipMode
{
    class CertificateSkipModeHelper
    {
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE by every method here.
        /// </summary>
        private const string REGISTRY_PATH = @"SOFTWARE\QuaneVex\Debug";

        /// <summary>
        /// Name of the value that holds the encrypted limit.
        /// </summary>
        private const string ALLOW_UNSIGNED_PLUGINS_UNTIL = "AllowUnsignedPluginsUntil";
        /// <summary>
        /// Name of the value that holds the enabling user's email, stored unencrypted.
        /// </summary>
        private const string UNSIGNED_PLUGINS_ENAPLE_BY = "UnsignedPluginsEnabledBy";

        /// <summary>
        /// Built from the customer number and secret key; Enigma2 wraps it and does all of the
        /// encryption and decryption here.
        /// </summary>
        Enigma enigma;

        Enigma2 enigma2;

        string basePass = "<BASE_PASSWORD>";
        string baseSalt = "<BASE_SALT>";

        /// <summary>
        /// Throws ArgumentException for a null or empty customer number or secret key, so an
        /// instance always has both ciphers set.
        /// </summary>
        public CertificateSkipModeHelper(string customerNumber, string secretKey)
        {
            if (String.IsNullOrEmpty(customerNumber))
            {
                throw new ArgumentException($"{nameof(customerNumber)} must not be null or empty.", nameof(customerNumber));
            }
            if (String.IsNullOrEmpty(secretKey))
            {
                throw new ArgumentException($"{nameof(secretKey)} must not be null or empty.", nameof(secretKey));
            }

            enigma = new Enigma(customerNumber, secretKey);
            enigma2 = new Enigma2(enigma);
        }

        public bool CreateRegistryKeyAndValue(string value, string userEmail)
        {
            try
            {
                // An empty public key means the cipher did not initialize; the method returns
                // false before it touches the registry.
                if (String.IsNullOrEmpty(enigma2.PublicKey))
                {
                    log.Error("Enigma2 failed to initialize. Aborting registry write to avoid storing unencrypted data.");
                    return false;
                }

                // The 64-bit view makes a 32-bit process use the same location as a 64-bit one,
                // instead of being redirected to WOW6432Node.
                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opens the key, or creates it if it is missing, in writable mode.
                    using (var key = parentKey.CreateSubKey(REGISTRY_PATH, true))
                    {
                        if (key == null)
                        {
                            // This exception is not the caught type, so it propagates to the
                            // caller instead of becoming false.
                            throw new InvalidOperationException("The registry key could not be created: HKLM\\SOFTWARE\\QuaneVex\\Debug");
                        }

                        string encryptedValue = enigma2.encrypt(value);

                        // A second check: if the output is not recognized as ciphertext, nothing
                        // is written.
                        if (!enigma2.isEncrypted(encryptedValue))
                        {
                            log.Error("Encryption produced plaintext output. Aborting registry write.");
                            return false;
                        }

                        // Write the encrypted string
                        key.SetValue(ALLOW_UNSIGNED_PLUGINS_UNTIL, encryptedValue, RegistryValueKind.String);

                        // The email is written only after the encrypted limit, so a failed
                        // encryption leaves both values untouched.
                        key.SetValue(UNSIGNED_PLUGINS_ENAPLE_BY, userEmail, RegistryValueKind.String);


                        log.Info("Registry key successfully created! From " + userEmail + " with value: " + value);
                        return true;
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error("Error accessing the registry. Administrator rights are required. Exception: ",ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the decrypted limit. It returns null when the key or the value is missing or
        /// access is denied; decryption errors propagate.
        /// </summary>
        public string ReadRegistryValue()
        {
            try
            {
                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opened read-only, so reading does not need write access to the key.
                    using (var key = parentKey.OpenSubKey(REGISTRY_PATH, false)) 
                    {
                        if (key == null)
                        {
                            log.Warn("The registry key does not exist: HKLM\\SOFTWARE\\QuaneVex\\Debug");
                            return null;
                        }

                        var encryptedValue = key.GetValue(ALLOW_UNSIGNED_PLUGINS_UNTIL);

                        if (encryptedValue == null)
                        {
                            log.Warn("The registry value 'AllowUnsignedPluginsUntil' does not exist under HKLM\\SOFTWARE\\QuaneVex\\Debug");
                            return null;
                        }
                        // GetValue returns object, so the stored string goes through ToString
                        // before it is decrypted.
                        return enigma2.decrypt(encryptedValue.ToString());

                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error("Error accessing the registry. Administrator rights are required. Exception: ",ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the stored email as it is, with no decryption, or null on the same conditions as
        /// ReadRegistryValue.
        /// </summary>
        public string ReadEnabledByValue()
        {
            try
            {
                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var key = parentKey.OpenSubKey(REGISTRY_PATH, false))
                    {
                        if (key == null)
                        {
                            log.Warn("The registry key does not exist: HKLM\\SOFTWARE\\QuaneVex\\Debug");
                            return null;
                        }

                        var value = key.GetValue(UNSIGNED_PLUGINS_ENAPLE_BY);

                        if (value == null)
                        {
                            log.Warn("The registry value 'UnsignedPluginsEnabledBy' does not exist under HKLM\\SOFTWARE\\QuaneVex\\Debug");
                            return null;
                        }
                        return value.ToString();
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error("Error accessing the registry. Administrator rights are required. Exception: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Deletes both values but keeps the key itself. It returns false only when the key is
        /// missing or access is denied.
        /// </summary>
        public bool RemoveRegistryValues()
        {
            try
            {
                using (RegistryKey parentKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (var key = parentKey.OpenSubKey(REGISTRY_PATH, true))
                    {
                        if (key == null)
                        {
                            log.Warn("The registry key does not exist: HKLM\\SOFTWARE\\QuaneVex\\Debug");
                            return false;
                        }

                        // Passing false makes DeleteValue ignore a missing value, so the result is
                        // true even if neither value existed.
                        key.DeleteValue(ALLOW_UNSIGNED_PLUGINS_UNTIL, false);

                        key.DeleteValue(UNSIGNED_PLUGINS_ENAPLE_BY, false);

                        return true;

                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                log.Error("Error accessing the registry. Administrator rights are required. Exception: ", ex);
                return false;
            }
        }

    }

}
