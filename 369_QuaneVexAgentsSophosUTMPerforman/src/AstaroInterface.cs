/*
 * Carries readings for one network interface: name and port, two int state values, current inbound
 * and outbound traffic as strings, inbound and outbound percentages as doubles, a second link
 * value and a VLAN id. Every member is a plain get/set with no checks, so the caller that fills it
 * decides the meaning and range of each value.
 */
namespace QuaneVex.Agents.SophosUTMPerformanceAgent
{
    public class AstaroInterface
    {
        /// <summary>
        /// Unlike the other holders, these string fields have no initializer. Name, Port, CurrentIn
        /// and CurrentOut return null until set.
        /// </summary>
        private string name;
        private string port;
        /// <summary>
        /// The int states default to 0. A fresh object cannot be told apart from one where a
        /// reading of 0 was stored.
        /// </summary>
        private int opState;
        private int linkStatus;
        private string currentIn;
        private string currentOut;
        /// <summary>
        /// The field and its property InPec keep this spelling, and callers bind to that property
        /// name.
        /// </summary>
        private double inPec;
        private double outPerc;

        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                name = value;
            }
        }

        public string Port
        {
            get
            {
                return port;
            }

            set
            {
                port = value;
            }
        }

        public int OpState
        {
            get
            {
                return opState;
            }

            set
            {
                opState = value;
            }
        }

        public int LinkStatus
        {
            get
            {
                return linkStatus;
            }

            set
            {
                linkStatus = value;
            }
        }

        public string CurrentIn
        {
            get
            {
                return currentIn;
            }

            set
            {
                currentIn = value;
            }
        }

        public string CurrentOut
        {
            get
            {
                return currentOut;
            }

            set
            {
                currentOut = value;
            }
        }

        /// <summary>
        /// No range check is made, so values outside 0–100 or negative values are stored as given.
        /// </summary>
        public double InPec
        {
            get
            {
                return inPec;
            }

            set
            {
                inPec = value;
            }
        }

        public double OutPerc
        {
            get
            {
                return outPerc;
            }

            set
            {
                outPerc = value;
            }
        }

        /// <summary>
        /// Second link value ("link_status"), read beside LinkStatus ("net_status").
        /// </summary>
        public int LinkStatusOther { get; set; }

        /// <summary>
        /// -1 when the interface has no VLAN.
        /// </summary>
        public int VlanID { get; set; } = -1;
    }
}
