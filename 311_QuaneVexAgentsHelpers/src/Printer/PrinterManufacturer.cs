namespace QuaneVex.Agents.Helpers.Printer {
    /// <summary>
    /// The values are numbered by position, so new names go at the end, as Olivetti and Epson did,
    /// or stored numbers shift.
    /// </summary>
    public enum PrinterManufacturer {
        // Names the click count agent uses, aliases of the makes they mean (TA: Triumph-Adler, sold as Utax);
        // placed so ToString() gives the names below (Brother = 0 keeps the numbers).
        KONICAMINOLTA = KonicaMinolta, RICOH_BASE_WIDE = Ricoh, RICOH_MEDIATE = Ricoh, GENERIC = Generic, SHARP = Sharp,
        KYOCERA = Kyocera, DEVELOP = Develop, LEXMARK = Lexmark, SAMSUNG = Samsung, TA = Utax,
        Brother = 0,
        Canon,
        Develop,
        Generic,
        HP,
        KonicaMinolta,
        Kyocera,
        Lexmark,
        Muratec,
        OKI,
        Ricoh,
        Samsung,
        Sharp,
        Utax,
        Xerox,
        Toshiba,
        Default,
        Unknown,
        Olivetti,
        Epson,
        RISO_KAGAKU, // a make no detection gives: the click count agent names it
        UNKNOWN = Unknown, XEROX = Xerox, OLIVETTI = Olivetti, EPSON = Epson
    }
}
