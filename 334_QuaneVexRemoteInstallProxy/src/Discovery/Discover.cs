/*
 * Builds a cached list of network computers, reading them either from Active Directory over LDAP
 * or from the workgroup through the WinNT provider, depending on NetworkTools.isActiveDirectory().
 * getHosts rebuilds the list only after the expiry interval has passed since the last run, with a
 * lock so only one thread rediscovers at a time. Both discovery paths add hosts to the shared
 * cachedHosts field and return that same list. Each host is also handed to a thread-pool ping,
 * which keeps updating its online state and IP text after getHosts has returned, so callers can
 * see a host go from WAITING to CHECKING and then to ONLINE or OFFLINE.
 */
using QuaneVex.RemoteInstall.Installer;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Remoting.Contexts;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO.Ports;
using log4net;

namespace QuaneVex.RemoteInstall.Proxy.Discovery
{
    /// <summary>
    /// Caches discovered hosts for a configurable interval. One instance holds one cache, and its
    /// hosts keep changing in the background while pings finish.
    /// </summary>
    public class Discover
    {
        private static readonly ILog log4 = LogManager.GetLogger(typeof(Discover));
        /// <summary>
        /// The list that getHosts returns and both discovery methods fill. It is replaced by a new
        /// list on each rediscovery, so a caller that still holds an older list does not see newer
        /// results in it.
        /// </summary>
        private List<RemoteHost> cachedHosts;
        /// <summary>
        /// Time of the last finished discovery. It starts as DateTime.MinValue, so the first
        /// getHosts call always finds the cache expired.
        /// </summary>
        private DateTime lastRun;
        private TimeSpan expiresAfter;
        /// <summary>
        /// Guards rediscovery so that two threads calling getHosts at the same time do not both run
        /// a discovery.
        /// </summary>
        private object lockToken = new object();

        /// <summary>
        /// Passed to DiscoverUsingAD, so hosts with disabled AD accounts are always skipped.
        /// </summary>
        private const bool _filterDeactivatedAD = true;

        public Discover(TimeSpan expiresAfter)
        {
            cachedHosts = new List<RemoteHost>();
            this.expiresAfter = expiresAfter;
            // Writes one info entry each time a Discover instance is created.
            log4.Info("Logging Test");
        }

        /// <summary>
        /// Changing the interval takes effect on the next getHosts call, because expiry is checked
        /// against lastRun each time.
        /// </summary>
        public TimeSpan ExpiresAfter
        {
            get
            {
                return expiresAfter;
            }
            set
            {
                this.expiresAfter = value;
            }
        }

        public long ExpiresAtTimestamp
        {
            get
            {
                // Reports when the cache will expire, in milliseconds. Before the first run this
                // is DateTime.MinValue plus the interval.
                return DateTools.getMilliseconds(lastRun.Add(this.ExpiresAfter), false);
            }
        }

        /// <summary>
        /// Returns the cached list, or rediscovers first when lastRun plus expiresAfter lies in the
        /// past. For example, with a 5-minute interval and a last run at 10:00, a call at 10:04
        /// returns the cache and a call at 10:06 runs a new discovery.
        /// </summary>
        public List<RemoteHost> getHosts()
        {
            // Checks expiry without the lock first, so that reads of a fresh cache never wait on a
            // discovery that is running.
            if (cachedHosts == null || lastRun != null && lastRun.Add(expiresAfter) < DateTime.Now)
            {
                lock (lockToken)
                {
                    // Repeats the check inside the lock. A thread that waited while another thread
                    // rediscovered then finds the cache fresh and skips the work.
                    if (cachedHosts == null || lastRun != null && lastRun.Add(expiresAfter) < DateTime.Now)
                    {
                        log4.Debug("new discover");
                        // Empties the shared list before discovery, because both discovery methods
                        // append to cachedHosts rather than to a list of their own.
                        cachedHosts = new List<RemoteHost>();
                        if (NetworkTools.isActiveDirectory())
                        {
                            cachedHosts = this.DiscoverUsingAD(_filterDeactivatedAD);
                        }
                        else
                        {
                            cachedHosts = this.DiscoverUsingWorkgroup();
                        }

                        // Stamped after discovery ends, even when it collected nothing, so a
                        // failed discovery is not retried until the interval passes again.
                        lastRun = DateTime.Now;
                    }
                }
            }


            return cachedHosts;
        }

        /// <summary>
        /// Lists the children of the WinNT entry for the domain name and builds a RemoteHost from
        /// each one. A failure on one entry is logged and the loop moves on to the next.
        /// </summary>
        private List<RemoteHost> DiscoverUsingWorkgroup()
        {
            log4.Debug("discover using workgroup");
            using (DirectoryEntry root = new DirectoryEntry("WinNT://" + NetworkTools.getDomainName()))
            {

                foreach (DirectoryEntry computer in root.Children)
                {
                    try
                    {
                        RemoteHost host = new RemoteHost();
                        host.Name = computer.Name;
                        try
                        {
                            // If the property is missing or cannot be read, the exception is
                            // caught below and the value is set to "Unknown".
                            host.OperatingSystem = computer.Properties["operatingSystem"].Value.ToString();
                        }
                        catch (Exception)
                        {
                            log4.Warn(string.Format("Could not get property '{0}'", "OperatingSystem"));
                            host.OperatingSystem = "Unknown";
                        }
                        try
                        {
                            host.OperatingSystemVersion = computer.Properties["operatingSystemVersion"].Value.ToString();
                        }
                        catch (Exception)
                        {
                            log4.Warn(string.Format("Could not get property '{0}'", "OperatingSystemVersion"));
                            host.OperatingSystemVersion = "Unknown";
                        }
                        try
                        {
                            // Runs on whatever values were gathered above, including the "Unknown"
                            // fallbacks. If the classification throws, both flags are set to
                            // false.
                            host.IsServer = OSTools.isServer(host.OperatingSystemVersion, host.OperatingSystem);
                            host.IsWindows = OSTools.isWindows(host.OperatingSystemVersion, host.OperatingSystem);
                        }
                        catch (Exception)
                        {
                            log4.Warn(string.Format("Could not get properties '{0}' and '{1}'", "isWindows", "isServer"));
                            host.IsServer = false;
                            host.IsWindows = false;
                        }
                        host.OnlineState = RemoteHostOnlineState.WAITING;
                        // The ping starts before the host is added to the list, so its state may
                        // already be changing by the time a caller reads it.
                        this.queuePing(host);
                        this.cachedHosts.Add(host);
                    }
                    catch (Exception e)
                    {
                        log4.Error("Could not read computer in workgroup", e);
                    }
                }
            }
            // The same list object as cachedHosts, which getHosts assigns back to the field.
            return cachedHosts;
        }

        /// <summary>
        /// Searches LDAP for every computer object and maps each result to a RemoteHost. A failure
        /// on one result is logged and skipped. A failure to connect or search is caught by the
        /// outer handler, and whatever was collected up to that point is returned.
        /// </summary>
        private List<RemoteHost> DiscoverUsingAD(bool filterDeactivated)
        {
            log4.Debug("discover using AD");
            try
            {
                string domainName = NetworkTools.getDomainName();
                using (DirectoryEntry root = new DirectoryEntry("LDAP://" + domainName))
                {
                    using (DirectorySearcher ds = new DirectorySearcher(root))
                    {
                        // Loads only the attributes that are read below or by isDeactivatedAD.
                        ds.Filter = "(objectClass=computer)";
                        ds.PropertiesToLoad.Add("operatingSystem");
                        ds.PropertiesToLoad.Add("operatingSystemVersion");
                        ds.PropertiesToLoad.Add("distinguishedName");
                        ds.PropertiesToLoad.Add("userAccountControl");
                        ds.PropertiesToLoad.Add("lastLogonTimestamp");
                        // The results collection is disposed at the end of the using block, so no
                        // SearchResult may be kept beyond the loop.
                        using (var results = ds.FindAll()) //search AD
                        {
                        log4.Info($"[AD] Found {results.Count} computer object(s) in Active Directory.");
                        foreach (SearchResult resEnt in results)
                        {
                            RemoteHost host = new RemoteHost();
                            try
                            {
                                // The entry name comes back in the form "CN=PC1". The Replace
                                // below turns it into "PC1".
                                string hostname = resEnt.GetDirectoryEntry().Name;
                                hostname = hostname.Replace("CN=", "");
                                host.Name = hostname;
                                host.OnlineState = RemoteHostOnlineState.WAITING;

                                //Distinguished Name
                                var distinguishedName = resEnt.GetDirectoryEntry().Properties["distinguishedName"].Value.ToString();
                                // Joins the DC= parts of the distinguished name with dots. For
                                // example, "CN=PC1,OU=Clients,DC=corp,DC=local" gives
                                // "corp.local".
                                var domain = string.Join(".", distinguishedName.Split(',')
                                .Where(part => part.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                .Select(part => part.Trim().Substring(part.IndexOf('=') + 1)));
                                host.Domain = domain;

                                //OperatingSystem
                                var operatingSystem = resEnt.GetDirectoryEntry().Properties["operatingSystem"]?.Value?.ToString();

                                // Überprüfen, ob der Wert null ist, und den Standardwert verwenden, falls nötig
                                if (operatingSystem != null)
                                {
                                    host.OperatingSystem = operatingSystem;
                                }
                                else
                                {
                                   host.OperatingSystem = "Unknown";
                                }

                                //OperatingSystemVersion
                                var operatingSystemVersion = resEnt.GetDirectoryEntry().Properties["operatingSystemVersion"]?.Value?.ToString();

                                // Überprüfen, ob der Wert null ist, und den Standardwert verwenden, falls nötig
                                if (operatingSystemVersion != null)
                                {
                                    // Trims the stored version and turns its spaces into dots,
                                    // while OSTools below is given the raw string. If the version
                                    // is missing, IsServer and IsWindows are not set here at all.
                                    host.OperatingSystemVersion = operatingSystemVersion.Trim().Replace(" ", ".");
                                    host.IsServer = OSTools.isServer(operatingSystemVersion, operatingSystem);
                                    host.IsWindows = OSTools.isWindows(operatingSystemVersion, operatingSystem);
                                }
                                else
                                {
                                    host.OperatingSystemVersion = "Unknown";
                                }

                                //Filter deactivated hosts
                                if (isDeactivatedAD(filterDeactivated, resEnt, host))
                                { 
                                    continue;
                                }

                                // Only hosts that pass the filter are pinged and cached. A skipped
                                // host is neither pinged nor listed.
                                queuePing(host);
                                cachedHosts.Add(host);
                            }
                            catch (Exception e)
                            {
                                // host.ToString() is logged here, because the host's fields may be
                                // only partly filled when a read fails.
                                log4.ErrorFormat("Could not read data for {0}", host.ToString());
                                log4.Error("Could not read computer in AD", e);
                            }
                        }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                log4.Error("Could not read computer in AD", e);
            }

            return cachedHosts;
        }

        /// <summary>
        /// Returns true only when filtering is on and bit 0x0002 (ACCOUNTDISABLE) of
        /// userAccountControl is set. For example, 4098 &amp; 2 = 2 means the host is skipped,
        /// while 4096 &amp; 2 = 0 means it is kept. A missing attribute counts as enabled.
        /// </summary>
        private bool isDeactivatedAD(bool filterDeactivated, SearchResult resEnt, RemoteHost host)
        {
            if (filterDeactivated)
            {
                bool isDisabled = false;
                if (resEnt.GetDirectoryEntry().Properties["userAccountControl"].Value != null)
                {
                    isDisabled = ((Convert.ToInt32(resEnt.GetDirectoryEntry().Properties["userAccountControl"].Value) & 0x0002) != 0);
                }

                if (isDisabled)
                {
                    log4.Info($"Skipping deactivated host: {host.Name}");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pings a host on a thread-pool thread and writes its results straight into the shared
        /// RemoteHost object, without locking. The calling thread does not wait for it.
        /// </summary>
        private void queuePing(RemoteHost host)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((s) =>
            {
                try
                {
                    host.OnlineState = RemoteHostOnlineState.CHECKING;
                    Ping pinger = new Ping();
                    // Waits at most 500 ms for a reply. An unresolvable name or any other error
                    // thrown here marks the host OFFLINE through the outer catch.
                    PingReply reply = pinger.Send(host.Name, 500);

                    if (reply.Status == IPStatus.Success)
                    {
                        host.OnlineState = RemoteHostOnlineState.ONLINE;

                        //Ips
                        try
                        {
                            // IP addresses are looked up only for hosts that answered. A DNS
                            // failure is logged, and the host stays ONLINE with its Ip unchanged.
                            var hostAddresses = Dns.GetHostAddresses(host.Name);
                            if (hostAddresses != null)
                            {
                                var ips = hostAddresses.Select(ip => ip.ToString()).ToArray();
                                host.Ip = string.Join(" ,", ips);

                            }
                        }
                        catch(Exception ex) 
                        {
                            log4.Error("Could not get or convert IPs", ex);
                        }
                    }
                    else
                    {
                        host.OnlineState = RemoteHostOnlineState.OFFLINE;
                    }
                }
                catch (Exception)
                {
                    host.OnlineState = RemoteHostOnlineState.OFFLINE;
                }
            }));
        }
    }
}
