/*
 * Small string helpers: case-insensitive enum parsing that falls back to the type's default,
 * SharpZipLib deflate compression returned as Base64, hex-to-bit-string expansion through a lookup
 * table, and UTF-8 Base64 encoding and decoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;


namespace QuaneVex.Utilities {
    public static class StringTools {

        /// <summary>
        /// Keys are lowercase hex digits only, so callers must lower-case their input first.
        /// </summary>
        private static readonly Dictionary<char, string> hexCharacterToBinary = new Dictionary<char, string>{
            {'0',"0000"},
            {'1',"0001"},
            {'2',"0010"},
            {'3',"0011"},
            {'4',"0100"},
            {'5',"0101"},
            {'6',"0110"},
            {'7',"0111"},
            {'8',"1000"},
            {'9',"1001"},
            {'a',"1010"},
            {'b',"1011"},
            {'c',"1100"},
            {'d',"1101"},
            {'e',"1110"},
            {'f',"1111"}
        };

        /// <summary>
        /// Any parse failure returns default(T), which for an enum is the value 0. That includes
        /// null, unknown names and a T that is not an enum. Numeric strings are accepted by
        /// Enum.Parse as well.
        /// </summary>
        public static T parseEnum<T>(string s) {
            try {
                return (T)Enum.Parse(typeof(T), s, true);
            } catch {
                return default(T);
            }
        }

        public static string CompressString(string text) {
            byte[] buffer = Encoding.UTF8.GetBytes(text);
            var ms = new MemoryStream();
            // The deflater must be closed before ms.ToArray so that the last compressed block is
            // flushed. ToArray still works after the MemoryStream has been closed.
            using(var compressedStream = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(ms)) {
                compressedStream.Write(buffer, 0, buffer.Length);
                compressedStream.Close();
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Each hex digit becomes four bits, so "A3" gives "10100011". A non-hex character throws
        /// KeyNotFoundException.
        /// </summary>
        public static string HexStringToBinary(string hex) {
            StringBuilder sb = new StringBuilder();
            foreach(char c in hex) {
                sb.Append(hexCharacterToBinary[char.ToLower(c)]);
            }
            return sb.ToString();
        }

        public static string Base64Decode(string base64EncodedData) {
            // Throws FormatException for input that is not valid Base64.
            var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
            return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string Base64Encode(string plainText) {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
