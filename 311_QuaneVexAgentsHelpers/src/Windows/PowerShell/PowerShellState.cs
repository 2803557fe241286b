namespace QuaneVex.Agents.Helpers.Windows.PowerShell {

    /// <summary>
    /// Represents the state of the PowerShell process
    /// </summary>
    enum PowerShellState {
        /// <summary>
        /// Starts at 0, and the numbering is positional.
        /// </summary>
        Initialized,
        Idle,
        InCommandExecution,
        Destroyed,
        // in case we don't know the state, set to unknown
        Unknown = 999
    }
}
