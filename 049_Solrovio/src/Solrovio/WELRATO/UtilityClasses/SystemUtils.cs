using System.Globalization;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>System facts handed to installer scripts.</summary>
    public static class SystemUtils
    {
        /// <summary>The installed UI language as decimal LCID text, e.g. "1031" for German.</summary>
        public static string GetLCID() => CultureInfo.InstalledUICulture.LCID.ToString(CultureInfo.InvariantCulture);
    }
}
