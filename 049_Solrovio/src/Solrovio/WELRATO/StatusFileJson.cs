using System;
using Solrovio.BSTOL;

namespace Solrovio.WELRATO
{
    /// <summary>
    /// Status record built from an ExternalProcessResult; the parameterless constructor leaves
    /// DateTimeUTC unset and everything else at defaults.
    /// </summary>
    public class StatusFileJson
    {
        public StatusFileJson(ExternalProcessResult result)
        {
            // Checked on the outer result before unpacking, because the internal code -4 is only
            // seen at that level and the innermost result replaces it below.
            if (result.ReturnCodeType == ReturnCodeType.Internal && result.ReturnCode == -4)
            {
                UninstallSucceededButInstallFailed = true;
            }

            // Walks to the innermost result; Success, Message and both return code fields come
            // from that result only.
            result = UnpackResult(result);

            DateTimeUTC = DateTime.UtcNow;
            Success = result.Success;
            Message = result.Message;
            // Stored as a hex string; ReturnCodeToInt reverses it with base 16.
            ReturnCode = DataUtil.IntToHexString(result.ReturnCode);
            ReturnCodeType = result.ReturnCodeType;
        }

        public StatusFileJson() { }

        /// <summary>
        /// Command that was execute
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// Time of execution
        /// </summary>
        public DateTime DateTimeUTC { get; private set; }

        /// <summary>
        /// Long running tasks may be done in individual steps
        /// This is the current step of n
        /// Zero based
        /// </summary>
        public int CurrentElement { get; set; }

        /// <summary>
        /// If a task is done in n steps
        /// this is the total number of steps
        /// </summary>
        public int TotalElements { get; set; }
        
        /// <summary>
        /// Prefix of the individual step
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Patch identity for patch scan operations
        /// </summary>
        public string PatchIdentity { get; set; }

        /// <summary>
        /// Target software re-detection for patch scan operations
        /// </summary>
        public string TargetSoftware { get; set; }

        public bool Success { get; set; }

        public string Name { get; set; }

        public string ReturnCode { get; set; }

        public ReturnCodeType ReturnCodeType { get; set; }

        public string Message { get; set; }

        public bool UninstallSucceededButInstallFailed { get; set; }

        public bool RebootRequired { get; set; }

        public bool PendingFileOperations { get; set; }

        /// <summary>
        /// Parses the hex string written by the constructor; throws on null-free invalid text or a
        /// value outside Int32.
        /// </summary>
        public static int ReturnCodeToInt(string returnCode)
        {
            return Convert.ToInt32(returnCode, 0x10);
        }

        private static ExternalProcessResult UnpackResult(ExternalProcessResult result)
        {
            // Follows InnerResult until it is null; a result with no inner result is returned
            // unchanged.
            for (; result.InnerResult != null; result = result.InnerResult) { }
            return result;
        }
    }
}
