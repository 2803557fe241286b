/*
 * Holds status data for the agent. AstaroApplication groups a string-to-int dictionary, two
 * AstaroAgentApp entries, a bool agent state and an AstaroRedServerInfo. AstaroRedServerInfo
 * carries two counts and an active flag. AstaroAgentApp is built from raw values: its constructor
 * turns int flags into bools and a numeric Unix timestamp into a DateTime, guessing whether the
 * timestamp is in seconds or milliseconds from its size.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroApplication
    {
        /// <summary>
        /// Starts as an empty dictionary, so readers can enumerate it before anything is added. The
        /// setter can still replace it with null.
        /// </summary>
        private Dictionary<string, int> availableApplications = new Dictionary<string, int>();

        private AstaroAgentApp server1;
        private AstaroAgentApp server2;
        private bool agentState;
        /// <summary>
        /// Has no initializer, so RedManagement returns null until a caller assigns it. Its
        /// property is internal, unlike the public ones beside it.
        /// </summary>
        private AstaroRedServerInfo redManagement;

        public Dictionary<string, int> AvailableApplications
        {
            get
            {
                return availableApplications;
            }

            set
            {
                availableApplications = value;
            }
        }

        public AstaroAgentApp Server1
        {
            get
            {
                return server1;
            }

            set
            {
                server1 = value;
            }
        }

        public AstaroAgentApp Server2
        {
            get
            {
                return server2;
            }

            set
            {
                server2 = value;
            }
        }

        public bool AgentState
        {
            get
            {
                return agentState;
            }

            set
            {
                agentState = value;
            }
        }

        internal AstaroRedServerInfo RedManagement
        {
            get
            {
                return redManagement;
            }

            set
            {
                redManagement = value;
            }
        }
    }

    public class AstaroRedServerInfo
    {
        /// <summary>
        /// Both counts start at -1 rather than 0. A fresh object therefore tells "never assigned"
        /// apart from a real count of zero.
        /// </summary>
        private int expectedCount = -1;
        private int isCount = -1;
        private bool isActive;

        public int ExpectedCount
        {
            get
            {
                return expectedCount;
            }

            set
            {
                expectedCount = value;
            }
        }

        public int IsCount
        {
            get
            {
                return isCount;
            }

            set
            {
                isCount = value;
            }
        }

        public bool IsActive
        {
            get
            {
                return isActive;
            }

            set
            {
                isActive = value;
            }
        }

    }

    public class AstaroAgentApp
    {
        /// <summary>
        /// Strings default to empty rather than null. lastConnect defaults to DateTime.MinValue,
        /// which is also the value it keeps if the timestamp conversion in the constructor throws.
        /// </summary>
        private string hostname = string.Empty;
        private bool connected;
        private string errorMsg = string.Empty;
        private bool inUse;
        private DateTime lastConnect = DateTime.MinValue;

        public bool Connected
        {
            get
            {
                return connected;
            }

            set
            {
                connected = value;
            }
        }

        public string Hostname
        {
            get
            {
                return hostname;
            }

            set
            {
                hostname = value;
            }
        }

        public string ErrorMsg
        {
            get
            {
                return errorMsg;
            }

            set
            {
                errorMsg = value;
            }
        }

        public bool InUse
        {
            get
            {
                return inUse;
            }

            set
            {
                inUse = value;
            }
        }

        public DateTime LastConnect
        {
            get
            {
                return lastConnect;
            }

            set
            {
                lastConnect = value;
            }
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Number of seconds from the epoch to DateTime.MaxValue, about 2.5e11. Timestamps above it
        /// cannot be seconds, because AddSeconds would pass MaxValue, so UnixTimeStampToDateTime
        /// reads them as milliseconds. It is computed per instance, after the static UnixEpoch it
        /// depends on.
        /// </summary>
        private double MaxUnixSeconds = (DateTime.MaxValue - UnixEpoch).TotalSeconds;

        /// <summary>
        /// Every assignment sits in a try whose catch swallows any exception, so construction never
        /// fails. Fields assigned before a throw keep their new values and later ones keep their
        /// defaults. For example, a timestamp of -1e12 makes AddSeconds throw, which leaves
        /// lastConnect at MinValue while host, error text and both flags are already set.
        /// </summary>
        public AstaroAgentApp(string host, string errorMsg, int connected, int state, double timestamp)
        {
            try
            {
                this.hostname = host;
                this.errorMsg = errorMsg;
                // Only 0 maps to false; any other value, including negatives, maps to true. The
                // same rule applies to state and inUse below.
                if (connected == 0)
                {
                    this.connected = false;
                }
                else
                {
                    this.connected = true;
                }

                if (state == 0)
                {
                    this.inUse = false;
                }
                else
                {
                    this.inUse = true;
                }

                this.lastConnect = this.UnixTimeStampToDateTime(timestamp);
            }
            catch (Exception)
            {

            }
        }

        private DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {

            // Example: 1700000000 is below the limit (about 2.5e11), so it is added as seconds.
            // 1700000000000 is above it, so it is added as milliseconds. Both land on the same
            // instant. Negative values always take the seconds branch.
            if (unixTimeStamp > MaxUnixSeconds)
            {
                // Millisecond values beyond about 2.5e14 still overflow here. AddMilliseconds then
                // throws, and the constructor's catch absorbs it.
                return UnixEpoch.AddMilliseconds(unixTimeStamp);
            }
            else
            {
                return UnixEpoch.AddSeconds(unixTimeStamp);
            }
        }
    }
}
