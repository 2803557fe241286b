using System;
using System.IO;
using Solrovio.BSTOL.DataTransfer;

namespace Solrovio.WELRATO.UtilityClasses
{
    /// <summary>
    /// Tells a 32-bit from a 64-bit executable by its PE header (used by ChromeX64Workaround for
    /// chrome.exe).
    /// </summary>
    public static class CheckExecutable6432
    {
        /// <summary>
        /// x86 for machine type 0x014C (i386), x64 for 0x8664 (AMD64) and 0xAA64 (ARM64),
        /// Unknown for anything else, including a file that is not a PE image. A missing file throws.
        /// </summary>
        public static RegPathType CheckExecutable(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.BaseStream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // "MZ"
                {
                    return RegPathType.Unknown;
                }
                reader.BaseStream.Seek(0x3C, SeekOrigin.Begin);
                var peOffset = reader.ReadInt32();
                if (peOffset < 0 || peOffset + 6 > reader.BaseStream.Length)
                {
                    return RegPathType.Unknown;
                }
                reader.BaseStream.Seek(peOffset, SeekOrigin.Begin);
                if (reader.ReadUInt32() != 0x00004550) // "PE\0\0"
                {
                    return RegPathType.Unknown;
                }
                switch (reader.ReadUInt16())
                {
                    case 0x014C: return RegPathType.x86;
                    case 0x8664:
                    case 0xAA64: return RegPathType.x64;
                    default: return RegPathType.Unknown;
                }
            }
        }
    }
}
