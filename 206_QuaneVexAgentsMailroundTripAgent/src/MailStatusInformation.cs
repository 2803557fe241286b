/*
 * Holds a status string and an error text builder each for POP, IMAP and SMTP, plus a workflow
 * builder.
 */
using System.Text;

namespace QuaneVex.Agents.MailroundTripAgent
{
    public class MailStatusInformation
    {
        public StringBuilder POPError;
        public string POPStatus;
        public StringBuilder IMAPError;
        public string IMAPStatus;
        public StringBuilder SMTPError;
        public string STMPStatus;
        public StringBuilder RoundtripWorkflow;
    }
}
