/*
 * Holds the state of one job: its name, a success flag next to a free-text state, a time and an
 * error count, with no logic linking these fields.
 */
using System;

namespace QuaneVex.Agents.TobitDavidHealthAgent
{
    public class StrongBoxJob
    {
        private bool stateIsSuccess;
        private DateTime time;
        private int errors;
        /// <summary>
        /// Name and StateStr start empty rather than null, and Time starts at DateTime.MinValue
        /// until set.
        /// </summary>
        private string name = string.Empty;
        private string stateStr = string.Empty;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool StateIsSuccess
        {
            get { return stateIsSuccess; }
            set { stateIsSuccess = value; }
        }
        public string StateStr
        {
            get { return stateStr; }
            set { stateStr = value; }
        }

        public DateTime Time
        {
            get { return time; }
            set { time = value; }
        }

        public int Errors
        {
            get { return errors; }
            set { errors = value; }
        }
    }
}
