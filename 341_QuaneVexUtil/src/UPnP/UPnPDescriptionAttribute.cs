using System;

namespace QuaneVex.Util.UPnP
{
    /// <summary>
    /// Contains extended description information used for UPnP.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class UPnPDescriptionAttribute : Attribute
    {
        /// <summary>
        /// Gets an alternative name for the type.
        /// </summary>
        public String[] AlternativeName { get; private set; }

        /// <summary>
        /// Gets the UPnP representing name of the type.
        /// </summary>
        public String UPnPName { get; private set; }

        /// <summary>
        /// Gets the according .NET <see cref="Type"/> of this description.
        /// </summary>
        public Type Type { get; private set; }

        /// <summary>
        /// Initializes attribute containing UPnP type description information.
        /// </summary>
        /// <param name="alternativeName">The alternative name.</param>
        /// <param name="upnpName">The UPnP name for this data type.</param>
        /// <param name="type">The according .NET <see cref="Type"/>.</param>
        public UPnPDescriptionAttribute(String[] alternativeName, String upnpName, Type type)
        {
            // AlternativeName can hold several spellings that map to the same UPnP name, such as
            // "i4" and "int" for i4, while UPnPName is the single name to emit.
            AlternativeName = alternativeName;
            UPnPName = upnpName;
            Type = type;
        }
    }
}
