/*
 * Gives IStream the same span-based Read and Write overloads as its base stream interface and adds
 * out-parameter overloads for Seek, CopyTo and Stat. Every overload pins the managed buffer or
 * output variable with fixed and passes its address, or passes null when the caller uses the
 * shorter overload and does not want that output. Read and Write return the HRESULT unchanged,
 * while Seek, CopyTo and Stat return nothing.
 */
#pragma warning disable

using System;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.269+368685089b.RR")]
    internal static unsafe class System_Com_IStream_Extensions
    {
        /// <inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" />
        internal static HRESULT Read(this Windows.Win32.System.Com.IStream @this, Span<byte> pv, out uint pcbRead)
        {
            // Pinning keeps the out variable's address stable while native code writes the number
            // of bytes read.
            fixed (uint* pcbReadLocal = &pcbRead)
            {
                // An empty span pins to a null pointer, which is passed along with a length of
                // zero.
                fixed (byte* pvLocal = &pv.GetPinnableReference())
                {
                    return @this.Read((void*)pvLocal, (uint)pv.Length, pcbReadLocal);
                }
            }
        }

        /// <inheritdoc cref="ISequentialStream.Read(void*, uint, uint*)" />
        internal static HRESULT Read(this Windows.Win32.System.Com.IStream @this, Span<byte> pv)
        {
            fixed (byte* pvLocal = &pv.GetPinnableReference())
            {
                // A null count pointer means the number of bytes actually read is not reported.
                return @this.Read((void*)pvLocal, (uint)pv.Length, null);
            }
        }

        /// <inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" />
        internal static HRESULT Write(this Windows.Win32.System.Com.IStream @this, ReadOnlySpan<byte> pv, out uint pcbWritten)
        {
            fixed (uint* pcbWrittenLocal = &pcbWritten)
            {
                fixed (byte* pvLocal = &pv.GetPinnableReference())
                {
                    // The buffer stays pinned only for this call, so the callee must not keep its
                    // address afterwards.
                    return @this.Write((void*)pvLocal, (uint)pv.Length, pcbWrittenLocal);
                }
            }
        }

        /// <inheritdoc cref="ISequentialStream.Write(void*, uint, uint*)" />
        internal static HRESULT Write(this Windows.Win32.System.Com.IStream @this, ReadOnlySpan<byte> pv)
        {
            fixed (byte* pvLocal = &pv.GetPinnableReference())
            {
                // Without a count pointer, the caller cannot tell how many bytes were written.
                return @this.Write((void*)pvLocal, (uint)pv.Length, null);
            }
        }

        /// <inheritdoc cref="IStream.Seek(long, SeekOrigin, ulong*)" />
        internal static void Seek(this Windows.Win32.System.Com.IStream @this, long dlibMove, global::System.IO.SeekOrigin dwOrigin, out ulong plibNewPosition)
        {
            // The new absolute position is written through this pinned pointer into
            // plibNewPosition.
            fixed (ulong* plibNewPositionLocal = &plibNewPosition)
            {
                // The SeekOrigin value passes straight through as the origin parameter, so its
                // members must match the values the interface expects.
                @this.Seek(dlibMove, dwOrigin, plibNewPositionLocal);
            }
        }

        /// <inheritdoc cref="IStream.Seek(long, SeekOrigin, ulong*)" />
        internal static void Seek(this Windows.Win32.System.Com.IStream @this, long dlibMove, global::System.IO.SeekOrigin dwOrigin)
        {
            // Passing null discards the new position, leaving only the move itself.
            @this.Seek(dlibMove, dwOrigin, null);
        }

        /// <inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" />
        internal static void CopyTo(this Windows.Win32.System.Com.IStream @this, Windows.Win32.System.Com.IStream pstm, ulong cb, out ulong pcbRead, out ulong pcbWritten)
        {
            // Both counts are pinned at once because the callee writes them in a single call; the
            // nesting order has no effect.
            fixed (ulong* pcbWrittenLocal = &pcbWritten)
            {
                fixed (ulong* pcbReadLocal = &pcbRead)
                {
                    // cb caps how many bytes are copied from this stream to pstm.
                    @this.CopyTo(pstm, cb, pcbReadLocal, pcbWrittenLocal);
                }
            }
        }

        /// <inheritdoc cref="IStream.CopyTo(IStream, ulong, ulong*, ulong*)" />
        internal static void CopyTo(this Windows.Win32.System.Com.IStream @this, Windows.Win32.System.Com.IStream pstm, ulong cb)
        {
            // Null count pointers mean the bytes actually read and written go unreported.
            @this.CopyTo(pstm, cb, null, null);
        }

        /// <inheritdoc cref="IStream.Stat(STATSTG*, STATFLAG)" />
        internal static void Stat(this Windows.Win32.System.Com.IStream @this, out Windows.Win32.System.Com.STATSTG pstatstg, Windows.Win32.System.Com.STATFLAG grfStatFlag)
        {
            // The structure is filled in by the callee through the pinned address, so pstatstg
            // holds whatever the callee writes.
            fixed (Windows.Win32.System.Com.STATSTG* pstatstgLocal = &pstatstg)
            {
                // grfStatFlag is passed unchanged and controls what the callee puts into the
                // structure.
                @this.Stat(pstatstgLocal, grfStatFlag);
            }
        }
    }
}
