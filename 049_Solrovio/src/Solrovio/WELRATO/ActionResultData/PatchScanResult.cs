/*
 * Pairs inventoried updates with the updates found by a scan, both as settable sequences.
 */
using System.Collections.Generic;
using Solrovio.WELRATO.TransferData.ResponseData;

namespace Solrovio.WELRATO.ActionResultData
{
    public class PatchScanResult
    {
        public IEnumerable<InventoriedUpdate> InventoriedUpdates { get; set; }
        public IEnumerable<Update> ScanResult { get; set; }
    }
}
