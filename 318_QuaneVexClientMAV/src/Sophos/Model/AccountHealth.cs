namespace QuaneVex.Client.MAV.Sophos
{
    /// <summary>
    /// Scores of /account-health/v1/health-check as ManagedSophos.getAccountHealthData fills
    /// them. Every part exists from the start, so a reply missing a section leaves zeros.
    /// </summary>
    public class AccountHealth
    {
        public ProtectionScore epServer = new ProtectionScore();
        public ProtectionScore epClients = new ProtectionScore();
        public PolicyScore polServer = new PolicyScore();
        public PolicyScore polClients = new PolicyScore();
        public ExclusionScore exGlobal = new ExclusionScore();
        public ExclusionScore exServer = new ExclusionScore();
        public ExclusionScore exClient = new ExclusionScore();
        public TamperScore tamperServer = new TamperScore();
        public TamperScore tamperClients = new TamperScore();
        public TamperGlobalScore tamperGlobal = new TamperGlobalScore();

        public class ProtectionScore
        {
            public int Score { get; set; }
            public int Total { get; set; }
            public int NotFullyProtected { get; set; }
            public bool Snoozed { get; set; }
        }

        public class PolicyScore
        {
            public int Score { get; set; }
            public int Total { get; set; }
            public int NotOnRecommended { get; set; }
            public bool Snoozed { get; set; }
        }

        public class ExclusionScore
        {
            public int Score { get; set; }
            public int Total { get; set; }
            public int NumberOfSecurityRisks { get; set; }
            public bool Snoozed { get; set; }
        }

        public class TamperScore
        {
            public int Score { get; set; }
            public int Total { get; set; }
            public int Disabled { get; set; }
            public bool Snoozed { get; set; }
        }

        public class TamperGlobalScore
        {
            public int Score { get; set; }
            public bool Enabled { get; set; }
            public bool Snoozed { get; set; }
        }
    }
}
