/*
 * Holds one battery reading as plain properties over private fields. Most readings are kept as raw
 * text strings; only the temperature and relative charge are integers. No value is parsed or
 * checked here.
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
    public class Battery
    {
        /// <summary>
        /// Status is the only string that starts empty; the other string fields stay null until
        /// they are set, so callers comparing them should expect null.
        /// </summary>
        string status = String.Empty;
        /// <summary>
        /// Defaults to 0, so an unset temperature cannot be told apart from a reading of 0.
        /// </summary>
        int temperature;
        string chargeState;
        string tempState;
        string learnCycleState;
        /// <summary>
        /// These flag fields hold the text as given rather than a bool, so any test of them is a
        /// string comparison made by the caller.
        /// </summary>
        string batteryMissing;
        string batteryReplaceNeeded;
        string fullyCharged;
        string fullyDischarged;
        string overTemp;
        string overCharged;
        /// <summary>
        /// An integer with no range check; whatever value is assigned is stored unchanged.
        /// </summary>
        int relativeCharge;

        public int Temperature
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

        public string ChargeState
        {
            get
            {
                return chargeState;
            }

            set
            {
                chargeState = value;
            }
        }

        public string TempState
        {
            get
            {
                return tempState;
            }

            set
            {
                tempState = value;
            }
        }

        public string LearnCycleState
        {
            get
            {
                return learnCycleState;
            }

            set
            {
                learnCycleState = value;
            }
        }

        public string BatteryMissing
        {
            get
            {
                return batteryMissing;
            }

            set
            {
                batteryMissing = value;
            }
        }

        public string BatteryReplaceNeeded
        {
            get
            {
                return batteryReplaceNeeded;
            }

            set
            {
                batteryReplaceNeeded = value;
            }
        }

        public string FullyCharged
        {
            get
            {
                return fullyCharged;
            }

            set
            {
                fullyCharged = value;
            }
        }

        public string FullyDischarged
        {
            get
            {
                return fullyDischarged;
            }

            set
            {
                fullyDischarged = value;
            }
        }

        public string OverTemp
        {
            get
            {
                return overTemp;
            }

            set
            {
                overTemp = value;
            }
        }

        public string OverCharged
        {
            get
            {
                return overCharged;
            }

            set
            {
                overCharged = value;
            }
        }

        public int RelativeCharge
        {
            get
            {
                return relativeCharge;
            }

            set
            {
                relativeCharge = value;
            }
        }

        public string Status
        {
            get
            {
                return status;
            }

            set
            {
                status = value;
            }
        }
    }
}
