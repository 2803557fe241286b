namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Describes the keyword-location
    /// </summary>
    public enum KeywordLocation { NotFound, Subject, Body, Attachment }
}
