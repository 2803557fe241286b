/*
 * Flag enumerations that mirror the Win32 print spooler constants: one selects which printers
 * EnumPrinters returns, the other decodes the Status word of PRINTER_INFO_2. Both carry [Flags],
 * so when LocalPrinterFuncs formats a status, a combined bit pattern becomes a comma-separated
 * list of names.
 */
using System;

namespace QuaneVex.Agents.LocalPrinterAgent
{
    /// <summary>
    /// Acts only as a container, so callers write LocalPrinterEnumeration.PrinterEnumFlags and
    /// LocalPrinterEnumeration.PrinterStatus.
    /// </summary>
    public class LocalPrinterEnumeration
    {

        /// <summary>
        /// Enumeration of The printers
        /// </summary>
        [Flags]

        public enum PrinterEnumFlags
        {
            PRINTER_ENUM_DEFAULT = 0x00000001,
            PRINTER_ENUM_LOCAL = 0x00000002,
            /// <summary>
            /// CONNECTIONS and FAVORITE share bit 0x4, so a value with that bit set is formatted
            /// under only one of the two names.
            /// </summary>
            PRINTER_ENUM_CONNECTIONS = 0x00000004,
            PRINTER_ENUM_FAVORITE = 0x00000004,
            PRINTER_ENUM_NAME = 0x00000008,
            PRINTER_ENUM_REMOTE = 0x00000010,
            PRINTER_ENUM_SHARED = 0x00000020,
            PRINTER_ENUM_NETWORK = 0x00000040,
            PRINTER_ENUM_EXPAND = 0x00004000,
            PRINTER_ENUM_CONTAINER = 0x00008000,
            /// <summary>
            /// ICONMASK covers exactly the eight ICON bits below it, 0x00010000 through 0x00800000.
            /// </summary>
            PRINTER_ENUM_ICONMASK = 0x00ff0000,
            PRINTER_ENUM_ICON1 = 0x00010000,
            PRINTER_ENUM_ICON2 = 0x00020000,
            PRINTER_ENUM_ICON3 = 0x00040000,
            PRINTER_ENUM_ICON4 = 0x00080000,
            PRINTER_ENUM_ICON5 = 0x00100000,
            PRINTER_ENUM_ICON6 = 0x00200000,
            PRINTER_ENUM_ICON7 = 0x00400000,
            PRINTER_ENUM_ICON8 = 0x00800000,
            PRINTER_ENUM_HIDE = 0x01000000
        }

        /// <summary>
        /// Enumeration of the printer status
        /// </summary>
        [Flags]
        public enum PrinterStatus
        {
            /// <summary>
            /// Each value is a single bit and values combine; e.g. a raw status 0x18 formats as
            /// PAPER_JAM together with PAPER_OUT. If any set bit has no name here, ToString falls
            /// back to the plain number.
            /// </summary>
            PRINTER_STATUS_BUSY = 0x00000200,
            PRINTER_STATUS_DOOR_OPEN = 0x00400000,
            PRINTER_STATUS_ERROR = 0x00000002,
            PRINTER_STATUS_INITIALIZING = 0x00008000,
            PRINTER_STATUS_IO_ACTIVE = 0x00000100,
            PRINTER_STATUS_MANUAL_FEED = 0x00000020,
            PRINTER_STATUS_NO_TONER = 0x00040000,
            PRINTER_STATUS_NOT_AVAILABLE = 0x00001000,
            PRINTER_STATUS_OFFLINE = 0x00000080,
            PRINTER_STATUS_OUT_OF_MEMORY = 0x00200000,
            PRINTER_STATUS_OUTPUT_BIN_FULL = 0x00000800,
            PRINTER_STATUS_PAGE_PUNT = 0x00080000,
            PRINTER_STATUS_PAPER_JAM = 0x00000008,
            PRINTER_STATUS_PAPER_OUT = 0x00000010,
            PRINTER_STATUS_PAPER_PROBLEM = 0x00000040,
            PRINTER_STATUS_PAUSED = 0x00000001,
            PRINTER_STATUS_PENDING_DELETION = 0x00000004,
            PRINTER_STATUS_PRINTING = 0x00000400,
            PRINTER_STATUS_PROCESSING = 0x00004000,
            PRINTER_STATUS_TONER_LOW = 0x00020000,
            PRINTER_STATUS_USER_INTERVENTION = 0x00100000,
            PRINTER_STATUS_WAITING = 0x20000000,
            PRINTER_STATUS_WARMING_UP = 0x00010000
        }
    }
}
