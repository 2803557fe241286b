using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace QuaneVex.Util.UPnP.Client {
    /// <summary>
    /// created UPnPDevice instances from a given device location url.
    /// It is used as an observable to report errors and devices created by the factory.
    /// </summary>
    internal class UPnPClientDeviceFactory : IObservable<UPnPClientDevice> {
        private static ServiceCollection _ServiceCollection;
        private static ServiceProvider _serviceProvider;
        /// <summary>
        /// The collection is created lazily with the HTTP client services registered; anything
        /// added after the provider is first built is not seen by it.
        /// </summary>
        private static ServiceCollection ServiceCollection {
            get {
                if (_ServiceCollection == null) {
                    _ServiceCollection = new ServiceCollection();
                    _ServiceCollection.AddHttpClient();
                }
                return _ServiceCollection;
            }
        }
        /// <summary>
        /// The provider is built once from the static collection on first use and shared by every
        /// factory instance, so handlers are pooled across all device downloads.
        /// </summary>
        private static ServiceProvider serviceProvider => _serviceProvider ?? (_serviceProvider = ServiceCollection.BuildServiceProvider());

        internal static IHttpClientFactory httpClientFactory {
            get {
                return serviceProvider.GetRequiredService<IHttpClientFactory>() ?? throw new NullReferenceException();
            }
        }

        private List<IObserver<UPnPClientDevice>> _observers = new List<IObserver<UPnPClientDevice>>();

        /// <summary>
        /// Creates an asynchronously a UPnPClientDevice from a given device location and ip address.
        /// </summary>
        /// <param name="deviceLocation">
        /// device location, for example, could be: "http://192.168.1.21:1900/description.xml".
        /// </param>
        /// <param name="localAddr">Ip address to create the device from.</param>
        /// <param name="maxAge">"Keep-Alive" time of the device</param>
        /// <param name="internalDeviceId">Id of the device, for example, could be: "Device7".</param>
        /// <returns>a task that completes once the created device or the error has been reported to the observers</returns>
        public async Task CreateDeviceAsync(Uri deviceLocation, IPAddress localAddr, int maxAge, string internalDeviceId) {
            try {
                var client = httpClientFactory.CreateClient();
                // The device location becomes the base address, so requesting the empty relative
                // URI fetches exactly that location.
                client.BaseAddress = deviceLocation;
                var response = await client.GetAsync(string.Empty);
                // Turns a non-success status into an exception, which the catch below reports to
                // observers like any other failure.
                response.EnsureSuccessStatusCode();
                StreamReader reader = new StreamReader(response.Content.ReadAsStream(), true);
                // A null result from parsing is not an exception, so it is reported separately
                // through the else branch.
                UPnPClientDevice device = await UPnPClientDevice.Parse(reader.ReadToEnd(), deviceLocation, localAddr, internalDeviceId);
                if (device != null) {
                    device.LocationURL = deviceLocation.ToString();
                    device.ExpirationTimeout = maxAge;
                    NotifyObservers(device);
                } else {
                    ErrorObservers(new DeviceCreationException(internalDeviceId, "Error Creating UPnPDevice from address " + deviceLocation.ToString()));
                }
            } catch (Exception ex) {
                ErrorObservers(new DeviceCreationException(internalDeviceId, "Error Creating UPnPDevice from address " + deviceLocation.ToString(), ex));
            }
        }

        /// <summary>
        /// IObservable interface for the factory.
        /// </summary>
        /// <param name="observer">The observer to register.</param>
        /// <returns>
        /// IDisposable instance, when disposed, will unsubscribe the observer from observing the factory.
        /// </returns>
        public IDisposable Subscribe(IObserver<UPnPClientDevice> observer) {
            // Subscribing the same observer twice keeps one entry, so it is notified once per
            // device.
            if (!_observers.Contains(observer)) {
                _observers.Add(observer);
            }
            return new UPnPClientDeviceUnsubscriber(_observers, observer);
        }

        /// <summary>
        /// Report error to observers.
        /// </summary>
        /// <param name="ex">Device creation related exception</param>
        private void ErrorObservers(DeviceCreationException ex) {
            // Observers are notified in subscription order; an observer that throws stops the rest
            // from being called.
            foreach (var observer in _observers) {
                observer.OnError(ex);
            }
        }

        /// <summary>
        /// Report created device to observers.
        /// </summary>
        /// <param name="device">Device created by the factory.</param>
        private void NotifyObservers(UPnPClientDevice device) {
            foreach (var observer in _observers) {
                observer.OnNext(device);
            }
        }
    }
}
