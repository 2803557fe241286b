/*
 * Reads the rest of a stream, from its current position to its end, into a new byte array, and
 * returns null for a null stream.
 */
using System.IO;


namespace QuaneVex.Utilities {
    public static class StreamTools {

        public static byte[] convertStreamToByteArray(Stream stream) {

            if(stream == null) {
                return null;
            } else {
                // Length and Position must be supported, so a non-seekable stream throws
                // NotSupportedException here. The loop repeats because Read may return fewer bytes
                // than asked for, and it stops at the array's end or when Read returns 0.
                byte[] byteArray = new byte[stream.Length - stream.Position];
                int offset = 0;
                int read;
                while(offset < byteArray.Length && (read = stream.Read(byteArray, offset, byteArray.Length - offset)) > 0) {
                    offset += read;
                }
                return byteArray;
            }
        }
        

    }
}
