// Stands in for the small value types of the OpenSource.UPnP library (written for this project
// from its callers in 320/316): arguments, actions, state variables, UPnP errors.
using System;
using System.Collections.Generic;

namespace OpenSource.UPnP
{
    /// <summary>Bridge from a generated service wrapper to its UPnPService.</summary>
    /// <summary>Names the out argument that carries a device-side method's return value.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.ReturnValue)]
    public class ReturnArgumentAttribute : Attribute
    {
        public ReturnArgumentAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class UPnPArgument
    {
        public UPnPArgument(string name, object dataValue)
        {
            Name = name;
            DataValue = dataValue;
            Direction = "in";
        }

        public string Name { get; set; }
        public object DataValue { get; set; }
        /// <summary>"in" or "out".</summary>
        public string Direction { get; set; }
    }

    public class UPnPAction
    {
        internal UPnPAction(string name, UPnPArgument[] arguments)
        {
            Name = name;
            ArgumentList = arguments;
        }

        public string Name { get; private set; }
        public UPnPArgument[] ArgumentList { get; private set; }
        public IList<UPnPArgument> Arguments { get { return ArgumentList; } }
    }

    public class UPnPStateVariable
    {
        public delegate void ModifiedHandler(UPnPStateVariable sender, object NewValue);

        public event ModifiedHandler OnModified;

        internal readonly List<KeyValuePair<string, string>> associations = new List<KeyValuePair<string, string>>();
        private object value;

        public UPnPStateVariable(string name, Type type, bool sendEvent)
        {
            Name = name;
            VarType = type;
            SendEvent = sendEvent;
            value = UPnPService.CreateObjectInstance(type, null);
        }

        public string Name { get; private set; }
        public Type VarType { get; private set; }
        public bool SendEvent { get; private set; }

        public object Value
        {
            get { return value; }
            set
            {
                this.value = value;
                OnModified?.Invoke(this, value);
            }
        }

        /// <summary>Ties the variable to an argument of an action (type information only).</summary>
        public void AddAssociation(string actionName, string argumentName)
        {
            associations.Add(new KeyValuePair<string, string>(actionName, argumentName));
        }
    }

    /// <summary>
    /// A state variable whose events would be moderated. Events are not sent by this stand-in,
    /// so Accumulator and ModerationPeriod are only kept.
    /// </summary>
    public class UPnPModeratedStateVariable : UPnPStateVariable
    {
        public interface IAccumulator
        {
            object Merge(object current, object newObject);
            object Reset();
        }

        public UPnPModeratedStateVariable(string name, Type type, bool sendEvent) : base(name, type, sendEvent)
        {
        }

        public IAccumulator Accumulator { get; set; }
        public double ModerationPeriod { get; set; }
    }

    /// <summary>A UPnP error (errorCode/errorDescription of a SOAP UPnPError fault).</summary>
    public class UPnPCustomException : Exception
    {
        public UPnPCustomException(int errorCode, string errorDescription) : base(errorDescription)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        public UPnPCustomException(int errorCode, string errorDescription, Exception inner) : base(errorDescription, inner)
        {
            ErrorCode = errorCode;
            ErrorDescription = errorDescription;
        }

        public int ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }
    }

    /// <summary>A failed action call; UPNP holds the device's UPnP error when it sent one.</summary>
    public class UPnPInvokeException : Exception
    {
        public UPnPInvokeException(string methodName, UPnPArgument[] args, string message, UPnPCustomException upnp = null, Exception inner = null)
            : base(message, inner ?? upnp)
        {
            MethodName = methodName;
            Arguments = args;
            UPNP = upnp;
        }

        public string MethodName { get; private set; }
        public UPnPArgument[] Arguments { get; private set; }
        public UPnPCustomException UPNP { get; private set; }
    }
}
