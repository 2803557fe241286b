/*
 * Carries the outcome of an operation (exit code, error text, verbose text and HRESULT) and turns
 * it into the OperationResult transfer object. The constructors chain upward, and each one adds
 * one or two fields to the one it calls, so the five-argument form sets everything. The
 * parameterless form leaves verbose false.
 */
using System.Globalization;
using Solrovio.WELRATO.Consts;
using Solrovio.WELRATO.TransferData.ResponseData;

namespace Solrovio.WELRATO.ActionResultData
{
    public class OperationResultInternal
    {
        private bool _verbose;
        public OperationResultInternal()
        {
        }

        public OperationResultInternal(bool verbose)
        {
            _verbose = verbose;
        }

        public OperationResultInternal(string errorMsg, bool verbose) : this(verbose)
        {
            ErrorMsg = errorMsg;
        }

        public OperationResultInternal(ExitCode exitCode, string errorMsg, bool verbose) : this(errorMsg, verbose)
        {
            ExitCode = exitCode;
        }

        public OperationResultInternal(ExitCode exitCode, string errorMsg, int hresult, string verboseMsg, bool verbose) : this(exitCode, errorMsg, verbose)
        {
            HRESULT = hresult;
            VerboseMessage = verboseMsg;
        }

        public ExitCode ExitCode { get; set; }
        public string ErrorMsg { get; set; }
        public string VerboseMessage { get; set; }
        public int HRESULT { get; set; }

        /// <summary>
        /// Builds a new DTO on every read. HRESULT becomes uppercase hex with a 0x prefix, so 255
        /// gives '0xFF' and -1 gives '0xFFFFFFFF'.
        /// </summary>
        public OperationResult ToOperationResultDTO => new OperationResult()
        {
            Verbose = _verbose,
            ExitCode = (int)ExitCode,
            ErrorMsg = ErrorMsg,
            VerboseMessage = VerboseMessage,
            HRESULT = "0x" + HRESULT.ToString("X", CultureInfo.InvariantCulture)
        };
    }
}
