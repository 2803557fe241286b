namespace QuaneVex.Agents.NetAppHardwareHealthAgent
{
    public enum RaidState
    {
        /// <summary>
        /// Values match the numeric status reported by the device; 1 is the healthy end state.
        /// </summary>
        active = 1,                         // End-Zustand, alles gut
        reconstructionInProgress = 2,       // Ersatzplatte wurde verbaut
        /// <summary>
        /// Redundancy is already lost while parity is being rebuilt.
        /// </summary>
        parityReconstructionInProgress = 3, // Ersatzplatte wird synch. (darf nicht Synchronisieren beim raid, da redanz. bereits verloren)
        /// <summary>
        /// Redundancy is kept while parity is being verified.
        /// </summary>
        parityVerificationInProgress = 4,   // Ersatzplatte wird mit Parityblock synch. (darf, da Redundanz nicht verloren)
        scrubbingInProgress = 5,            // Plattenchecksummen werden neu geprüft
        failed = 6                          // Defekte Platte
    }

    /// <summary>
    /// Numbers match the port status column; 0 covers an unset state.
    /// </summary>
    public enum PortStatus
    {
        undefined = 0,                      // undefined
        off = 1,                            // Port deaktiviert
        up = 2,                             // Connected
        down = 3                            // Disconnected
    }

    /// <summary>
    /// Only online (3) is the healthy plex state.
    /// </summary>
    public enum PlexStatus
    {
        offline = 1,                        // Plex Offline
        resyncing = 2,                      // Resync
        online = 3                          // Alles Gut
    }
}
