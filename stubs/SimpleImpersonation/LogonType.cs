// Stand-in for SimpleImpersonation.LogonType (SimpleImpersonation v2/v3): the LOGON32_LOGON_*
// values LogonUser takes. The tree uses Interactive (331) and NewCredentials (181, 230).
namespace SimpleImpersonation
{
    public enum LogonType
    {
        Interactive = 2,
        Network = 3,
        Batch = 4,
        Service = 5,
        Unlock = 7,
        NetworkCleartText = 8,
        NewCredentials = 9
    }
}
