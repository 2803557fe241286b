/*
 * Parses one space-separated line of a Mobotix system log into a status, a timestamp, a category,
 * an operation and a message. The caller creates a LineObject with the raw text and must call
 * Parse before reading the properties, which otherwise keep their default values. Parse reads
 * tokens at fixed positions, so a line with too few tokens or an unreadable date ends in one
 * wrapped exception that carries the cause.
 */
using System;
using System.Linq;

namespace QuaneVex.Agents.MobotixHealthAgent
{
    /// <summary>
    /// Severity of a log line, taken from its one-letter first token; any letter not listed maps to
    /// System.
    /// </summary>
    public enum LogStatus : int
    {
        System=0,
        Information=1,
        Warning=2,
        Error=3
    };

    public class LineObject
    {

        //export fields
        private DateTime date;
        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        private LogStatus logStatus;
        public LogStatus LogStatus
        {
            get { return logStatus; }
            set { logStatus = value; }
        }

        private string category;
        public string Category
        {
            get { return category; }
            set { category = value; }
        }

        private string operation;
        public string Operation
        {
            get { return operation; }
            set { operation = value; }
        }

        private string message;
        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        //temp fields
        private string line;

        //constructor
        public LineObject(string line)
        {
            // Only stores the raw text; nothing is parsed until Parse is called.
            this.line = line;
        }

        /// <summary>
        /// Expected layout is "&lt;letter&gt; &lt;yyyy-MM-dd&gt; &lt;HH:mm:ss&gt; &lt;category&gt;
        /// &lt;operation&gt; &lt;message words...&gt;", e.g. "E &lt;date&gt; &lt;time&gt; BOOT
        /// start some text" yields Error, category BOOT, operation start and message "some text".
        /// </summary>
        public void Parse()
        {
            try
            {
                // StringSplitOptions.None keeps empty tokens, so two adjacent spaces shift every
                // later field one position to the right.
                string[] splitted = line.Split(new string[] { " " }, StringSplitOptions.None);

                //get LogStatus
                string temp = splitted[0];
                // An empty or unknown first token falls back to System rather than failing.
                switch (temp)
                {
                    case "S": logStatus = LogStatus.System;
                        break;
                    case "I": logStatus = LogStatus.Information;
                        break;
                    case "W": logStatus = LogStatus.Warning;
                        break;
                    case "E": logStatus = LogStatus.Error;
                        break;
                    default: logStatus = LogStatus.System;
                        break;
                }

                //get date, time
                try
                {
                    // Date and time arrive as separate tokens and are rejoined with one space to
                    // match the exact pattern; a missing token throws inside this try and is
                    // reported as the date error.
                    date = DateTime.ParseExact(splitted[1] + " " + splitted[2], "yyyy-MM-dd HH:mm:ss", null);
                }
                catch (Exception)
                {
                    throw new Exception("Could not read date from Mobotix log");
                }

                //get category
                category = splitted[3];

                //get operation
                operation = splitted[4];

                //get message
                message = string.Empty;
                // Tokens from index 5 on are rejoined with single spaces; a line of exactly five
                // tokens leaves the message empty.
                for (int i = 5; i < splitted.Length; i++)
                {
                    message += splitted[i] + " ";
                }
                // An empty char array makes TrimEnd remove trailing whitespace, which drops the
                // space the loop appended after the last word.
                message = message.TrimEnd(new char[] { });

            }
            catch (Exception ex)
            {
                // Every failure, including index errors on short lines and the date error above,
                // surfaces as this one exception with the cause attached as InnerException.
                throw new Exception("Could not parse line from Mobotix log",ex);
            }
        }
    }
}
