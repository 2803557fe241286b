using System;
using System.Collections.Generic;
using System.Text;

namespace QuaneVex.ThirtyTwoBitInterface
{
    /// <summary>
    /// This Class represents all operations that are needed 
    /// to read the external data from a 32-bit programme into our 64bit programme.
    /// </summary>
    public class ThirtyTwoBitOperations
    {
        /// <summary>
        /// interface to check the backup transfer 
        /// </summary>
        public interface BackupResult
        {
            /// <summary>
            /// The password is passed as plain text across the 32/64-bit boundary.
            /// </summary>
            ElementResultObject getResult(string password, DateTime lastDetectionTime);
        }
        /// <summary>
        /// interface to check if datev produces errors on client 
        /// </summary>
        public interface DatevResult
        {
            ElementResultObject getDatevInformation(string mode, bool completeOutput, int actuPos, List<string> negativeNames);
        }

        /// <summary>
        /// this struct contains the result text, the boolean and extra
        /// data in some cases
        /// </summary>
        [Serializable]
        public struct ElementResultObject
        {
            /// <summary>
            /// Reference type inside a value type: copies of this struct share one StringBuilder,
            /// so appending through one copy changes the message seen by all copies.
            /// </summary>
            public System.Text.StringBuilder message;
            public Boolean result;
            /// <summary>
            /// May be null when a check has no extra data; readers must test before use.
            /// </summary>
            public Dictionary<string, string> appendedData;
        }
    }
}
