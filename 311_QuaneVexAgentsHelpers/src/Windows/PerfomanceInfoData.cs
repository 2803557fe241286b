namespace QuaneVex.Agents.Helpers.Windows
{
    /// <summary>
    /// Holder for the system's performance figures beside NativeMethods.PsApiPerformanceInformation.
    /// Its only caller (267) creates it and reads nothing from it.
    /// </summary>
    public class PerfomanceInfoData
    {
    }
}
