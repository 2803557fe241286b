/*
 * Handles timespan text in two directions. As a format provider, it hands itself to composite
 * formatting so that timespan arguments are written with invariant-culture patterns. The static
 * Parse method reads settings values written as a whole number and a unit joined by '|', such as
 * "15|min". Parsing and formatting use different syntaxes, so Format output cannot be fed back to
 * Parse.
 */
using System;
using System.Globalization;

namespace QuaneVex.Util.Formatting;

/// <summary>
/// Parser and formatter methods for timespans used by various settings types
/// </summary>
public class TimeSpanFormatter : IFormatProvider, ICustomFormatter
{
    public object GetFormat(Type formatType)
    {
        if (formatType == typeof(ICustomFormatter))
        {
            // Only custom-formatter requests get this instance, so Format below is used for each
            // argument.
            return this;
        }

        return null;
    }

    public string Format(string format, object arg, IFormatProvider formatProvider)
    {
        if (arg is TimeSpan ts)
        {
            // With the invariant culture, output does not change with the current culture's
            // separators.
            return ts.ToString(format, CultureInfo.InvariantCulture);
        }

        return null;
    }

    /// <summary>
    /// Parses a timespan from a string value
    /// </summary>
    /// <param name="input">Formatted value</param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="FormatException"></exception>
    public static TimeSpan Parse(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            throw new ArgumentNullException(nameof(input));
        }

        // For example, "2|h" splits into "2" and "h", which gives two hours; "1|M" gives 30 days.
        var parts = input.Split('|');

        if (parts.Length != 2)
        {
            throw new FormatException("Invalid format. Value and unit must be divided by '|' .");
        }

        var valuePart = parts[0];
        var unitPart = parts[1];

        // A leading sign is accepted, so "-5|min" yields a negative span.
        if (!int.TryParse(valuePart, out var value))
        {
            throw new FormatException("Invalid numeric value.");
        }

        // Units are matched case-insensitively, so "min" means minutes and "M" or "m" means
        // months.
        switch (unitPart.ToUpper())
        {
            case "MIN":
                return TimeSpan.FromMinutes(value);
            case "H":
                return TimeSpan.FromHours(value);
            case "D":
                return TimeSpan.FromDays(value);
            case "M":
                return TimeSpan.FromDays(value * 30);
            default:
                throw new FormatException("Invalid time unit.");
        }
    }
}
