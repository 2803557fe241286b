namespace QuaneVex.Agents.Office365MailboxAgent
{
    //This class saves values of the subscribed license model
    public class AzureSKU
    {
        /// <summary>
        /// Empty until set, never null.
        /// </summary>
        private string skuID = string.Empty;
        public string SkuID
        {
            get { return this.skuID; }
            set { this.skuID = value; }
        }

        /// <summary>
        /// Counts default to 0 when not assigned.
        /// </summary>
        private int active;
        /// <summary>
        /// How many licenses are active
        /// </summary>
        public int Active
        {
            get { return this.active; }
            set { this.active = value; }
        }

        private int warnings;
        /// <summary>
        /// How many licenses had already problems
        /// </summary>
        public int Warnings
        {
            get { return this.warnings; }
            set { this.warnings = value; }
        }

        private int consumed;
        /// <summary>
        /// How many licenses are in use
        /// </summary>
        public int Consumed
        {
            get { return this.consumed; }
            set { this.consumed = value; }
        }

    }
}
