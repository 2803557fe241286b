/*
 * Scans the local IPv4 subnet for devices and records them in a SQLite file under the common
 * application data folder. Main takes the SNMP community from the first argument, ends other
 * running copies of the scanner, and starts a one-second watchdog that ends this process unless
 * exactly one MasterAgentContainerService process is running. It then makes sure the database
 * exists. If the local network holds 254 hosts or fewer, every address in its range is queued to
 * the thread pool, pinged, and queried over SNMP v1 and then v2. Addresses that answer neither are
 * recorded by the vendor of their ARP-table MAC, or as unknown, through insertIntoDB, which keeps
 * one row per address and replaces it only with a higher SNMP version.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace QuaneVex.Client.SnmpDiscover
{
    /// <summary>
    /// Keeps all scanning state in static fields shared by the thread-pool work items. Each work
    /// item runs its whole body under one lock object declared in Main, so probes touch these
    /// fields one at a time.
    /// </summary>
    class Program
    {

        private enum ArpErrorCodes : int
        {
            None = 0,
            ERROR_GEN_FAILURE = 31,
            ERROR_NOT_SUPPORTED = 50,
            ERROR_BAD_NET_NAME = 67,
            ERROR_BUFFER_OVERFLOW = 111,
            ERROR_NOT_FOUND = 1168,
            ERROR_INVALID_USER_BUFFER = 1784,
        }


        private const int MAXLEN_PHYSADDR = 8;
        /// <summary>
        /// Folder that holds SNMPDiscover.db; createDbFile and insertIntoDB both combine it with
        /// that file name, so changing it moves where both of them read and write.
        /// </summary>
        private static string path = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "QuaneVex3");
        /// <summary>
        /// Return code GetIpNetTable gives when the size passed in is too small; initArpTable
        /// relies on it from its first, size-probing call.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        /// <summary>
        /// Maps a MAC prefix string, in the key form getVendorFromMAC builds from the first three
        /// colon-separated parts, to a vendor name; initVendorDB replaces it with a fresh
        /// dictionary.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> vendorData = new Dictionary<string, string>();
        /// <summary>
        /// Maps an address's dotted text to its MAC as six colon-separated uppercase hex pairs;
        /// initArpTable replaces the whole dictionary on each call, so its entries come from the
        /// last read of the system table.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, string> arpTable = new Dictionary<string, string>();

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref int PhyAddrLen);


        /// <summary>
        /// Managed mirror of one row of the Windows IP-to-physical-address table: index, physical
        /// address length, eight physical address bytes, IPv4 address and entry type. Sequential
        /// layout with these widths gives 4+4+8+4+4 = 24 bytes, the stride initArpTable steps by.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwIndex;
            [MarshalAs(UnmanagedType.U4)]
            public int dwPhysAddrLen;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac0;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac1;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac2;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac3;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac4;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac5;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac6;
            [MarshalAs(UnmanagedType.U1)]
            public byte mac7;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAddr;
            [MarshalAs(UnmanagedType.U4)]
            public int dwType;
        }


        /// <summary>
        /// Copies the system ARP table into the caller's buffer; with a null buffer it reports the
        /// required size through pdwSize. Passing false for bOrder asks for the rows unsorted.
        /// </summary>
        [DllImport("IpHlpApi.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern int GetIpNetTable(IntPtr pIpNetTable,
              [MarshalAs(UnmanagedType.U4)] ref int pdwSize, bool bOrder);




        [DllImport("IpHlpApi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int FreeMibTable(IntPtr plpNetTable);

        /// <summary>
        /// Each setup step has its own catch, so a failure in one does not stop the later ones; the
        /// scan runs after the database step whether or not that step succeeded.
        /// </summary>
        static void Main(string[] args)
        {


            // "public" is used when no argument is given: reading args[0] from an empty array
            // throws, and the empty catch leaves the default in place.
            string community = "public";
            try
            {
                community = args[0];
            }
            catch (Exception e)
            {
            }
            try
            {

                // Kills any other running copy whose first module path contains "QuaneVex", so only
                // this process writes to the database; the current process is excluded by Id.
                Process[] p2 = Process.GetProcessesByName("QuaneVex.Snmp.Discover");
                // A failure on any one process, such as being refused access to its module list,
                // reaches the outer catch and skips every process after it.
                foreach (Process p1 in p2)
                {
                    string processFileName = string.Empty;
                    // Only the first module is read, which is normally the main executable, so the
                    // test is made on the running file's path.
                    foreach (System.Diagnostics.ProcessModule c in p1.Modules)
                    {
                        processFileName = c.FileName;
                        break;
                    }
                    if (processFileName.Contains("QuaneVex"))
                    {
                        if (p1.Id != Process.GetCurrentProcess().Id)
                        {
                            p1.Kill();
                        }

                    }
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                // Runs timer_Elapsed on a pool thread every 1000 ms until the process exits; since
                // that handler can kill the process, the scan below continues only while its
                // condition holds.
                System.Timers.Timer t = new System.Timers.Timer();
                t.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);
                t.Interval = 1000;
                t.Enabled = true;
                t.Start();
            }
            catch (Exception ex)
            {

            }



            try
            {


                // Runs before the scan so the discoveredResults table exists before any
                // insertIntoDB call; if it fails, the later inserts fail inside their own catch
                // and nothing is recorded.
                createDbFile();
            }
            catch (Exception ex)
            {

            }

            bool isC = false;
            {

                try
                {
                    // The network is found from the first IPv4 address that the host's own name
                    // resolves to; the same lookup is repeated below for the range check and the
                    // log line.
                    IPTool tool = new IPTool(NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());
                    try
                    {

                        var networkMask = tool.GetSubnetMask().ToString();
                        // The class result matters only if a later call in this block throws,
                        // because isC is overwritten once the host count is known.
                        if (tool.getNetworkClass() == 2)
                        {
                            isC = true;
                        }
                        tool.setNetworkPrefix(tool.getNetworkMaskByMask(networkMask));
                        // A network is treated as small only when the host count from the mask is
                        // 254 or fewer, whatever the class check found.
                        isC = tool.getMaxNetworkHosts() <= 254;
                    }
                    catch (Exception ex) { }

                    //if only c class
                    DateTime ms2 = DateTime.Now;
                    // False when the mask allows more than 254 hosts, or when the mask steps threw
                    // before isC was set.
                    if (isC)
                    {

                        string[] range = tool.getNetworkIPRange();

                        // Scans only when the host's own address lies inside the computed range,
                        // both ends included; otherwise nothing is probed and no message is
                        // printed besides the elapsed time.
                        if (IsInRange(range[0], range[1], NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString()))
                        {
                            try
                            {
                                // Loads the vendor prefixes once, before any work item runs,
                                // because the path for addresses that do not answer SNMP reads
                                // vendorData.
                                initVendorDB();
                            }
                            catch (Exception ex) { }
                            byte[] ips = IPAddress.Parse(range[0]).GetAddressBytes();

                            int ilow = (ips[0] << 24) + (ips[1] << 16) + (ips[2] << 8) + ips[3];
                            ips = IPAddress.Parse(range[1]).GetAddressBytes();
                            uint ihigh = ((uint)ips[0]) << 24;
                            ihigh += (((uint)ips[1]) << 16);
                            ihigh += (((uint)ips[2]) << 8);
                            ihigh += ips[3];

                            Console.WriteLine("IP: " + NetworkTools.getFirstIPv4(Dns.GetHostName()).ToString());
                            Console.WriteLine("IP First: " + range[0]);
                            Console.WriteLine("IP Last: " + range[1]);


                            // Count of queued work items not yet finished; it is guarded by locker
                            // and waited on after the loop.
                            int tasks = 0;
                            var locker = new object();

                            // Raises the pool's minimum worker and I/O thread counts to 50 and
                            // 100, so that many queued items get threads without the pool's
                            // gradual thread injection.
                            ThreadPool.SetMinThreads(50, 100);

                            // One Ping instance is shared by every work item; the lock around each
                            // item means only one Send runs at a time.
                            Ping ping = new Ping();


                            for (uint i = (uint)ilow; i <= ihigh; i++)
                            {
                                // Incremented here, on the queuing thread, so every item is
                                // already counted by the time the wait below runs.
                                lock (locker) { ++tasks; }
                                // C# shares one for-loop variable across all iterations, so the
                                // lambda would see a later value of i; copying it into start gives
                                // each work item its own address.
                                uint start = i;
                                ThreadPool.QueueUserWorkItem(
                                     o =>
                                    {
                                        // The whole probe runs under locker, so probes run one
                                        // after another even though they are on pool threads; this
                                        // also serializes use of the shared Ping, arpTable and
                                        // SQLite file.
                                        lock (locker)
                                        {

                                            var ip = parseToIP(start);
                                        Console.WriteLine("Check on: " + ip.ToString());

                                            try
                                            {
                                                // Waits up to 500 ms. The reply is not used, but
                                                // sending to an address on the local link makes the
                                                // system resolve its MAC, which the ARP read just
                                                // below can then find.
                                                ping.Send(ip, 500);
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.WriteLine("Ping failed", ex);
                                            }
                                        try
                                        {
                                            // Rebuilds arpTable from the system table for every
                                            // address, so an entry resolved by the ping above is
                                            // included.
                                            initArpTable();
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine("Init ARP failed", ex);
                                        }

                                        bool failed = false;
                                            try
                                            {
                                                SNMP snmp = new SNMP();
                                                // set timeout and retry-count small for a faster scan
                                                snmp.Timeout = 1000;
                                                snmp.RetryCount = 1;

                                                string res1 = string.Empty;
                                                string res2 = string.Empty;

                                                // SNMPv1 scan
                                                try
                                                {
                                                    // .1.3.6.1.2.1.1.1.0 is sysDescr.0, the device
                                                    // description from the standard SNMP system group; a
                                                    // non-empty answer is what counts as the device
                                                    // supporting this version.
                                                    res1 = snmp.getSNMPValue(ip, ".1.3.6.1.2.1.1.1.0", community);
                                                    if (!string.IsNullOrEmpty(res1))
                                                    {
                                                        Console.WriteLine("Res: " + res1);
                                                        string address = string.Empty;
                                                        try
                                                        {
                                                            // Uses the reverse DNS name when available and the
                                                            // dotted address otherwise, so the database key for
                                                            // a device can be in either form.
                                                            address = Dns.GetHostEntry(ip).HostName;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            address = ip.ToString();
                                                        }
                                                        // A version 1 row can be upgraded by the version 2
                                                        // insert below, since insertIntoDB overwrites a row
                                                        // only with a higher version.
                                                        insertIntoDB(address, res1, 1);
                                                        Console.WriteLine("Detected v1, nice!");
                                                    }


                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine("Error occured v1: " + ex.Message);
                                                }

                                                // set SNMPv2 and try again
                                                try
                                                {
                                                    // The same SNMP object is switched to version 2 and
                                                    // asked for the same value, so a device that answers
                                                    // both versions ends up stored with version 2.
                                                    snmp.DefaultVersion = Lextm.SharpSnmpLib.VersionCode.V2;
                                                    res2 = snmp.getSNMPValue(ip, ".1.3.6.1.2.1.1.1.0", community);
                                                    if (!string.IsNullOrEmpty(res2))
                                                    {

                                                        string address = string.Empty;
                                                        try
                                                        {
                                                            address = Dns.GetHostEntry(ip).HostName;
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            address = ip.ToString();
                                                        }
                                                        insertIntoDB(address, res2, 2);
                                                        Console.WriteLine("Detected v2, nicer!");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine("Error occured v2: " + ex.Message);
                                                }

                                                // Only an address silent on both versions takes the
                                                // ARP-based path; res1 or res2 stays empty when its
                                                // query threw.
                                                if (string.IsNullOrEmpty(res1) && string.IsNullOrEmpty(res2))
                                                {
                                                    failed = true;
                                                }

                                                // Every probed address that answers neither SNMP
                                                // version is written to the database, either with a
                                                // vendor name or as "Unknown device".
                                                if (failed)
                                                {
                                                    try
                                                    {
                                                        // Empty when the address is not in arpTable;
                                                        // getVendorFromMAC then also returns empty and the
                                                        // address is stored as "Unknown device".
                                                        string RawMac = getMacFromIP(ip.ToString());
                                                        var vendor = getVendorFromMAC(RawMac);
                                                        if (!string.IsNullOrEmpty(vendor))
                                                        {
                                                            string address = string.Empty;
                                                            try
                                                            {
                                                                address = Dns.GetHostEntry(ip).HostName;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                address = ip.ToString();
                                                            }
                                                            // Version -1 marks a non-SNMP entry. It sorts below
                                                            // 1 and 2, so a later SNMP answer for the same
                                                            // address replaces it, while this insert never
                                                            // replaces an SNMP row.
                                                            insertIntoDB(address, vendor, -1);
                                                            Console.WriteLine("Detected possible non snmp device with vendor " + vendor);
                                                        }
                                                        else
                                                        {
                                                            string address = string.Empty;
                                                            try
                                                            {
                                                                address = Dns.GetHostEntry(ip).HostName;
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                address = ip.ToString();
                                                            }
                                                            Console.WriteLine("Added as unknown device");
                                                            insertIntoDB(address, "Unknown device", -1);
                                                        }

                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Console.WriteLine("Error occured : " + ex.Message);
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                Console.WriteLine("Error occured : " + ex.Message);
                                            }


                                            // Runs while still holding locker; Pulse wakes the
                                            // main thread waiting below so it rechecks the count.
                                            --tasks;
                                            Monitor.Pulse(locker);
                                        }

                                    });
                            }

                            // Wait releases locker while blocked, which lets work items enter
                            // their locked body, and takes it back before the loop rechecks tasks;
                            // the loop ends after the last item brings tasks to 0.
                            lock (locker) { while (tasks > 0) Monitor.Wait(locker); }



                        }



                    }
                    else
                    {
                        Console.WriteLine("No class c subnet!!");
                    }
                    DateTime ms3 = DateTime.Now;

                    // Measured from just before the range check, so it is printed whether or not a
                    // scan ran.
                    Console.WriteLine("Time elapsed: " + (ms3 - ms2).TotalMinutes.ToString());
                }

                catch (Exception ex)
                {
                    Console.WriteLine("Error occured : " + ex.Message);
                }


            }
        }

        /// <summary>
        /// Returns the vendor for the MAC's first three colon-separated parts, or empty when the
        /// MAC is empty, all zeros, or has a prefix missing from vendorData. For example,
        /// "00:1A:2B:3C:4D:5E" looks up "00:1A:2B". A non-empty value with fewer than three parts
        /// throws, and the caller's catch reports it.
        /// </summary>
        private static string getVendorFromMAC(string mac)
        {
            string retval = string.Empty;

            if (!string.IsNullOrEmpty(mac) && mac != "00:00:00:00:00:00")
            {
                string[] splittedMac = mac.Split(new string[] { ":" }, StringSplitOptions.None);
                string partOne = splittedMac[0] + ":" + splittedMac[1] + ":" + splittedMac[2];
                if (vendorData.ContainsKey(partOne))
                {
                    retval = vendorData[partOne];
                }


            }
            return retval;
        }


        /// <summary>
        /// Fills vendorData from the embedded VendorDB text resource. Each line containing a tab is
        /// split on tabs; the first field becomes the key and the last the value, so "A\tB\tC" maps
        /// A to C. Lines without a tab are skipped, and for a duplicate key the first line wins.
        /// </summary>
        private static void initVendorDB()
        {
            vendorData = new Dictionary<string, string>();
            using (System.IO.StringReader c = new StringReader(QuaneVex.Snmp.Discover.Properties.Resources.VendorDB))
            {
                string line = string.Empty;
                while ((line = c.ReadLine()) != null)
                {
                    if (line.Contains("\t"))
                    {
                        try
                        {
                            string[] splitted = line.Split(new string[] { "\t" }, StringSplitOptions.None);
                            string firstPart = splitted.First();
                            string secondPart = splitted.Last();
                            if (!vendorData.ContainsKey(firstPart))
                            {
                                vendorData.Add(firstPart, secondPart);
                            }

                        }
                        catch (Exception ex)
                        {

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the system ARP table in two calls: first with no buffer so the call fills in
        /// bytesNeeded, then with a buffer of that size. Any other result from the first call, or a
        /// failing second call, leaves arpTable empty. The buffer holds a 32-bit row count followed
        /// by the rows back to back.
        /// </summary>
        private static void initArpTable()
        {
            arpTable = new Dictionary<string, string>();
            int bytesNeeded = 0;

            // A size of zero makes the call report the needed size through bytesNeeded instead of
            // copying rows.
            int result = GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

            if (result == ERROR_INSUFFICIENT_BUFFER)
            {
                IntPtr buffer = IntPtr.Zero;

                try
                {
                    buffer = Marshal.AllocCoTaskMem(bytesNeeded);
                    result = GetIpNetTable(buffer, ref bytesNeeded, false);

                    // Returning here still runs the finally, so the buffer is freed on this path
                    // too.
                    if (result != 0)
                    {
                        return;
                    }

                    int entries = Marshal.ReadInt32(buffer);
                    // Rows start right after the 4-byte count, and row n sits at that start plus n
                    // times the 24-byte row size.
                    IntPtr currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));
                    MIB_IPNETROW[] table = new MIB_IPNETROW[entries];

                    for (int index = 0; index < entries; index++)
                    {
                        table[index] = (MIB_IPNETROW)Marshal.PtrToStructure(new System.IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(MIB_IPNETROW)))), typeof(MIB_IPNETROW));
                    }

                    for (int index = 0; index < entries; index++)
                    {
                        MIB_IPNETROW row = table[index];
                        // BitConverter.GetBytes gives dwAddr's bytes in memory order, which on a
                        // little-endian host is the order the table stores the address in, so the
                        // result reads as the usual dotted address.
                        IPAddress ip = new IPAddress(BitConverter.GetBytes(row.dwAddr));

                        // Only the first six of the eight physical address bytes are used, each as
                        // two uppercase hex digits; dwPhysAddrLen is not checked.
                        string mac = (row.mac0.ToString("X2") + ":" +
                                      row.mac1.ToString("X2") + ":" +
                                      row.mac2.ToString("X2") + ":" +
                                      row.mac3.ToString("X2") + ":" +
                                      row.mac4.ToString("X2") + ":" +
                                      row.mac5.ToString("X2"));

                        // When an address appears in more than one row, the MAC from the first row
                        // is kept.
                        if (!arpTable.ContainsKey(ip.ToString()))
                        {
                            arpTable.Add(ip.ToString(), mac);
                        }
                    }
                }
                finally
                {
                    // Runs on every path after allocation, including the early return.
                    Marshal.FreeCoTaskMem(buffer);
                }
            }
            else
            {
                return;
            }
            return;
        }

        /// <summary>
        /// Looks up the MAC for a dotted address string in the table last read by initArpTable. The
        /// string must match the form IPAddress.ToString produces, and an address that is not
        /// present gives empty.
        /// </summary>
        private static string getMacFromIP(string ip)
        {
            string retval = string.Empty;
            try
            {
                if (arpTable.ContainsKey(ip))
                {

                    retval = arpTable[ip];

                }
            }
            catch (Exception ex)
            {

            }
            return retval;
        }

        /// <summary>
        /// Runs every second. The process kills itself unless exactly one process named
        /// MasterAgentContainerService is running, so zero, two or more such processes end the
        /// scan. If the process list cannot be read, the catch also chooses to end it.
        /// </summary>
        private static void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            bool shouldRun = true;
            try
            {
                if (Process.GetProcessesByName("MasterAgentContainerService").Length == 1)
                {
                    shouldRun = false;
                }
            }
            catch (Exception exc)
            {
                shouldRun = true;
            }
            try
            {
                if (shouldRun)
                {
                    Process.GetCurrentProcess().Kill();
                }
            }
            catch (Exception exc)
            {
            }
        }

        /// <summary>
        /// Splits a big-endian packed address into four octets, highest first, and parses the
        /// dotted text; 3232235781 (0xC0A80105) gives 192, 168, 1 and 5, so 192.168.1.5.
        /// </summary>
        private static IPAddress parseToIP(uint ip2Parse)
        {
            long t1 = (ip2Parse & 0xff000000) >> 24;
            long t2 = (ip2Parse & 0x00ff0000) >> 16;
            long t3 = (ip2Parse & 0x0000ff00) >> 8;
            long t4 = (ip2Parse & 0x000000ff);

            return System.Net.IPAddress.Parse(t1.ToString() + "." + t2.ToString() + "." + t3.ToString() + "." + t4.ToString());
        }

        /// <summary>
        /// Creates the data folder if needed and, only when SNMPDiscover.db does not exist yet,
        /// creates it with the discoveredResults table; an existing file is left untouched. Errors
        /// while opening or creating are swallowed, and the connection is closed in finally.
        /// </summary>
        private static void createDbFile()
        {
            if (!System.IO.Directory.Exists(path))
            {
                DirectoryInfo di = System.IO.Directory.CreateDirectory(path);
            }
            var dbPath = System.IO.Path.Combine(path, "SNMPDiscover.db");
            if (!System.IO.File.Exists(dbPath))
            {
                System.Data.SQLite.SQLiteConnection con = null;
                try
                {
                    con = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=True;Compress=True;");
                    con.Open();
                    var cmd = con.CreateCommand();
                    // The column order ip, data, date, snmpVers matters, because insertIntoDB
                    // reads the date by position 2.
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS discoveredResults (ip varchar(100), data varchar(100),date DATETIME,snmpVers SMALLINT);";
                    cmd.ExecuteNonQuery();

                }
                catch (Exception ex)
                {

                }
                finally
                {
                    try
                    {
                        if (con != null)
                            con.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Upserts one row per address. It reads the first row whose ip equals address and inserts
        /// a new row when none is found. When one exists, it overwrites data, date and snmpVers
        /// only if the new snmpVers is higher than the stored one, with -1 below 1 below 2. Stored
        /// 1 with new 2 updates; stored 2 with new 1 or -1 leaves the row. Any failure is swallowed
        /// and the connection is closed in finally.
        /// </summary>
        private static void insertIntoDB(string address, string description, int snmpVers)
        {
            System.Data.SQLite.SQLiteConnection con = null;
            try
            {
                var dbPath = System.IO.Path.Combine(path, "SNMPDiscover.db");
                con = new System.Data.SQLite.SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=True;Compress=True;");
                con.Open();
                var cmd = con.CreateCommand();
                cmd.CommandText = "Select * from discoveredResults where ip = @ip";
                cmd.Parameters.AddWithValue("@ip", address);
                var res = cmd.ExecuteReader();
                // MinValue stands for "no row found"; it changes only when the reader returns a
                // row.
                DateTime checkIfExists = DateTime.MinValue;
                int snmpVersOld = 1;
                while (res.Read())
                {
                    // GetValues returns the row as a name-value collection, and index 2 is the
                    // date column given the table's column order; the stored text is parsed back
                    // with DateTime.Parse.
                    checkIfExists = DateTime.Parse(res.GetValues()[2]);
                    snmpVersOld = int.Parse(res["snmpVers"].ToString());
                    break;
                }
                // The reader is closed before another command runs on the same connection.
                res.Close();
                res = null;
                if (checkIfExists != DateTime.MinValue)
                {
                    if (snmpVersOld < snmpVers)
                    {
                        cmd = con.CreateCommand();
                        cmd.CommandText = "Update  discoveredResults SET data = @data , date = @date ,snmpVers=@snmpVers where ip = @ip";
                        cmd.Parameters.AddWithValue("@data", description);
                        cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString());
                        cmd.Parameters.AddWithValue("@snmpVers", snmpVers);
                        cmd.Parameters.AddWithValue("@ip", address);
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {

                    cmd = con.CreateCommand();
                    cmd.CommandText = "Insert Into  discoveredResults (ip,data,date,snmpVers) values(@ip, @data, @date, @snmpVers)";
                    cmd.Parameters.AddWithValue("@ip", address);
                    cmd.Parameters.AddWithValue("@data", description);
                    cmd.Parameters.AddWithValue("@date", DateTime.Now.ToString());
                    cmd.Parameters.AddWithValue("@snmpVers", snmpVers);
                    cmd.ExecuteNonQuery();

                }
                cmd = null;

            }
            catch (Exception ex)
            {

            }
            finally
            {
                try
                {
                    if (con != null)
                        con.Close();
                }
                catch (Exception ex)
                {
                }
            }
        }

        public static bool IsInRange(string startIpAddr, string endIpAddr, string address)
        {


            long ipLow = BitConverter.ToInt32(
                             IPAddress.Parse(startIpAddr).GetAddressBytes().Reverse().ToArray(), 0);

            long ipHigh = BitConverter.ToInt32(
                             IPAddress.Parse(endIpAddr).GetAddressBytes().Reverse().ToArray(), 0);
            long ipTest = BitConverter.ToInt32(
                             IPAddress.Parse(address).GetAddressBytes().Reverse().ToArray(), 0);

            return ipTest >= ipLow && ipTest <= ipHigh;
        }
    }



}
