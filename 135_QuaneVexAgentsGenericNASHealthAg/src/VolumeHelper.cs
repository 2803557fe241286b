/*
 * Reads volume information from a NAS over SNMP and turns it into lists of VolumeObject or a map
 * from volume name to state. The three status methods each cover one table layout: a legacy volume
 * table, an extended table that needs one extra lookup per volume id, and a QTS table that holds
 * every column in one walk. Each of them walks its table, waits 25 seconds and walks again if no
 * rows came back, then builds one VolumeObject per row with a fallback name, the state text, a
 * free-space percent and an ok flag. getVolumesFromSNMP reads a firmware string first and lets
 * QNAPTools.isSpecialMIB choose between the extended and legacy tables.
 */
using Lextm.SharpSnmpLib;
using log4net;
using QuaneVex.Agents.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace QuaneVex.Agents.GenericNASHealthAgent
{
    /// <summary>
    /// Holds no instance state, only OID constants and a static logger, so one instance can serve
    /// any number of devices.
    /// </summary>
    public class VolumeHelper
    {
        /// <summary>
        /// Scalar OID whose trimmed text is handed to QNAPTools.isSpecialMIB to choose the table
        /// layout in getVolumesFromSNMP.
        /// </summary>
        private const string QNAP_FIRMWARE = ".1.3.6.1.2.1.47.1.1.1.1.9.1";

        /// <summary>
        /// Walked from column 1 through VOL_STATUS; row arrays are then indexed by column number
        /// minus one, so column 2 is read at index 1.
        /// </summary>
        private const string VOL_TABLE = ".1.3.6.1.4.1.24681.1.2.17"; //Volume Info
        private const int VOL_STATUS = 6; //Volume Status
        private const int VOL_FREE = 5; //Unused Volume Space
        private const int VOL_DESC = 2; //Volume Alias

        /// <summary>
        /// Read at index 3 of each legacy row.
        /// </summary>
        private const int VOL_TOTAL = 4; //Total volume space

        //New for NAS 4.1 and newer
        private const string VOL_TABLE_EX = ".1.3.6.1.4.1.24681.1.4.1.1.1.2.3.2";
        /// <summary>
        /// Column numbers of VOL_TABLE_EX; the walks pass the literal 8, which matches
        /// VOL_TABLE_EX_NAME as the last column, and the id (column 1) is read at index 0.
        /// </summary>
        private const int VOL_TABLE_EX_INDEX = 1;
        private const int VOL_TABLE_EX_ID = 2;
        private const int VOL_TABLE_EX_TOTAL = 3;
        private const int VOL_TABLE_EX_FREE = 4;
        private const int VOL_TABLE_EX_STATUS = 5;
        private const int VOL_TABLE_EX_NAME = 8;

        /// <summary>
        /// These prefixes end in a dot so that appending a volume id from the extended table forms
        /// the full scalar OID.
        /// </summary>
        private const string VOL_EX_DESC = ".1.3.6.1.4.1.24681.1.3.17.1.2."; //Volume Alias ${ID}
        private const string VOL_EX_TOTAL = ".1.3.6.1.4.1.24681.1.2.17.1.4."; //Total volume space of ${ID}
        private const string VOL_EX_FREE = ".1.3.6.1.4.1.24681.1.2.17.1.5."; //Unused Volume Space of ${ID}

        private const string RAID_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.5";

        //newer firmware: added in 5.0.0
        private const string VOLUME_TABLE_QTS = ".1.3.6.1.4.1.55062.1.10.9";
        /// <summary>
        /// Columns of VOLUME_TABLE_QTS; the QTS method indexes rows by these constants minus one,
        /// so the name in column 8 sits at index 7.
        /// </summary>
        private const int VOL_TABLE_ID_QTS = 2;
        private const int VOL_TABLE_CAP_QTS = 3;
        private const int VOL_TABLE_FREE_QTS = 4;
        private const int VOL_TABLE_STATUS_QTS = 5;
        private const int VOL_TABLE_SSDCACHE_QTS = 6;
        private const int VOL_TABLE_THIN_QTS = 7;
        private const int VOL_TABLE_NAME_QTS = 8;

        /// <summary>
        /// The logger is keyed to GenericNASHealthAgent, so this class's messages come out under
        /// that agent's logger name.
        /// </summary>
        private static readonly ILog log4 =
LogManager.GetLogger(typeof(GenericNASHealthAgent));

        //Method for older FW than 4.1!
        public List<VolumeObject> getVolumeStatusLegacy(QnapSNMP qnapSNMP)
        {
            // No try block wraps this method, so an SNMP or conversion failure reaches the caller
            // instead of producing a partial list.
            Variable[,] result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE, qnapSNMP.Community, 1, VOL_STATUS);

            // GetLength(0) is the number of rows, that is, one per volume.
            int volCount = result.GetLength(0);

            if (volCount == 0)
            {
                // An empty first walk gets one retry after a 25 second block of the calling
                // thread; if the second walk is empty too, an empty list is returned.
                Thread.Sleep(25000);

                result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE, qnapSNMP.Community, 1, VOL_STATUS);
                volCount = result.GetLength(0);
            }

            List<VolumeObject> volumes = new List<VolumeObject>();

            for (int i = 0; i < volCount; i++)
            {
                //volume - description - state
                VolumeObject volumeObject = new VolumeObject(false,true);

                // Index 1 is column VOL_DESC and index 5 is column VOL_STATUS, each one less than
                // its constant.
                volumeObject.Description = result[i, 1].Data.ToString();
                volumeObject.State = result[i, 5].Data.ToString();



                volumeObject.CapacityRaw = result[i, 3].Data.ToString();
                volumeObject.FreeSpaceRaw = result[i, 4].Data.ToString();

                // In the legacy layout Capacity and FreeSpace carry the raw SNMP text, unlike the
                // other methods, which store a percent in FreeSpace.
                volumeObject.Capacity = volumeObject.CapacityRaw;
                volumeObject.FreeSpace = volumeObject.FreeSpaceRaw;

                double temp = QNAPTools.convertSNMPSpaceValToDouble(volumeObject.FreeSpaceRaw, false);
                double temp2 =  QNAPTools.convertSNMPSpaceValToDouble(volumeObject.CapacityRaw, false);

                // If the converter gives 250 free and 1000 total, the percent is 25 and is rounded
                // to three places; a total of zero gives infinity or NaN, since this is double
                // division.
                double percent = (temp / temp2) * 100;
                volumeObject.FreeSpacePerc = Math.Round(percent, 3);

                if (string.IsNullOrEmpty(volumeObject.Description))
                {
                    // The row position makes fallback names distinct, for example NoNameVolume0
                    // and NoNameVolume1.
                    volumeObject.Description = "NoNameVolume" + i;
                }

                if (string.IsNullOrEmpty(volumeObject.State))
                {
                    volumeObject.State = "-SE- not available";
                    // StateStr set here is overwritten below with State, which holds the same text
                    // by then.
                    volumeObject.StateStr = "-SE- not available";
                }

                // The match ignores case, so "RAID 5 Disk Volume" and "raid1" both count as RAID.
                if (volumeObject.Description.ToLower().Contains("raid"))
                {
                    volumeObject.IsRaid = true;
                }
                else
                {
                    volumeObject.IsRaid = false;
                }

                volumeObject.StateStr = volumeObject.State;

                log4.Debug("Checking volume state and handling: " + volumeObject.StateStr);
                // The comparison is exact and case-sensitive: only "Ready" and "Synchronizing"
                // count as ok, so the fallback state and any other text mark the volume not ok.
                if (!volumeObject.State.Equals("Ready") && !volumeObject.State.Equals("Synchronizing"))
                {
                    log4.Debug("Volume not okay ");
                    volumeObject.IsOk = false;
                }
                else
                {
                    log4.Debug("Voluime okay");
                    volumeObject.IsOk = true;
                }


                volumes.Add(volumeObject);
            }

            return volumes;
        }

        //Method for FW ver. 4.1 and newer!
        public List<VolumeObject> getVolumeStatusNew(QnapSNMP qnapSNMP)
        {
            //id, description, state, totalspace, ufreespace
            List<VolumeObject> volumes = new List<VolumeObject>();

            // Any exception in the walk or in a row ends the loop; the handler logs it and the
            // volumes built so far are still returned.
            try
            {

                Variable[,] result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE_EX, qnapSNMP.Community, 1, 8);

                int volCount = result.GetLength(0);

                if (volCount == 0)
                {
                    Thread.Sleep(25000);

                    result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE_EX, qnapSNMP.Community, 1, 8);
                    volCount = result.GetLength(0);
                }

                for (int i = 0; i < volCount; i++)
                {
                    //volume - description - state
                    VolumeObject volumeObject = new VolumeObject(false,true);

                    // Index 0 is the id column, whose value is appended to the VOL_EX_ prefixes
                    // for the per-volume lookups below.
                    volumeObject.Id = result[i, 0].Data.ToString();
                    volumeObject.State = result[i, 4].Data.ToString();
                    // Each row costs one more SNMP request for its alias and up to two for space.
                    volumeObject.Description = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, VOL_EX_DESC + volumeObject.Id, qnapSNMP.Community);

                    if (string.IsNullOrEmpty(volumeObject.Description))
                    {
                        volumeObject.Description = "NoNameVolume" + i;
                    }

                    if (string.IsNullOrEmpty(volumeObject.State))
                    {
                        volumeObject.State = "-SE- not available";
                    }
                    string free = string.Empty;

                    // Only the free-space request is guarded; when it fails or returns empty, the
                    // space fields keep the values the constructor gave them.
                    try
                    {
                        free = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, VOL_EX_FREE + volumeObject.Id, qnapSNMP.Community);
                    }
                    catch (Exception)
                    {
                        log4.Debug("No volume free/total data available");
                    }
                    if (!string.IsNullOrEmpty(free))
                    {

                        double freeSpace = QNAPTools.convertSNMPSpaceValToDouble(free, false);

                        // This request is not guarded, so a failure here goes to the outer handler
                        // and ends the whole loop.
                        string totalStr = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, VOL_EX_TOTAL + volumeObject.Id, qnapSNMP.Community);
                        string freeStr = free;

                        log4.Debug("Space: " + freeStr + " of " + totalStr);

                        double totalSpace = QNAPTools.convertSNMPSpaceValToDouble(totalStr, false);

                       
                        double percent = (freeSpace / totalSpace) * 100;
                        percent = Math.Round(percent, 3);
                        //Round to 3 decimal places

                        volumeObject.FreeSpaceRaw = freeStr;
                        // Here FreeSpace holds the percent as text, for example 12.3456 becomes
                        // "12.346", while FreeSpaceRaw keeps the SNMP value.
                        volumeObject.FreeSpace = percent.ToString();
                        volumeObject.FreeSpacePerc = percent;
                        volumeObject.CapacityRaw = totalStr;
                    }


                    volumeObject.StateStr = volumeObject.State;

                    // IsRaid is never assigned in this method, so a state other than the two ok
                    // values marks the volume not ok only if the constructor set IsRaid.
                    if (!volumeObject.State.Equals("Ready") && !volumeObject.State.Equals("Synchronizing"))
                    {
                        //Only display alert if its a raid. A disk that's not formatted is not unready.
                        if (volumeObject.IsRaid)
                        {
                            volumeObject.IsOk = false;
                        }
                        else
                        {
                            volumeObject.IsOk = true;
                        }
                    }
                    else
                    {
                        volumeObject.IsOk = true;
                    }

                    volumes.Add(volumeObject);
                }
            }
            catch (Exception ex)
            {
                // The same message is logged for every failure, with the exception attached.
                log4.Error("GenericNAS Volume Number", ex);
            }

            return volumes;
        }

        //Method for QTS FW 5.0.0 and newer
        //Addition of thin provisioning and SSD Cache. They have not been used in monitoring
        public List<VolumeObject> getVolumeStatusQTS(QnapSNMP qnapSNMP)
        {
            //id, description, state, totalspace, ufreespace
            List<VolumeObject> volumes = new List<VolumeObject>();

            try
            {

                // One walk returns every column up to the name, so no per-volume requests are
                // needed, unlike the extended method.
                Variable[,] result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOLUME_TABLE_QTS, qnapSNMP.Community, 1, VOL_TABLE_NAME_QTS);

                int volCount = result.GetLength(0);

                if (volCount == 0)
                {
                    Thread.Sleep(25000);

                    result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOLUME_TABLE_QTS, qnapSNMP.Community, 1, VOL_TABLE_NAME_QTS);
                    volCount = result.GetLength(0);
                }

                for (int i = 0; i < volCount; i++)
                {
                    //volume - description - state
                    VolumeObject volumeObject = new VolumeObject(false,true);

                    // The id is taken from column VOL_TABLE_ID_QTS at index 1, and the state from
                    // column 5 at index 4.
                    volumeObject.Id = result[i, 1].Data.ToString();
                    volumeObject.State = result[i, 4].Data.ToString();
                    volumeObject.Description = (result[i, VOL_TABLE_NAME_QTS-1].Data.ToString());

                    if (string.IsNullOrEmpty(volumeObject.Description))
                    {
                        volumeObject.Description = "NoNameVolume" + i;
                    }

                    if (string.IsNullOrEmpty(volumeObject.State))
                    {
                        volumeObject.State = "-SE- not available";
                    }
                    string free = string.Empty;

                    try
                    {
                        // The guard catches a failed read of this cell; empty or failed free data
                        // leaves the space fields at their constructor values.
                        free = result[i, VOL_TABLE_FREE_QTS - 1].Data.ToString();
                    }
                    catch (Exception)
                    {
                        log4.Debug("No volume free/total data available");
                    }
                    if (!string.IsNullOrEmpty(free))
                    {

                        double freeSpace = QNAPTools.convertSNMPSpaceValToDouble(free, false);

                        // Capacity comes from the same row at index 2, so both numbers describe
                        // the same volume.
                        string totalStr = result[i, VOL_TABLE_CAP_QTS - 1].Data.ToString();
                        string freeStr = free;

                        log4.Debug("Space: " + freeStr + " of " + totalStr);

                        double totalSpace = QNAPTools.convertSNMPSpaceValToDouble(totalStr, false);


                        double percent = (freeSpace / totalSpace) * 100;
                        percent = Math.Round(percent, 3);
                        //Round to 3 decimal places

                        volumeObject.FreeSpaceRaw = freeStr;
                        volumeObject.FreeSpace = percent.ToString();
                        volumeObject.FreeSpacePerc = percent;
                        volumeObject.CapacityRaw = totalStr;
                    }

                    // As in the extended method, IsRaid is not set here, so a non-ok state only
                    // clears IsOk when the constructor set IsRaid.
                    if (!volumeObject.State.Equals("Ready") && !volumeObject.State.Equals("Synchronizing"))
                    {
                        //Only display alert if its a raid. A disk that's not formatted is not unready.
                        if (volumeObject.IsRaid)
                        {
                            volumeObject.IsOk = false;
                        }
                        else
                        {
                            volumeObject.IsOk = true;
                        }
                    }
                    else
                    {
                        volumeObject.IsOk = true;
                    }
                    // StateStr is copied after the ok check and gets the fallback text when the
                    // state was empty.
                    volumeObject.StateStr = volumeObject.State;

                    volumes.Add(volumeObject);
                }
            }
            catch (Exception ex)
            {
                log4.Error("GenericNAS Volume Number", ex);
            }

            return volumes;
        }

        /// <summary>
        /// Returns a map keyed by volume description with the state text as value; unlike the
        /// status methods, an empty walk gets no retry.
        /// </summary>
        public Dictionary<string, string> getVolumesFromSNMP(QnapSNMP qnapSNMP)
        {
            Dictionary<string, string> volumes = new Dictionary<string, string>();
            try
            {
                /*
                 * Since there are no diffs between QTS Versions, we are sticking with the SNMP Device Type.
                 * Only older FW has no info about the volume type
                 */

                string temp = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, QNAP_FIRMWARE, qnapSNMP.Community).Trim();

                // A true result selects the extended table with per-id alias lookups; false
                // selects the legacy table.
                bool specialMIB = QNAPTools.isSpecialMIB(temp);

                Variable[,] result = null;

                if (specialMIB)
                {
                    //Newer Firmware version
                    result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE_EX, qnapSNMP.Community,1,8);

                    int volCount = result.GetLength(0);

                    for (int i = 0; i < volCount; i++)
                    {
                        string id = result[i, 0].Data.ToString();
                        
                        string state = result[i, 4].Data.ToString();
                        string desc = qnapSNMP.snmp.getSNMPValue(qnapSNMP.Ip, VOL_EX_DESC + id, qnapSNMP.Community);
                        // Dictionary.Add throws on a duplicate or null key; the outer handler then
                        // returns the entries added so far, so two volumes with the same alias cut
                        // the map short.
                        volumes.Add(desc, state);
                    }
                }
                else
                {
                    //Legacy Firmware version
                    result = qnapSNMP.snmp.getSnmpTableViaWalk(qnapSNMP.Ip, VOL_TABLE, qnapSNMP.Community, 1, VOL_STATUS);

                    int volCount = result.GetLength(0);

                    for (int i = 0; i < volCount; i++)
                    {
                        string desc = result[i, 1].Data.ToString();
                        string state = result[i, 5].Data.ToString();
                        // Legacy rows supply alias and state from indexes 1 and 5 directly, with
                        // no extra requests and no fallback name for an empty alias.
                        volumes.Add(desc, state);
                    }

                }

            }
            catch (Exception ex)
            {
                // Every failure, including the firmware read, is logged and turned into an empty
                // or partial map instead of an exception.
                log4.Error("QNAP getVolumes ", ex);
            }
            return volumes;

        }
    }
}
