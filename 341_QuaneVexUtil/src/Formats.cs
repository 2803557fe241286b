/*
 * Keeps the older DATETIME constant, forwarding it to Formatting.Formats.DATETIME.
 */
namespace QuaneVex.Util;

public class Formats
{
    [Obsolete("Has been moved to Formatting.Formats")]
    public static readonly string DATETIME = QuaneVex.Util.Formatting.Formats.DATETIME;
}
