/*
 * Wraps two text conversions for message bodies: plain text with line breaks into a small HTML
 * fragment, and HTML into a WPF FlowDocument through HtmlToRTFConverter. Each logs an exception
 * and falls back to an empty string or an empty document.
 */
using log4net;
using System;
using System.Reflection;
using System.Windows.Documents;

namespace ErrorReportV2.Logic
{
    public static class CustomConverters
    {
        #region Variables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Does no RTF parsing; it only trims the text and turns line breaks into HTML breaks. A
        /// null input throws here, which is logged, and string.Empty is returned.
        /// </summary>
        public static string simpleConvertRtfToHtml(string rtfString)
        {
            try
            {
                rtfString = rtfString.Trim();
                // "\n" becomes "<br>" and "\r" is dropped, so "a\r\nb" gives "a<br>b".
                rtfString = rtfString.Replace("\n", "<br>");
                rtfString = rtfString.Replace("\r", "");

                return "<div style=\"font-family:arial, sans-serif; font-size:13px\"><span rel=\"tempredactor\">" + rtfString + "</span>";
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return string.Empty;
        }

        public static FlowDocument convertHtmlToRtf(string htmlString)
        {
            try
            {
                // ConvertToRTF catches its own errors and returns null, and that null is passed
                // through. Only exceptions reaching this method give the empty document.
                return HtmlToRTFConverter.ConvertToRTF(htmlString);
            }
            catch (Exception e)
            {
                log.Error(e);
            }
            return new FlowDocument(); ;
        }
    }
}
