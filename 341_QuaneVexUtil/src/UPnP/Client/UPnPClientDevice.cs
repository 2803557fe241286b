using System;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace QuaneVex.Util.UPnP.Client
{
    /// <summary>
    /// Contains specific information for a UPnP Client Device (like printer, etc.)
    /// </summary>
    public partial class UPnPClientDevice
    {
        #region Fields
        /// <summary>
        /// Gets the specific version for a device.
        /// </summary>
        public Version Version { get; set; }
        /// <summary>
        /// Gets or sets the URL to the UPnP description for a root device.
        /// </summary>
        public Uri Location { get; set; }
        /// <summary>
        /// Gets or sets the Unique Device Name.
        /// </summary>
        public String USN { get; set; }
        #endregion

        /// <summary>
        /// Initializes the client encapsulating the UPnP properties.
        /// </summary>
        public UPnPClientDevice()
        {
        }
    }
}
