namespace QuaneVex.Agents.CyberoamHealthAgent{/// <summary>
    ///     Übergeordneter Status des Agenten
    /// </summary>
    public enum State
    {
        /// <summary>
        ///     unberührt, aus dem Konstruktor kommend
        /// </summary>
        untouched = 1,

        /// <summary>
        ///     Angehalten
        /// </summary>
        stopped = 2,

        /// <summary>
        ///     Der Agent wird gestartet mit StartUp()
        /// </summary>
        initializing = 3,

        /// <summary>
        ///     Der Agent ist am Leben
        /// </summary>
        running = 4,

        /// <summary>
        ///     Der Agent wird beendet
        /// </summary>
        exiting = 5,

        /// <summary>
        ///     Beendet sich nicht. ProgrammExit im Konsolenmodus, bzw. Unbehandelter Appabsturz im Servicemodus
        /// </summary>
        dead = 6,

        /// <summary>
        ///	Agent wurde deregistriert
        /// </summary>
        unregistered = 7
    }

    /// <summary>
    /// Registriert, nicht Registriert
    /// </summary>
    public enum RegState
    {
        /// <summary>
        /// noch nicht bekannt
        /// </summary>
        noState = 0,

        /// <summary>
        /// registered
        /// </summary>
        registered = 1,

        /// <summary>
        /// unregistered
        /// </summary>
        unregistered = 2
    }

    /// <summary>
    /// allgemeine Unterstützung
    /// </summary>
    public enum SupportState
    {
        /// <summary>
        /// noch nicht abgefragt
        /// </summary>
        noState = 0,

        /// <summary>
        /// Support 8 x 5
        /// </summary>
        support8x5 = 1,

        /// <summary>
        /// Support 24 x 7
        /// </summary>
        support24x7 = 2,
    }

    /// <summary>
    /// spezielle Unterstützung
    /// </summary>
    public enum SubState
    {
        /// <summary>
        /// noch nicht abgefragt
        /// </summary>
        noState = 0,

        /// <summary>
        /// Testphase
        /// </summary>
        trial = 1,

        /// <summary>
        /// nicht abonniert
        /// </summary>
        unsubscribed = 2,

        /// <summary>
        /// abonniert
        /// </summary>
        subscribed = 3,

        /// <summary>
        /// Trial expired or not subscibed
        /// </summary>
        expired = 4,
    }
}
