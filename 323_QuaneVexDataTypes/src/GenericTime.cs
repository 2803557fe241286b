using System;
using QuaneVex.DataTypes.Enums;

namespace QuaneVex.DataTypes
{
    /// <summary>
    /// Duration stored as milliseconds, together with the unit it was created in. getAsUnit and
    /// ToString report in that unit, and integer division truncates the result.
    /// </summary>
    public class GenericTime
    {
        private const string SPLIT_CHAR = "|";
        private const int MILLISECONDS_TO_SECONDS = 1000;
        private const int MILLISECONDS_TO_MINUTES = 1000 * 60;
        private const int MILLISECONDS_TO_HOURS = 1000 * 60 * 60;
        /// <summary>
        /// Days (86400000) and weeks (604800000) still fit in int. Multiplying a parsed long by
        /// them is done in long.
        /// </summary>
        private const int MILLISECONDS_TO_DAYS = 1000 * 60 * 60 * 24;
        private const int MILLISECONDS_TO_WEEKS = 1000 * 60 * 60 * 24 * 7;
        /// <summary>
        /// 2551392000 ms is about 29.53 days per month. 31556952000 ms is 365.2425 days per year.
        /// </summary>
        private const long MILLISECONDS_TO_MONTHS = 2551392000L;
        private const long MILLISECONDS_TO_YEARS = 31556952000L;

        private long milSecondsValue = 0;
        private long customValue = 0;
        private MeasurementUnit unit;

        /// <summary>
        /// Returns a new instance on every call, so callers never share one zero value.
        /// </summary>
        public static GenericTime ZeroUnit
        {
            get { return new GenericTime(0, MeasurementUnit.MILLISECONDS); }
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
        /// These long names differ from the short codes the parser accepts. ToString output such as
        /// "5 seconds" has no "|" and cannot be passed back to the string constructor.
        /// </summary>
        public string unitAsString(MeasurementUnit unit)
        {
            switch (unit)
            {
                case MeasurementUnit.MILLISECONDS:
                    return "miliseconds";
                case MeasurementUnit.SECONDS:
                    return "seconds";
                case MeasurementUnit.MINUTES:
                    return "minutes";
                case MeasurementUnit.HOURS:
                    return "hours";
                case MeasurementUnit.DAYS:
                    return "days";
                case MeasurementUnit.WEEKS:
                    return "weeks";
                case MeasurementUnit.MONTHS:
                    return "months";
                case MeasurementUnit.YEARS:
                    return "years";
                default:
                    throw new Exception("Failure with unit, unit = " + unit.ToString());
            }
        }

        /// <summary>
        /// Generic Time used Milliseconds as base Unit
        /// </summary>
        /// <param name="formatted">value holds eventual unit description (316|KiB/s), but it will be omitted</param>
        public GenericTime(string formatted)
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
        /// GenericTime with custom unit, result are returned as that unit
        /// </summary>
        /// <param name="value">value to parse</param>
        /// <param name="unit">unit for this time (ms,s,min,...)</param>
        public GenericTime(long value, MeasurementUnit unit)
        {
            try
            {
                String unitAsString = String.Empty;
                switch (unit)
                {
                    case MeasurementUnit.MILLISECONDS:
                        unitAsString = "ms";
                        break;
                    case MeasurementUnit.SECONDS:
                        unitAsString = "s";
                        break;
                    case MeasurementUnit.MINUTES:
                        unitAsString = "min";
                        break;
                    case MeasurementUnit.HOURS:
                        unitAsString = "h";
                        break;
                    case MeasurementUnit.DAYS:
                        unitAsString = "d";
                        break;
                    case MeasurementUnit.WEEKS:
                        unitAsString = "w";
                        break;
                    case MeasurementUnit.MONTHS:
                        unitAsString = "m";
                        break;
                    case MeasurementUnit.YEARS:
                        unitAsString = "a";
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

        #region "get*"
        /// <summary>
        /// Integer division truncates toward zero. Example: 90000 ms read as minutes gives 1.
        /// </summary>
        public long getAsCustom(MeasurementUnit unit)
        {
            switch (unit)
            {
                case MeasurementUnit.MILLISECONDS:
                    return this.getAsMilliseconds();
                case MeasurementUnit.SECONDS:
                    return this.getAsSeconds();
                case MeasurementUnit.MINUTES:
                    return this.getAsMinutes();
                case MeasurementUnit.HOURS:
                    return this.getAsHours();
                case MeasurementUnit.DAYS:
                    return this.getAsDays();
                case MeasurementUnit.WEEKS:
                    return this.getAsWeeks();
                case MeasurementUnit.MONTHS:
                    return this.getAsMonths();
                case MeasurementUnit.YEARS:
                    return this.getAsYears();
                default:
                    throw new Exception("Not a supported Measurement Value");
            }
        }

        public long getAsUnit()
        {
            return this.getAsCustom(this.unit);
        }

        public long getAsMilliseconds()
        {
            return this.milSecondsValue;
        }

        public long getAsSeconds()
        {
            return this.milSecondsValue / MILLISECONDS_TO_SECONDS;
        }

        public long getAsMinutes()
        {
            return this.milSecondsValue / MILLISECONDS_TO_MINUTES;
        }

        public long getAsHours()
        {
            return this.milSecondsValue / MILLISECONDS_TO_HOURS;
        }

        public long getAsDays()
        {
            return this.milSecondsValue / MILLISECONDS_TO_DAYS;
        }

        public long getAsWeeks()
        {
            return this.milSecondsValue / MILLISECONDS_TO_WEEKS;
        }

        public long getAsMonths()
        {
            return this.milSecondsValue / MILLISECONDS_TO_MONTHS;
        }

        public long getAsYears()
        {
            return this.milSecondsValue / MILLISECONDS_TO_YEARS;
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
                throw new Exception(String.Format("No {0} as string seperator was found, e.g 100{1}h", SPLIT_CHAR, SPLIT_CHAR));

            // Split does not limit the number of parts. Only the first two are read, so "5|s|x"
            // gives 5 seconds, while "5|" has an empty unit and throws.
            return formatted.Split(new string[] { SPLIT_CHAR }, StringSplitOptions.None);
        }

        /// <summary>
        /// Fills the values generic 
        /// </summary>
        /// <param name="expData">an array with 2 entries</param>
        private void initValue(String[] expData)
        {
            this.customValue = Int64.Parse(expData[0]);

            // "M" means months and "MIN" means minutes. "MS" is matched as its own case and never
            // as months.
            switch (expData[1].ToUpper())
            {
                case "MS":
                    this.unit = MeasurementUnit.MILLISECONDS;
                    this.milSecondsValue = Int64.Parse(expData[0]);
                    break;
                case "S":
                    this.unit = MeasurementUnit.SECONDS;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_SECONDS;
                    break;
                case "MIN":
                    this.unit = MeasurementUnit.MINUTES;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_MINUTES;
                    break;
                case "H":
                    this.unit = MeasurementUnit.HOURS;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_HOURS;
                    break;
                case "D":
                    this.unit = MeasurementUnit.DAYS;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_DAYS;
                    break;
                case "W":
                    this.unit = MeasurementUnit.WEEKS;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_WEEKS;
                    break;
                case "M":
                    this.unit = MeasurementUnit.MONTHS;
                    // Arithmetic is unchecked, so very large counts wrap silently. Months wrap
                    // above about 3.6 billion; smaller units allow larger counts.
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_MONTHS;
                    break;
                case "A":
                    this.unit = MeasurementUnit.YEARS;
                    this.milSecondsValue = Int64.Parse(expData[0]) * MILLISECONDS_TO_YEARS;
                    break;
                default:
                    throw new Exception("No supported Unit chosen, available are Milliseconds,Seconds,Minutes,Hours,Days,Weeks,Months and Years");
            }
        }

        #region "Operator override"
        /// <summary>
        /// Only compares units. Every operator converts g2 into g1's unit, and the result always
        /// carries g1's unit.
        /// </summary>
        private static bool sameTime(GenericTime g1, GenericTime g2)
        {
            return g1.Unit.Equals(g2.Unit);
        }

        /// <summary>
        /// g2 is truncated when it is converted into g1's unit. Example: 1 h + 30 min gives 30 min
        /// as 0 h, so the result is 1 h.
        /// </summary>
        public static GenericTime operator +(GenericTime g1, GenericTime g2)
        {
            long addedValue;
            if (sameTime(g1, g2))
                addedValue = g1.getAsUnit() + g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() + g2.getAsCustom(g1.Unit);

            return new GenericTime(addedValue, g1.Unit);
        }

        public static GenericTime operator -(GenericTime g1, GenericTime g2)
        {
            long addedValue;
            if (sameTime(g1, g2))
                addedValue = g1.getAsUnit() - g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() - g2.getAsCustom(g1.Unit);

            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Both operands are plain counts in g1's unit. Example: 2 h * 3 h gives 6 h.
        /// </summary>
        public static GenericTime operator *(GenericTime g1, GenericTime g2)
        {
            long addedValue;
            if (sameTime(g1, g2))
                addedValue = g1.getAsUnit() * g2.getAsUnit();
            else
                addedValue = g1.getAsUnit() * g2.getAsCustom(g1.Unit);

            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Throws DivideByZeroException when g2 is zero. With different units the ratio is taken
        /// in milliseconds.
        /// </summary>
        public static GenericTime operator /(GenericTime g1, GenericTime g2)
        {
            long addedValue;
            if (sameTime(g1, g2))
                addedValue = g1.getAsUnit() / g2.getAsUnit();
            else
                addedValue = g1.getAsMilliseconds() / g2.getAsMilliseconds();

            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Adds an int to an generic time
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericTime operator +(GenericTime g1, int i)
        {
            // The int is counted in g1's own unit. Example: 2 h + 1 gives 3 h, and 2 min + 1 gives
            // 3 min.
            long addedValue = g1.getAsUnit() + i;
            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Substracts an int to an generic time
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericTime operator -(GenericTime g1, int i)
        {
            long addedValue = g1.getAsUnit() - i;
            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Multiplies an generic time with an int
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericTime operator *(GenericTime g1, int i)
        {
            long addedValue = g1.getAsUnit() * i;
            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Divides an generic time by an value
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="i">none generic value</param>
        /// <returns></returns>
        public static GenericTime operator /(GenericTime g1, int i)
        {
            // Integer division. Example: 5 h / 2 gives 2 h, and an int of 0 throws
            // DivideByZeroException.
            long addedValue = g1.getAsUnit() / i;
            return new GenericTime(addedValue, g1.Unit);
        }

        /// <summary>
        /// Is a GenericTime smaller than another
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator <(GenericTime g1, GenericTime g2)
        {
            // Comparisons use milliseconds, so units do not matter: 60 min and 1 h compare equal.
            // A null operand throws NullReferenceException.
            return g1.getAsMilliseconds() < g2.getAsMilliseconds();
        }

        /// <summary>
        /// Is a GenericTime bigger than another
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator >(GenericTime g1, GenericTime g2)
        {
            return g1.getAsMilliseconds() > g2.getAsMilliseconds();
        }

        /// <summary>
        /// Are two GenericTime equal
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator ==(GenericTime g1, GenericTime g2)
        {
            // Two nulls are equal, and a single null is not equal to any value.
            if (ReferenceEquals(g1, g2)) return true;
            if (ReferenceEquals(g1, null) || ReferenceEquals(g2, null)) return false;
            return g1.getAsMilliseconds() == g2.getAsMilliseconds();
        }

        /// <summary>
        /// Are two GenericTime not equal
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator !=(GenericTime g1, GenericTime g2)
        {
            return !(g1 == g2);
        }

        /// <summary>
        /// Is a GenericTime smaller or equal than another
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator <=(GenericTime g1, GenericTime g2)
        {
            return g1.getAsMilliseconds() <= g2.getAsMilliseconds();
        }

        /// <summary>
        /// Is a GenericTime bigger or equal than another
        /// </summary>
        /// <param name="g1">a generic time</param>
        /// <param name="g2">an other generic time</param>
        /// <returns></returns>
        public static Boolean operator >=(GenericTime g1, GenericTime g2)
        {
            return g1.getAsMilliseconds() >= g2.getAsMilliseconds();
        }
        #endregion

        #region "Object override"
        /// <summary>
        /// The hash depends on the millisecond value, as Equals does, so equal durations share
        /// one key in a Hashtable or Dictionary.
        /// </summary>
        public override int GetHashCode()
        {
            return this.milSecondsValue.GetHashCode();
        }

        public override Boolean Equals(Object obj)
        {
            if (obj == null || this.GetType() != obj.GetType()) return false;

            return this.getAsMilliseconds() == ((GenericTime)obj).getAsMilliseconds();
        }

        public override String ToString()
        {
            // Example: a value created as 90 s prints "90 seconds", and ToString(MINUTES) prints
            // "1 minutes".
            return this.getAsUnit() + " " + this.UnitAsString;
        }

        public String ToString(MeasurementUnit unit)
        {
            return this.getAsCustom(unit) + " " + this.unitAsString(unit);
        }
        #endregion
    }
}
