namespace QuaneVex.Agents.KerioConnectMessageAgent
{
    /// <summary>
    /// Chart scale ids of Kerio's Statistics.getChartData ("scaleId"); the agent reads the
    /// shortest scale, the hours chart, which the server lists first.
    /// </summary>
    internal enum Scale
    {
        hours = 0
    }
}
