using System;
using System.Collections.Generic;
using log4net;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes;

/*
 * Usb-overload agent detects plugged-in usb drives. Therefore it iterates over all
 * drives and checks their FreeSpace. The user is able to set valueTreshold for total freespace in
 * size, percent of total FreeSpace or none. The user can also decide if he wants to monitor a
 * physical or virtual drive.
 */
namespace Agents.USBCheckAgent
{
    /// <summary>
    /// Agent that checks whether the drive named in "usbDevice" is attached and, unless "isVirtual"
    /// is true, whether its free space stays above a size or percentage threshold.
    /// </summary>
    [AgentAttribute("USBCheckAgent", "F4E915DE-A6FC-4183-8D89-AB6F4EBD28C4", true, Author = "Jane Doe, John Roe", Version = "1.0.0.367", CreateDate = "10.12.2014", Category = "Operating System")]
    public class USBCheckAgent : QuaneVex.Agent.Generics.GenericAgent
    {
        /// <summary>
        /// Instance of logger
        /// </summary>
        private static readonly ILog log4 = LogManager.GetLogger(typeof(USBCheckAgent));

        private const string ERROR_USB_CHECK_HEAD = "USB-Check Exception: ";
        private const string ERROR_INIT = "Could not initialize usb check";
        private const string ERROR_WHEN_COLLECTING = "There are no USB-drives anymore.";

        private USBDeviceFuncs func = new USBDeviceFuncs();

        /// <summary>
        /// Executing the usb check
        /// </summary>
        /// <returns>Result of the usb check</returns>
        public override Result execute()
        {
            Result result = new Result("main", 100, this.Guid);

            // Without "usbDevice" there is nothing to check, so the run ends as IllegalArgument
            // and no "summary" value is added.
            if (no_arguments())
            {
                result.State = ResultState.IllegalArgument;
                return result;
            }

            ResultValue main;

            try
            {
                // Default threshold is 10 percent; the text before "|" is the number and the part
                // after it is the unit, where "%" selects percent mode.
                string minSpaceThreshold = "10|%";
                if (!isParameterEmpty("minSpaceThresholdValue"))
                {
                    minSpaceThreshold = Parameter["minSpaceThresholdValue"];
                }

                string deviceName = Parameter["usbDevice"];
                bool isVirtual = false;
                if (!isParameterEmpty("isVirtual"))
                {
                    // A value other than "true" or "false" makes bool.Parse throw, which lands in
                    // the catch below and reports the run as an init error.
                    isVirtual = bool.Parse(Parameter["isVirtual"]);
                }

                result = func.getUSBInformation
                    (
                    minSpaceThreshold,
                    deviceName,
                    isVirtual,
                    result
                    );
            }
            catch (Exception e)
            {
                log4.Error(ERROR_USB_CHECK_HEAD + Environment.NewLine + e.Message, e);
                result.Message = ERROR_INIT + Environment.NewLine;
                result.State = ResultState.Error;
                result.addValue("unknownInitErr", new ResultValue(result.State));
            }

            // The summary always mirrors the final state, including the Error state set by the
            // catch.
            main = new ResultValue(result.State);

            result.addValue("summary", main);

            return result;
        }

        /// <summary>
        /// If there are no user-arguments you cannot do anything
        /// </summary>
        /// <returns>true if no args are there</returns>
        private bool no_arguments()
        {
            return isParameterEmpty("usbDevice");
        }

        /// <summary>
        /// Gets the connected usb drives
        /// </summary>
        /// <param name="information">Requested information</param>
        /// <returns>Drive names and volume labels of the connected usb drives</returns>
        public override RemoteData getRemoteData(string information)
        {
            RemoteData remoteData = new RemoteData();
            try
            {
                // Keys are drive names such as "E:" and values are volume labels, so a chooser can
                // list attached drives.
                foreach (KeyValuePair<string, string> kvp in func.getUSBDrives())
                {
                    remoteData.addValue(kvp.Key, kvp.Value.ToString());
                }
            }
            catch (Exception e)
            {
                log4.Error(ERROR_USB_CHECK_HEAD + Environment.NewLine + ERROR_WHEN_COLLECTING + Environment.NewLine + e.Message, e);
                // A failure here still returns the RemoteData, with the error set instead of any
                // values.
                remoteData.setError(ERROR_WHEN_COLLECTING);
            }

            return remoteData;
        }
    }
}
