using System.Net;
using System.Threading.Tasks;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// Binding of a listener that can send responses to a receiver
    /// </summary>
    public interface IListenerBinding
    {
        /// <summary>
        /// Sends a reply to the given receiver through this binding.
        /// </summary>
        void SendResponse(ISnmpMessage response, EndPoint receiver);

        Task SendResponseAsync(ISnmpMessage response, EndPoint receiver);

        /// <summary>
        /// The local endpoint this binding listens on.
        /// </summary>
        IPEndPoint Endpoint { get; }
    }
}
