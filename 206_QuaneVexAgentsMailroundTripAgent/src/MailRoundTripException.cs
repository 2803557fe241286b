/*
 * Exception that carries a classification of the round-trip failure together with its cause.
 * ErrorCase defaults to UnknownError, and the cause is kept in OriginalEx, not in InnerException.
 */
using System;

namespace QuaneVex.Agents.MailroundTripAgent
{
    public class MailRoundTripException : Exception
    {
        #region "props"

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


        #endregion "props"

        private ErrorCase errorCase = ErrorCase.UnknownError;
        private Exception originalEx;
    }
}
