/*
 * One parsed live-log line: number, timestamp (MinValue until set), level and text, with a capped
 * version of the text.
 */
using System;

namespace ErrorReportV2.Models.LiveLogViewer
{
    public class LiveLogLine
    {
        const int maxContentLength = 1000;

        public int LineNumber { get; set; }

        public DateTime Timestamp { get; set; } = DateTime.MinValue;
        public ErrorReportV2.Classes.LiveLogViewer.ErrorLevel Level { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// Over 1000 characters keeps the first 1000 and adds "...", so a 1500-character line shows
        /// 1003; null stays null.
        /// </summary>
        public string TruncatedContent
        {
            get
            {
                if (Content == null)
                    return null;
                else if (Content.Length <= maxContentLength)
                    return Content;
                else
                    return Content.Substring(0, maxContentLength) + "...";
            }
        }
    }
}
