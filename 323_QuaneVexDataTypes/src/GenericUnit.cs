using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes
{
    /// <summary>
    /// This class handles the measurement unit by itself
    /// </summary>
    public class GenericUnit
    {
        private const string SPLIT_CHAR = "|";
        /// <summary>
        /// 1073741824 still fits in int. Products with a parsed long are computed in long.
        /// </summary>
        private const int BYTES_TO_GIGABYTE = 1024 * 1024 * 1024;
        private const int BYTES_TO_MEGABYTE = 1024 * 1024;
        private const int BYTES_TO_KILOBYTE = 1024;

        private long byteValue = 0;
        /// <summary>
        /// Holds the number exactly as given, before conversion. Example: "3|KB" gives 3 here and
        /// 3072 bytes.
        /// </summary>
        private long customValue = 0;
        private MeasurementUnit unit;

        public static GenericUnit ZeroUnit
        {
            get
            {
                return new GenericUnit(0, MeasurementUnit.BYTE);
            }
        }

        public long CustomValue
        {
            get { return this.customValue; }
        }

        public MeasurementUnit Unit
        {
            get { return this.unit; }
        }

        public string UnitAsString
        {
            get { return unitAsString(this.unit); }
        }

        /// <summary>
        /// Throws for a unit that is neither a size nor PERCENT.
        /// </summary>
        public string unitAsString(MeasurementUnit unit)
        {
            switch (unit)
            {
                case MeasurementUnit.BYTE:
                    return "Bytes";
                case MeasurementUnit.KILOBYTE:
                    return "KBytes";
                case MeasurementUnit.MEGABYTE:
                    return "MBytes";
                case MeasurementUnit.GIGABYTE:
                    return "GBytes";
                case MeasurementUnit.PERCENT:
                    return "%";
                default:
                    throw new Exception("Failure with unit, unit = " + unit.ToString());
            }
        }

        /// <summary>
        /// Generic unit uses Byte as base unit
        /// </summary>
        /// <param name="formatted">value holds eventual unit description (316|KiB/s), but it will be omitted</param>
        public GenericUnit(string formatted)
        {
            try
            {
                this.initValue(this.splitFormatted(formatted));
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// GenericUnit with custom unit, result are returned as that unit
        /// </summary>
        /// <param name="value">value to parse</param>
        /// <param name="unit">unit for this value (B,KB,MB,GB)</param>
        public GenericUnit(long value, MeasurementUnit unit)
        {
            try
            {
                String unitAsString = String.Empty;
                switch (unit)
                {
                    case MeasurementUnit.BYTE:
                        unitAsString = "B";
                        break;
                    case MeasurementUnit.KILOBYTE:
                        unitAsString = "KB";
                        break;
                    case MeasurementUnit.MEGABYTE:
                        unitAsString = "MB";
                        break;
                    case MeasurementUnit.GIGABYTE:
                        unitAsString = "GB";
                        break;
                    case MeasurementUnit.PERCENT:
                        unitAsString = "%";
                        break;
                    default:
                        throw new Exception("Not a supported Measurement Value");
                }

                String[] data = new String[]{ value.ToString(), unitAsString };
                this.initValue(data);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        #region "generic get methods"
        /// <summary>
        /// Integer division truncates. Example: 1536 bytes read as KB gives 1. PERCENT gives the
        /// stored number unchanged.
        /// </summary>
        public long getAsCustom(MeasurementUnit unit)
        {
            switch (unit)
            {
                case MeasurementUnit.BYTE:
                    return this.getAsByte();
                case MeasurementUnit.KILOBYTE:
                    return this.getAsKByte();
                case MeasurementUnit.MEGABYTE:
                    return this.getAsMByte();
                case MeasurementUnit.GIGABYTE:
                    return this.getAsGByte();
                case MeasurementUnit.PERCENT:
                    return this.getAsByte();
                default:
                    throw new Exception ("Not a supported Measurement Value");
            }
        }

        public long getAsUnit()
        {
            return this.getAsCustom(this.unit);
        }

        public long getAsByte()
        {
            return this.byteValue;
        }

        public long getAsKByte()
        {
            return this.byteValue / BYTES_TO_KILOBYTE;
        }

        public long getAsMByte()
        {
            return this.byteValue / BYTES_TO_MEGABYTE;
        }

        public long getAsGByte()
        {
            return this.byteValue / BYTES_TO_GIGABYTE;
        }
        #endregion
  
        /// <summary>
        /// Splits the formatted string into an array
        /// </summary>
        /// <param name="formatted">e.g 316|B/s</param>
        /// <returns>an array with 2 entries</returns>
        private string[] splitFormatted(string formatted)
        {
            if (!formatted.Contains(SPLIT_CHAR))
                throw new Exception(String.Format("No {0} as string seperator was found, e.g 100{1}MB", SPLIT_CHAR, SPLIT_CHAR));

            // Only the first two parts are read. Extra "|" segments are ignored.
            return formatted.Split(new string[] { SPLIT_CHAR }, StringSplitOptions.None);
        }

        /// <summary>
        /// Fills the values generic 
        /// </summary>
        /// <param name="expData">an array with 2 entries</param>
        private void initValue(string[] expData)
        {
            this.customValue = Int64.Parse(expData[0]);

            switch (expData[1].ToUpper())
            {
                case "B":
                    this.unit = MeasurementUnit.BYTE;
                    this.byteValue = Int64.Parse(expData[0]);
                    break;
                case "KB":
                    this.unit = MeasurementUnit.KILOBYTE;
                    this.byteValue = Int64.Parse(expData[0]) * BYTES_TO_KILOBYTE;
                    break;
                case "MB":
                    this.unit = MeasurementUnit.MEGABYTE;
                    // Arithmetic is unchecked. GB counts above about 8.5 billion wrap silently.
                    this.byteValue = Int64.Parse(expData[0]) * BYTES_TO_MEGABYTE;
                    break;
                case "GB":
                    this.unit = MeasurementUnit.GIGABYTE;
                    this.byteValue = Int64.Parse(expData[0]) * BYTES_TO_GIGABYTE;
                    break;
                case "%":
                    this.unit = MeasurementUnit.PERCENT;
                    // The percent number is kept as it is, so percents compare with each other.
                    this.byteValue = Int64.Parse(expData[0]);
                    break;
                default:
                    throw new Exception("No supported Unit chosen, available are Byte,Kilobyte,Megabyte and Gigabyte");
            }
        }

        #region "Operator override"
        private static bool sameUnit(GenericUnit g1, GenericUnit g2)
        {
            return g1.Unit.Equals(g2.Unit);
        }

        /// <summary>
        /// g2 is truncated into g1's unit and the result keeps g1's unit. Example: 1 MB + 512 KB
        /// gives 0 MB added, so the result is 1 MB.
        /// </summary>
        public static GenericUnit operator +(GenericUnit g1, GenericUnit g2)
        {
            long addedValue;
            if (sameUnit(g1, g2))
                addedValue = g1.getAsUnit() + g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() + g2.getAsCustom(g1.Unit);

            return new GenericUnit(addedValue, g1.Unit);
        }

        public static GenericUnit operator -(GenericUnit g1, GenericUnit g2)
        {
            long addedValue;
            if (sameUnit(g1, g2))
                addedValue = g1.getAsUnit() - g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() - g2.getAsCustom(g1.Unit);

            return new GenericUnit(addedValue, g1.Unit);
        }

        public static GenericUnit operator *(GenericUnit g1, GenericUnit g2)
        {
            long addedValue;
            if (sameUnit(g1, g2))
                addedValue = g1.getAsUnit() * g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() * g2.getAsCustom(g1.Unit);

            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Throws DivideByZeroException when g2 is zero. With different units the ratio is taken
        /// in bytes.
        /// </summary>
        public static GenericUnit operator /(GenericUnit g1, GenericUnit g2)
        {
            long addedValue;
            if (sameUnit(g1, g2))
                addedValue = g1.getAsUnit() / g2.getAsUnit();
            else
                addedValue = g1.getAsByte() / g2.getAsByte();

            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Adds an int to an generic unit
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericUnit operator +(GenericUnit g1, int i)
        {
            // The int is counted in g1's own unit. Example: 2 MB + 1 gives 3 MB.
            long addedValue = g1.getAsUnit() + i;
            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Substracts an int to an generic unit
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericUnit operator -(GenericUnit g1, int i)
        {
            long addedValue = g1.getAsUnit() - i;
            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Multiplies an generic unit with an int
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericUnit operator *(GenericUnit g1, int i)
        {
            long addedValue = g1.getAsUnit() * i;
            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Divides an generic unit by an value
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericUnit operator /(GenericUnit g1, int i)
        {
            long addedValue = g1.getAsUnit() / i;
            return new GenericUnit(addedValue, g1.Unit);
        }

        /// <summary>
        /// Is a GenericUnit smaller than another
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator <(GenericUnit g1, GenericUnit g2)
        {
            // Ordering compares bytes, so 1 MB equals 1024 KB. A null operand throws
            // NullReferenceException; only == and != handle null.
            return g1.getAsByte() < g2.getAsByte();
        }

        /// <summary>
        /// Is a GenericUnit bigger than another
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator >(GenericUnit g1, GenericUnit g2)
        {
            return g1.getAsByte() > g2.getAsByte();
        }

        /// <summary>
        /// Are two GenericUnit equal
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator ==(GenericUnit g1, GenericUnit g2)
        {
            // Reference check first, so two nulls are equal and the same instance is equal without
            // any conversion.
            if (System.Object.ReferenceEquals(g1, g2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)g1 == null) || ((object)g2 == null))
            {
                return false;
            }

            return g1.getAsByte() == g2.getAsByte();
        }

        /// <summary>
        /// Are two GenericUnit not equal
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator !=(GenericUnit g1, GenericUnit g2)
        {
            if (System.Object.ReferenceEquals(g1, g2))
            {
                return false;
            }

            // If one is null, but not both, return true.
            if (((object)g1 == null) || ((object)g2 == null))
            {
                return true;
            }

            return !(g1.getAsByte() == g2.getAsByte());
        }

        /// <summary>
        /// Is a GenericUnit smaller or equal than another
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator <=(GenericUnit g1, GenericUnit g2)
        {
            return g1.getAsByte() <= g2.getAsByte();
        }

        /// <summary>
        /// Is a GenericUnit bigger or equal than another
        /// </summary>
        /// <param name="g1">a generic unit</param>
        /// <param name="g2">an other generic unit</param>
        /// <returns></returns>
        public static Boolean operator >=(GenericUnit g1, GenericUnit g2)
        {
            return g1.getAsByte() >= g2.getAsByte();
        }
        #endregion

        #region "Object override"
        /// <summary>
        /// The hash is taken from the byte value, so it agrees with Equals, which compares bytes.
        /// </summary>
        public override int GetHashCode()
        {
            return this.byteValue.GetHashCode();
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;

            return this.getAsByte() == ((GenericUnit)obj).getAsByte();
        }

        public override String ToString()
        {
            return this.getAsUnit() + " " + this.UnitAsString;
        }

        public String ToString(MeasurementUnit unit)
        {
            return this.getAsCustom(unit) + " " + this.unitAsString(unit);
        }
        #endregion
    }
}
