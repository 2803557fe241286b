/*
 * Holds one kind of printer counter: a list of OID strings that can identify it, together with a
 * CounterCategory and a CounterValueType that label what the counter means. Instances are plain
 * mutable holders with no checks, so whatever list the caller passes in or assigns is the one kept
 * and read later. The static translateCounterValueToReadableString is independent of any instance:
 * it turns a CounterValueType into a display label, and for any value it has no case for, it falls
 * back to the enum member's own name.
 */
using System.Collections.Generic;

namespace QuaneVex.Agents.ClickCountAgent
{
    /// <summary>
    /// All three pieces of state can be read and replaced through properties at any time after
    /// construction, so nothing stops category, value type and OIDs from being changed separately.
    /// </summary>
    public class ClickCountObject
    {
        /// <summary>
        /// list with all oids which can identify the given category of the printer
        /// </summary>
        private List<string> oids = new List<string>();

        /// <summary>
        /// list with all oids which can identify the given category of the printer
        /// </summary>
        public List<string> Oids
        {
            get { return oids; }
            // Assigning stores the given reference as is, null included; the caller and this
            // object then share one list, so later changes made through either are seen by both.
            set { oids = value; }
        }

        /// <summary>
        /// Finer label than Category; for example a Black category counter could carry BlackA3 or
        /// BlackSmall here, which translateCounterValueToReadableString turns into "Black:A3" or
        /// "Black:Small".
        /// </summary>
        private CounterValueType valuetype;

        public CounterValueType ValueType
        {
            get { return valuetype; }
            set { valuetype = value; }
        }

        /// <summary>
        /// Broad group taken from the CounterCategory enum, kept apart from ValueType, which
        /// carries the detailed meaning.
        /// </summary>
        private CounterCategory category;

        public CounterCategory Category
        {
            get { return category; }
            set { category = value; }
        }

        /// <summary>
        /// This is the only constructor, so the empty list created by the field initializer is
        /// always replaced by the argument, and a null argument leaves Oids null. The argument
        /// order is category before value type, unlike the order in which the properties are
        /// declared.
        /// </summary>
        public ClickCountObject(List<string> oids, CounterCategory category, CounterValueType valType)
        {
            // Keeps the caller's list instance rather than a copy, the same sharing as with the
            // Oids setter.
            this.oids = oids;
            this.category = category;
            this.valuetype = valType;
        }
        
        /// <summary>
        /// Maps each listed enum value to a fixed label through one switch. Most labels join a main
        /// group and its qualifiers with colons, for example BlackDual gives "Black:Dual" and
        /// CopyDualColorLarge gives "Copy:Color:Dual:Large". Others are plain words with spaces,
        /// such as "Pages left black" or "Tray 3". The method is static and reads no instance
        /// state, so it can be called without a ClickCountObject.
        /// </summary>
        public static string translateCounterValueToReadableString(CounterValueType type)
        {
            // Every path through the switch, default included, assigns result before the return,
            // so this empty initial value is never what the method returns.
            string result = string.Empty;
            switch (type)
            {
                // Machine-level counters come first; the Alt and Duplex variants add their
                // qualifier after a colon.
                case CounterValueType.Machine:
                    result = "Machine";
                    break;
                case CounterValueType.MachineAlt:
                    result = "Machine:Alt";
                    break;
                case CounterValueType.MachineDuplex:
                    result = "Machine:Duplex";
                    break;
                case CounterValueType.Black:
                    result = "Black";
                    break;
                case CounterValueType.BlackSingle:
                    result = "Black:Single";
                    break;
                case CounterValueType.BlackDual:
                    result = "Black:Dual";
                    break;
                case CounterValueType.BlackA3:
                    result = "Black:A3";
                    break;
                case CounterValueType.BlackA4:
                    result = "Black:A4";
                    break;
                case CounterValueType.BlackA5:
                    result = "Black:A5";
                    break;
                case CounterValueType.BlackA6:
                    result = "Black:A6";
                    break;
                case CounterValueType.BlackSmall:
                    result = "Black:Small";
                    break;
                case CounterValueType.BlackLarge:
                    result = "Black:Large";
                    break;
                case CounterValueType.Cyan:
                    result = "Cyan";
                    break;
                case CounterValueType.Magenta:
                    result = "Magenta";
                    break;
                case CounterValueType.Yellow:
                    result = "Yellow";
                    break;
                // Copy labels put the colour mode after "Copy" and the size last. The Dual
                // variants are written as "Color:Dual" even though the enum names start with
                // CopyDual.
                case CounterValueType.CopyBlack:
                    result = "Copy:Black";
                    break;
                case CounterValueType.CopyBlackSmall:
                    result = "Copy:Black:Small";
                    break;
                case CounterValueType.CopyBlackLarge:
                    result = "Copy:Black:Large";
                    break;
                case CounterValueType.CopyColor:
                    result = "Copy:Color";
                    break;
                case CounterValueType.CopyColorSmall:
                    result = "Copy:Color:Small";
                    break;
                case CounterValueType.CopyColorLarge:
                    result = "Copy:Color:Large";
                    break;
                case CounterValueType.CopyDualColor:
                    result = "Copy:Color:Dual";
                    break;
                case CounterValueType.CopyDualColorSmall:
                    result = "Copy:Color:Dual:Small";
                    break;
                case CounterValueType.CopyDualColorLarge:
                    result = "Copy:Color:Dual:Large";
                    break;
                case CounterValueType.Color:
                    result = "Color";
                    break;
                case CounterValueType.ColorSingle:
                    result = "Color:Single";
                    break;
                case CounterValueType.ColorSingleLarge:
                    result = "Color:Single:Large";
                    break;
                case CounterValueType.ColorDual:
                    result = "Color:Dual";
                    break;
                case CounterValueType.ColorDualLarge:
                    result = "Color:Dual:Large";
                    break;
                // For the single-sided sized colour values, the label puts "Single" before the
                // paper size, the reverse of the enum name: ColorA3Single gives "Color:Single:A3",
                // while plain ColorA3 gives "Color:A3".
                case CounterValueType.ColorA3Single:
                    result = "Color:Single:A3";
                    break;
                case CounterValueType.ColorA3:
                    result = "Color:A3";
                    break;
                case CounterValueType.ColorA4:
                    result = "Color:A4";
                    break;
                case CounterValueType.ColorA4Single:
                    result = "Color:Single:A4";
                    break;
                case CounterValueType.ColorA5:
                    result = "Color:A5";
                    break;
                case CounterValueType.ColorA5Single:
                    result = "Color:Single:A5";
                    break;
                case CounterValueType.ColorB4:
                    result = "Color:B4";
                    break;
                case CounterValueType.ColorB4Single:
                    result = "Color:Single:B4";
                    break;
                case CounterValueType.ColorB5:
                    result = "Color:B5";
                    break;
                case CounterValueType.ColorB5Single:
                    result = "Color:Single:B5";
                    break;
                case CounterValueType.ColorOther:
                    result = "Color:Other";
                    break;
                case CounterValueType.ColorOtherSingle:
                    result = "Color:Single:Other";
                    break;
                case CounterValueType.ColorSmall:
                    result = "Color:Small";
                    break;
                case CounterValueType.ColorLarge:
                    result = "Color:Large";
                    break;
                // Both values in this pair share the "Full/Single" part with a slash inside one
                // segment and differ only in the last segment, Small or Large.
                case CounterValueType.ColorFullSingleSmall:
                    result = "Color:Full/Single:Small";
                    break;
                case CounterValueType.ColorFullSingleLarge:
                    result = "Color:Full/Single:Large";
                    break;
                case CounterValueType.Scan:
                    result = "Scan";
                    break;
                case CounterValueType.ScanBlack:
                    result = "Scan:Black";
                    break;
                case CounterValueType.ScanColor:
                    result = "Scan:Color";
                    break;
                case CounterValueType.ScanADF:
                    result = "Scan:ADF";
                    break;
                // The scanned-page and picture counters use spaced wording instead of the colon
                // form, so code that splits labels on ':' sees each of these as a single segment.
                case CounterValueType.ScannedADFPages:
                    result = "Scanned ADF pages";
                    break;
                case CounterValueType.ScannedFlatbedPage:
                    result = "Scanned flatbed page";
                    break;
                // Two enum members share one label through case fall-through: A3 and A3Normal both
                // yield "A3", so the label alone cannot tell them apart.
                case CounterValueType.A3:
                case CounterValueType.A3Normal:
                    result = "A3";
                    break;
                case CounterValueType.A3Single:
                    result = "A3:Single";
                    break;
                // Labels for rough paper use a space rather than a colon before the qualifier,
                // giving "A3 rough" and "A4 rough".
                case CounterValueType.A3Rough:
                    result = "A3 rough";
                    break;
                case CounterValueType.A4:
                    result = "A4";
                    break;
                case CounterValueType.A4Rough:
                    result = "A4 rough";
                    break;
                case CounterValueType.A4Single:
                    result = "A4:Single";
                    break;
                case CounterValueType.A5:
                    result = "A5";
                    break;
                case CounterValueType.A5Single:
                    result = "A5:Single";
                    break;
                case CounterValueType.B3:
                    result = "B3";
                    break;
                case CounterValueType.B4:
                    result = "B4";
                    break;
                case CounterValueType.B4Single:
                    result = "B4:Single";
                    break;
                case CounterValueType.B5:
                    result = "B5";
                    break;
                case CounterValueType.B5Single:
                    result = "B5:Single";
                    break;
                case CounterValueType.B6:
                    result = "B6";
                    break;
                case CounterValueType.Val8x13:
                    result = "8x3";
                    break;
                case CounterValueType.Val8k:
                    result = "8k";
                    break;
                case CounterValueType.Val16k:
                    result = "16k";
                    break;
                case CounterValueType.Folio:
                    result = "Folio";
                    break;
                case CounterValueType.Legal:
                    result = "Legal";
                    break;
                case CounterValueType.Letter:
                    result = "Letter";
                    break;
                case CounterValueType.Statement:
                    result = "Statement";
                    break;
                case CounterValueType.Single:
                    result = "Single";
                    break;
                case CounterValueType.Double:
                    result = "Double";
                    break;
                case CounterValueType.Sheets:
                    result = "Sheets";
                    break;
                // The enum members are named Transmission in the singular for Black and Color, but
                // all three labels begin with the plural "Transmissions".
                case CounterValueType.Transmissions:
                    result = "Transmissions";
                    break;
                case CounterValueType.TransmissionBlack:
                    result = "Transmissions:Black";
                    break;
                case CounterValueType.TransmissionColor:
                    result = "Transmissions:Color";
                    break;
                case CounterValueType.Monochrome:
                    result = "Monochrome";
                    break;
                case CounterValueType.Other:
                    result = "Other";
                    break;
                case CounterValueType.OtherSingle:
                    result = "Other:Single";
                    break;
                case CounterValueType.Print:
                    result = "Print";
                    break;
                // Send counters follow the same colour split as Scan: the plain value gives
                // "Send", and the colour variants give "Send:Black" and "Send:Color".
                case CounterValueType.SendBlack:
                    result = "Send:Black";
                    break;
                case CounterValueType.SendColor:
                    result = "Send:Color";
                    break;
                case CounterValueType.Send:
                    result = "Send";
                    break;
                case CounterValueType.PagesLeftBlack:
                    result = "Pages left black";
                    break;
                case CounterValueType.PagesLeftCyan:
                    result = "Pages left cyan";
                    break;
                // The doubled backslash is a C# escape, so the returned text holds a single
                // backslash between "cyan" and "MainKit".
                case CounterValueType.PagesLeftCyanMaintenanceKit:
                    result = "Pages left cyan\\MainKit";
                    break;
                case CounterValueType.PagesLeftMagenta:
                    result = "Pages left magenta";
                    break;
                case CounterValueType.PagesLeftYellow:
                    result = "Pages left yellow";
                    break;
                // Input tray counters are numbered in the labels: TrayOne to TrayFive give "Tray
                // 1" to "Tray 5".
                case CounterValueType.TrayOne:
                    result = "Tray 1";
                    break;
                case CounterValueType.TrayTwo:
                    result = "Tray 2";
                    break;
                case CounterValueType.TrayThree:
                    result = "Tray 3";
                    break;
                case CounterValueType.TrayFour:
                    result = "Tray 4";
                    break;
                case CounterValueType.TrayFive:
                    result = "Tray 5";
                    break;
                case CounterValueType.DocumentFeeder:
                    result = "Document feeder";
                    break;
                case CounterValueType.DocumentGlas:
                    result = "Document glas";
                    break;
                case CounterValueType.ADFPictures:
                    result = "ADF pictures";
                    break;
                case CounterValueType.ADFFaxPictures:
                    result = "ADF fax pictures";
                    break;
                case CounterValueType.FlatbetPictures:
                    result = "Flatbed pictures";
                    break;
                // Any value without a case, including each member added to the enum later and any
                // undefined numeric value cast to the enum, returns Enum.ToString(). That gives
                // the member name, or the number as text when no member matches, so the method
                // never returns null or an empty string.
                default:
                    result = type.ToString();
                    break;
            }
            return result;
        }
    }
}
