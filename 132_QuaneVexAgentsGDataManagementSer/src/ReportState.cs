namespace QuaneVex.Agents.GDataManagementServerAgent
{
    /// <summary>
    /// What became of a G DATA report's finding (column State, cast from int).
    /// The members are numbered in the order the agent lists them, Virus (a plain detection) first.
    /// </summary>
    public enum ReportState
    {
        Virus, VirusCured, VirusDeleted, QMoved, QCopied, QMovingBack, QMovedBack, QCureMovingBack, QCureMovedBack,
        CureInProgress, QMoveInProgress, DeleteInProgress, FileNoLongerExists, MailGetInfected, MailTryToSend,
        MailGetInfectedCured, MailGetInfectedDeleted, ExploitPrevented, RansomwareBlocked, PUABlocked, MailVirusCured,
        MailVirusDeleted, VirusWillBeDeletedAtReboot, QWillBeDeletedAtReboot, VirusInMailDBQuarantined,
        VirusInMailDBMailDeleted, MailGetInfectedQMove, MailGetInfectedMailDeleted, WebInfection,
    }
}
