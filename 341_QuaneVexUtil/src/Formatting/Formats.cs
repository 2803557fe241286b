/*
 * Holds a shared date-time pattern with comma-separated milliseconds and offset.
 */
using System;

namespace QuaneVex.Util.Formatting
{
    public class Formats
    {
        public static readonly String DATETIME = "yyyy-MM-ddTHH:mm:ss,fffzz";
    }
}
