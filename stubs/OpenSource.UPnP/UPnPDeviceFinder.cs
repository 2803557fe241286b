// Stands in for OpenSource.UPnP.UPnPDeviceFinder (written for this project from its caller, 340's
// SearchFileDepot): a blocking search for the devices of one type.
using System.Collections.Generic;
using System.Threading;

namespace OpenSource.UPnP
{
    public class UPnPDeviceFinder
    {
        private const int SEARCH_MILLISECONDS = 5000;
        private readonly string searchTarget;

        public UPnPDeviceFinder(string searchTarget)
        {
            this.searchTarget = searchTarget;
        }

        /// <summary>Searches for five seconds and returns every device of the type that answered.</summary>
        public List<UPnPDevice> FindDevices()
        {
            var found = new List<UPnPDevice>();
            var controlPoint = new UPnPSmartControlPoint((sender, device) => { lock (found) found.Add(device); }, null, searchTarget);
            Thread.Sleep(SEARCH_MILLISECONDS);
            lock (found) return new List<UPnPDevice>(found);
        }
    }
}
