namespace QuaneVex.Agents.Helpers.Printer {
    /// <summary>
    /// The values are numbered by position, so new names go at the end, as Olivetti and Epson did,
    /// or stored numbers shift.
    /// </summary>
    public enum PrinterManufacturer {
        Brother,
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
        Epson
    }
}
