// Communicator sets Proxy and EnabledSslProtocols on its SocketIOOptions; SocketIOClient 3.0.6 has
// neither, and its SocketIOOptions is sealed.
// These two classes, in Communicator's own namespace, take the places of SocketIOClient.SocketIO and
// SocketIOOptions for it: the options carry Proxy and EnabledSslProtocols, and the SocketIO applies
// them to both transports (HTTP polling through its HttpClient, WebSocket through a ClientWebSocket
// that connects over the same handler). Messages are read with Newtonsoft.Json, since Communicator
// reads them as JObject (res.GetValue<JObject>(0)); 3.0.6's default System.Text.Json cannot.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SocketIOClient.JsonSerializer;
using SocketIOClient.Transport;

namespace QuaneVex.RemoteManagement
{
    class SocketIOOptions
    {
        public IEnumerable<KeyValuePair<string, string>> Query { get; set; }
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(20);
        public IWebProxy Proxy { get; set; }
        public SslProtocols EnabledSslProtocols { get; set; } = SslProtocols.None;

        internal SocketIOClient.SocketIOOptions ToLibraryOptions()
        {
            return new SocketIOClient.SocketIOOptions
            {
                Query = Query,
                ConnectionTimeout = ConnectionTimeout,
                EIO = 4
            };
        }
    }

    class SocketIO : SocketIOClient.SocketIO
    {
        public SocketIO(string uri, SocketIOOptions options) : base(uri, options.ToLibraryOptions())
        {
            var handler = CreateHandler(options);
            HttpClient = new HttpClient(handler, disposeHandler: false);
            ClientWebSocketProvider = () => new ProxiedClientWebSocket(handler);
            JsonSerializer = new NewtonsoftJsonSerializer();
        }

        internal static SocketsHttpHandler CreateHandler(SocketIOOptions options)
        {
            var handler = new SocketsHttpHandler();
            if (options.Proxy != null)
            {
                handler.Proxy = options.Proxy;
                handler.UseProxy = true;
            }
            else
            {
                handler.UseProxy = false;
            }
            handler.SslOptions.EnabledSslProtocols = options.EnabledSslProtocols;
            return handler;
        }
    }

    /// <summary>SocketIOClient's serializer contract over Newtonsoft.Json (enum converters and JObject honoured).</summary>
    class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public JsonSerializeResult Serialize(object[] data)
        {
            return new JsonSerializeResult
            {
                Json = Newtonsoft.Json.JsonConvert.SerializeObject(data),
                Bytes = new List<byte[]>()
            };
        }

        public T Deserialize<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }

        public T Deserialize<T>(string json, IList<byte[]> incomingBytes)
        {
            return Deserialize<T>(json);
        }
    }

    /// <summary>The WebSocket transport over a given handler, so that proxy and TLS settings apply.</summary>
    class ProxiedClientWebSocket : IClientWebSocket, IDisposable
    {
        private readonly HttpMessageInvoker invoker;
        private readonly ClientWebSocket ws = new ClientWebSocket();
        private readonly Subject<string> text = new Subject<string>();
        private readonly Subject<byte[]> bytes = new Subject<byte[]>();
        private readonly CancellationTokenSource receiveCts = new CancellationTokenSource();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public ProxiedClientWebSocket(HttpMessageHandler handler)
        {
            invoker = new HttpMessageInvoker(handler, disposeHandler: false);
        }

        public IObservable<string> TextObservable => text;
        public IObservable<byte[]> BytesObservable => bytes;

        public async Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            await ws.ConnectAsync(uri, invoker, cancellationToken);
            _ = Task.Run(ReceiveLoop);
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            receiveCts.Cancel();
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
        }

        public async Task SendAsync(byte[] data, TransportMessageType type, bool endOfMessage, CancellationToken cancellationToken)
        {
            var messageType = type == TransportMessageType.Binary ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
            await sendLock.WaitAsync(cancellationToken);
            try
            {
                await ws.SendAsync(new ArraySegment<byte>(data), messageType, endOfMessage, cancellationToken);
            }
            finally
            {
                sendLock.Release();
            }
        }

        public void AddHeader(string key, string val)
        {
            ws.Options.SetRequestHeader(key, val);
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            try
            {
                while (!receiveCts.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    using var message = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), receiveCts.Token);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        text.OnError(new WebSocketException("the server closed the connection"));
                        return;
                    }
                    if (result.MessageType == WebSocketMessageType.Text)
                        text.OnNext(Encoding.UTF8.GetString(message.ToArray()));
                    else
                        bytes.OnNext(message.ToArray());
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                text.OnError(e);
            }
        }

        public void Dispose()
        {
            receiveCts.Cancel();
            ws.Dispose();
            invoker.Dispose();
        }
    }

    /// <summary>Minimal observable that fans values out to its subscribers.</summary>
    class Subject<T> : IObservable<T>
    {
        private readonly List<IObserver<T>> observers = new List<IObserver<T>>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            lock (observers)
                observers.Add(observer);
            return new Unsubscriber(() => { lock (observers) observers.Remove(observer); });
        }

        public void OnNext(T value)
        {
            foreach (var o in Snapshot())
                o.OnNext(value);
        }

        public void OnError(Exception e)
        {
            foreach (var o in Snapshot())
                o.OnError(e);
        }

        private IObserver<T>[] Snapshot()
        {
            lock (observers)
                return observers.ToArray();
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action dispose;
            public Unsubscriber(Action dispose) { this.dispose = dispose; }
            public void Dispose() { dispose(); }
        }
    }
}
