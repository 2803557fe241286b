/*
 * Holds one physical disk: its location and identity, its firmware state, size and shield text,
 * its error counters and temperature, and an advanced-mode flag with a media type. Numeric fields
 * start at -1 and some strings have non-empty defaults, so a caller can tell which values were
 * never filled. getCliArgument combines the enclosure and slot into the bracketed form used to
 * address the disk.
 */
using System;
using System.Management;
using System.Net.Sockets;

using log4net;
using log4net.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using QuaneVex.DataTypes.Agents;
using QuaneVex.DataTypes.Agents.RemoteActions;
using QuaneVex.DataTypes.Enums;
using QuaneVex.DataTypes.Events;

using QuaneVex.Agent.Generics;
using QuaneVex.Agent.Common.DetectFunctions;
using QuaneVex.Agent.Helpers;

using QuaneVex.Agents.Helpers.funcs;

namespace QuaneVex.Agents.MegaRaidCLICheckAgent
{
    public class PhysicalDevice
    {
        /*
         * General properties
         */
        private string enclosureID = String.Empty;
        /// <summary>
        /// Starts as "N/A" rather than empty, so a disk whose slot was never set still produces a
        /// visible value in getCliArgument.
        /// </summary>
        private string slot = "N/A";
        private string deviceID = String.Empty;
        private string firmwareState = String.Empty;
        private string size = String.Empty;
        private string shield = String.Empty;

        /*
        * S.M.A.R.T. Information properties
        */
        private bool firmwareProvidesSmartInfo = false;
        /// <summary>
        /// The -1 defaults for these counters and for the temperature mark values that were not
        /// read. A caller comparing them against a limit should treat a negative value as
        /// "unknown", not as zero errors.
        /// </summary>
        private int mediaErrorCount = -1;
        private int otherErrorCount = -1;
        private int predictiveErrorCount = -1;
        /// <summary>
        /// Stored as a float, while other classes here keep temperature as an int.
        /// </summary>
        private float temperature = -1;

        /*
        * MegaCLI returns some more properties if running with -advanced paramter
        /*
        * Advanced properties
        */
        private bool useAdvProperty = false;
        /// <summary>
        /// Meant to be filled only alongside useAdvProperty; it stays an empty string otherwise.
        /// </summary>
        private string mediaType = String.Empty;


        /*
         * Properties
         */
        public string EnclosureID
        {
            get
            {
                return enclosureID;
            }

            set
            {
                enclosureID = value;
            }
        }

        public string Slot
        {
            get
            {
                return slot;
            }

            set
            {
                slot = value;
            }
        }

        public string DeviceID
        {
            get
            {
                return deviceID;
            }

            set
            {
                deviceID = value;
            }
        }
        public string FirmwareState
        {
            get
            {
                return firmwareState;
            }

            set
            {
                firmwareState = value;
            }
        }
        public string Size
        {
            get
            {
                return size;
            }

            set
            {
                size = value;
            }
        }

        public string Shield
        {
            get
            {
                return shield;
            }

            set
            {
                shield = value;
            }
        }

        public int MediaErrorCount
        {
            get
            {
                return mediaErrorCount;
            }

            set
            {
                mediaErrorCount = value;
            }
        }
        public int OtherErrorCount
        {
            get
            {
                return otherErrorCount;
            }

            set
            {
                otherErrorCount = value;
            }
        }
        public int PredictiveErrorCount
        {
            get
            {
                return predictiveErrorCount;
            }

            set
            {
                predictiveErrorCount = value;
            }
        }
        public bool FirmwareProvidesSmartInfo
        {
            get
            {
                return firmwareProvidesSmartInfo;
            }
            set
            {
                firmwareProvidesSmartInfo = value;
            }
        }

        public float Temperature
        {
            get
            {
                return temperature;
            }

            set
            {
                temperature = value;
            }
        }

        public bool UseAdvProperty
        {
            get
            {
                return useAdvProperty;
            }

            set
            {
                useAdvProperty = value;
            }
        }

        public string MediaType
        {
            get
            {
                return mediaType;
            }

            set
            {
                mediaType = value;
            }
        }


        /// <summary>
        /// A read-only property despite its method-like name. It joins EnclosureID and Slot as
        /// "[enclosure:slot]". For example, enclosure "252" and slot "3" give "[252:3]". With no
        /// slot set it gives "[252:N/A]", and with no enclosure set it gives "[:3]".
        /// </summary>
        public string getCliArgument
        {
            get
            {
                return "[" + EnclosureID + ":" + Slot + "]";
            }
        }
    }
}
