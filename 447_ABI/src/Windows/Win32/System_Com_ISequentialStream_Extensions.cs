/*
 * Adds span-based overloads of ISequentialStream Read and Write that pin a managed buffer and pass
 * its address and length to the pointer-based interface methods. Overloads with an out count also
 * pin that variable so the callee can write the count into it; the others pass null for the count.
 * The HRESULT comes back unchanged.
 */
#pragma warning disable

using System;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal static unsafe class System_Com_ISequentialStream_Extensions
    {
        /// <inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" />
        internal static HRESULT Read(this Windows.Win32.System.Com.ISequentialStream @this, Span<byte> pv, out uint pcbRead)
        {
            // Pinning keeps the out variable's address fixed while native code writes the number
            // of bytes read.
            fixed (uint* pcbReadLocal = &pcbRead)
            {
                // An empty span pins to a null pointer, which is passed along with a length of
                // zero.
                fixed (byte* pvLocal = &pv.GetPinnableReference())
                {
                    // A span length is never negative, so the cast to uint keeps its value.
                    return @this.Read((void*)pvLocal, (uint)pv.Length, pcbReadLocal);
                }
            }
        }

        /// <inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" />
        internal static HRESULT Read(this Windows.Win32.System.Com.ISequentialStream @this, Span<byte> pv)
        {
            fixed (byte* pvLocal = &pv.GetPinnableReference())
            {
                // A null count pointer means the number of bytes actually read is not reported.
                return @this.Read((void*)pvLocal, (uint)pv.Length, null);
            }
        }

        /// <inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" />
        internal static HRESULT Write(this Windows.Win32.System.Com.ISequentialStream @this, ReadOnlySpan<byte> pv, out uint pcbWritten)
        {
            fixed (uint* pcbWrittenLocal = &pcbWritten)
            {
                fixed (byte* pvLocal = &pv.GetPinnableReference())
                {
                    // The buffer is pinned only for the duration of this call, so the callee must
                    // not keep its address.
                    return @this.Write((void*)pvLocal, (uint)pv.Length, pcbWrittenLocal);
                }
            }
        }

        /// <inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" />
        internal static HRESULT Write(this Windows.Win32.System.Com.ISequentialStream @this, ReadOnlySpan<byte> pv)
        {
            fixed (byte* pvLocal = &pv.GetPinnableReference())
            {
                // Without a count pointer, the caller cannot tell how many bytes were written.
                return @this.Write((void*)pvLocal, (uint)pv.Length, null);
            }
        }
    }
}
