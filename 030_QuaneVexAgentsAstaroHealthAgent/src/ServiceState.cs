namespace QuaneVex.Agents.AstaroHealthAgent
{
    /// <summary>
    /// "status" of an application on the UTM dashboard; an empty status is read as 0.
    /// </summary>
    public enum ServiceState
    {
        DEACTIVATED = 0,
        ACTIVATED = 1
    }
}
