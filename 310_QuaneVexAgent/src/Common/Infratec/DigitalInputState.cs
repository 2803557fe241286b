namespace QuaneVex.Agent.Common.Infratec
{
    /// <summary>
    /// The types concerning the current state of a Infratec Digital Input Plugin
    /// OFF: All Digital Inputs are Off
    /// ON: One or more of the Digital Inputs are ON
    /// </summary>
    public enum DigitalInputState
    {
        /// <summary>
        /// All Digital Inputs are Off
        /// </summary>
        OFF = 1,
        /// <summary>
        /// One or more of the Digital Inputs are ON
        /// </summary>
        ON
    }
}
