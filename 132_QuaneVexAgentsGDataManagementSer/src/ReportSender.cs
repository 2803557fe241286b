namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// Which G DATA component filed a report (column Sender of the ManagementServer's report table, cast from int).
    /// The members are numbered in the order the agent lists them, Unknown (InfectedClient's default) first.
    /// Until they are G DATA's own, a real database's reports are misread.
    /// </summary>
    public enum ReportSender
    {
        Unknown, Information, Web, FirewallBlockApplication, ApplicationCtrl, DeviceCtrl, WebContentCtrl,
        BehaviorBlocker, ExchangeBackground, DeployRequest, Undef, MobileDeviceManagement, ExchangeNotification,
        KeyboardGuard, ExchangeAntiSpam, ExchangeInformation, SlackProcess, BankGuard, Monitor,
    }
}
