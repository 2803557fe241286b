using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace QuaneVex.Util.UPnP
{
    /// <summary>
    /// Data types for UPnP Services.
    /// </summary>
    [DefaultValue(UNKNOWN)]
    public enum DataTypes
    {
        /// <summary>
        /// Unknown type.
        /// </summary>
        [UPnPDescription(new String[] { "" }, "object", typeof(object))]
        UNKNOWN = 0,
        /// <summary>
        /// Eight-bit unsigned integer.
        /// </summary>
        [UPnPDescription(new String[] { "ui1" }, "ui1", typeof(Byte))]
        UI1 = 1,
        /// <summary>
        /// 16-bit unsigned integer.
        /// </summary>
        [UPnPDescription(new String[] { "ui2" }, "ui2", typeof(UInt16))]
        UI2 = 2,
        /// <summary>
        /// 32-bit unsigned integer.
        /// </summary>
        [UPnPDescription(new String[] { "ui4" }, "ui4", typeof(UInt32))]
        UI4 = 3,
        /// <summary>
        /// Eight-bit signed integer.
        /// </summary>
        [UPnPDescription(new String[] { "i1" }, "i1", typeof(SByte))]
        I1 = 4,
        /// <summary>
        /// 16-bit signed integer.
        /// </summary>
        [UPnPDescription(new String[] { "i2" }, "i2", typeof(Int16))]
        I2 = 5,
        /// <summary>
        /// 32-bit signed integer.
        /// </summary>
        [UPnPDescription(new String[] { "i4", "int" }, "i4", typeof(Int32))]
        I4 = 6,
        /// <summary>
        /// 32-bit floating point number.
        /// </summary>
        [UPnPDescription(new String[] { "r4" }, "r4", typeof(Single))]
        R4 = 7,
        /// <summary>
        /// 64-bit floating point number.
        /// </summary>
        [UPnPDescription(new String[] { "r8", "number" }, "r8", typeof(Double))]
        R8 = 8,
        /// <summary>
        /// 32-bit floating point number.
        /// </summary>
        [UPnPDescription(new String[] { "float" }, "float", typeof(Single))]
        FLOAT = 9,
        /// <summary>
        /// 8-bit character string.
        /// </summary>
        [UPnPDescription(new String[] { "char" }, "char", typeof(Char))]
        CHAR = 10,
        /// <summary>
        /// String.
        /// </summary>
        [UPnPDescription(new String[] { "string" }, "string", typeof(String))]
        [Display(Name = "String")]
        STRING = 11,
        /// <summary>
        /// Calendar date, and time without timezone.
        /// </summary>
        [UPnPDescription(new String[] { "datetime", "date", "datetime.tz" }, "datetime", typeof(DateTime))]
        DATETIME = 12,
        /// <summary>
        /// Time, without date, and without timezone.
        /// </summary>
        [UPnPDescription(new String[] { "time", "time.tz" }, "time", typeof(TimeSpan))]
        TIME = 13,
        /// <summary>
        /// Boolean.
        /// </summary>
        [UPnPDescription(new String[] { "boolean" }, "boolean", typeof(Boolean))]
        BOOLEAN = 14,
        /// <summary>
        /// MIME-style Base64 encoded binary BLOB.
        /// </summary>
        [UPnPDescription(new String[] { "bin.base64" }, "bin.base64", typeof(Byte[]))]
        BIN_BASE64 = 15,
        /// <summary>
        /// Hexadecimal digits representing octets.
        /// </summary>
        [UPnPDescription(new String[] { "bin.hex" }, "bin.hex", typeof(Char[]))]
        BIN_HEX = 16,
        /// <summary>
        /// URI.
        /// </summary>
        [UPnPDescription(new String[] { "uri" }, "uri", typeof(Uri))]
        URI = 17,
        /// <summary>
        /// Universally Unique ID.
        /// </summary>
        [UPnPDescription(new String[] { "uuid" }, "uuid", typeof(Guid))]
        UUID = 18,
    }
}
