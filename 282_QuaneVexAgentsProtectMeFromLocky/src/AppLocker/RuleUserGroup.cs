namespace QuaneVex.Agents.ProtectMeFromLockyAgent.AppLocker
{
    /// <summary>
    /// Whom a rule applies to; the rule writers map Anyone to Everyone (S-1-1-0), Admins to the
    /// builtin Administrators (S-1-5-32-544), Users to the builtin Users, System to S-1-5-18, and
    /// keep Everyone for Custom.
    /// </summary>
    public enum RuleUserGroup
    {
        Anyone,
        Admins,
        Users,
        System,
        Custom
    }
}
