/*
 * Holds the state reported for one endpoint as a mutable record: an identity, a status and reason
 * code with a text description, pattern details, and integer flags for online, infection and
 * reboot state. Every property reads or writes its own backing field directly, so nothing is
 * computed, no call order is required and no state is shared between instances.
 */
using System;

namespace QuaneVex.Agents.SymantecEndpointProtectionAgent
{
    public class EndpointClient
    {
        private string name = string.Empty;
        /// <summary>
        /// Both enum fields have no initializer, so they start at their enum's zero value until
        /// StatusCode or ReasonCode is assigned.
        /// </summary>
        private HiStatusCode statusCode;
        private HiReasonCode reasonCode;
        private string reasonDesc = string.Empty;
        /// <summary>
        /// Starting at DateTime.MinValue lets a reader tell an unset pattern date from an assigned
        /// one by comparing against MinValue.
        /// </summary>
        private DateTime pattDate = DateTime.MinValue;
        /// <summary>
        /// The four int fields start at -1 rather than 0, so reading PattRev, IsOnline, IsInfected
        /// or RebootReq before any assignment returns -1.
        /// </summary>
        private int pattRev = -1;
        private int isOnline = -1;
        private int isInfected = -1;
        private int rebootReq = -1;
        private string rebootReas = string.Empty;

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                // String setters store the value as given, null included, so the string.Empty
                // initializers only hold until a caller assigns.
                this.name = value;
            }
        }


        public HiStatusCode StatusCode
        {
            get
            {
                return this.statusCode;
            }
            set
            {
                this.statusCode = value;
            }
        }

        public HiReasonCode ReasonCode
        {
            get
            {
                return this.reasonCode;
            }
            set
            {
                this.reasonCode = value;
            }
        }
        public string ReasonDesc
        {
            get
            {
                return this.reasonDesc;
            }
            set
            {
                this.reasonDesc = value;
            }
        }
        public DateTime PattDate
        {
            get
            {
                return this.pattDate;
            }
            set
            {
                this.pattDate = value;
            }
        }

        public int PattRev
        {
            get
            {
                return this.pattRev;
            }
            set
            {
                this.pattRev = value;
            }
        }
        public int IsOnline
        {
            get
            {
                return this.isOnline;
            }
            set
            {
                this.isOnline = value;
            }
        }
        public int IsInfected
        {
            get
            {
                return this.isInfected;
            }
            set
            {
                this.isInfected = value;
            }
        }
        public int RebootReq
        {
            get
            {
                return this.rebootReq;
            }
            set
            {
                this.rebootReq = value;
            }
        }
        public string RebootReas
        {
            get
            {
                return this.rebootReas;
            }
            set
            {
                this.rebootReas = value;
            }
        }


    }
}
