/*
 * Static helpers download a gzip-compressed XML description over HTTP and load it into an
 * XmlDataDocument, and parse the compact date texts found in that XML and in WMI. Private instance
 * helpers flatten an XML node tree to text and convert a packed 32-bit date value or a Unix
 * timestamp to DateTime.
 */
using System;
using System.Text;
using System.Net; // for simple downloading
using System.IO;
using System.IO.Compression;
using System.Xml; // for reading
using System.Xml.XPath; // for xpath
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.IO.Pipes;
using System.Security.Principal;
using System.Globalization;


namespace QuaneVex.Agents.Antivirus
{
    class AviraHelper
    {
        /// <summary>
        /// The whole response is decompressed and read in 8 KB chunks, each decoded as ASCII, so
        /// non-ASCII bytes do not survive before the text is re-encoded and loaded. Setting
        /// XmlResolver to null stops the loader from fetching external DTDs or entities; network
        /// and XML errors propagate to the caller.
        /// </summary>
        public static XmlDataDocument getOnlineXMLInfo(string address)
        {
            // download update description file content
            StringBuilder sb_AntiVirUpdateTxt = new StringBuilder();
            Byte[] buf = new Byte[8192];

            using (GZipStream stream = new GZipStream(((HttpWebResponse)((HttpWebRequest)HttpWebRequest.Create(address)).GetResponse()).GetResponseStream(), CompressionMode.Decompress))
            {
                string tempString = null;
                int count = 0;
                do
                {
                    count = stream.Read(buf, 0, buf.Length);
                    if (count != 0)
                    {
                        tempString = Encoding.ASCII.GetString(buf, 0, count);
                        sb_AntiVirUpdateTxt.Append(tempString);
                    }
                } while (count > 0);
            }
            // parse antivir update desription file

            MemoryStream ms = new MemoryStream(Encoding.ASCII.GetBytes(sb_AntiVirUpdateTxt.ToString()));

            XmlDataDocument xmldoc = new XmlDataDocument();
            xmldoc.XmlResolver = null;
            xmldoc.Load(ms);
            return xmldoc;
        }

        /// <summary>
        /// Tried in turn by TryParseExact: a date with an underscore before hours and minutes, or
        /// plain digits down to seconds.
        /// </summary>
        static string[] aviraDateFormats = new string[] { "yyyyMMdd_HHmm", "yyyyMMddHHmmss" };

        /// <summary>
        /// Leading and trailing CR, LF and tab are trimmed first; empty or unparsable text returns
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime getAviraXMLDate(string datetime)
        {
            DateTime date = DateTime.MinValue;
            if (!string.IsNullOrEmpty(datetime))
            {
                datetime = datetime.TrimStart(new char[] { '\r', '\n', '\t' }).TrimEnd(new char[] { '\r', '\n', '\t' });
                // 20140121_0919
                DateTime.TryParseExact(datetime, aviraDateFormats, new CultureInfo("en-US"), System.Globalization.DateTimeStyles.None, out date);
            }
            return date;
        }

        public static DateTime getAviraWMIDate(string datetime)
        {
            DateTime date = DateTime.MinValue;
            if (!string.IsNullOrEmpty(datetime))
            {
                // Keeps only the first 14 characters, the yyyyMMddHHmmss part, dropping fractional
                // seconds and the UTC offset; shorter text throws ArgumentOutOfRangeException, and
                // unparsable text returns MinValue.
                datetime = datetime.Substring(0, 14);
                // 20140121191308.612000+060
                DateTime.TryParseExact(datetime, aviraDateFormats, new CultureInfo("de-DE"), System.Globalization.DateTimeStyles.None, out date);
            }
            return date;
        }

        /// <summary>
        /// Depth-first: each child adds name:value, then every attribute value followed by CRLF,
        /// then its own children.
        /// </summary>
        private string xmlToString(XmlNode node)
        {
            string res = "";
            foreach (XmlNode child in node.ChildNodes)
            {
                res += child.Name + ":" + child.Value;
                if (child.Attributes != null)
                    foreach (XmlAttribute xAtt in child.Attributes)
                    {
                        res += xAtt.Value + "\r\n";
                    }
                if (child.HasChildNodes)
                    res += xmlToString(child);
            }

            return res;
        }

        /// <summary>
        /// Converts dvalue (Date / Time values as 32-bit integer) to DateTime.
        /// </summary>
        /// <param name="dvalue">Int32 value.</param>
        /// <returns>Converted DateTime.</returns>
        private DateTime getRegDate(int dvalue)
        {
            // Bit layout: year offset from 1980 in bits 25 and up, month in 21 to 24, day in 16 to
            // 20, hour in 11 to 15, minute in 5 to 10, and halved seconds in 0 to 4, so a low
            // field of 7 gives 14 seconds.
            return new DateTime(
                (dvalue >> 25) + 1980,
                (dvalue >> 21) & 0xF,
                (dvalue >> 16) & 0x1F,
                (dvalue >> 11) & 0x1F,
                (dvalue >> 5) & 0x3F,
                ((dvalue) & 0x1F) * 2);
        }
        /// <summary>
        /// Converts UNIX Timestamp to DateTime object
        /// </summary>
        /// <param name="Timestamp">Timestamp as integer value</param>
        /// <returns>Converted DateTime object</returns>
        private DateTime conv_Timestamp2Date(int Timestamp)
        {
            // The result has DateTimeKind.Unspecified and is not shifted to local time.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0); // initial date: 01.01.1970 00:00:00:0000
            dt = dt.AddSeconds(Timestamp);
            return dt;
        }
    }
}
