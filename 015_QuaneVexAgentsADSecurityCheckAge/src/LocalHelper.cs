/*
 * Reports which Kerberos encryption types this machine allows, and when the krbtgt account's
 * password was last set. GetAllowedEncryptionTypes reads the local registry, while
 * getAllowedEncryptionTypesByAD reads the msDS-SupportedEncryptionTypes attribute of this
 * computer's Active Directory account. Both return EncryptionType items, and DES and RC4 entries
 * have IsOutdated set. GetKrbtgtPwdLastSet looks up the krbtgt user in the default naming context.
 * Every method catches its own exceptions and logs them at Debug level, so callers get an empty
 * list or DateTime.MinValue rather than an exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Management;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using QuaneVex.Agents.ADSecurityCheckAgent;

namespace QuaneVex.Agents.ADSecurityCheckAgent
{


    public class LocalHelper
    {
        private static readonly log4net.ILog log4 = log4net.LogManager.GetLogger(typeof(ADSecurityCheckAgent));
        /// <summary>
        /// Maps an encryption-type bitmask to the names it contains, with bit values 1, 2, 4, 8 and
        /// 16 for the five listed algorithms. For example, 28 = 4 + 8 + 16 maps to RC4, AES128 and
        /// AES256. Keys 0 to 31 cover every combination of those five bits, so a value with any
        /// higher bit set has no entry.
        /// </summary>
        static readonly Dictionary<int, string[]> encryptionMapping = new Dictionary<int, string[]>
    {
        { 0,  new[] { "Not defined - defaults to RC4_HMAC_MD5" } },
        { 1,  new[] { "DES_CBC_CRC" } },
        { 2,  new[] { "DES_CBC_MD5" } },
        { 3,  new[] { "DES_CBC_CRC", "DES_CBC_MD5" } },
        { 4,  new[] { "RC4" } },
        { 5,  new[] { "DES_CBC_CRC", "RC4" } },
        { 6,  new[] { "DES_CBC_MD5", "RC4" } },
        { 7,  new[] { "DES_CBC_CRC", "DES_CBC_MD5", "RC4" } },
        { 8,  new[] { "AES128" } },
        { 9,  new[] { "DES_CBC_CRC", "AES128" } },
        { 10, new[] { "DES_CBC_MD5", "AES128" } },
        { 11, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "AES128" } },
        { 12, new[] { "RC4", "AES128" } },
        { 13, new[] { "DES_CBC_CRC", "RC4", "AES128" } },
        { 14, new[] { "DES_CBC_MD5", "RC4", "AES128" } },
        { 15, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "RC4", "AES128" } },
        { 16, new[] { "AES256" } },
        { 17, new[] { "DES_CBC_CRC", "AES256" } },
        { 18, new[] { "DES_CBC_MD5", "AES256" } },
        { 19, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "AES256" } },
        { 20, new[] { "RC4", "AES256" } },
        { 21, new[] { "DES_CBC_CRC", "RC4", "AES256" } },
        { 22, new[] { "DES_CBC_MD5", "RC4", "AES256" } },
        { 23, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "RC4", "AES256" } },
        { 24, new[] { "AES128", "AES256" } },
        { 25, new[] { "DES_CBC_CRC", "AES128", "AES256" } },
        { 26, new[] { "DES_CBC_MD5", "AES128", "AES256" } },
        { 27, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "AES128", "AES256" } },
        { 28, new[] { "RC4", "AES128", "AES256" } },
        { 29, new[] { "DES_CBC_CRC", "RC4", "AES128", "AES256" } },
        { 30, new[] { "DES_CBC_MD5", "RC4", "AES128", "AES256" } },
        { 31, new[] { "DES_CBC_CRC", "DES_CBC_MD5", "RC4", "AES128", "AES256" } },
    };

        /// <summary>
        /// Decodes the registry value bit by bit with its own single-bit table, so it also handles
        /// bits above 16 that the static table has no key for.
        /// </summary>
        public static List<EncryptionType> GetAllowedEncryptionTypes()
        {
            // This local dictionary hides the static field of the same name inside this method,
            // and its names differ from the static table's (for example "RC4-HMAC" here, "RC4"
            // there).
            var encryptionMapping = new Dictionary<int, string>
                {
                    { 1, "DES_CBC_CRC" },
                    { 2, "DES_CBC_MD5" },
                    { 4, "RC4-HMAC" },
                    { 8, "AES128_HMAC_SHA1" },
                    { 16, "AES256_HMAC_SHA1" },
                    { 32, "Future encryption types" }
                };

            var allowedEncryptionTypes = new List<EncryptionType>();

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Lsa\Kerberos\Parameters"))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("SupportedEncryptionTypes");

                        // A missing value or a value that is not a 32-bit integer (for example one
                        // stored as a string) leaves the list empty.
                        if (value is int supportedEncryptionTypes)
                        {
                            foreach (var kvp in encryptionMapping)
                            {
                                // For example, with 28 the keys 4, 8 and 16 match, giving
                                // RC4-HMAC, AES128_HMAC_SHA1 and AES256_HMAC_SHA1, and only the
                                // first is marked outdated.
                                if ((supportedEncryptionTypes & kvp.Key) == kvp.Key)
                                {
                                    EncryptionType encryptionType;

                                    encryptionType = new EncryptionType();
                                    encryptionType.Name = kvp.Value;

                                    // Only the DES and RC4 bits count as outdated, and key 32 does
                                    // not.
                                    if (kvp.Key == 1 || kvp.Key == 2 || kvp.Key == 4)
                                    {
                                        encryptionType.IsOutdated = true;
                                    }

                                    allowedEncryptionTypes.Add(encryptionType);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // On error, the method returns the list as built up to that point, which is
                // usually empty.
                log4.Debug("Error on accessing encryption types: " + e.Message, e);
            }

            return allowedEncryptionTypes;
        }




        /// <summary>
        /// Reads this computer's own AD account and expands its msDS-SupportedEncryptionTypes value
        /// through the static table, so only exact values 0 to 31 produce entries.
        /// </summary>
        public static List<EncryptionType> getAllowedEncryptionTypesByAD()
        {
            var allowedEncryptionsTypes = new List<EncryptionType>();
            // Computer accounts in AD have a sAMAccountName that is the machine name followed by
            // "$".
            var machineName = Environment.MachineName + "$";

            try
            {
                using (var rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    // If the host cannot bind to RootDSE, or the attribute is missing, this
                    // throws, and the catch below returns an empty list.
                    string defaultNamingContext = rootDSE.Properties["defaultNamingContext"].Value.ToString();

                    using (var searcher = new DirectorySearcher($"LDAP://{defaultNamingContext}"))
                    {
                        searcher.Filter = $"(&(objectClass=computer)(sAMAccountName={machineName}))";
                        searcher.PropertiesToLoad.Add("msDS-SupportedEncryptionTypes");

                        var result = searcher.FindOne();

                        if (result != null && result.Properties.Contains("msDS-SupportedEncryptionTypes"))
                        {
                            // Only the first value of the attribute is used.
                            int encryptionTypeValue = Convert.ToInt32(result.Properties["msDS-SupportedEncryptionTypes"][0]);

                            // Value 0 yields the single "Not defined" entry, and a value above 31
                            // yields no entries at all.
                            if (encryptionMapping.TryGetValue(encryptionTypeValue, out var encTypes))
                            {
                                foreach (var encType in encTypes)
                                {
                                    var encryptionType = new EncryptionType();
                                    encryptionType.Name = encType;

                                    // The "Not defined" entry counts as outdated because it stands
                                    // for the RC4 default. For example, 24 gives AES128 and
                                    // AES256, and neither is flagged.
                                    if (encType.Equals("DES_CBC_CRC") || encType.Equals("DES_CBC_MD5") || encType.Equals("RC4") || encType.Equals("Not defined - defaults to RC4_HMAC_MD5"))
                                    {
                                        encryptionType.IsOutdated = true;
                                    }

                                    allowedEncryptionsTypes.Add(encryptionType);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Error while reading for enc types from AD: " + e.Message, e);
            }

            return allowedEncryptionsTypes;
        }

        /// <summary>
        /// Returns the time of the last krbtgt password change as UTC, or DateTime.MinValue if it
        /// could not be read. Callers must treat MinValue as "unknown".
        /// </summary>
        public static DateTime GetKrbtgtPwdLastSet()
        {
            var result = DateTime.MinValue;

            try
            {
                using (var rootDSE = new DirectoryEntry("LDAP://RootDSE"))
                {
                    string defaultNamingContext = rootDSE.Properties["defaultNamingContext"].Value.ToString();

                    using (var searcher = new DirectorySearcher($"LDAP://{defaultNamingContext}"))
                    {
                        searcher.Filter = "(&(objectClass=user)(sAMAccountName=krbtgt))";
                        searcher.PropertiesToLoad.Add("pwdLastSet");
                        var kerberosResult = searcher.FindOne();

                        if (kerberosResult != null && kerberosResult.Properties.Contains("pwdLastSet"))
                        {
                            // pwdLastSet is a Windows FILETIME (100-nanosecond ticks since 1601
                            // UTC). A stored 0 converts to 1601-01-01, not to DateTime.MinValue.
                            result = DateTime.FromFileTimeUtc((long)kerberosResult.Properties["pwdLastSet"][0]);
                        }
                        else
                        {
                            log4.Debug("KRBTGT-User or pwdLastSet not found.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log4.Debug("Error getting the pwdLastSet value: " + e.Message, e);
            }

            return result;
        }
    }

    /// <summary>
    /// Name starts as an empty string and IsOutdated as false. The lookup methods set IsOutdated
    /// only for DES and RC4 entries.
    /// </summary>
    public class EncryptionType
    {
        string name = String.Empty;

        bool isOutdated;

        public string Name { get => name; set => name = value; }

        public bool IsOutdated { get => isOutdated; set => isOutdated = value; }
    }
}
