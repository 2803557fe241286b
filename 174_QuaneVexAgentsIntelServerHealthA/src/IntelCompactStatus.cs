/*
 * Holds an error flag and a state text for one status reading, each kept in a plain read-write
 * property with no checks.
 */
namespace QuaneVex.Agents.IntelServerHealthAgent
{
    public class IntelCompactStatus
    {
        private bool isError;

        public bool IsError
        {
            get
            {
                return isError;
            }

            set
            {
                isError = value;
            }
        }

        public string StateString { get => stateString; set => stateString = value; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string stateString= string.Empty;
    }
}
