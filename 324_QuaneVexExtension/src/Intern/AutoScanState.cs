using System;

namespace QuaneVex.Extension.Intern
{
    /// <summary>
    /// State handed to the auto scan timer: when the next scan is due (UTC).
    /// </summary>
    internal class AutoScanState
    {
        public DateTime nextScheduledScan;
    }
}
