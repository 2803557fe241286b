/*
 * Wraps a remote UPnP sensorhub service for a control point: the constructor hooks the service's
 * subscription callback, the property getters read cached state variables or test whether a
 * variable or action exists, and the sendData methods invoke the remote "sendData" action. The
 * asynchronous path bundles the caller's tag and optional callback into one object, hands it to
 * InvokeAsync, and unpacks it in the success or error sink. Results go to that callback when one
 * was given, otherwise to subscribers of OnResult_sendData. Call Dispose to detach from the
 * wrapped service before dropping the wrapper.
 */
using System.CodeDom.Compiler;
using System.Collections;
using System.Threading;
using OpenSource.UPnP;
using OpenSource.Utilities;
namespace QuaneVex.Client.UPnP.Connector
{
    public class CpSensorhubService
    {
        public static string SERVICE_NAME = "urn:schemas-quanevex-de:sensorhub-service::";
        /// <summary>
        /// The wrapped service; every getter and invocation in this class goes through it.
        /// </summary>
        internal UPnPService _S;
        public delegate void Delegate_OnResult_sendData(CpSensorhubService sender, string guid, string data, string ReturnValue, UPnPInvokeException e, object _Tag);
        public delegate void SubscribeHandler(CpSensorhubService sender, bool Success);
        public UPnPService GetUPnPService()
        {
            return this._S;
        }
        /// <summary>
        /// Parses the service's version string each time it is read.
        /// </summary>
        public double VERSION
        {
            get
            {
                return double.Parse(this._S.Version);
            }
        }
        public event CpSensorhubService.SubscribeHandler OnSubscribe;
        /// <summary>
        /// Keyed by calling thread and enum type name, so a value set on one thread is not seen by
        /// another; synchronized because several threads may use it.
        /// </summary>
        private Hashtable UnspecifiedTable = Hashtable.Synchronized(new Hashtable());
        public CpSensorhubService(UPnPService s)
        {
            this._S = s;
            this._S.OnSubscribe += new UPnPService.UPnPEventSubscribeHandler(this._subscribe_sink);
        }
        public void Dispose()
        {
            // A new delegate for the same instance and method compares equal, so this removes the
            // handler the constructor added.
            this._S.OnSubscribe -= new UPnPService.UPnPEventSubscribeHandler(this._subscribe_sink);
            this.OnSubscribe = null;
        }
        /// <summary>
        /// Passes no per-call callback; the outcome arrives through _subscribe_sink and is relayed
        /// as OnSubscribe.
        /// </summary>
        public void _subscribe(int Timeout)
        {
            this._S.Subscribe(Timeout, null);
        }
        protected void _subscribe_sink(UPnPService sender, bool OK)
        {
            if (this.OnSubscribe != null)
            {
                this.OnSubscribe(this, OK);
            }
        }
        public void SetUnspecifiedValue(string EnumType, string val)
        {
            // The key is the current thread's hash code, a colon and the type name, e.g. hash 12
            // and "Mode" give "12:Mode".
            string key = Thread.CurrentThread.GetHashCode().ToString() + ":" + EnumType;
            this.UnspecifiedTable[key] = val;
        }
        public string GetUnspecifiedValue(string EnumType)
        {
            string key = Thread.CurrentThread.GetHashCode().ToString() + ":" + EnumType;
            // A type never set on this thread reads as an empty string rather than null.
            if (!this.UnspecifiedTable.ContainsKey(key))
            {
                return "";
            }
            return (string)this.UnspecifiedTable[key];
        }
        public string CRYPT_HASH
        {
            get
            {
                // Returns the value last held by the service object for this variable; the cast
                // assumes it is a string.
                return (string)this._S.GetStateVariable("CRYPT_HASH");
            }
        }
        public string CONTAINER_ADDRESS
        {
            get
            {
                return (string)this._S.GetStateVariable("CONTAINER_ADDRESS");
            }
        }
        public string RETURN_VALUE
        {
            get
            {
                return (string)this._S.GetStateVariable("RETURN_VALUE");
            }
        }
        public string ENCODED_VALUE
        {
            get
            {
                return (string)this._S.GetStateVariable("ENCODED_VALUE");
            }
        }
        public bool HasStateVariable_CRYPT_HASH
        {
            get
            {
                // True when the service description declares this variable, whether or not it has
                // a value yet.
                return this._S.GetStateVariableObject("CRYPT_HASH") != null;
            }
        }
        public bool HasStateVariable_CONTAINER_ADDRESS
        {
            get
            {
                return this._S.GetStateVariableObject("CONTAINER_ADDRESS") != null;
            }
        }
        public bool HasStateVariable_RETURN_VALUE
        {
            get
            {
                return this._S.GetStateVariableObject("RETURN_VALUE") != null;
            }
        }
        public bool HasStateVariable_ENCODED_VALUE
        {
            get
            {
                return this._S.GetStateVariableObject("ENCODED_VALUE") != null;
            }
        }
        public bool HasAction_sendData
        {
            get
            {
                return this._S.GetAction("sendData") != null;
            }
        }
        /// <summary>
        /// Blocks until the remote action answers and returns its return value as a string.
        /// </summary>
        public string Sync_sendData(string guid, string data)
        {
            UPnPArgument[] args = new UPnPArgument[2];
            args[0] = new UPnPArgument("guid", guid);
            args[1] = new UPnPArgument("data", data);
            object result = this._S.InvokeSync("sendData", args);
            guid = (string)args[0].DataValue;
            data = (string)args[1].DataValue;
            return (string)result;
        }
        public void sendData(string guid, string data)
        {
            this.sendData(guid, data, null, null);
        }
        /// <summary>
        /// The tag and callback travel as a two-element array, tag at index 0 and callback at index
        /// 1, which both sinks below rely on.
        /// </summary>
        public void sendData(string guid, string data, object _Tag, CpSensorhubService.Delegate_OnResult_sendData _Callback)
        {
            UPnPArgument[] args = new UPnPArgument[2];
            args[0] = new UPnPArgument("guid", guid);
            args[1] = new UPnPArgument("data", data);
            this._S.InvokeAsync("sendData", args, new object[]
            {
                _Tag,
                _Callback
            }, new UPnPService.UPnPServiceInvokeHandler(this.Sink_sendData), new UPnPService.UPnPServiceInvokeErrorHandler(this.Error_Sink_sendData));
        }
        private void Sink_sendData(UPnPService sender, string MethodName, UPnPArgument[] Args, object RetVal, object _Tag)
        {
            // Unpacks the array built in sendData.
            object[] tagAndCallback = (object[])_Tag;
            // A supplied callback takes priority; the weak event fires only when none was given,
            // so a result is never delivered twice.
            if (tagAndCallback[1] != null)
            {
                ((CpSensorhubService.Delegate_OnResult_sendData)tagAndCallback[1])(this, (string)Args[0].DataValue, (string)Args[1].DataValue, (string)RetVal, null, tagAndCallback[0]);
                return;
            }
            this.OnResult_sendData_Event.Fire(this, (string)Args[0].DataValue, (string)Args[1].DataValue, (string)RetVal, null, tagAndCallback[0]);
        }
        /// <summary>
        /// Mirrors Sink_sendData, but passes a default string in place of a return value together
        /// with the exception.
        /// </summary>
        private void Error_Sink_sendData(UPnPService sender, string MethodName, UPnPArgument[] Args, UPnPInvokeException e, object _Tag)
        {
            object[] tagAndCallback = (object[])_Tag;
            if (tagAndCallback[1] != null)
            {
                ((CpSensorhubService.Delegate_OnResult_sendData)tagAndCallback[1])(this, (string)Args[0].DataValue, (string)Args[1].DataValue, (string)UPnPService.CreateObjectInstance(typeof(string), null), e, tagAndCallback[0]);
                return;
            }
            this.OnResult_sendData_Event.Fire(this, (string)Args[0].DataValue, (string)Args[1].DataValue, (string)UPnPService.CreateObjectInstance(typeof(string), null), e, tagAndCallback[0]);
        }
        /// <summary>
        /// Subscribers are held by a WeakEvent, so registering here does not by itself keep them
        /// alive.
        /// </summary>
        public event CpSensorhubService.Delegate_OnResult_sendData OnResult_sendData
        {
            add
            {
                this.OnResult_sendData_Event.Register(value);
            }
            remove
            {
                this.OnResult_sendData_Event.UnRegister(value);
            }
        }
        private WeakEvent OnResult_sendData_Event = new WeakEvent();
    }
}
