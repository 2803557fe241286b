/*
 * Wraps a UPnPService on the control-point side. It reads four string state variables, reports
 * whether the service has those variables and the sendData action, and invokes sendData either
 * blocking or asynchronously. The constructor hooks the service's subscribe notification and
 * Dispose unhooks it. Asynchronous results come back through two private sinks. Each sink sends
 * the result to the per-call callback if one was given, and otherwise fires OnResult_sendData.
 */
namespace QuaneVex.Client.UPnP.Connector
{
	using System;
	using OpenSource.UPnP;
	using System.Threading;
	using OpenSource.Utilities;
	using System.Net.NetworkInformation;
	using System.Collections;
	public class CpOccConnectorService
	{
        public static string SERVICE_NAME = "urn:schemas-quanevex-de:connector-service::";
		 internal OpenSource.UPnP.UPnPService _S;

		public OpenSource.UPnP.UPnPService GetUPnPService()
		{
			return(_S);
		}
		public double VERSION
		{
			// Parses the service's version text as a double in the current culture's number
			// format; text that is not a number makes double.Parse throw.
			get {return(double.Parse(_S.Version));}
		}
		public delegate void SubscribeHandler(CpOccConnectorService sender, bool Success);
		public event SubscribeHandler OnSubscribe;

		public delegate void Delegate_OnResult_sendData(CpOccConnectorService sender, string guid, string data, string ReturnValue, UPnPInvokeException e, object _Tag);
		public event Delegate_OnResult_sendData OnResult_sendData
		{
			add{OnResult_sendData_Event.Register(value);}
			remove{OnResult_sendData_Event.UnRegister(value);}
		}
		/// <summary>
		/// Synchronized so several threads can read and write it at once; each key carries the
		/// thread's hash code, which keeps one thread's values apart from another's.
		/// </summary>
		private Hashtable UnspecifiedTable = Hashtable.Synchronized(new Hashtable());
		private WeakEvent OnResult_sendData_Event = new WeakEvent();
		
		public CpOccConnectorService(OpenSource.UPnP.UPnPService s)
		{
			_S = s;
			_S.OnSubscribe+=new UPnPService.UPnPEventSubscribeHandler(_subscribe_sink);
		}
		
		public void Dispose()
		{
			// A fresh delegate removes the one added in the constructor because delegates to the
			// same method on the same instance compare equal.
			_S.OnSubscribe-=new UPnPService.UPnPEventSubscribeHandler(_subscribe_sink);
			OnSubscribe = null;
		}

		public void _subscribe(int Timeout)
		{
			_S.Subscribe(Timeout, null); // Subscribe evented state variables
		}
		protected void _subscribe_sink(UPnPService sender, bool OK)
		{
			if (OnSubscribe != null) {OnSubscribe(this,OK);}
		}
		public void SetUnspecifiedValue(string EnumType, string val)
		{
			// The key joins the current thread's hash code and EnumType, e.g. hash 12 and "Mode"
			// give "12:Mode", so GetUnspecifiedValue on another thread will not see this value.
			string key = Thread.CurrentThread.GetHashCode() + ":" + EnumType;
			UnspecifiedTable[key] = val;
		}
		public string GetUnspecifiedValue(string EnumType)
		{
			string key = Thread.CurrentThread.GetHashCode() + ":" + EnumType;
			// A thread that never set this EnumType gets an empty string back rather than null.
			if (!UnspecifiedTable.ContainsKey(key)) {return("");}
			return((string)UnspecifiedTable[key]);
		}
		
		
		
		
		
		public string CRYPT_HASH
		{
			get
			{
				return((string)_S.GetStateVariable("CRYPT_HASH"));
			}
		}		public string CONTAINER_ADDRESS
		{
			get
			{
				return((string)_S.GetStateVariable("CONTAINER_ADDRESS"));
			}
		}		public string RETURN_VALUE
		{
			get
			{
				return((string)_S.GetStateVariable("RETURN_VALUE"));
			}
		}		public string ENCODED_VALUE
		{
			get
			{
				return((string)_S.GetStateVariable("ENCODED_VALUE"));
			}
		}




			public bool HasStateVariable_CRYPT_HASH
			{
				get
				{
					if (_S.GetStateVariableObject("CRYPT_HASH") == null) {return(false);}
					return(true);
				}
			}
			public bool HasStateVariable_CONTAINER_ADDRESS
			{
				get
				{
					if (_S.GetStateVariableObject("CONTAINER_ADDRESS") == null) {return(false);}
					return(true);
				}
			}
			public bool HasStateVariable_RETURN_VALUE
			{
				get
				{
					if (_S.GetStateVariableObject("RETURN_VALUE") == null) {return(false);}
					return(true);
				}
			}
			public bool HasStateVariable_ENCODED_VALUE
			{
				get
				{
					if (_S.GetStateVariableObject("ENCODED_VALUE") == null) {return(false);}
					return(true);
				}
			}




		
		
		



		public bool HasAction_sendData
		{
			get
			{
				if (_S.GetAction("sendData") == null) {return(false);}
				return(true);
			}
		}


		public string Sync_sendData(string guid, string data)
		{
			UPnPArgument[] args = new UPnPArgument[2];
			args[0] = new UPnPArgument("guid", guid);
			args[1] = new UPnPArgument("data", data);

			// Blocks until the action returns, then hands back its return value cast to string.
			object RetVal = _S.InvokeSync("sendData", args);

			guid = (string)args[0].DataValue;
			data = (string)args[1].DataValue;

			return((string)RetVal);
		}

		public void sendData(string guid, string data)
		{
			sendData(guid, data, null, null);
		}
		public void sendData(string guid, string data, object _Tag, Delegate_OnResult_sendData _Callback)
		{
			UPnPArgument[] args = new UPnPArgument[2];
			args[0] = new UPnPArgument("guid", guid);
			args[1] = new UPnPArgument("data", data);

			// Tag and callback are packed into one two-element array, index 0 the tag and index 1
			// the callback, and both sinks unpack it by these positions. The two-argument overload
			// passes null for both, so its result goes to OnResult_sendData.
			_S.InvokeAsync("sendData", args, new object[]{_Tag,_Callback}, new UPnPService.UPnPServiceInvokeHandler(Sink_sendData), new UPnPService.UPnPServiceInvokeErrorHandler(Error_Sink_sendData));
		}

		private void Sink_sendData(UPnPService sender, string MethodName, UPnPArgument[] Args, object RetVal, object _Tag)
		{
			object[] args = (object[])_Tag;

			// A per-call callback takes precedence: when it is set, OnResult_sendData subscribers
			// are not told about this result.
			if (args[1] != null)
			{
				((Delegate_OnResult_sendData)args[1])(this,(string)Args[0].DataValue,(string)Args[1].DataValue,(string)RetVal,null,args[0]);
			}
			else
			{
				OnResult_sendData_Event.Fire(this,(string)Args[0].DataValue,(string)Args[1].DataValue,(string)RetVal,null,args[0]);
			}
		}
		private void Error_Sink_sendData(UPnPService sender, string MethodName, UPnPArgument[] Args, UPnPInvokeException e, object _Tag)
		{
			object[] args = (object[])_Tag;

			// On failure the exception goes to the callback or event, and the return-value slot
			// carries whatever UPnPService.CreateObjectInstance builds for string with a null
			// value.
			if (args[1] != null)
			{
				((Delegate_OnResult_sendData)args[1])(this,(string)Args[0].DataValue,(string)Args[1].DataValue,(string)UPnPService.CreateObjectInstance(typeof(System.String),null),e,args[0]);
			}
			else
			{
				OnResult_sendData_Event.Fire(this,(string)Args[0].DataValue,(string)Args[1].DataValue,(string)UPnPService.CreateObjectInstance(typeof(System.String),null),e,args[0]);
			}
		}
	}
}
