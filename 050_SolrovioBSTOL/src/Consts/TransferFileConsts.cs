/*
 * Fixed names of the JSON transfer files read and written for scan and patch results.
 */
namespace Solrovio.BSTOL.Consts
{
    public static class TransferFileConsts
    {
        public static readonly string OfflinePatchScanResultFileName = "PatchScanResult.json";

        /// <summary>
        /// A name older than the one above, kept for reading results that were written under it.
        /// </summary>
        public static readonly string LegacyOfflinePatchScanResultFileName = "ScanResult.json";
        
        /// <summary>
        /// Names of the output json files
        /// </summary>
        public static readonly string PatchResultFileName = "Patch[{0}].json";
        public static readonly string SoftwareScanResultFileName = "SoftwareScanResult.json";
    }
}
