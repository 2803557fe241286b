namespace QuaneVex.Agent.Generics
{
    /// <summary>
    /// Error codes of legacy agents' ExecuteEventArgs, passed as int (192: new ExecuteEventArgs(ExecuteCodes.Ok, ...)
    /// and ExecuteCode(ExecuteCodes.Fail)). 0 means success, as with ExecuteCode(0).
    /// </summary>
    public static class ExecuteCodes
    {
        public const int Ok = 0;
        public const int Error = 1;
        public const int Fail = 2;
    }
}
