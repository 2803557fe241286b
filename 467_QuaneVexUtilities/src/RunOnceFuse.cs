namespace QuaneVex.Utilities {
    /// <summary>
    /// A flag that can be set once and never cleared.
    /// </summary>
    public class RunOnceFuse {
        private volatile bool burned;

        public bool Burned => burned;

        /// <summary>
        /// Returns true only for the call that burned the fuse.
        /// </summary>
        public bool burn() {
            lock (this) {
                if (burned) {
                    return false;
                }
                burned = true;
                return true;
            }
        }
    }
}
