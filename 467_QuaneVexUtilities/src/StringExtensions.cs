using System.Reflection;
using System.Text.RegularExpressions;

namespace QuaneVex.Utilities {
    public static class StringExtensions {
        private static readonly Regex placeholder = new Regex(@"\{(\w+)\}");

        /// <summary>
        /// Fills named placeholders: "{name}" becomes the value of source's property name (empty for
        /// null). Placeholders source has no property for stay as they are, so a string can be filled
        /// in steps (329's WelratoJob fills the local paths first and {filedepot} later).
        /// </summary>
        public static string FormatWith(this string format, object source) {
            if (format == null || source == null) {
                return format;
            }
            return placeholder.Replace(format, m => {
                PropertyInfo property = source.GetType().GetProperty(m.Groups[1].Value);
                return property == null ? m.Value : (property.GetValue(source, null)?.ToString() ?? string.Empty);
            });
        }
    }
}
