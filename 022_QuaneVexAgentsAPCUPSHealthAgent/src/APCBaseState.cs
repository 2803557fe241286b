/*
 * Holds one state's text description together with a flag telling whether that state counts as an
 * error.
 */
namespace QuaneVex.Agents.APCUPSHealthAgent
{
    public class APCBaseState 
    {
        public string description;
        public bool errorCase;

        public APCBaseState(string description, bool errorCase)
        {
            this.description = description;
            this.errorCase = errorCase;
        }
    }
}
