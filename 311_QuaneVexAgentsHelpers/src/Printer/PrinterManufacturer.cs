namespace QuaneVex.Agents.Helpers.Printer {
    /// <summary>
    /// The values are numbered by position, so new names go at the end, as Olivetti and Epson did,
    /// or stored numbers shift.
    /// </summary>
    public enum PrinterManufacturer {
        // Names the click count agent uses, aliases of the makes they mean (TA: Triumph-Adler, sold as Utax);
        // placed so that ToString() under Mono gives the names below (Brother = 0 keeps the numbers).
        KONICAMINOLTA = KonicaMinolta, RICOH_BASE_WIDE = Ricoh, RICOH_MEDIATE = Ricoh, GENERIC = Generic, SHARP = Sharp,
        DEVELOP = Develop, TA = Utax, OLIVETTI = Olivetti, EPSON = Epson,
        Brother = 0,
        Canon,
        Develop,
        Generic,
        HP,
        KonicaMinolta,
        Kyocera,
        KYOCERA = Kyocera,
        Lexmark,
        LEXMARK = Lexmark,
        Muratec,
        OKI,
        Ricoh,
        Samsung,
        SAMSUNG = Samsung,
        Sharp,
        Utax,
        Xerox,
        Toshiba,
        Default,
        Unknown,
        UNKNOWN = Unknown,
        Olivetti,
        Epson,
        RISO_KAGAKU, // a make no detection gives: the click count agent names it
        XEROX = Xerox
    }
}
