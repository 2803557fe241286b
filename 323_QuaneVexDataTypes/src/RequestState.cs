/*
 * Bundles a request, its response and response stream with a 1024-byte read buffer and a
 * StringBuilder for collected text; the constructor leaves request and stream null.
 */
using System.Text;
using System.Net;
using System.IO;

namespace QuaneVex.DataTypes
{
    public class RequestState
    {
        private const int BUFFER_SIZE = 1024;
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public RequestState()
        {
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
        }
    }
}
