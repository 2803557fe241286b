/*
 * Publishes a device-side sensorhub UPnP service with four moderated string state variables and
 * one action, sendData. A private inner class creates the UPnPService and hosts the action. The
 * outer class exposes typed properties, per-variable moderation settings, removal helpers and
 * change events over that service. Each incoming sendData reaches the inner host, which prefers
 * External_sendData when it is assigned. Otherwise it falls back to the outer class's own
 * sendData, which the constructor wires in.
 */
namespace QuaneVex.Client.UPnP.Connector
{
	using System;
	using OpenSource.UPnP;
	using System.Net;
	
	public class DvSensorhubService : IUPnPService
	{
        public static string URN = "urn:schemas-quanevex-de:sensorhub-service::1";

		public double VERSION
		{
			get
			{
				return(double.Parse(_S.GetUPnPService().Version));
			}
		}

		public delegate void OnStateVariableModifiedHandler(DvSensorhubService sender);
		private _DvSensorhubService _S;
		/// <summary>
		/// Checked on every incoming call, so setting it later still takes effect for the next
		/// sendData; while null the outer sendData handles the call.
		/// </summary>
		public Delegate_sendData External_sendData = null;
		public event OnStateVariableModifiedHandler OnStateVariableModified_CRYPT_HASH;
		public event OnStateVariableModifiedHandler OnStateVariableModified_CONTAINER_ADDRESS;
		public event OnStateVariableModifiedHandler OnStateVariableModified_RETURN_VALUE;
		public event OnStateVariableModifiedHandler OnStateVariableModified_ENCODED_VALUE;

		/// <summary>
		/// The getter casts whatever the service stores under this name to string; writes surface
		/// to listeners only through the OnModified hooks attached in the constructor.
		/// </summary>
		public string CRYPT_HASH
		{
			get
			{
				return((string)_S.GetStateVariable("CRYPT_HASH"));
			}
			set
			{
				_S.SetStateVariable("CRYPT_HASH",value);
			}
		}		public string CONTAINER_ADDRESS
		{
			get
			{
				return((string)_S.GetStateVariable("CONTAINER_ADDRESS"));
			}
			set
			{
				_S.SetStateVariable("CONTAINER_ADDRESS",value);
			}
		}		public string RETURN_VALUE
		{
			get
			{
				return((string)_S.GetStateVariable("RETURN_VALUE"));
			}
			set
			{
				_S.SetStateVariable("RETURN_VALUE",value);
			}
		}		public string ENCODED_VALUE
		{
			get
			{
				return((string)_S.GetStateVariable("ENCODED_VALUE"));
			}
			set
			{
				_S.SetStateVariable("ENCODED_VALUE",value);
			}
		}



			public UPnPModeratedStateVariable.IAccumulator Accumulator_CRYPT_HASH
			{
				get
				{
					// The cast holds because every variable created in BuildUPnPService is a
					// UPnPModeratedStateVariable; all Accumulator_ and ModerationDuration_ members
					// rely on this.
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH")).Accumulator;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH")).Accumulator = value;
				}
			}
			public double ModerationDuration_CRYPT_HASH
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH")).ModerationPeriod;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH")).ModerationPeriod = value;
				}
			}
			public UPnPModeratedStateVariable.IAccumulator Accumulator_CONTAINER_ADDRESS
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS")).Accumulator;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS")).Accumulator = value;
				}
			}
			public double ModerationDuration_CONTAINER_ADDRESS
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS")).ModerationPeriod;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS")).ModerationPeriod = value;
				}
			}
			public UPnPModeratedStateVariable.IAccumulator Accumulator_RETURN_VALUE
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE")).Accumulator;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE")).Accumulator = value;
				}
			}
			public double ModerationDuration_RETURN_VALUE
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE")).ModerationPeriod;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE")).ModerationPeriod = value;
				}
			}
			public UPnPModeratedStateVariable.IAccumulator Accumulator_ENCODED_VALUE
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE")).Accumulator;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE")).Accumulator = value;
				}
			}
			public double ModerationDuration_ENCODED_VALUE
			{
				get
				{
					return((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE")).ModerationPeriod;
				}
				set
				{
					((UPnPModeratedStateVariable)_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE")).ModerationPeriod = value;
				}
			}

		
		
		
		
		
		
		
		
		
		
		public void RemoveStateVariable_CRYPT_HASH()
		{
			// The OnModified hook from the constructor stays attached to the removed variable
			// object.
			_S.GetUPnPService().RemoveStateVariable(_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH"));
		}		public void RemoveStateVariable_CONTAINER_ADDRESS()
		{
			_S.GetUPnPService().RemoveStateVariable(_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS"));
		}		public void RemoveStateVariable_RETURN_VALUE()
		{
			_S.GetUPnPService().RemoveStateVariable(_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE"));
		}		public void RemoveStateVariable_ENCODED_VALUE()
		{
			_S.GetUPnPService().RemoveStateVariable(_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE"));
		}
	
		public void RemoveAction_sendData()
		{
			// Removes the action by the name AddMethod used when the service was built.
			_S.GetUPnPService().RemoveMethod("sendData");
		}






		/// <summary>
		/// Delegates to the built service; no endpoint is stored in either class.
		/// </summary>
		public IPEndPoint GetCaller()
		{
			return(_S.GetUPnPService().GetCaller());
		}
		public IPEndPoint GetReceiver()
		{
			return(_S.GetUPnPService().GetReceiver());
		}

		public DvSensorhubService()
		{
			// The nested object builds the service during construction, so the lookups by variable
			// name below depend on this line running first.
			_S = new _DvSensorhubService(this);
			// Each sink raises the matching public event with only this object as sender; the new
			// value is dropped, so handlers read it through the property.
			_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_CRYPT_HASH);
			_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_CONTAINER_ADDRESS);
			_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_RETURN_VALUE);
			_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_ENCODED_VALUE);
			
			// Points the inner fallback at the outer sendData; until this runs the inner field has
			// no target.
			_S.Sink_sendData = new Delegate_sendData(sendData); //Double Sink

		}
		public DvSensorhubService(string ID) : this()
		{
			// Chains to the parameterless constructor first, so ServiceID is set on an already
			// built service.
			_S.GetUPnPService().ServiceID  = ID;
		}

		public UPnPService GetUPnPService()
		{
			return(_S.GetUPnPService());
		}

		private void OnModifiedSink_CRYPT_HASH(UPnPStateVariable sender, object NewValue)
		{
			if (OnStateVariableModified_CRYPT_HASH != null) {OnStateVariableModified_CRYPT_HASH(this);}
		}
		private void OnModifiedSink_CONTAINER_ADDRESS(UPnPStateVariable sender, object NewValue)
		{
			if (OnStateVariableModified_CONTAINER_ADDRESS != null) {OnStateVariableModified_CONTAINER_ADDRESS(this);}
		}
		private void OnModifiedSink_RETURN_VALUE(UPnPStateVariable sender, object NewValue)
		{
			if (OnStateVariableModified_RETURN_VALUE != null) {OnStateVariableModified_RETURN_VALUE(this);}
		}
		private void OnModifiedSink_ENCODED_VALUE(UPnPStateVariable sender, object NewValue)
		{
			if (OnStateVariableModified_ENCODED_VALUE != null) {OnStateVariableModified_ENCODED_VALUE(this);}
		}
		
		/// <summary>
		/// One signature shared by External_sendData, the inner Sink_sendData and the outer
		/// sendData, so any of them can fill in for the others.
		/// </summary>
		public delegate string Delegate_sendData(string guid, string data);
		public string sendData(string guid, string data)
		{
			throw(new UPnPCustomException(800,"This method has not been completely implemented..."));
		}

		
		/// <summary>
		/// Owns the UPnPService and supplies the method the action runs on; the Outer reference
		/// lets each call see the current External_sendData.
		/// </summary>
		private class _DvSensorhubService
		{
			private DvSensorhubService Outer = null;
			private UPnPService S = null;

			public DvSensorhubService.Delegate_sendData Sink_sendData;

			internal _DvSensorhubService(DvSensorhubService n)
			{
				Outer = n;
				S = BuildUPnPService();
			}

			public UPnPService GetUPnPService()
			{
				return(S);
			}
			public void SetStateVariable(string VarName, object VarValue)
			{
				S.SetStateVariable(VarName, VarValue);
			}
			public object GetStateVariable(string VarName)
			{
				return(S.GetStateVariable(VarName));
			}

			protected UPnPService BuildUPnPService()
			{
				// Associations link variables to sendData's arguments: CONTAINER_ADDRESS to guid,
				// ENCODED_VALUE to data, RETURN_VALUE to result; CRYPT_HASH has none.
				UPnPStateVariable[] Vars = new UPnPStateVariable[4];
				Vars[0] = new UPnPModeratedStateVariable("CRYPT_HASH", typeof(string), false);
				Vars[1] = new UPnPModeratedStateVariable("CONTAINER_ADDRESS", typeof(string), false);
				 	Vars[1].AddAssociation("sendData","guid");
				Vars[2] = new UPnPModeratedStateVariable("RETURN_VALUE", typeof(string), false);
				 	Vars[2].AddAssociation("sendData","result");
				Vars[3] = new UPnPModeratedStateVariable("ENCODED_VALUE", typeof(string), false);
				 	Vars[3].AddAssociation("sendData","data");

				// This inner object is passed as the last argument; it declares the sendData that
				// AddMethod names below.
				UPnPService S = new UPnPService(1, "urn:quanevex-de:sensorhubService:", DvSensorhubService.URN, true, this);
				for(int i=0;i<Vars.Length;++i){S.AddStateVariable(Vars[i]);}
				// Must match the method name on this class; that method's ReturnArgument "result"
				// is the argument RETURN_VALUE is associated with.
				S.AddMethod("sendData");
				return(S);
			}




			[ReturnArgument("result")]
			public string sendData(string guid, string data)
			{
				object RetVal = null;
				// External_sendData takes precedence whenever set; otherwise Sink_sendData, set to
				// the outer sendData by the outer constructor, answers.
				if (Outer.External_sendData != null)
				{
					RetVal = Outer.External_sendData(guid,data);
				}
				else
				{
					RetVal = Sink_sendData(guid,data);
				}
				// The handler's result is cast to string and returned as the action's "result"
				// value.
				return((string)RetVal);
			}
		}
	}
}
