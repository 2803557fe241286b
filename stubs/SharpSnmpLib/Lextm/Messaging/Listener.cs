// Stands in for Lextm.SharpSnmpLib (a replacement written for this project): the listener that receives traps and informs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lextm.SharpSnmpLib.Messaging
{
    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(IPEndPoint sender, ISnmpMessage message) { Sender = sender; Message = message; }
        public IPEndPoint Sender { get; }
        public ISnmpMessage Message { get; }
    }

    /// <summary>An agent found by discovery: its address and the variable it answered.</summary>
    public sealed class AgentFoundEventArgs : EventArgs
    {
        public AgentFoundEventArgs(IPEndPoint agent, Variable variable) { Agent = agent; Variable = variable; }
        public IPEndPoint Agent { get; }
        public Variable Variable { get; }
    }

    /// <summary>
    /// Receives SNMP messages on UDP endpoints and raises MessageReceived for each (v1/v2c, and v3 without privacy).
    /// v1/v2c informs are acknowledged with a response.
    /// </summary>
    public sealed class Listener : IDisposable
    {
        private readonly List<IPEndPoint> _endpoints = new List<IPEndPoint>();
        private readonly List<Socket> _sockets = new List<Socket>();
        private bool _disposed;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public bool Active => _sockets.Count > 0;

        public void AddBinding(IPEndPoint endpoint)
        {
            if (Active) throw new InvalidOperationException("add bindings before Start");
            _endpoints.Add(endpoint);
        }

        /// <summary>Binds every endpoint (throws SocketException when a port is taken) and starts receiving.</summary>
        public void Start()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(Listener));
            foreach (var endpoint in _endpoints)
            {
                var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                try { socket.Bind(endpoint); }
                catch { socket.Close(); Stop(); throw; }
                _sockets.Add(socket);
                new Thread(() => Receive(socket)) { IsBackground = true, Name = "SNMP listener " + endpoint }.Start();
            }
        }

        public void Stop()
        {
            foreach (var socket in _sockets) socket.Close();
            _sockets.Clear();
        }

        public void Dispose()
        {
            _disposed = true;
            Stop();
        }

        private void Receive(Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try { length = socket.ReceiveFrom(buffer, ref from); }
                catch (SocketException) { if (!_sockets.Contains(socket)) return; continue; }
                catch (ObjectDisposedException) { return; }
                SnmpMessage message;
                try { message = SnmpMessage.Parse(buffer.Take(length).ToArray(), null); }
                catch (Exception) { continue; } // malformed, or encrypted v3 without a user store
                if (message.Pdu().TypeCode == SnmpType.InformRequestPdu && message.Version != VersionCode.V3)
                {
                    var pdu = message.Pdu();
                    var ack = SnmpMessage.ForCommunity(message.Version, message.Community,
                        new Pdu(SnmpType.ResponsePdu, pdu.RequestId.ToInt32(), 0, 0, pdu.Variables));
                    try { socket.SendTo(ack.ToBytes(), from); } catch (SocketException) { }
                }
                try { MessageReceived?.Invoke(this, new MessageReceivedEventArgs((IPEndPoint)from, message)); }
                catch (Exception) { } // a failing handler must not stop the listener
            }
        }
    }
}
