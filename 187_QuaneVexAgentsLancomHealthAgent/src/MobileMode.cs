namespace QuaneVex.Agents.LancomHealthAgent
{
    /// <summary>
    /// QMI ist das technodische Verfahren, hinter dem sich <see cref="eGprs2g"/> und <see cref="eUmts3g"/> verstecken.
    /// </summary>
    /// <remarks><para><i>Quallcom MSM Interface</i></para></remarks>
    /// <remarks><para>Selbst der Modemhersteller wäre nominell normgerecht, was die SNMP-Zustände angeht</para></remarks>
    /// <remarks><para>Deswegen nutzen wir die Defines der Bedienoberfläche.</para></remarks>
    public enum MobileMode
    {
        /// <summary>
        /// There is no member for 0 or for 10 to 13, so an enum default or a value in that gap has
        /// no name.
        /// </summary>
        eUmts3g         = 1,
        eGprs2g         = 2,
        eGsm2g          = 3,
        eEdge25g        = 4,  // EDGE
        eHsdpa35g       = 5,
        eHsupa35g       = 6,
        eHspaPlus35g    = 7,
        eLte4g          = 8,  // LTE/4G
        eHspa35g        = 9,
        /// <summary>
        /// Numbering jumps from 9 to 14 here; the 5G members must keep 14 and 15 to match reported
        /// values.
        /// </summary>
        e5gNonStandalone= 14, // 5G Non-Standalone (OPTION 3+3X)
        e5gStandalone   = 15, // 5G Standalone (OPTION 2+5GS)
    }
}
