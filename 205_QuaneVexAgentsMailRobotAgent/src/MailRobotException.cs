/*
 * Exception that carries an ErrorCase, UnknownError unless set, plus an OriginalEx reference kept
 * apart from the base InnerException.
 */
using System;

namespace QuaneVex.Agents.MailRobotAgent
{
    public class MailRobotException : Exception
    {
        private ErrorCase errorCase = ErrorCase.UnknownError;

        private Exception originalEx;

        public MailRobotException() : base() { }

        public ErrorCase ErrorCase
        {
            get { return errorCase; }
            set { errorCase = value; }
        }

        public Exception OriginalEx
        {
            get { return originalEx; }
            set { originalEx = value; }
        }
    }
}
