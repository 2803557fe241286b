using System.Drawing;
using System.Globalization;
using System.Resources;

namespace QuaneVex.Notifier.Properties
{
    /// <summary>
    /// Resources of the notifier. Strings come from Resources.resx, the tray icon
    /// from the embedded QuaneVex_Icon.ico.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("QuaneVex.Notifier.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string CONFIRM_UPGRADE => ResourceManager.GetString("CONFIRM_UPGRADE", Culture);

        internal static string CONFIRM_UPGRADE_CAPTION => ResourceManager.GetString("CONFIRM_UPGRADE_CAPTION", Culture);

        internal static Icon QuaneVex_Icon
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("QuaneVex.Notifier.Properties.QuaneVex_Icon.ico"))
                {
                    return new Icon(stream);
                }
            }
        }
    }
}
