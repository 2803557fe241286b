using System.Globalization;

namespace QuaneVex.Utilities
{
    /// <summary>Numbers as devices and users write them: "1.5", "1,5", " 42 " (culture-independent).</summary>
    public static class DoubleParser
    {
        /// <summary>Throws FormatException for text that is not a number.</summary>
        public static double parseDouble(string text)
        {
            var t = (text ?? string.Empty).Trim();
            if (t.IndexOf(',') >= 0 && t.IndexOf('.') < 0)
                t = t.Replace(',', '.');
            return double.Parse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
        }
    }
}
