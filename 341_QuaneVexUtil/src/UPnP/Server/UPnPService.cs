using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace QuaneVex.Util.UPnP.Server
{
    /// <summary>
    /// Provides direct access capabilities to the service as well as information containment for UPnP clients in the network.
    /// </summary>
    [Serializable]
    public sealed class UPnPService
    {
    }
}
