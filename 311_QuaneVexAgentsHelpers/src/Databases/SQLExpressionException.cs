/*
 * Exception carrying a message plus a numeric value that callers can read or replace through
 * MessageValue.
 */
using System;

namespace QuaneVex.Agents.Helpers.Databases {
    public class SQLExpressionException : Exception {
        private double messageValue;

        public double MessageValue {
            get { return messageValue; }
            set { messageValue = value; }
        }

        public SQLExpressionException(string message, double mvalue)
            : base(message) {
            messageValue = mvalue;
        }
    }
}
