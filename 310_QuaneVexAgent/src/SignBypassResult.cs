namespace QuaneVex.Agent
{
    /// <summary>Outcome of AgentFactory's check for the unsigned-plug-in override.</summary>
    internal sealed class SignBypassResult
    {
        public static readonly SignBypassResult Denied = new SignBypassResult(false, null);

        public SignBypassResult(bool isAllowed, string enabledBy)
        {
            IsAllowed = isAllowed;
            EnabledBy = enabledBy;
        }

        public bool IsAllowed { get; }
        public string EnabledBy { get; }
    }
}
