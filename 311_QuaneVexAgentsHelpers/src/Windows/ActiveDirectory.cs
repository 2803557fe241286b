/*
 * Looks up computer and user accounts in Active Directory. A lazily created singleton loads every
 * computer object of the machine's domain over LDAP into three dictionaries keyed by common name:
 * a server flag, the OS name and the OS version. isComputerServerViaAD looks up one computer and
 * adds it to the first two dictionaries when absent. The LDAP domain comes from WMI's
 * Win32_ComputerSystem, with the network domain name as fallback. The static getComputersAD and
 * getUsersAD list the accounts of a named domain through
 * System.DirectoryServices.AccountManagement as ADObjectListEntry values.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using log4net;
using QuaneVex.Utilities;

namespace QuaneVex.Agents.Helpers.Windows
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to get an object, and every caller
    /// of Instance shares the same dictionaries.
    /// </summary>
    public sealed class ActiveDirectory
    {

        /// <summary>
        /// One account row; Username holds a computer's Name or a user's DisplayName.
        /// </summary>
        [Serializable]
        public class ADObjectListEntry
        {
            private string username;
            private DateTime lastChanged;
            private DateTime lastLogOn;
            private bool enabled;
            private string samAccountName;

            public string Username
            {
                get
                {
                    return username;
                }

                set
                {
                    username = value;
                }
            }

            public DateTime LastChanged
            {
                get
                {
                    return lastChanged;
                }

                set
                {
                    lastChanged = value;
                }
            }

            public DateTime LastLogOn
            {
                get
                {
                    return lastLogOn;
                }

                set
                {
                    lastLogOn = value;
                }
            }

            public bool Enabled
            {
                get
                {
                    return enabled;
                }

                set
                {
                    enabled = value;
                }
            }

            public string SamAccountName
            {
                get
                {
                    return samAccountName;
                }

                set
                {
                    samAccountName = value;
                }
            }

            /// <summary>
            /// Renders name, SAM name in parentheses, last logon and last password change as
            /// day.month.year, hour:minute:second, and the enabled flag, separated by pipes and
            /// ending in a newline.
            /// </summary>
            public override string ToString()
            {
                return Username + " (" + SamAccountName + ") |" + LastLogOn.ToString("dd.MM.yyyy, HH:mm:ss") +
                       "|" +
                       LastChanged.ToString("dd.MM.yyyy, HH:mm:ss") + "|" + Enabled.ToString() + Environment.NewLine;
            }

            /// <summary>
            /// Equal only to an object whose runtime type is exactly ADObjectListEntry and whose
            /// Username matches case-sensitively.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj.GetType() != typeof(ADObjectListEntry))
                {
                    return false;
                }
                return (obj as ADObjectListEntry).Username.Equals(Username);
            }

            /// <summary>
            /// Hashes SamAccountName, which the list builders below set to a single space rather
            /// than leave empty.
            /// </summary>
            public override int GetHashCode()
            {
                return SamAccountName.GetHashCode();
            }
        }

        /// <summary>
        /// Keyed by the computer's CN with the CN= prefix removed; the value is OSTools.isServer's
        /// result for its OS version and name.
        /// </summary>
        private Dictionary<string, bool> computerList = new Dictionary<string, bool>();
        private Dictionary<string, string> computerOSList = new Dictionary<string, string>();
        private Dictionary<string, string> computerOSVersionList = new Dictionary<string, string>();

        /// <summary>
        /// Runs the first AD load, so creating the instance queries the directory.
        /// </summary>
        private ActiveDirectory()
        {
            loadClientInfoFromAD();
        }

        public static ActiveDirectory Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        public Dictionary<string, bool> ComputerList
        {
            get
            {
                return computerList;
            }

            set
            {
                computerList = value;
            }
        }

        public Dictionary<string, string> ComputerOSList
        {
            get
            {
                return computerOSList;
            }

            set
            {
                computerOSList = value;
            }
        }

        public Dictionary<string, string> ComputerOSVersionList
        {
            get
            {
                return computerOSVersionList;
            }

            set
            {
                computerOSVersionList = value;
            }
        }

        /// <summary>
        /// Loads only when computerList is empty, so after a load further calls do nothing until
        /// reset. A computer whose name or OS attributes cannot be read is skipped. A duplicate
        /// name fails at ComputerList.Add and skips that computer's OS entries. Any failure in
        /// connecting or searching is swallowed, keeping whatever was loaded.
        /// </summary>
        public void loadClientInfoFromAD()
        {
            if (computerList.Count == 0)
            {
                try
                {
                    using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + getMyDomain()))
                    {
                        using (DirectorySearcher search = new DirectorySearcher(entry))
                        {
                            search.Filter = "(objectClass=computer)";
                            search.PropertiesToLoad.Add("operatingsystem");
                            search.PropertiesToLoad.Add("operatingsystemversion");

                            foreach (SearchResult result in search.FindAll())
                            {
                                try
                                {
                                    string clientCN = result.GetDirectoryEntry().Name;
                                    // Entry names have the form CN=PC01; removing the prefix
                                    // leaves PC01 as the key.
                                    clientCN = clientCN.Replace("CN=", "");
                                    string os = result.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                                    string osVersion = result.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString();

                                    bool isServer = OSTools.isServer(osVersion, os);
                                    ComputerList.Add(clientCN, isServer);
                                    // reset does not clear the OS dictionaries, so on a reload
                                    // this Add can meet an existing key. The exception is ignored
                                    // and the older value kept.
                                    try
                                    {
                                        computerOSList.Add(clientCN, os);
                                    }
                                    catch (Exception)

                                    {
                                    }
                                    try
                                    {
                                        computerOSVersionList.Add(clientCN, osVersion);
                                    }
                                    catch (Exception)

                                    {
                                    }
                                }
                                catch (Exception) {}
                            }
                        }
                    }
                }

                catch (Exception) {}
            }
        }

        /// <summary>
        /// Searches for one computer by CN and returns whether OSTools.isServer rates it a server;
        /// no match or any exception gives false. Computers found are added to computerList and
        /// computerOSList when not already there; the version dictionary is not updated.
        /// </summary>
        public bool isComputerServerViaAD(string client)
        {
            bool isServer = false;
            try
            {
                using (DirectoryEntry entry = new DirectoryEntry("LDAP://" + getMyDomain()))
                {
                    using (DirectorySearcher search = new DirectorySearcher(entry))
                    {
                        // The client name is escaped so filter characters in it match literally;
                        // for example PC(1) becomes PC\281\29.
                        search.Filter = "(&(objectCategory=computer)(CN=" + escapeLdapFilterValue(client) + "))";
                        search.PropertiesToLoad.Add("operatingsystem");
                        search.PropertiesToLoad.Add("operatingsystemversion");

                        using (SearchResultCollection results = search.FindAll())
                        foreach (SearchResult result in results)
                        {
                            string clientCN = result.GetDirectoryEntry().Name;
                            clientCN = clientCN.Replace("CN=", "");
                            string os = result.GetDirectoryEntry().Properties["operatingsystem"].Value.ToString();
                            isServer = OSTools.isServer(result.GetDirectoryEntry().Properties["operatingsystemversion"].Value.ToString(), os);

                            if (!computerList.ContainsKey(clientCN))
                            {
                                computerList.Add(clientCN, isServer);
                            }
                            try
                            {
                                if (!computerOSList.ContainsKey(clientCN))
                                {
                                    computerOSList.Add(clientCN, os);
                                }
                            }
                            catch (Exception) {}
                        }
                    }
                }
            }
            catch (Exception){}
            return isServer;
        }

        /// <summary>
        /// Replaces only computerList, which makes the next loadClientInfoFromAD query the
        /// directory again.
        /// </summary>
        public void reset()
        {
            computerList = new Dictionary<string, bool>();
        }

        /// <summary>
        /// Takes the Domain of the first Win32_ComputerSystem object and stops. If WMI throws, the
        /// IP domain name is tried, and if that also fails the original WMI exception is rethrown.
        /// Returns an empty string when WMI yields no object.
        /// </summary>
        private string getMyDomain()
        {
            string myDomain = string.Empty;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject systemInformation in searcher.Get())
                    {
                        myDomain = systemInformation["Domain"].ToString();
                        try
                        {
                            systemInformation.Dispose();
                            break;
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    myDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                }
                catch (Exception)

                {
                    throw ex;
                }
            }
            return myDomain;
        }

        /// <summary>
        /// Replaces backslash, asterisk, parentheses and NUL with a backslash and their two-digit
        /// hex code and leaves other characters; null or empty input is returned as is. Example:
        /// PC(1)* becomes PC\281\29\2a.
        /// </summary>
        private static string escapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Lists every computer principal of the domain through a query-by-example filter with Name
        /// "*". Accounts with an empty name are skipped, and names starting with an underscore are
        /// left out. A missing SAM name becomes a single space, a null Enabled becomes false, and
        /// missing dates become DateTime.MinValue. Exceptions propagate to the caller.
        /// </summary>
        public static List<ADObjectListEntry> getComputersAD(string domain)
        {
            List<ADObjectListEntry> adObjectListEntries = null;
            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                using (var filter = new ComputerPrincipal(context))
                {
                    filter.Name = "*";
                    using (var searcher = new PrincipalSearcher())
                    {
                        searcher.QueryFilter = filter;
                        using (var results = searcher.FindAll())
                        {
                            adObjectListEntries = new List<ADObjectListEntry>();
                            foreach (var entry in results.ToList())
                            {
                                ADObjectListEntry adEntry = new ADObjectListEntry();
                                // Each principal is disposed at the end of this block, including
                                // when continue skips it.
                                using (entry)
                                {
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        continue;
                                    }
                                    using (var computer = entry as ComputerPrincipal)
                                    {
                                        adEntry.Username = computer.Name;
                                        if (string.IsNullOrEmpty(computer.SamAccountName))
                                        {
                                            adEntry.SamAccountName = " ";
                                        }
                                        else
                                        {
                                            adEntry.SamAccountName = computer.SamAccountName;
                                        }
                                        if (computer.Enabled != null)
                                        {
                                            adEntry.Enabled = (bool) computer.Enabled;
                                        }
                                        else
                                        {
                                            adEntry.Enabled = false;
                                        }
                                        adEntry.LastLogOn = computer.LastLogon ?? DateTime.MinValue;
                                        adEntry.LastChanged = computer.LastPasswordSet ?? DateTime.MinValue;
                                        if (!computer.Name.StartsWith("_"))
                                        {
                                            adObjectListEntries.Add(adEntry);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return adObjectListEntries;
        }

        /// <summary>
        /// Works like getComputersAD but for user principals and keyed on DisplayName. Users
        /// without one are skipped, and display names starting with an underscore are left out.
        /// </summary>
        public static List<ADObjectListEntry> getUsersAD(string domain)
        {
            List<ADObjectListEntry> adObjectListEntries = null;
            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                using (var filter = new UserPrincipal(context))
                {
                    filter.Name = "*";
                    using (var searcher = new PrincipalSearcher())
                    {
                        searcher.QueryFilter = filter;
                        using (var results = searcher.FindAll())
                        {
                            adObjectListEntries = new List<ADObjectListEntry>();
                            foreach (var entry in results.ToList())
                            {
                                ADObjectListEntry adEntry = new ADObjectListEntry();
                                using (entry)
                                {
                                    if (string.IsNullOrEmpty(entry.DisplayName))
                                    {
                                        continue;
                                    }
                                    using (var user = entry as UserPrincipal)
                                    {
                                        adEntry.Username = user.DisplayName;
                                        if (string.IsNullOrEmpty(user.SamAccountName))
                                        {
                                            adEntry.SamAccountName = " ";
                                        }
                                        else
                                        {
                                            adEntry.SamAccountName = user.SamAccountName;
                                        }
                                        if (user.Enabled != null)
                                        {
                                            adEntry.Enabled = (bool) user.Enabled;
                                        }
                                        else
                                        {
                                            adEntry.Enabled = false;
                                        }
                                        adEntry.LastLogOn = user.LastLogon ?? DateTime.MinValue;
                                        adEntry.LastChanged = user.LastPasswordSet ?? DateTime.MinValue;
                                        if (!user.DisplayName.StartsWith("_"))
                                        {
                                            adObjectListEntries.Add(adEntry);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return adObjectListEntries;
        }

        /// <summary>
        /// The explicit static constructor stops the runtime from initializing instance early. The
        /// singleton is therefore created the first time Instance is read, and only once per
        /// application domain.
        /// </summary>
        class Nested
        {
            static Nested()
            {
            }

            internal static readonly ActiveDirectory instance = new ActiveDirectory();
        }
    }
}
