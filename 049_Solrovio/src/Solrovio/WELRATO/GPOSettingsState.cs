using System.ComponentModel;

namespace Solrovio.WELRATO
{
    /// <summary>
    /// An Enum type which is used to express the state of a group policy setting.
    /// </summary>
    internal enum GPOSettingsState
    {
        /// <summary>
        /// Description attributes hold the display text; the numeric values are fixed and should
        /// not be renumbered.
        /// </summary>
        [Description("Not configured")]
        NotConfigured = 0,

        [Description("Enabled")]
        Enabled = 1,

        [Description("Disabled")]
        Disabled = 2
    }
}
