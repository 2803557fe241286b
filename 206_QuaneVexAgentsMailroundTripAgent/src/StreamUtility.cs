using System;
using System.IO;
using System.Linq;
using System.Text;

namespace QuaneVex.Agents.MailroundTripAgent
{
    /// <summary>
    /// Class for helper methods regarding streams
    /// </summary>
    internal static class StreamUtility
    {
        /// <summary>
        /// Returns a sequence of bytes
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] ReadLineAsBytes(Stream stream)
        {
            // Returns the bytes of one line without its CR and LF, so "AB\r\n" gives { 'A', 'B' }.
            // A CR anywhere in the line is dropped too. An empty line gives an empty array, not
            // null.
            if (stream == null)
                throw new ArgumentNullException("stream");
            using (MemoryStream buffer = new MemoryStream())
            {
                int nextByte;
                char c;
                do
                {
                    nextByte = stream.ReadByte();
                    // If the stream ends after some bytes but with no LF, those bytes are still
                    // returned as the last line.
                    if (nextByte == -1 && buffer.Length > 0L)
                        break;
                    // Null only when the stream ends before any byte is kept. This includes a lone
                    // trailing "\r".
                    if (nextByte == -1 && buffer.Length == 0L)
                        return null;
                    c = (char)nextByte;
                    if (c != 13 && c != 10)
                        buffer.WriteByte((byte)nextByte);
                }
                while (c != 10);
                return buffer.ToArray();
            }
        }

        /// <summary> Reads line from stream, and converts bytes to string using ASCII encoding. </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>Returns null if end of stream reached, otherwise returns line read from stream.</returns>
        public static string ReadLineAsAscii(Stream stream)
        {
            byte[] buffer = ReadLineAsBytes(stream);
            if (buffer == null)
                return null;
            // Bytes above 0x7F do not map to ASCII and come out as '?'.
            return Encoding.ASCII.GetString(buffer);
        }
    }
}
