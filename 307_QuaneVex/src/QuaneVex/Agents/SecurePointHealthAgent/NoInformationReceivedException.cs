/*
 * Defines a custom exception type whose three constructors pass nothing, a message, or a message
 * with an inner exception to the base Exception, so callers can catch this case separately.
 */
using log4net;
using Newtonsoft.Json;
using System;
using SecurePointHealthAgent;
using QuaneVex.Agent.Generics;
using QuaneVex.Agents.Helpers.Windows;
using QuaneVex.DataTypes.Agents;

namespace QuaneVex.Agents.SecurePointHealthAgent
{
    public class NoInformationReceivedException : Exception
    {
        public NoInformationReceivedException() { }

        public NoInformationReceivedException(string message)
            : base(message)
        { }

        public NoInformationReceivedException(string message, Exception inner)
            : base(message, inner)
        { }
    }
}
