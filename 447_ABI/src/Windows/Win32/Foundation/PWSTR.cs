/*
 * Wraps a pointer to a writable, NUL-terminated UTF-16 buffer. Length and ToString reuse PCWSTR,
 * and AsSpan adds a writable view over the characters. It converts implicitly to char* and to
 * PCWSTR and compares by address, not by contents.
 */
#pragma warning disable

namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal readonly unsafe struct PWSTR : global::System.IEquatable<PWSTR>
    {
        /// <summary>
        /// May be null; Length, ToString and AsSpan each handle a null pointer.
        /// </summary>
        internal readonly char* Value;

        internal PWSTR(char* value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Reinterprets a native integer address as a character pointer.
        /// </summary>
        internal PWSTR(nint value)
            : this((char*)value)
        {
        }

        public static implicit operator char*(Windows.Win32.Foundation.PWSTR value) => value.Value;

        public static implicit operator Windows.Win32.Foundation.PWSTR(char* value) => new Windows.Win32.Foundation.PWSTR(value);

        public static bool operator ==(Windows.Win32.Foundation.PWSTR left, Windows.Win32.Foundation.PWSTR right) => left.Value == right.Value;

        public static bool operator !=(Windows.Win32.Foundation.PWSTR left, Windows.Win32.Foundation.PWSTR right) => !(left == right);

        /// <inheritdoc />
        public bool Equals(Windows.Win32.Foundation.PWSTR other) => Value == other.Value;

        /// <inheritdoc />
        public override bool Equals(object? obj) => obj is Windows.Win32.Foundation.PWSTR other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => unchecked((int)Value);

        /// <inheritdoc />
        public override string ToString() => new Windows.Win32.Foundation.PCWSTR(Value).ToString();

        /// <summary>
        /// The read-only view shares the same pointer, so no characters are copied.
        /// </summary>
        public static implicit operator Windows.Win32.Foundation.PCWSTR(Windows.Win32.Foundation.PWSTR value) => new Windows.Win32.Foundation.PCWSTR(value.Value);

        /// <summary>
        /// Counts up to the first NUL, not the capacity of the buffer, so spare room after the
        /// terminator is not included.
        /// </summary>
        internal int Length => new Windows.Win32.Foundation.PCWSTR(Value).Length;

        /// <summary>
        /// Writes through the span change the native buffer in place; writing a NUL inside it
        /// shortens what later Length calls report.
        /// </summary>
        internal global::System.Span<char> AsSpan() => Value != null ? new global::System.Span<char>(Value, this.Length) : default;

        private string DebuggerDisplay => ToString();
    }
}
