/*
 * Lookup tables for error handling: a fixed list of Windows Update result codes treated as
 * retryable, and a table that turns completion rate, error flag and reboot flag into a process
 * exit code.
 */
using Solrovio.WELRATO.ActionResultData;
using static Solrovio.WELRATO.ActionResultData.OperationStatusData;
using System.Collections.Generic;
using System.Linq;
using CR = Solrovio.WELRATO.ActionResultData.OperationStatusData.CompletionRate;

namespace Solrovio.WELRATO.Consts
{
    internal static class ErrorHandlingConsts
    {
        /// <summary>
        /// The values are uint because each one exceeds int.MaxValue and could not be written as an
        /// int literal.
        /// </summary>
        internal static IEnumerable<uint> ErrorsForRetry { get; private set; } = new List<uint>()
        {
            0x8024001F,
            0x80240021,
            0x80244007,
            0x8024400D,
            0x80244010,
            0x8024402C,
            0x80072EE2,
            0x80240009,
            0x80240016,
            0x80246005,
            0x80244022,
            0x80244023,
            0x8024401C,
            0x80072EFE
        };
        /// <summary>
        /// Twelve rows cover All, Some and None and four cover null, for every pair of flags. With
        /// Error false, partial or no completion maps to download failures; with Error true, to
        /// installation failures, plus a reboot variant when RebootRequired is also true. Null and
        /// every All row except (All, true, true) give Success; for example (CR.Some, true, true)
        /// gives SomeInstallationsFailedRebootRequired.
        /// </summary>
        internal static Dictionary<(CR? CompletionRate, bool Error, bool RebootRequired), ExitCode>
            ExitCodeMappings { get; private set; } = new Dictionary<(CR? CompletionRate, bool Error, bool RebootRequired), ExitCode>()
            {
                { (CR.All, false, false), ExitCode.Success },
                { (CR.All, false, true), ExitCode.Success },
                { (CR.All, true, false), ExitCode.Success },
                { (CR.All, true, true), ExitCode.SuccessRebootRequired },

                { (CR.Some, false, false), ExitCode.SomeDownloadsFailed },
                { (CR.Some, false, true), ExitCode.SomeDownloadsFailed },
                { (CR.Some, true, false), ExitCode.SomeInstallationsFailed },
                { (CR.Some, true, true), ExitCode.SomeInstallationsFailedRebootRequired },

                { (CR.None, false, false), ExitCode.AllDownloadsFailed },
                { (CR.None, false, true), ExitCode.AllDownloadsFailed },
                { (CR.None, true, false), ExitCode.AllInstallationsFailed},
                { (CR.None, true, true), ExitCode.AllInstallationsFailedRebootRequired },

                { (null, false, false), ExitCode.Success },
                { (null, false, true), ExitCode.Success },
                { (null, true, false), ExitCode.Success },
                { (null, true, true), ExitCode.Success }
            };
    }
}
