/*
 * Wraps a pointer-sized value as a distinct handle type that compares by address. Conversions out
 * to void* and nint are implicit, while conversions in from void*, nint or nuint need an explicit
 * cast. The default instance holds a null pointer, which is what Null returns and what IsNull
 * tests for.
 */
#pragma warning disable

namespace Windows.Win32.Foundation
{
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal readonly unsafe struct HGLOBAL : global::System.IEquatable<HGLOBAL>
    {
        /// <summary>
        /// The struct's only state, so copying the struct copies the handle value and nothing it
        /// points to.
        /// </summary>
        internal readonly void* Value;

        internal HGLOBAL(void* value)
        {
            this.Value = value;
        }

        internal HGLOBAL(nint value)
            : this((void*)value)
        {
        }

        internal static Windows.Win32.Foundation.HGLOBAL Null => default;

        /// <summary>
        /// Casting to nuint compares the address with zero as a plain number.
        /// </summary>
        internal bool IsNull => (nuint)Value == 0;

        public static implicit operator void*(Windows.Win32.Foundation.HGLOBAL value) => value.Value;

        public static explicit operator Windows.Win32.Foundation.HGLOBAL(void* value) => new Windows.Win32.Foundation.HGLOBAL(value);

        /// <summary>
        /// Equality compares addresses only, so two handles are equal exactly when they hold the
        /// same value.
        /// </summary>
        public static bool operator ==(Windows.Win32.Foundation.HGLOBAL left, Windows.Win32.Foundation.HGLOBAL right) => left.Value == right.Value;

        public static bool operator !=(Windows.Win32.Foundation.HGLOBAL left, Windows.Win32.Foundation.HGLOBAL right) => !(left == right);

        /// <inheritdoc />
        public bool Equals(Windows.Win32.Foundation.HGLOBAL other) => Value == other.Value;

        /// <inheritdoc />
        public override bool Equals(object? obj) => obj is Windows.Win32.Foundation.HGLOBAL other && Equals(other);

        /// <inheritdoc />
        public override int GetHashCode() => unchecked((int)Value);

        /// <inheritdoc />
        public override string ToString() => $"0x{(nuint)Value:x}";

        /// <summary>
        /// Widening to nint preserves every bit of the address on both 32-bit and 64-bit processes.
        /// </summary>
        public static implicit operator nint(Windows.Win32.Foundation.HGLOBAL value) => (nint)value.Value;

        /// <summary>
        /// Both integer casts go through ToPointer, so the bit pattern becomes the address
        /// unchanged.
        /// </summary>
        public static explicit operator Windows.Win32.Foundation.HGLOBAL(nint value) => new Windows.Win32.Foundation.HGLOBAL(value.ToPointer());

        public static explicit operator Windows.Win32.Foundation.HGLOBAL(nuint value) => new Windows.Win32.Foundation.HGLOBAL(value.ToPointer());
    }
}
