/*
 * Defines the status codes read from the modular server and a small holder for one check's
 * outcome. ModularSNMPResult pairs an ElementResult, an error flag plus a message builder, with a
 * StatusUnknown flag. Its constructor allocates the builder so callers can append without a null
 * check. In the enums, negative members mark conditions other than a reading, and readings start
 * at 0.
 */
using System.Text;

namespace QuaneVex.Agents.IntelModularHealthAgent {
    public enum PowerStatus {
        Unused1 = 0,
        Unused2 = 1,
        PowerSupplyOn = 2,
        PowerOK = 3,
        Unused = 4,
        OverTemp = 5,
        OverCurrent = 6,
        SupplyFault = 7,
    }
    public enum Presence {
        notApplicable = -32,
        Unknown = -16,
        Identify = -4,
        TimedOut = -2,

        absent = 0,
        present = 1,
    };
    public enum FaultLED {
        notApplicable = -32,
        Unknown = -16,
        Identify = -4,
        DataNotAvailable = -1,

        /// <summary>
        /// FaultOff and Normal share the value 0, so formatting that value may print either name.
        /// </summary>
        FaultOff = Normal,
        Normal = 0,
        Degraded = 1,
        Fault = 2,

    }
    public enum PowerLED {
        notApplicable = -32,
        Unknown = -16,
        Identify = -4,
        DataNotAvailable = -1,

        Off = 0,
        Standby = 1,
        On = 2,
        ForcedOff = 3,
        HardReset = 4
    }
    public class ModularSNMPResult {
        private ElementResult resultObjs;
        private bool statusUnknown;

        public ElementResult ResultObjs {
            get { return resultObjs;}
            set { resultObjs = value;}
        }

        public bool StatusUnknown {
            get { return statusUnknown; }
            set { statusUnknown = value; }
        }

        public ModularSNMPResult() {
            this.resultObjs = new ElementResult();
            this.resultObjs.Message = new StringBuilder();
            this.statusUnknown = false;
        }

    }

    /// <summary>
    /// Because this is a struct, ResultObjs hands out a copy: setting Error on it leaves the stored
    /// one unchanged, while Message appends reach the shared StringBuilder.
    /// </summary>
    public struct ElementResult {

        private bool error;
        private StringBuilder message;

        public bool Error {
            get { return this.error; }
            set { this.error = value; }
        }

        public StringBuilder Message {
            get {return this.message;}
            set { this.message = value;}
        }

    }


}
