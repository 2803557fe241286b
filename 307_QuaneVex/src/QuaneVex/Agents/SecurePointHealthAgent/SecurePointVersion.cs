namespace QuaneVex.Agents.SecurePointHealthAgent
{
    /// <summary>
    /// Undefined is -1. V10 then takes 0 and the rest count up, ending with V12 at 3.
    /// </summary>
    public enum SecurePointVersion
    {
        /// <summary>
        /// The older appliance generation that SecurePoint.cs still tells apart; detection never returns it.
        /// </summary>
        MaintenTankV2 = -2,
        Undefined = -1,
        V10,
        V11,
        V11_7,
        V12
    }
}
