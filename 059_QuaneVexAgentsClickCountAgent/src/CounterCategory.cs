namespace QuaneVex.Agents.ClickCountAgent
{
    /// <summary>
    /// states the different categories of clicks which a printer can have
    /// </summary>
    public enum CounterCategory
    {
        /// <summary>
        /// Several names here also occur in CounterValueType, such as Black, Folio and Print; the
        /// two enums are separate types and their numeric values do not line up.
        /// </summary>
        Total, 
        Black, 
        Color, 
        Cyan, 
        Magenta, 
        Yellow, 
        Copy, 
        Print, 
        Fax, 
        Folio, 
        Scan, 
        Legal, 
        Report, 
        Letter, 
        Statement, 
        Transmission, 
        HardDrive, 
        Other,
    }
}
