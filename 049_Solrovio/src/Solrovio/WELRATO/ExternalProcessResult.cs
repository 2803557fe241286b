/*
 * Carries the outcome of an external process (return code, its type, message and success flag),
 * optionally nesting a further result in InnerResult.
 */
#nullable disable
using Solrovio.WELRATO.ActionResultData;

namespace Solrovio.WELRATO
{
    public class ExternalProcessResult
    {
        public int ReturnCode { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public ReturnCodeType ReturnCodeType { get; set; }

        public ExternalProcessResult InnerResult { get; set; }
    }
}
