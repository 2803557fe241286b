/*
 * Turns the integer codes printed by polutil into report data. FSecureState takes one code and
 * uses FSecureEnumerators to derive a long text, a short text that getFSecureState uses as a
 * result key, and a warning flag that getFSecureState turns into Error. Codes outside the states
 * enum still get text and count as warnings.
 */
using System;
using QuaneVex.DataTypes.Agents;
namespace QuaneVex.Agents.FSecureHealthAgent
{
    class FSecureState
    {
        private string shortFSecureState;
        /// <summary>
        /// getFSecureState uses this value as a result key name.
        /// </summary>
        public string ShortFSecureState
        {
            get
            {
                return shortFSecureState;
            }
            set
            {
                shortFSecureState = value;
            }
        }

        private string fsecureState;
        public string LongFSecureState
        {
            get
            {
                return fsecureState;
            }
            set
            {
                fsecureState = value;
            }
        }

        private int stateRaw;
        public int StateRaw
        {
            get
            {
                return stateRaw;
            }
            set
            {
                stateRaw = value;
            }
        }

        private bool isWarning;
        /// <summary>
        /// Read by getFSecureState to decide whether a check is Error.
        /// </summary>
        public bool IsWarning
        {
            get
            {
                return isWarning;
            }
            set
            {
                isWarning = value;
            }
        }


        /// <summary>
        /// Derives all three fields from the code alone; for example, -1 (unparsable output) gives
        /// "Unknown response.", "incompatible" and a warning.
        /// </summary>
        public FSecureState(int responseCode)
        {
            FSecureEnumerators enums = new FSecureEnumerators();
            isWarning = enums.setWarning(responseCode);
            fsecureState = enums.convertToString(responseCode);
            shortFSecureState = enums.convertToShortString(responseCode);
        }
    }

    class FSecureEnumerators
    {
        /// <summary>
        /// The implicit values are firewall=0, realtimescan=1 and updated=2; callFSecureCLI casts
        /// them to int to choose the argument line.
        /// </summary>
        public enum operation
        {
            firewall,
            realtimescan,
            updated
        }
        /// <summary>
        /// The values are hex literals, but polutil's reply is parsed as decimal, so a reply of 16
        /// matches UpdateDisabled (0x10) and 32 matches activevduptodate (0x20).
        /// </summary>
        public enum states
        {
            incompatible = - 1,
            disabled = 0x0,
            enabled = 0x1,
            UpdateDisabled = 0x10,
            expired = 0x11,
            malfunction = 0x12,
            installed = 0x13,
            activevduptodate = 0x20,
            activevdold = 0x21,
            activevdveryold = 0x22,
            activevdni = 0x23
        }

        /// <summary>
        /// Unlisted codes get a text that includes the number; disabled and UpdateDisabled share
        /// the same text.
        /// </summary>
        public string convertToString(int value)
        {
            switch (value)
            {
                case ((int)states.incompatible):
                    return "Unknown response.";
                case ((int)states.disabled):
                    return "disabled";
                case ((int)states.enabled):
                    return "enabled";
                case ((int)states.UpdateDisabled):
                    return "disabled";
                case ((int)states.expired):
                    return "expired";
                case ((int)states.malfunction):
                    return "malfunction";
                case ((int)states.installed):
                    return "installation complete";
                case ((int)states.activevduptodate):
                    return "active, virus definition up to date";
                case ((int)states.activevdold):
                    return "active, virus definition old";
                case ((int)states.activevdveryold):
                    return "active, virus definition very old, system is vulnerable";
                case ((int)states.activevdni):
                    return "active, virus definition not installed, system is vulnerable";
                default:
                    return String.Format("Unkown response. (Code {0})", value);
            }
        }

        /// <summary>
        /// Both disabled codes give "disabled", and every unlisted code gives "unknownvalue", so
        /// different raw codes can produce the same result key.
        /// </summary>
        public string convertToShortString(int value)
        {
            switch (value)
            {
                case ((int)states.incompatible):
                    return "incompatible";
                case ((int)states.disabled):
                    return "disabled";
                case ((int)states.enabled):
                    return "enabled";
                case ((int)states.UpdateDisabled):
                    return "disabled";
                case ((int)states.expired):
                    return "expired";
                case ((int)states.malfunction):
                    return "malfunction";
                case ((int)states.installed):
                    return "installed";
                case ((int)states.activevduptodate):
                    return "activevduptodate";
                case ((int)states.activevdold):
                    return "activevdold";
                case ((int)states.activevdveryold):
                    return "activevdveryold";
                case ((int)states.activevdni):
                    return "activevdni";
                default:
                    return "unknownvalue";
            }
        }

        /// <summary>
        /// Only enabled, installed and activevduptodate return false; every other code, including
        /// -1 and unlisted values such as 99, is a warning.
        /// </summary>
        public bool setWarning(int value)
        {
            bool ret = false;
            switch (value)
            {
                case ((int)states.incompatible):
                    ret = true;
                    break;
                case ((int)states.disabled):
                    ret = true;
                    break;
                case ((int)states.enabled):
                    break;
                case ((int)states.UpdateDisabled):
                    ret = true;
                    break;
                case ((int)states.expired):
                    ret = true;
                    break;
                case ((int)states.malfunction):
                    ret = true;
                    break;
                case ((int)states.installed):
                    break;
                case ((int)states.activevduptodate):
                    break;
                case ((int)states.activevdold):
                    ret = true;
                    break;
                case ((int)states.activevdveryold):
                    ret = true;
                    break;
                case ((int)states.activevdni):
                    ret = true;
                    break;
                default:
                    ret = true;
                    break;
            }
            return ret;
        }
    }
}
