using System.Globalization;

namespace QuaneVex.Utilities
{
    /// <summary>
    /// Numbers read from settings and device answers, and written into messages, independent of
    /// the machine's culture.
    /// </summary>
    public static class NumberTools
    {
        /// <summary>"1,5" and "1.5" both read as 1.5; text that is no number throws FormatException.</summary>
        public static double convert(string value)
        {
            return double.Parse(value.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>At most two decimals, with a dot: 2.456 gives "2.46".</summary>
        public static string format(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
