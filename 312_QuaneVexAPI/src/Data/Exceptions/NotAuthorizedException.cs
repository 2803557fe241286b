/*
 * Three exception types derived from ApplicationException, each carrying only a message, so
 * callers can catch the three cases separately by type.
 */
using System;

namespace QuaneVex.API.Data.Exceptions
{
    public class NotAuthorizedException : System.ApplicationException
    {
        public NotAuthorizedException(string message) : base(message) { }
    }

	public class SecondFactorInvalid : System.ApplicationException
	{
		public SecondFactorInvalid(string message) : base(message) { }
	}

	public class SecondFactorRequiredException : System.ApplicationException
	{
		public SecondFactorRequiredException(string message) : base(message) { }
	}
}
