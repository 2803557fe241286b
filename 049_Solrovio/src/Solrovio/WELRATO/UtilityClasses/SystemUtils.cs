// Gap filled for 049 (not in the first commit): system facts handed to installer scripts.
using System.Globalization;

namespace Solrovio.WELRATO.UtilityClasses
{
    public static class SystemUtils
    {
        /// <summary>The installed UI language as decimal LCID text, e.g. "1031" for German.</summary>
        public static string GetLCID() => CultureInfo.InstalledUICulture.LCID.ToString(CultureInfo.InvariantCulture);
    }
}
