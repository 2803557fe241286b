using QuaneVex.Agent.Common.SnmpWrapper;
using QuaneVex.Agents.Helpers.OCC;
using QuaneVex.DataTypes.Agents;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Lextm.SharpSnmpLib;

namespace QuaneVex.Agents.NetAppHardwareHealthAgent
{
    public partial class NetAppHardwareFuncs
    {
        /// <summary>
        /// Reads system, ports, plexes, RAID groups, volumes, file systems and shelves of the NetApp over SNMP
        /// and rates them: minPercent is the least free space of a RAID group, minFreeVol that of a volume's
        /// file system (both in percent). The ignore lists hold the names the remote data offers
        /// (getVolumeNames, getPortStates, getRaidStates, "ignore all" for every RAID group), joined by "|,|".
        /// </summary>
        public Result getNetAppInformation(string ip, string community, int minPercent, string ignoredVols, int minFreeVol, string ignoredPorts, string ignoredRaids, Result result)
        {
            oldMessage = new StringBuilder();
            oldMessage.AppendLine("NetApp Hardware Overview");
            oldMessage.AppendLine("------------------------------------");
            List<string> ignoredVolList = OCCRemoteListParser.parseRemoteList(ignoredVols);
            List<string> ignoredPortList = OCCRemoteListParser.parseRemoteList(ignoredPorts);
            List<string> ignoredRaidList = OCCRemoteListParser.parseRemoteList(ignoredRaids);

            SNMP snmp = new SNMP(2);
            snmp.Port = 161;
            snmp.Timeout = 25000;
            IPAddress ipAddress = SNMP.getIPFromHostName(ip);

            // System information doubles as the reachability test.
            try
            {
                ResultValue sysInfo = new ResultValue(ResultState.Info);
                sysInfo.addValue("name", snmp.getSNMPValue(ipAddress, SYSNAME, community));
                sysInfo.addValue("firmware", snmp.getSNMPValue(ipAddress, FIRMWARE, community));
                sysInfo.addValue("version", snmp.getSNMPValue(ipAddress, VERSION, community));
                result.addValue("sysInfo", sysInfo);
                oldMessage.AppendLine("Name: " + sysInfo.Values["name"] + ", version: " + sysInfo.Values["version"]);
            }
            catch (Exception e)
            {
                log4.Error("NetApp system information", e);
                oldMessage.AppendLine("--Error: The device could not be reached over SNMP!");
                result.State = ResultState.Critical;
                result.addValue("snmpFail", new ResultValue(ResultState.Critical));
                result.Message = oldMessage.ToString();
                return result;
            }

            // Ports: a disconnected port is an error, a switched-off one only information.
            oldMessage.AppendLine().AppendLine("Ports");
            foreach (KeyValuePair<string, string> port in getPortStates(ip, community))
            {
                if (ignoredPortList.Contains(port.Key)) continue;
                ResultState state = port.Value == PortStatus.down.ToString() ? ResultState.Error
                    : port.Value == PortStatus.up.ToString() ? ResultState.OK : ResultState.Info;
                addRow(result, "ports", state, port.Key, port.Value);
            }

            // Plexes: only online is healthy, resyncing is a warning.
            oldMessage.AppendLine().AppendLine("Plexes");
            Variable[,] plexTable = snmp.getSnmpTableViaWalk(ipAddress, PLEX_TABLE, community, 1, PLEX_STATUS);
            for (int i = 0; i < plexTable.GetLength(0); i++)
            {
                if (plexTable[i, PLEX_NAME - 1] == null || plexTable[i, PLEX_STATUS - 1] == null) continue;
                PlexStatus status = (PlexStatus)int.Parse(plexTable[i, PLEX_STATUS - 1].Data.ToString());
                ResultState state = status == PlexStatus.online ? ResultState.OK : status == PlexStatus.resyncing ? ResultState.Warning : ResultState.Error;
                addRow(result, "plexes", state, plexTable[i, PLEX_NAME - 1].Data + " (" + plexTable[i, PLEX_VOLNAME - 1]?.Data + ")", status.ToString());
            }

            // RAID groups: 7-Mode devices fill the RAID-P table, clustered ones only the RAID-V table.
            if (!ignoredRaidList.Contains("ignore all"))
            {
                oldMessage.AppendLine().AppendLine("RAID groups");
                foreach (Raid raid in getRaids(snmp, ipAddress, community))
                {
                    if (ignoredRaidList.Contains(raid.DiskName)) continue;
                    ResultState state;
                    switch ((RaidState)raid.Status)
                    {
                        case RaidState.active:
                        case RaidState.parityVerificationInProgress:
                        case RaidState.scrubbingInProgress:
                            state = raid.PercentFree < minPercent ? ResultState.Warning : ResultState.OK;
                            break;
                        case RaidState.reconstructionInProgress:
                            state = ResultState.Warning;
                            break;
                        default:
                            state = ResultState.Error;
                            break;
                    }
                    ResultValue row = addRow(result, "raids", state, raid.DiskName, ((RaidState)raid.Status) + ", " + Math.Round(raid.PercentFree, 1) + "% free");
                    row.addValue("totalGB", Math.Round(raid.TotalGB, 2));
                    row.addValue("freeGB", Math.Round(raid.FreeSpaceGB, 2));
                    row.addValue("percentFree", Math.Round(raid.PercentFree, 1));
                }
            }

            // Volumes: every volume that is not online is an error.
            oldMessage.AppendLine().AppendLine("Volumes");
            foreach (KeyValuePair<string, string> vol in getVolumeNames(ip, community))
            {
                if (ignoredVolList.Contains(vol.Key)) continue;
                string[] stateStatus = vol.Value.Split('|');
                addRow(result, "volumes", stateStatus[0] == "online" ? ResultState.OK : ResultState.Error, vol.Key, vol.Value.Replace("|", ", "));
            }

            // File systems ("/vol/<name>/"): less than minFreeVol percent free is an error. Snapshot
            // reserves are left out, as they run full by design.
            oldMessage.AppendLine().AppendLine("File systems");
            foreach (FileSystemInfo fs in getFileSystemInformations(ipAddress, community, snmp))
            {
                string volName = fs.Name.Replace("/vol/", "").Trim('/');
                if (fs.Name.EndsWith(".snapshot") || fs.TotalBytes <= 0 || ignoredVolList.Contains(fs.Name) || ignoredVolList.Contains(volName)) continue;
                double percentFree = fs.FreeBytes * 100.0 / fs.TotalBytes;
                ResultValue row = addRow(result, "fileSystems", percentFree < minFreeVol ? ResultState.Error : ResultState.OK, fs.Name, Math.Round(percentFree, 1) + "% free");
                row.addValue("totalGB", Math.Round(fs.TotalBytes / 1048576.0, 2));
                row.addValue("usedGB", Math.Round(fs.UsedBytes / 1048576.0, 2));
                row.addValue("freeGB", Math.Round(fs.FreeBytes / 1048576.0, 2));
            }

            // Shelves: failed power supplies, fans or elements and over-temperature are errors, a
            // temperature warning is a warning. The device reports them as text, empty when none.
            oldMessage.AppendLine().AppendLine("Shelves");
            Variable[,] encTable = snmp.getSnmpTableViaWalk(ipAddress, ENC_TABLE, community, 1, ENC_ERR_ELEMENTS);
            for (int i = 0; i < encTable.GetLength(0); i++)
            {
                if (encTable[i, ENC_SHELF - 1] == null) continue;
                EnclosureInfo enc = new EnclosureInfo();
                enc.ErrShelf = encTable[i, ENC_SHELF - 1].Data.ToString();
                enc.ErrPSU = encTable[i, ENC_ERR_PSU - 1]?.Data.ToString().Trim() ?? string.Empty;
                enc.ErrFan = encTable[i, ENC_ERR_FAN - 1]?.Data.ToString().Trim() ?? string.Empty;
                enc.TempErr = encTable[i, ENC_TEMP_KRIT - 1]?.Data.ToString().Trim() ?? string.Empty;
                enc.TempWarn = encTable[i, ENC_TEMP_WARN - 1]?.Data.ToString().Trim() ?? string.Empty;
                enc.ErrElements = encTable[i, ENC_ERR_ELEMENTS - 1]?.Data.ToString().Trim() ?? string.Empty;

                ResultState state = enc.ErrPSU != "" || enc.ErrFan != "" || enc.TempErr != "" || enc.ErrElements != "" ? ResultState.Error
                    : enc.TempWarn != "" ? ResultState.Warning : ResultState.OK;
                ResultValue row = addRow(result, "shelves", state, "Shelf " + enc.ErrShelf,
                    state == ResultState.OK ? "OK" : "PSU: " + enc.ErrPSU + ", fans: " + enc.ErrFan + ", temperature: " + enc.TempErr + enc.TempWarn + ", elements: " + enc.ErrElements);
                row.addValue("psu", enc.ErrPSU);
                row.addValue("fan", enc.ErrFan);
                row.addValue("tempCrit", enc.TempErr);
                row.addValue("tempWarn", enc.TempWarn);
                row.addValue("elements", enc.ErrElements);
            }

            result.Message = oldMessage.ToString();
            return result;
        }

        /// <summary>
        /// Adds one detail row with its name and status text, notes it in the message and raises the
        /// main state to the row's when that is worse.
        /// </summary>
        private ResultValue addRow(Result result, string key, ResultState state, string name, string status)
        {
            ResultValue row = new ResultValue(state);
            row.addValue("name", name);
            row.addValue("status", status);
            result.addValue(key, row);
            oldMessage.AppendLine("--" + (state == ResultState.OK || state == ResultState.Info ? "OK" : state.ToString()) + ": " + name + " " + status);
            if (state == ResultState.Error && result.State != ResultState.Critical || state == ResultState.Warning && result.State == ResultState.OK)
            {
                result.State = state;
            }
            return row;
        }

        /// <summary>
        /// RAID groups with sizes; named "disk raid" as getRaidStates offers them.
        /// </summary>
        private List<Raid> getRaids(SNMP snmp, IPAddress ipAddress, string community)
        {
            List<Raid> raids = new List<Raid>();
            Variable[,] table = snmp.getSnmpTableViaWalk(ipAddress, RAIDP_TABLE, community, 4, 24);
            bool sevenMode = table.GetLength(0) > 0;
            if (!sevenMode)
            {
                table = snmp.getSnmpTableViaWalk(ipAddress, RAIDV_TABLE, community, 1, RAIDV_TOTALMB);
            }
            int nameCol = sevenMode ? RAIDP_DISKNAME : RAIDV_DISKNAME, statusCol = sevenMode ? RAIDP_STATUS : RAIDV_STATUS;
            int usedCol = sevenMode ? RAIDP_USEDMB : RAIDV_USEDMB, totalCol = sevenMode ? RAIDP_TOTALMB : RAIDV_TOTALMB;
            for (int i = 0; i < table.GetLength(0); i++)
            {
                if (table[i, nameCol - 1] == null || table[i, statusCol - 1] == null) continue;
                Raid raid = new Raid();
                raid.DiskName = sevenMode ? table[i, RAIDP_NAME - 1]?.Data + " " + table[i, RAIDP_DISKNAME - 1].Data : table[i, RAIDV_DISKNAME - 1].Data.ToString();
                raid.Status = int.Parse(table[i, statusCol - 1].Data.ToString());
                long usedMB, totalMB;
                if (table[i, usedCol - 1] != null && table[i, totalCol - 1] != null
                    && long.TryParse(table[i, usedCol - 1].Data.ToString(), out usedMB) && long.TryParse(table[i, totalCol - 1].Data.ToString(), out totalMB) && totalMB > 0)
                {
                    raid.UsedMB = (int)Math.Min(usedMB, int.MaxValue);
                    raid.TotalGB = totalMB / 1024.0;
                    raid.FreeSpaceGB = (totalMB - usedMB) / 1024.0;
                    raid.PercentFree = (totalMB - usedMB) * 100.0 / totalMB;
                }
                raids.Add(raid);
            }
            return raids;
        }
    }
}
