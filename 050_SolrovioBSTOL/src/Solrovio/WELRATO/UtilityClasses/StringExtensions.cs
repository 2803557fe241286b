using System;
using System.Security.Cryptography;
using System.Text;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Provides extension methods for the <see cref="String"/> class.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Get SHA256 hash of string
        /// </summary>
        public static string Sha256Hash(this string self)
        {
            // Each call builds a new hash object, so the method holds no shared state. The result
            // is Base64 text, not hex, for example 44 characters for any input.
            using (var sha256 = new SHA256Managed())
            {
                var hashBytes = Encoding.UTF8.GetBytes(self);
                return Convert.ToBase64String(sha256.ComputeHash(hashBytes));
            }
        }

        public static bool ContainsInvalidUnicode(string input)
        {
            if (string.IsNullOrEmpty(input)) {
                return false;
            }

            for (int i = 0; i < input.Length; i++) {
                char current = input[i];

                // A high surrogate is valid only when a low surrogate follows it straight away. If
                // one ends the string, it counts as invalid.
                if (char.IsHighSurrogate(current)) {
                    if (i + 1 >= input.Length || !char.IsLowSurrogate(input[i + 1])) {
                        return true;
                    }

                    // Skip the low half of a valid pair so that the else-branch never sees it as a
                    // stray low surrogate.
                    i++;
                }
                else if (char.IsLowSurrogate(current)) {
                    // it is invalid if we find a Low-Surrogate at this point
                    // because if this is a pair we would have read both of them in the previous if-block
                    return true;
                }
            }

            return false;
        }

    }
}
