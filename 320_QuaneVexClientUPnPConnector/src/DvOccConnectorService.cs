/*
 * Publishes a device-side UPnP service with four moderated string state variables and one action,
 * sendData. A private inner class builds the UPnPService and hosts the action. The outer class
 * exposes typed properties, moderation settings, removal helpers and per-variable change events
 * over that service. An incoming sendData reaches the inner host, which calls External_sendData
 * when a handler is assigned. Otherwise it falls back to the outer class's own sendData, which the
 * constructor wires in.
 */
namespace QuaneVex.Client.UPnP.Connector
{
	using System;
	using OpenSource.UPnP;
	using System.Net;
	
	public class DvOccConnectorService : IUPnPService
	{
        public static string URN = "urn:schemas-quanevex-de:connector-service::1";

		public double VERSION
		{
			get
			{
				return(double.Parse(_S.GetUPnPService().Version));
			}
		}

		public delegate void OnStateVariableModifiedHandler(DvOccConnectorService sender);
		private _DvOccConnectorService _S;
		/// <summary>
		/// Read on every incoming sendData, so assigning it at any time redirects later calls;
		/// while it is null the outer sendData is used instead.
		/// </summary>
		public Delegate_sendData External_sendData = null;
		public event OnStateVariableModifiedHandler OnStateVariableModified_CRYPT_HASH;
		public event OnStateVariableModifiedHandler OnStateVariableModified_CONTAINER_ADDRESS;
		public event OnStateVariableModifiedHandler OnStateVariableModified_RETURN_VALUE;
		public event OnStateVariableModifiedHandler OnStateVariableModified_ENCODED_VALUE;

		/// <summary>
		/// Writes go to the built service by name; listeners hear of changes through the OnModified
		/// hooks the constructor attaches, not through this setter.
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
					// The cast holds because BuildUPnPService creates every one of the four
					// variables as a UPnPModeratedStateVariable; the same holds for each
					// Accumulator_ and ModerationDuration_ member below.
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
			// Removing the variable does not detach the OnModified hook that the constructor
			// attached to it.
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
			// Uses the same name that BuildUPnPService registered with AddMethod.
			_S.GetUPnPService().RemoveMethod("sendData");
		}






		/// <summary>
		/// The endpoint comes straight from the built service; neither class keeps endpoint state
		/// of its own.
		/// </summary>
		public IPEndPoint GetCaller()
		{
			return(_S.GetUPnPService().GetCaller());
		}
		public IPEndPoint GetReceiver()
		{
			return(_S.GetUPnPService().GetReceiver());
		}

		public DvOccConnectorService()
		{
			// The inner object builds the UPnPService in its own constructor, so the state
			// variable lookups on the next lines can only run after this line.
			_S = new _DvOccConnectorService(this);
			// Each hook forwards a change to the matching public event with this object as sender,
			// dropping the new value; a handler reads the value back through the property.
			_S.GetUPnPService().GetStateVariableObject("CRYPT_HASH").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_CRYPT_HASH);
			_S.GetUPnPService().GetStateVariableObject("CONTAINER_ADDRESS").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_CONTAINER_ADDRESS);
			_S.GetUPnPService().GetStateVariableObject("RETURN_VALUE").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_RETURN_VALUE);
			_S.GetUPnPService().GetStateVariableObject("ENCODED_VALUE").OnModified+=new UPnPStateVariable.ModifiedHandler(OnModifiedSink_ENCODED_VALUE);
			
			// Gives the inner sendData its fallback target for calls made while External_sendData
			// is null; before this line the field is unset.
			_S.Sink_sendData = new Delegate_sendData(sendData); //Double Sink

		}
		public DvOccConnectorService(string ID) : this()
		{
			// Runs after the parameterless constructor has built the service, then overwrites that
			// service's ServiceID.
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
		/// Shared by External_sendData, the inner Sink_sendData field and the outer sendData, so
		/// all three can stand in for one another.
		/// </summary>
		public delegate string Delegate_sendData(string guid, string data);
		public string sendData(string guid, string data)
		{
			throw(new UPnPCustomException(800,"This method has not been completely implemented..."));
		}

		
		/// <summary>
		/// Owns the UPnPService and serves as the object on which the action runs; it keeps a back
		/// reference to the outer class so it can see External_sendData on each call.
		/// </summary>
		private class _DvOccConnectorService
		{
			private DvOccConnectorService Outer = null;
			private UPnPService S = null;

			public DvOccConnectorService.Delegate_sendData Sink_sendData;

			internal _DvOccConnectorService(DvOccConnectorService n)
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
				// Associations tie variables to sendData's arguments: CONTAINER_ADDRESS to guid,
				// ENCODED_VALUE to data and RETURN_VALUE to result; CRYPT_HASH is tied to none.
				UPnPStateVariable[] Vars = new UPnPStateVariable[4];
				Vars[0] = new UPnPModeratedStateVariable("CRYPT_HASH", typeof(string), false);
				Vars[1] = new UPnPModeratedStateVariable("CONTAINER_ADDRESS", typeof(string), false);
				 	Vars[1].AddAssociation("sendData","guid");
				Vars[2] = new UPnPModeratedStateVariable("RETURN_VALUE", typeof(string), false);
				 	Vars[2].AddAssociation("sendData","result");
				Vars[3] = new UPnPModeratedStateVariable("ENCODED_VALUE", typeof(string), false);
				 	Vars[3].AddAssociation("sendData","data");

				// The inner object itself is passed as the last argument; it is the object that
				// declares the sendData method named in AddMethod below.
				UPnPService S = new UPnPService(1, "urn:quanevex-de:connectorService:", DvOccConnectorService.URN, true, this);
				for(int i=0;i<Vars.Length;++i){S.AddStateVariable(Vars[i]);}
				// The name must match the public sendData on this class, whose ReturnArgument name
				// "result" matches the argument RETURN_VALUE is associated with.
				S.AddMethod("sendData");
				return(S);
			}




			[ReturnArgument("result")]
			public string sendData(string guid, string data)
			{
				object RetVal = null;
				// External_sendData wins whenever it is set; otherwise Sink_sendData, which the
				// outer constructor points at the outer sendData, answers the call.
				if (Outer.External_sendData != null)
				{
					RetVal = Outer.External_sendData(guid,data);
				}
				else
				{
					RetVal = Sink_sendData(guid,data);
				}
				// Whatever the chosen handler returned is cast to string and becomes the action's
				// result.
				return((string)RetVal);
			}
		}
	}
}
