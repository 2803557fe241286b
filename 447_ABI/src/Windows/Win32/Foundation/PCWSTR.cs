/*
 * Wraps a pointer to a read-only, NUL-terminated UTF-16 string. Its length is found by scanning
 * for the terminator, and the text can be read as a managed string or a span over the native
 * memory. Equality compares addresses, not contents.
 */
#pragma warning disable

namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal readonly unsafe struct PCWSTR : global::System.IEquatable<PCWSTR>
    {
        /// <summary>
        /// May be null; Length, ToString and AsSpan each treat a null pointer as no text.
        /// </summary>
        internal readonly char* Value;

        internal PCWSTR(char* value)
        {
            this.Value = value;
        }

        public static explicit operator char*(Windows.Win32.Foundation.PCWSTR value) => value.Value;

        public static implicit operator Windows.Win32.Foundation.PCWSTR(char* value) => new Windows.Win32.Foundation.PCWSTR(value);

        /// <inheritdoc />
        public bool Equals(Windows.Win32.Foundation.PCWSTR other) => Value == other.Value;

        /// <inheritdoc />
        public override bool Equals(object? obj) => obj is Windows.Win32.Foundation.PCWSTR other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => unchecked((int)Value);

        /// <summary>
        /// Scans for the terminator on every call, so the cost grows with the string's length. For
        /// example, with "ab" followed by a NUL the scan stops two characters in and returns 2; a
        /// null pointer returns 0.
        /// </summary>
        internal int Length
        {
            get
            {
                var ptr = Value;

                if (ptr != null)
                {
                    while (*ptr != '\0')
                    {
                        ptr++;
                    }
                }

                // The checked cast throws OverflowException if the distance to the terminator is
                // larger than int.MaxValue characters.
                return checked((int)(ptr - Value));
            }
        }

        /// <inheritdoc />
        public override string ToString() => Value != null ? new string(Value) : default;

        /// <summary>
        /// The span excludes the terminator and reads memory the struct does not own, so it is
        /// valid only while the native buffer stays alive; a null pointer gives an empty span.
        /// </summary>
        internal global::System.ReadOnlySpan<char> AsSpan() => Value != null ? new global::System.ReadOnlySpan<char>(Value, this.Length) : default;

        private string DebuggerDisplay => ToString();
    }
}
