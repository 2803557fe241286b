namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Gives information about the emailstatus.
    /// </summary>
    public enum EmailStatus { NEGATIVE, POSITIVE, NO_KEYWORD };
}
