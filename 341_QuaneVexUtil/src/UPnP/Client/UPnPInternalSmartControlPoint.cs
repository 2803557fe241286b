using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Timers;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace QuaneVex.Util.UPnP.Client
{
	/// <summary>
	/// This is an SSDP device enumeration control point
	/// </summary>
	/// <remarks>
	/// This class a first class member of the UPnP Framework. 
	/// It internally represents an SSDP 'device enumerator'.
	/// </remarks>
	/// <seealso cref="UPnPControlPoint"/>	
	internal class UPnPInternalSmartControlPoint : IObserver<MessageInfo>, IObserver<UPnPClientDevice>
	{
		public NetworkProtocols NetworkProtocols { get; private set; }
		public string SearchTarget { get; private set; }
		public event DeviceHandler OnDeviceExpired;
		public event DeviceHandler OnRemovedDevice;
		public event DeviceHandler OnUpdatedDevice;
		public event DeviceHandler OnAddedDevice;
		private List<IObserver<MessageInfo>> observers = [];

		/// <summary>
		/// Device enumerator constructor. Enumerates over all devices of interest with an 
		/// AddDevice event raised for devices already added to the UPnP "device bus" 
		/// in addition to new devices coming online.
		/// </summary>
		/// <param name="searchTarget">
		/// Which device to search for. The following constants are defined as search targets for convenience,directly
		/// from the UPnP DA specification:
		/// <para>ssdp:all - Search for any and all UPnP devices</para>
		/// <para>upnp:rootdevice - Search for root devices only</para>
		/// <para>Generic search targets can be specified with version info.Ex: urn:schemas-upnp-org:device:myDevice:1</para>
		/// </param>
		/// <param name="onAddedDeviceHandler">AddDevice event method to invoke</param>
		public UPnPInternalSmartControlPoint(string searchTarget, NetworkProtocols networkProtocols, DeviceHandler onAddedDeviceHandler) : this(searchTarget, networkProtocols, onAddedDeviceHandler, null, null, null)
		{
		}

		/// <summary>
		/// Device enumerator constructor. Enumerates over all devices of interest with an 
		/// AddDevice event raised for devices already added to the UPnP "device bus" 
		/// in addition to new devices coming online.
		/// </summary>
		/// <param name="searchTarget">
		/// Device type to search for
		/// </param>
		/// <param name="onAddedDeviceHandler">AddDevice event method to invoke</param>
		/// <param name="onRemovedDeviceHandler">RemoveDevice event method to invoke</param>
		/// <param name="onUpdatedDeviceHandler">UpdatedDevice event method to invoke</param>
		/// <param name="onExpiredDeviceHandler">ExpiredDevice event method to invoke</param>
		public UPnPInternalSmartControlPoint(string searchTarget, NetworkProtocols networkProtocols, DeviceHandler onAddedDeviceHandler, 
			DeviceHandler onRemovedDeviceHandler, DeviceHandler onUpdatedDeviceHandler, DeviceHandler onExpiredDeviceHandler)
		{
			NetworkProtocols = networkProtocols;
			SearchTarget = searchTarget;

			OnAddedDevice += onAddedDeviceHandler;
			OnRemovedDevice += onRemovedDeviceHandler;
			OnUpdatedDevice += onUpdatedDeviceHandler;
			OnDeviceExpired += onExpiredDeviceHandler;
			// Subscriptions are set up before the first search so that no reply to it can arrive
			// before this instance is observing.
			messageInfoUnsubscriber = (MessageInfoUnsubscriber)genericControlPoint.Subscribe(this);
			clientDeviceUnsubscriber = (UPnPClientDeviceUnsubscriber)deviceFactory.Subscribe(this);
			// Start the first M-SEARCH; devices already known on the network are reported through
			// OnAddedDevice like new ones.
			genericControlPoint.FindDevices(NetworkProtocols, searchTarget);
		}

		/// <summary>
		/// Invokes a M-SEARCH resolver
		/// </summary>
		public async Task<List<UPnPClientDevice>> RescanDevicesAsync()
		{
			//For each already discovered device (to prevent the case where we'd _fail_ to enum a device)
			foreach (string deviceId in deviceTable.Keys.ToList())
			{
				//raise the 'remove' event, and remove it from the collection. This'll force it
				//to be re-created when the search finds it again
				RemoveDevice(deviceId);
			}

			// Every previous entry was removed above, so the returned list holds only devices that
			// answered this search and whose creation has already finished.
			await genericControlPoint.FindDevicesAsync(NetworkProtocols, this.SearchTarget);
			return ActiveDevices;
		}

		//Must be private because equality check doesn't work, but can't implement IEqualityComparer
		//because of direction of inheritance
		private UPnPControlPoint genericControlPoint = new UPnPControlPoint();
		private UPnPClientDeviceFactory deviceFactory = new();

		//Class trust is through Observer privilidge
		// ReSharper disable once NotAccessedField.Local
		private MessageInfoUnsubscriber messageInfoUnsubscriber;
		// ReSharper disable once NotAccessedField.Local
		private UPnPClientDeviceUnsubscriber clientDeviceUnsubscriber;


		private List<UPnPClientDevice> ActiveDevices
		{
			// Entries with a null Device are still being created by the factory and are left out.
			get { return deviceTable.Values.Where(di => di.Device != null).Select(di => di.Device).ToList(); }
		}

		/// <summary>
		/// Keyed by internal device id: the USN alone, or endpoint plus USN when ExplicitDevices is
		/// set.
		/// </summary>
		private ConcurrentDictionary<string, DeviceInfo> deviceTable = new ConcurrentDictionary<string, DeviceInfo>();
		private ConcurrentDictionary<string, UPnPClientDevice> newDeviceTable = new ConcurrentDictionary<string, UPnPClientDevice>();

		public IDisposable Subscribe(IObserver<MessageInfo> observer)
		{
			if (!observers.Contains(observer))
			{
				observers.Add(observer);
			}
			return new MessageInfoUnsubscriber(observers, observer);
		}

		/// <summary>
		/// Just goes away without notice when it expires
		/// Not public because garbage collection
		/// </summary>
		/// <param name="key">deviceId</param>
		internal UPnPClientDevice RemoveDevice(string key)
		{
			DeviceInfo deviceInfo;
			UPnPClientDevice deviceToRemove = null;
			//Just remove them from our list, don't fire an event unless we have an object
			if (deviceTable.TryRemove(key, out deviceInfo))
			{
				// Device is null while creation is still pending, so in that case no event is
				// raised.
				deviceToRemove = deviceInfo.Device;
			}

			//Tip to the device instance that it has been removed, and who removed it.
			if (deviceToRemove != null)
			{
				// Removed is called on the device before OnRemovedDevice fires, so handlers see it
				// already marked as removed.
				deviceToRemove.Removed();
			}
			if (deviceToRemove != null)
				OnRemovedDevice?.Invoke(this, deviceToRemove);
			return deviceToRemove;
		}

		/// <summary>
		/// Not public because garbage collection
		/// </summary>
		/// <param name="_d"></param>
		internal UPnPClientDevice RemoveDevice(UPnPClientDevice _d)
		{
			UPnPClientDevice root = _d;
			// Walk up to the root device, because only root devices have entries in the table.
			while (root.ParentDevice != null)
			{
				root = (UPnPClientDevice)root.ParentDevice;
			}
			return RemoveDevice(root.InternalDeviceId);
		}


		public void OnCompleted()
		{
		}

		public void OnError(Exception ex)
		{
			var ex2 = ex as DeviceCreationException;
			if (ex2 != null)
			{
				//cleanup after a failed creation
				DeviceInfo deviceInfo;
				// Drop the pending entry so that a later alive message for this id starts a fresh
				// creation.
				deviceTable.TryRemove(ex2.InternalDeviceId, out deviceInfo);
			}
		}

		/// <summary>
		/// Subscription, we're looking for NOTIFY/ALIVE messages
		/// </summary>
		/// <param name="messageInfo"></param>
		public void OnNext(MessageInfo messageInfo)
		{
			// NOTIFY messages are handled only for upnp:rootdevice; the comparison ignores case,
			// and search responses of any target pass.
			if (messageInfo.Action == MessageInfo.Actions.Notify &&
				messageInfo.SearchTarget.ToLower() != "upnp:rootdevice")
				return;

			string internalDeviceId;
			// With ExplicitDevices, the same USN seen from different endpoints counts as separate
			// devices.
			if (( NetworkProtocols & UPnP.Client.NetworkProtocols.ExplicitDevices) == UPnP.Client.NetworkProtocols.ExplicitDevices)
				internalDeviceId = $"{messageInfo.RemoteEndPoint}_{messageInfo.USN}";
			else
				internalDeviceId = messageInfo.USN;

			lock (deviceTable)
			{
				if (messageInfo.IsAlive)
				{
					// The factory call sits inside the add delegate so that creation starts only
					// once per new id; repeated alive messages for a known id start nothing.
					var deviceInfo = deviceTable.GetOrAdd(internalDeviceId, (x) => { 
						var tmpDi = new DeviceInfo();
						tmpDi.Device = null;
						tmpDi.UDN = messageInfo.USN;
						tmpDi.NotifyTime = DateTime.Now;
						tmpDi.BaseURL = messageInfo.Location;
						tmpDi.MaxAge = messageInfo.MaxAge;
						tmpDi.LocalEP = messageInfo.LocalEndPoint;
						tmpDi.SourceEP = messageInfo.RemoteEndPoint;

						deviceFactory.CreateDeviceAsync(messageInfo.Location, messageInfo.LocalEndPoint.Address, 
							messageInfo.MaxAge, internalDeviceId);
		
						return tmpDi; 
					});
					// For a device that is already created, an alive message only refreshes
					// NotifyTime and clears the pending fields.
					if (deviceInfo.Device != null)
					{
						//remove the pending stuffs
						deviceInfo.PendingBaseURL = null;
						deviceInfo.PendingMaxAge = 0;
						deviceInfo.PendingLocalEP = null;
						deviceInfo.PendingSourceEP = null;
						deviceInfo.NotifyTime = DateTime.Now;
					}

				}
				else
				{
					// A message that is not alive removes the device, which raises OnRemovedDevice
					// only if creation had finished.
					RemoveDevice(internalDeviceId);
				}
			}
		}

		public void OnNext(UPnPClientDevice device)
		{
			DeviceInfo deviceInfo;
			// A device is added only while its id is still in the table, so a result that arrives
			// after the entry was removed is ignored.
			if (deviceTable.TryGetValue(device.InternalDeviceId, out deviceInfo))
			{
				deviceInfo.Device = device;
				// OnAddedDevice is invoked without a null check and throws if no handler is
				// attached.
				OnAddedDevice.Invoke(this, device);
			}
		}
	}
}
