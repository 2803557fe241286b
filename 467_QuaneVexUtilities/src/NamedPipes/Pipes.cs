// Named pipes between the client and its helper programs (315's RmmModule is the server end, 336
// the client end). Each message is a 4-byte little-endian length followed by that many bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace QuaneVex.Utilities.NamedPipes
{
    public class PipeEventArgs : EventArgs
    {
        public PipeEventArgs(string str)
        {
            String = str;
        }

        public PipeEventArgs(byte[] data)
        {
            Data = data;
            Len = data.Length;
        }

        public string String { get; }
        public byte[] Data { get; }
        public int Len { get; }
    }

    public abstract class BasicPipe
    {
        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler<EventArgs> PipeClosed;

        protected PipeStream pipeStream;
        protected Action<BasicPipe> asyncReaderStart;

        public void Close()
        {
            try
            {
                pipeStream?.Dispose();
            }
            finally
            {
                pipeStream = null;
            }
        }

        /// <summary>Reads messages until the pipe closes and raises DataReceived with each as a string.</summary>
        public void StartStringReaderAsync()
        {
            _ = readLoop(bytes => DataReceived?.Invoke(this, new PipeEventArgs(Encoding.UTF8.GetString(bytes).TrimEnd('\0'))));
        }

        public Task WriteString(string str)
        {
            return WriteBytes(Encoding.UTF8.GetBytes(str));
        }

        public async Task WriteBytes(byte[] bytes)
        {
            var frame = new byte[4 + bytes.Length];
            BitConverter.GetBytes(bytes.Length).CopyTo(frame, 0);
            bytes.CopyTo(frame, 4);
            await pipeStream.WriteAsync(frame, 0, frame.Length);
            await pipeStream.FlushAsync();
        }

        private async Task readLoop(Action<byte[]> packetReceived)
        {
            try
            {
                while (pipeStream != null)
                {
                    var lengthBytes = await readExactly(4);
                    if (lengthBytes == null)
                        break;
                    var data = await readExactly(BitConverter.ToInt32(lengthBytes, 0));
                    if (data == null)
                        break;
                    packetReceived(data);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            PipeClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Null when the other end closed before the bytes were complete.</summary>
        private async Task<byte[]> readExactly(int count)
        {
            var buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = await pipeStream.ReadAsync(buffer, offset, count - offset);
                if (read == 0)
                    return null;
                offset += read;
            }
            return buffer;
        }
    }

    public class ClientPipe : BasicPipe
    {
        private readonly NamedPipeClientStream clientPipeStream;

        /// <param name="serverName">"." for this machine</param>
        /// <param name="pipeName">the pipe id the parent passed on the command line</param>
        /// <param name="asyncReaderStart">run once connected, typically to start a reader</param>
        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            clientPipeStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            pipeStream = clientPipeStream;
        }

        /// <summary>Blocks until the server end accepts, then starts the reader.</summary>
        public void Connect()
        {
            clientPipeStream.Connect();
            asyncReaderStart?.Invoke(this);
        }
    }

    public class ServerPipe : BasicPipe
    {
        public event EventHandler<EventArgs> Connected;

        private readonly NamedPipeServerStream serverPipeStream;

        /// <summary>Waits in the background for the client; once it connects, Connected is raised and asyncReaderStart runs.</summary>
        public ServerPipe(string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            serverPipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipeStream = serverPipeStream;
            serverPipeStream.BeginWaitForConnection(clientConnected, null);
        }

        private void clientConnected(IAsyncResult result)
        {
            try
            {
                serverPipeStream.EndWaitForConnection(result);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            Connected?.Invoke(this, EventArgs.Empty);
            asyncReaderStart?.Invoke(this);
        }
    }
}
