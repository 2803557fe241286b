/*
 * Reads storage health data from a NetApp filer over SNMP by walking fixed OID tables and turning
 * their rows into dictionaries or size records. Each reader resolves the host name, creates its
 * own SNMP client, walks one table and reads cells by row and fixed column index, so no connection
 * state is kept between calls. getPortStates, getVolumeNames and getRaidStates supply the agent's
 * dropdown data, and getFileSystemInformations builds per-filesystem sizes inside the class.
 * Failures surface differently: ports log and rethrow, volumes let exceptions propagate, and
 * filesystems and raids keep whatever rows were read before an error.
 */
using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using log4net;

namespace QuaneVex.Agents.NetAppHardwareHealthAgent
{
    /// <summary>
    /// base functions for checking netapp hardware
    /// </summary>
    public partial class NetAppHardwareFuncs
    {
        /// <summary>
        /// The first OID is the standard MIB-II sysName object, and the other two lie under the
        /// vendor subtree .1.3.6.1.4.1.789.
        /// </summary>
        public const string SYSNAME = ".1.3.6.1.2.1.1.5.0";
        public const string FIRMWARE = ".1.3.6.1.4.1.789.1.1.6.0";
        public const string VERSION = ".1.3.6.1.4.1.789.1.1.2.0";

        // Ports
        public const string PORT_TABLE = ".1.3.6.1.4.1.789.1.22.2";

        //Ports Table
        public const int PORT_NAME = 2;
        public const int PORT_STATUS = 4;

        //Plex
        public const string PLEX_TABLE = ".1.3.6.1.4.1.789.1.6.11";

        //Plex Table
        public const int PLEX_NAME = 2;
        public const int PLEX_VOLNAME = 3;
        public const int PLEX_STATUS = 4;

        //Raids7Mode
        public const string RAIDP_TABLE = ".1.3.6.1.4.1.789.1.6.10";

        //RaidP Table
        public const int RAIDP_STATUS = 2;
        public const int RAIDP_NAME = 9;
        public const int RAIDP_DISKNAME = 10;
        public const int RAIDP_USEDMB = 20;
        public const int RAIDP_TOTALMB = 22;

        //RaidcDot
        public const string RAIDV_TABLE = ".1.3.6.1.4.1.789.1.6.2";

        //RaidV Table
        public const int RAIDV_DISKNAME = 2;

        public const int RAIDV_STATUS = 3;
        public const int RAIDV_USEDMB = 7;
        public const int RAIDV_TOTALMB = 9;

        //Volumes
        public const string VOL_TABLE = ".1.3.6.1.4.1.789.1.5.8";

        //Volumes Table
        public const int VOL_NAME = 2;

        public const int VOL_STATE = 5;
        public const int VOL_STATUS = 6;

        //Filesystems
        public const string FS_TABLE = ".1.3.6.1.4.1.789.1.5.4";

        //Filesystem Table
        public const int FS_NAME = 2;

        public const int FS_TOTAL = 3;
        public const int FS_USED = 4;
        public const int FS_FREE = 5;
        /// <summary>
        /// These are the 64-bit size columns. The fallback in getFileSystemInformations reads index
        /// 28 and the first two of these when a 32-bit value comes back negative.
        /// </summary>
        public const int FS_64BTotal = 29;
        public const int FS_64BUsed = 30;
        public const int FS_64BFree = 31;

        //Enclosures
        public const string ENC_TABLE = ".1.3.6.1.4.1.789.1.21.1.2";

        //ENcosure Table
        public const int ENC_SHELF = 3;

        public const int ENC_ERR_PSU = 15;
        public const int ENC_ERR_FAN = 18;
        public const int ENC_TEMP_KRIT = 21;
        public const int ENC_TEMP_WARN = 22;
        public const int ENC_ERR_ELEMENTS = 33;

        private StringBuilder oldMessage = null;

        /// <summary>
        /// Logs under the agent class's logger name, so messages from these helpers appear under
        /// the same logger as the agent's own.
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(NetAppHardwareHealthAgent));

        /// <summary>
        /// One filesystem row with its name and three size figures, filled only by
        /// getFileSystemInformations.
        /// </summary>
        private class FileSystemInfo
        {
            private string name = null;
            private long usedBytes = 0;
            private long freeBytes = 0;
            private long totalBytes = 0;

            public string Name { get => name; set => name = value; }
            public long UsedBytes { get => usedBytes; set => usedBytes = value; }
            public long FreeBytes { get => freeBytes; set => freeBytes = value; }
            public long TotalBytes { get => totalBytes; set => totalBytes = value; }
        }

        /// <summary>
        /// With the given IP Adress all available information about this server are queryied
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="community"></param>
        /// <returns></returns>
        public Result getNetAppInformation(string ip, string community, int minPercent, int minFreeVol, Result result)
        {
            // Delegates to the full overload, passing empty strings in the positions where the
            // agent passes its ignored volumes, ports and raids.
            return getNetAppInformation(ip, community, minPercent, "", minFreeVol, "", "", result);
        }

        /// <summary>
        /// Walks the filesystem table and returns one entry per row whose name cell is set. Any
        /// exception from the walk is swallowed and an empty or partial list is returned, so a
        /// failed query looks the same as a device with no filesystems.
        /// </summary>
        private List<FileSystemInfo> getFileSystemInformations(IPAddress ipAddress, string community, SNMP snmp)
        {
            List<FileSystemInfo> infos = new List<FileSystemInfo>();

            try
            {
                Lextm.SharpSnmpLib.Variable[,] walkTable = snmp.getSnmpTableViaWalk(ipAddress, FS_TABLE, community, 1, 43);
                int size_walkTable = walkTable.GetLength(0);


                List<ResultValue> temp_list_rv = new List<ResultValue>();
                for (int fs = 0; fs < size_walkTable; fs++)
                {
                    // Rows without a value in the name cell are skipped entirely.
                    if (walkTable[fs, 1] != null)
                    {
                        long usedKB = long.Parse(walkTable[fs, 2].Data.ToString());

                        FileSystemInfo fi = new FileSystemInfo();

                        string name = walkTable[fs, 1].Data.ToString();
                        long totalKB = long.Parse(walkTable[fs, FS_TOTAL].Data.ToString());
                        long freeKB = long.Parse(walkTable[fs, FS_USED].Data.ToString());

                        // A negative value in any of the three 32-bit cells makes the row re-read
                        // from the 64-bit columns. Signed 32-bit counters stop at 2,147,483,647,
                        // so a size such as 3,000,000,000 KB cannot be held in them.
                        if (totalKB < 0 || freeKB < 0 || usedKB < 0)
                        {
                            // wert in der 64bit oid schreiben
                            try
                            {
                                usedKB = long.Parse(walkTable[fs, 28].Data.ToString());
                                totalKB = long.Parse(walkTable[fs, FS_64BTotal].Data.ToString());
                                freeKB = long.Parse(walkTable[fs, FS_64BUsed].Data.ToString());
                            }
                            catch (Exception ex)
                            {
                                // If the 64-bit cells are missing or cannot be parsed, the row is
                                // dropped rather than stored with negative sizes.
                                log4.Debug(ex);
                                continue;
                            }
                        }

                        fi.Name = name;
                        fi.TotalBytes = usedKB;
                        fi.UsedBytes = totalKB;
                        fi.FreeBytes = freeKB;
                        infos.Add(fi);
                    }
                }
            }
            catch (Exception)
            {
            }

            return infos;
        }

        /// <summary>
        /// Walks the port table and maps each port name to the name of its PortStatus value; for
        /// example, a raw 2 becomes "up", and a number outside the enum comes back as its digits.
        /// Rows that fail to parse, or that repeat a name already added, are skipped by the inner
        /// catch, so the first occurrence wins. A failed walk is logged and rethrown.
        /// </summary>
        public Dictionary<string, string> getPortStates(string ip, string community)
        {
            Dictionary<string, string> resultDic = new Dictionary<string, string>();
            SNMP snmp = new SNMP(2);

            // 161 is the standard SNMP agent port.
            snmp.Port = 161;
            snmp.Timeout = 25000;

            IPAddress ipAddress = null;

            ipAddress = SNMP.getIPFromHostName(ip);

            try
            {
                Lextm.SharpSnmpLib.Variable[,] walkTable = snmp.getSnmpTableViaWalk(ipAddress, PORT_TABLE, community, 16, 32);
                int size_walkTable = walkTable.GetLength(0);

                for (int vol = 0; vol < size_walkTable; vol++)
                {
                    if (walkTable[vol, 1] != null)
                    {
                        try
                        {
                            string name = walkTable[vol, 1].Data.ToString();
                            PortStatus stat = (PortStatus)(int.Parse(walkTable[vol, 3].Data.ToString()));

                            resultDic.Add(name, stat.ToString());
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception er)
            {
                log4.Error("Exception ocurred ", er);
                throw;
            }
            return resultDic;
        }

        /// <summary>
        /// Maps each volume name to its two state cells joined as "state|status". Nothing is caught
        /// here, so errors from the walk or from reading cells reach the caller.
        /// </summary>
        public Dictionary<string, string> getVolumeNames(string ip, string community)
        {
            Dictionary<string, string> resultDic = new Dictionary<string, string>();
            SNMP snmp = new SNMP(2);

            snmp.Port = 161;
            snmp.Timeout = 25000;

            IPAddress ipAddress = null;

            ipAddress = SNMP.getIPFromHostName(ip);

            Lextm.SharpSnmpLib.Variable[,] walkTable = snmp.getSnmpTableViaWalk(ipAddress, VOL_TABLE, community, 1, 13);
            int size_walkTable = walkTable.GetLength(0);

            for (int vol = 0; vol < size_walkTable; vol++)
            {
                if (walkTable[vol, 1] != null)
                {
                    string oistate = walkTable[vol, 4].Data.ToString();
                    string ostate = walkTable[vol, 5].Data.ToString();

                    // Wert aus erstem Schlüssel, liste ist gefüllt => anzeigebezeichnung|errorschlüssel
                    string name_oo = walkTable[vol, 1].Data.ToString();

                    // Duplicate names get the row index appended; for example, a second "vol0"
                    // found at row 3 is stored as "vol0|3", so both rows are kept.
                    if (!resultDic.ContainsKey(name_oo))
                    {
                        resultDic.Add(name_oo, oistate + "|" + ostate);
                    }
                    else
                    {
                        resultDic.Add(name_oo + "|" + vol, oistate + "|" + ostate);
                    }
                }
            }

            return resultDic;
        }

        /// <summary>
        /// Checks the Raid States of the given netapp
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="community"></param>
        /// <returns></returns>
        internal Dictionary<string, string> getRaidStates(string ip, string community)
        {
            // Lists RAID entries for a selection list, starting with a fixed "ignore all" entry,
            // so the result is never empty once the walk succeeds. The walk runs outside the try,
            // so its errors reach the caller. An error while reading rows, including a repeated
            // key, stops the loop and returns the entries added so far.
            SNMP snmp = new SNMP(2);

            snmp.Timeout = 25000;

            IPAddress ipAddress = null;

            ipAddress = SNMP.getIPFromHostName(ip);

            Lextm.SharpSnmpLib.Variable[,] walkTable = snmp.getSnmpTableViaWalk(ipAddress, RAIDP_TABLE, community, 4, 24);
            int size_walkTable = walkTable.GetLength(0);

            Dictionary<string, string> toReturn = new Dictionary<string, string>();
            try
            {
                toReturn.Add("ignore all", "ignore all");

                for (int i = 0; i < size_walkTable; i++)
                {
                    if (walkTable[i, 9] != null)
                    {
                        string raidName = walkTable[i, 9].Data.ToString();

                        // The key joins the two cells with a space; for example, cell 8 "plex0"
                        // and cell 9 "rg0" give "plex0 rg0". The same text serves as both key and
                        // value.
                        string diskName = walkTable[i, 8].Data.ToString() + " " + raidName;

                        log4.Debug("raidname added: " + diskName);
                        toReturn.Add(diskName, diskName);
                    }
                }
            }
            catch (Exception) { }

            return toReturn;
        }
    }
}
