/*
 * Finds removable and USB storage volumes through WMI and checks one of them against a free-space
 * threshold. GetAllDiskWithWMI is the only source of drive data. getUSBDrives turns its list into
 * a map from drive name to volume label, and getUSBInformation searches the list for the requested
 * drive letter. getUSBInformation then fills the Result passed in with states, values and a
 * multi-line message. A threshold string containing "%" gives a whole percent before its "|"; any
 * other string is read by GenericUnit as an absolute size. Each call queries WMI afresh, and
 * nothing is kept between calls except the logger and the constants.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text;
using QuaneVex.DataTypes;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using USBCheckAgent;

namespace USBCheckAgent
    {
    /// <summary>
    /// The Information from USB-device
    /// </summary>
    public class USBDiskDrive
        {
        /// <summary>
        /// MediaType and InterfaceType are copied from the Win32_DiskDrive entry, while Name and
        /// VolumeLabel come from the Win32_LogicalDisk entry, so Name is a drive letter such as
        /// "E:".
        /// </summary>
        public string MediaType;
        public string Name;
        public string InterfaceType;
        public string VolumeLabel;
        /// <summary>
        /// Both sizes are in bytes, cast from the UInt64 values that WMI returns.
        /// </summary>
        public long TotalSize;
        public long TotalFreeSpace;
        }
    }

namespace Agents.USBCheckAgent
    {
    /// <summary>
    /// Functions for reading the usb devices
    /// </summary>
    public class USBDeviceFuncs
        {
        /// <summary>
        /// Instance of logger
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(USBCheckAgent));

        private const string USB_HEADLINE = "USB Device Overview";
        private const string SEPERATOR = "-----------------------------------";
        private const string MOUNTED = "Device {0} is mounted.";
        /// <summary>
        /// The arguments are the drive name, the formatted free space, the free fraction between 0
        /// and 1, and the formatted total size. {2:P} shows the fraction as a percentage, so 0.25
        /// appears as 25.00 %.
        /// </summary>
        private const string FREESPACELOW = "Free space on {0} is too low ({1}, in percent: {2:P}, Total size: {3})";
        private const string FREESPACE = "Free space on {0}: {1}, in percent: {2:P}, Total size: {3}";
        private const string ERROR_DRIVELISTING = "Error getting drives!";
        private const string ERROR_GETINFO = "Could not retrieve data from usb-device.";
        private const string ERROR_NOSUCHDRIVE = "Drive {0} not mounted!";
        private const string ERROR_UNKNOWN = "Unknown Error occured";

        /// <summary>
        /// Prefixes for each drive line of the message, marking whether that drive passed the
        /// check.
        /// </summary>
        private const string CONDITION_ERROR = "->Error: ";
        private const string CONDITION_OK = "->OK: ";

        /// <summary>
        /// Getting the tag and drivenames of the connected usb devices (needed for getRemoteData())
        /// </summary>
        /// <returns>Tag and drivenames of the connected usb devices</returns>
        public Dictionary<string, string> getUSBDrives()
            {

            Dictionary<string, string> replyObject = new Dictionary<string, string>();
            // Starts empty rather than null, so the Any check below still works when the WMI scan
            // throws.
            List<USBDiskDrive> usbDrives = new List<USBDiskDrive>();

            try
                {
                usbDrives = GetAllDiskWithWMI();
                }
            catch (Exception e)
                {
                // Failures are only logged here, so the caller gets an empty dictionary instead of
                // an exception.
                log4.Error(ERROR_DRIVELISTING, e);
                }

            // Any is false when the scan failed or found nothing, and an empty dictionary is
            // returned.
            if (usbDrives.Any())
                {
                foreach (USBDiskDrive drive in usbDrives)
                    {
                    // Dictionary.Add throws on a duplicate drive name; that exception is not
                    // caught here and reaches the caller.
                    replyObject.Add(drive.Name, drive.VolumeLabel);
                    }
                }

            return replyObject;
            }

        /// <summary>
        /// Checking the USB-Device properties and free space
        /// </summary>
        /// <param name="minSpaceThresholdValue">Minimal physical or relative free space on USB-device</param>
        /// <param name="device">Needed device</param>
        /// <param name="isVirtual">Is USB-device mounted virtually or not</param>
        /// <param name="result">Result so far</param>
        /// <returns>Returns usb and user information</returns>
        public Result getUSBInformation(string minSpaceThresholdValue, string device, bool isVirtual, Result result)
            {
            // Overwrites whatever state the caller set. From here on the state only moves to
            // Error, and the OK test further down relies on that.
            result.State = ResultState.OK;

            bool found = false;
            bool valueThresholdInPercent = false;
            int percentWanted = 0;
            // Set to "exists" only when the requested drive is matched; it is reported as
            // isMounted.
            string userInstaceOfUSBDevice = "";

            StringBuilder messageBuilder = new StringBuilder();
            // Stays null if the scan throws. It is only read while the state is still OK, which
            // means the scan returned.
            List<USBDiskDrive> usbDrives = null;

            // Built from the raw threshold string in both modes, but only absolute mode uses its
            // byte value and unit.
            GenericUnit minSpaceThreshold = new GenericUnit(minSpaceThresholdValue);
            // Unit used to format free and total size. It stays megabytes in percent mode and is
            // replaced by the threshold's own unit in absolute mode.
            MeasurementUnit minUnit = MeasurementUnit.Megabytes;

            // possibility of windows having a geometric device-acessor, we dont need that afterwards (eg: C:\)
            if (device.Length >= 3)
                device = device.Substring(0, 2);

            //Head of the message
            messageBuilder.AppendLine(USB_HEADLINE);
            messageBuilder.AppendLine(SEPERATOR);

            // The default "10|%" switches to percent mode, and the part before "|" gives
            // percentWanted 10.
            if (minSpaceThresholdValue.Contains("%"))
                {

                //% sign is used for switching in percent mode, so that you´re able to monitor with relative values
                valueThresholdInPercent = true;
                // If the string contains "%" but no "|", IndexOf returns -1 and Substring throws.
                // This runs outside any try, so the exception reaches the caller.
                percentWanted = Int16.Parse(minSpaceThresholdValue.Substring(0, minSpaceThresholdValue.IndexOf("|")));
                log4.Debug("Sign \"%\" found");
                }

            try
                {
                // The drive list is read once per call and then searched.
                usbDrives = GetAllDiskWithWMI();
                }
            catch (Exception e)
                {
                result.State = ResultState.Error;
                messageBuilder.AppendLine(ERROR_DRIVELISTING);
                log4.Error(ERROR_DRIVELISTING + Environment.NewLine + e.Message, e);
                // getDriveErr marks that the listing itself failed, as opposed to the drive being
                // absent.
                result.addValue("getDriveErr", new ResultValue(ResultState.Error));
                }

            // Skips the whole check when the listing failed, so the message holds only the header
            // and the listing error.
            if (result.State == ResultState.OK)
                {
                try
                    {
                    ResultValue resultValue = null;
                    // With no removable or USB volumes at all, the requested device is reported as
                    // not mounted. Only virtual mode adds usbStateStr "No".
                    if (!usbDrives.Any())
                        {
                        log4.Debug("No drives found while checking USB-drives");

                        result.State = ResultState.Error;
                        resultValue = new ResultValue(ResultState.Error);

                        resultValue.addValue("device", device);

                        messageBuilder.AppendLine(string.Format(CONDITION_ERROR + ERROR_NOSUCHDRIVE, device));

                        if (isVirtual)
                            resultValue.addValue("usbStateStr", "No");

                        result.addValue("usbdrivestatus", resultValue);

                        }
                    else
                        {
                        log4.Debug("Drives found, checking... ");

                        foreach (USBDiskDrive usbD in usbDrives)
                            {
                            // Ordinal, case-sensitive comparison of the two-character device with
                            // the WMI DeviceID, so "e:" does not match "E:".
                            if (usbD.Name.Equals(device))
                                {
                                log4.Debug("Specified drive found! ");

                                userInstaceOfUSBDevice = "exists";
                                found = true;

                                messageBuilder.AppendLine(string.Format(MOUNTED, usbD.Name));

                                // Virtual mode only confirms presence and skips the free-space
                                // check, so no freeperc, free or size values are added.
                                if (isVirtual)
                                    {
                                    resultValue = new ResultValue(ResultState.OK);
                                    resultValue.addValue("usbStateStr", "Yes");
                                    }
                                else
                                    {
                                    GenericUnit currentFreeSpace = new GenericUnit(usbD.TotalFreeSpace, MeasurementUnit.Bytes);
                                    GenericUnit currentTotalSpace = new GenericUnit(usbD.TotalSize, MeasurementUnit.Bytes);
                                    // Free fraction of the drive; for example, 2,000,000,000 free
                                    // of 8,000,000,000 bytes gives 0.25.
                                    double actualPercent = (double)usbD.TotalFreeSpace / (double)usbD.TotalSize;

                                    if (!valueThresholdInPercent)
                                        {
                                        // In absolute mode the threshold is also expressed as a
                                        // whole percent of this drive, so MeasurementValues always
                                        // holds a percentage. A threshold of 2,000,000,000 bytes
                                        // on an 8,000,000,000-byte drive gives 25.
                                        percentWanted = Convert.ToInt32(Math.Round(((double)minSpaceThreshold.getAsByte() / (double)usbD.TotalSize) * 100));
                                        }

                                    // Two-decimal percent for reporting, so 0.25 becomes 25. The
                                    // pass or fail test below does not use this rounded value.
                                    double actualFreeSpacePercent = Math.Round(actualPercent * 100, 2);

                                    // Replaces any earlier MeasurementValues on the result with
                                    // the wanted percent and the measured free percent.
                                    result.MeasurementValues = new MeasurementValues(percentWanted, MeasurementUnit.Percentage);
                                    result.MeasurementValues.setValue("Total Freespace", actualFreeSpacePercent);

                                    if (valueThresholdInPercent)
                                        {
                                        log4.Debug("Total Freespace calculated as " + actualFreeSpacePercent + "% (max. " + percentWanted + ")");
                                        }
                                    else
                                        {
                                        minUnit = minSpaceThreshold.Unit;

                                        log4.Debug("Total Freespace calculated as " + currentFreeSpace.getAsCustom(minUnit) + ", " + actualFreeSpacePercent + "% (max. " + percentWanted + ")");
                                        }

                                    // Both strings use minUnit, so in percent mode they read in
                                    // megabytes.
                                    string freeSpace = currentFreeSpace.getAsCustom(minUnit).ToString() + " " + minSpaceThreshold.unitAsString(minUnit);
                                    string totalSpace = currentTotalSpace.getAsCustom(minUnit).ToString() + " " + minSpaceThreshold.unitAsString(minUnit);

                                    if (!valueThresholdInPercent)
                                        {
                                        // Absolute mode compares raw bytes, and free space exactly
                                        // equal to the threshold passes.
                                        if (usbD.TotalFreeSpace < minSpaceThreshold.getAsByte())
                                            {
                                            result.State = ResultState.Error;
                                            resultValue = new ResultValue(ResultState.Error);

                                            messageBuilder.AppendLine(string.Format(CONDITION_ERROR + FREESPACELOW, usbD.Name, freeSpace, actualPercent, totalSpace));
                                            }
                                        else
                                            {
                                            resultValue = new ResultValue(ResultState.OK);

                                            messageBuilder.AppendLine(string.Format(CONDITION_OK + FREESPACE, usbD.Name, freeSpace, actualPercent, totalSpace));
                                            }
                                        }
                                    else
                                        {
                                        // Percent mode compares the unrounded percent with the
                                        // whole-number target, so 9.99 against 10 fails while
                                        // exactly 10 passes.
                                        if (actualPercent * 100 < percentWanted)
                                            {
                                            result.State = ResultState.Error;
                                            resultValue = new ResultValue(ResultState.Error);

                                            messageBuilder.AppendLine(string.Format(CONDITION_ERROR + FREESPACELOW, usbD.Name, freeSpace, actualPercent, totalSpace));
                                            }
                                        else
                                            {
                                            resultValue = new ResultValue(ResultState.OK);

                                            messageBuilder.AppendLine(string.Format(CONDITION_OK + FREESPACE, usbD.Name, freeSpace, actualPercent, totalSpace));
                                            }
                                        }
                                    // Only the space-checked branch adds these values, and
                                    // freeperc is the rounded percent.
                                    resultValue.addValue("freeperc", actualFreeSpacePercent);
                                    resultValue.addValue("free", freeSpace);
                                    resultValue.addValue("size", totalSpace);

                                    }
                                // Added in both modes, after resultValue was created in one of the
                                // branches above.
                                resultValue.addValue("isMounted", userInstaceOfUSBDevice);
                                resultValue.addValue("device", usbD.Name);
                                // Stored under the same key as the missing-drive cases, so
                                // consumers find the drive status in one place.
                                result.addValue("usbdrivestatus", resultValue);
                                }
                            }

                        // Here the list held drives but none matched. Unlike the empty-list case,
                        // no usbStateStr is added, even in virtual mode.
                        if (!found)
                            {
                            log4.Debug("Could not find any drives.");
                            result.State = ResultState.Error;
                            resultValue = new ResultValue(result.State);

                            resultValue.addValue("device", device);
                            messageBuilder.AppendLine(CONDITION_ERROR + string.Format(ERROR_NOSUCHDRIVE, device));
                            result.addValue("usbdrivestatus", resultValue);
                            }
                        }
                    }
                catch (Exception e)
                    {
                    // Any exception during matching or measuring ends the check as Error with an
                    // unknownErr value. Lines already added to the message are kept.
                    result.State = ResultState.Error;
                    messageBuilder.AppendLine(ERROR_UNKNOWN);
                    log4.Error(ERROR_UNKNOWN + Environment.NewLine + e.Message, e);
                    result.addValue("unknownErr", new ResultValue(ResultState.Error));
                    }
                }

            // The message is set on every path, including errors, and always starts with the
            // headline and separator.
            result.Message = messageBuilder.ToString();

            return result;
            }

        /// <summary>
        /// Using WMI for interpreting all available storage drives
        /// </summary>
        /// <returns>All matching storage drives</returns>
        public List<USBDiskDrive> GetAllDiskWithWMI()
        {
          // Walks four WMI queries in turn: drives filtered by type, their partitions, the logical
          // disks on each partition, and each logical disk again by name to read its space and
          // label. One USBDiskDrive is added per logical disk found.
          List<USBDiskDrive> myCollection = new List<USBDiskDrive>();
          ManagementObjectSearcher partitionSearcher = null;
          ManagementObjectCollection partitionCollection = null;

          ManagementObjectSearcher diskSearcher = null;
          ManagementObjectCollection diskCollection = null;

          ManagementObjectSearcher logicalDiskSearcher = null;
          ManagementObjectCollection logicalDiskCollection = null;

          ManagementObjectSearcher logicalDiskSearcher2 = null;
          ManagementObjectCollection logicalDiskCollection2 = null;

          try
          {
            // Despite its name, this searcher lists physical disk drives from Win32_DiskDrive.
            partitionSearcher = new ManagementObjectSearcher("select DeviceID, MediaType,InterfaceType from Win32_DiskDrive");
            partitionCollection = partitionSearcher.Get();

            foreach (ManagementObject partition in partitionCollection)
            {
              // A null InterfaceType or MediaType is read as an empty string, so that property
              // simply does not match.
              if (string.Compare(Convert.ToString(partition["InterfaceType"]), "USB", true) == 0 || string.Compare(Convert.ToString(partition["MediaType"]), "Removable Media", true) == 0 || string.Compare(Convert.ToString(partition["MediaType"]), "External hard disk media", true) == 0)
              {
                // Doubled braces become literal braces in string.Format, producing a WQL
                // associators query from the drive's DeviceID to its partitions.
                diskSearcher = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskDrive.DeviceID='{0}'}} where AssocClass = Win32_DiskDriveToDiskPartition", partition["DeviceID"]));
                diskCollection = diskSearcher.Get();

                foreach (ManagementObject disk in diskCollection)
                {
                  if (disk != null)
                  {
                    logicalDiskSearcher = new ManagementObjectSearcher(string.Format("associators of {{Win32_DiskPartition.DeviceID='{0}'}} where AssocClass= Win32_LogicalDiskToPartition", disk["DeviceID"]));
                    logicalDiskCollection = logicalDiskSearcher.Get();

                    foreach (ManagementObject logicalDisk in logicalDiskCollection)
                    {
                      if (logicalDisk != null)
                      {
                        // Re-queries Win32_LogicalDisk by name to read Freespace, Size and
                        // VolumeName; the associator result is used only to identify the disk.
                        logicalDiskSearcher2 = new ManagementObjectSearcher(string.Format("select * from Win32_LogicalDisk where Name='{0}'", logicalDisk["Name"]));
                        logicalDiskCollection2 = logicalDiskSearcher2.Get();

                        foreach (ManagementObject info in logicalDiskCollection2)
                        {
                          if (info != null)
                          {
                            USBDiskDrive usbDrive = new USBDiskDrive();

                            usbDrive.MediaType = partition["MediaType"].ToString();
                            usbDrive.Name = info["DeviceID"].ToString();

                            // These are unboxing casts, so the properties must hold UInt64 values.
                            // A null here throws and ends the scan, as does a null VolumeName
                            // below. There is no catch in this method, only finally, so callers
                            // receive the exception.
                            ulong fsd = (ulong)info["Freespace"];
                            ulong fss = (ulong)info["Size"];
                            usbDrive.TotalFreeSpace = (long)fsd;
                            usbDrive.TotalSize = (long)fss;
                            usbDrive.InterfaceType = partition["InterfaceType"].ToString();
                            usbDrive.VolumeLabel = info["VolumeName"].ToString();

                            myCollection.Add(usbDrive);

                            // Each WMI object is disposed once its values have been copied.
                            info.Dispose();
                          }
                        }
                        // Clearing these references means the finally block disposes only the
                        // searchers and collections still assigned when the scan stops, for
                        // example one interrupted by an exception.
                        logicalDiskCollection2 = null;
                        logicalDiskSearcher2 = null;
                        logicalDisk.Dispose();
                      }
                    }
                    disk.Dispose();
                  }
                  logicalDiskSearcher = null;
                  logicalDiskCollection = null;
                }
                diskSearcher = null;
                diskCollection = null;
              }

              partition.Dispose();
            }
          }
          finally
          {
            // Runs both on success and on exceptions, disposing whatever is still assigned.
            if (partitionCollection != null) partitionCollection.Dispose();
            if (partitionSearcher != null) partitionSearcher.Dispose();
            if (logicalDiskCollection2 != null) logicalDiskCollection2.Dispose();
            if (logicalDiskSearcher2 != null) logicalDiskSearcher2.Dispose();
            if (logicalDiskCollection != null) logicalDiskCollection.Dispose();
            if (logicalDiskSearcher != null) logicalDiskSearcher.Dispose();
            if (diskCollection != null) diskCollection.Dispose();
            if (diskSearcher != null) diskSearcher.Dispose();
          }

          return myCollection;
        }

        }
    }
