using System;

namespace QuaneVex.Utilities {
    /// <summary>
    /// Small language helpers, imported with "using static" (337 UpdateRunner).
    /// </summary>
    public static class LanguageUtils {
        /// <summary>
        /// Runs the action and swallows any exception it throws, for best-effort clean-ups such
        /// as deleting a marker file that may not exist.
        /// </summary>
        public static void IgnoreErrors(Action action) {
            try {
                action();
            }
            catch (Exception) {
            }
        }
    }
}
