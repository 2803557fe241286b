/*
 * Stores failed and succeeded counts with a reboot flag, and sorts them into a CompletionRate
 * once, at construction. Every value is read-only afterwards.
 */
using Solrovio.WELRATO.Consts;

namespace Solrovio.WELRATO.ActionResultData
{
    public class OperationStatusData
    {
        private int _failed;
        private int _succeeded;
        private CompletionRate _successRate;
        private bool _rebootRequired;
        public OperationStatusData()
        {
        }

        public OperationStatusData(int failed, int succeeded, bool rebootRequired)
        {
            _failed = failed;
            _succeeded = succeeded;
            _rebootRequired = rebootRequired;

            // No success gives None even with no failures, so (0 failed, 0 succeeded) is None.
            // Successes with no failures give All, as in (0, 3). Successes and failures together
            // give Some, as in (2, 3).
            _successRate = (CompletionRate)(succeeded < 1
                                    ? CompletionRate.None
                                    : failed < 1
                                    ? CompletionRate.All
                                    : CompletionRate.Some);
        }

        public int Failed => _failed;
        public int Succeeded => _succeeded;
        public CompletionRate SuccessRate => _successRate;
        public bool RebootRequired => _rebootRequired;

        public enum CompletionRate
        {
            All,
            Some,
            None
        }
    }
}
