/*
 * Holds what a mail robot run found: MailRobotResult sorts messages into a bad list and a positive
 * list. Each MailObject stores one message's addresses, date, subject and body, plus the places
 * where bad and positive keywords were found.
 */
using System;
using System.Collections.Generic;

namespace QuaneVex.Agents.MailRobotAgent
{
    /// <summary>
    /// Summarizes all informations which are invoked by the mailrobot.
    /// </summary>
    public class MailRobotResult
    {
        /// <summary>
        /// Both lists start empty. The setters can replace them, including with null.
        /// </summary>
        List<MailObject> badMails = new List<MailObject>();
        List<MailObject> posMails = new List<MailObject>();

        public List<MailObject> BadMails
        {
            get { return badMails; }
            set { badMails = value; }
        }

        public List<MailObject> PosMails
        {
            get { return posMails; }
            set { posMails = value; }
        }
    }

    /// <summary>
    /// Saves the mailobject.
    /// </summary>
    public class MailObject
    {
        string emailTo = string.Empty;
        string emailFrom = string.Empty;
        /// <summary>
        /// MinValue means no date has been assigned.
        /// </summary>
        DateTime date = DateTime.MinValue;
        string subject = string.Empty;
        string body = string.Empty;

        /// <summary>
        /// One entry per place a keyword was found; the same KeywordLocation may appear more than
        /// once.
        /// </summary>
        List<KeywordLocation> badKeywordLocs = new List<KeywordLocation>();
        List<KeywordLocation> posKeywordsLocs = new List<KeywordLocation>();

        public string EmailTo
        {
            get { return emailTo; }
            set { emailTo = value; }
        }

        public string EmailFrom
        {
            get { return emailFrom; }
            set { emailFrom = value; }
        }

        public DateTime Date
        {
            get { return date; }
            set { date = value; }
        }

        public string Subject
        {
            get { return subject; }
            set { subject = value; }
        }

        public string Body
        {
            get { return body; }
            set { body = value; }
        }

        public List<KeywordLocation> BadKeywordLocs
        {
            get { return badKeywordLocs; }
            set { badKeywordLocs = value; }
        }

        public List<KeywordLocation> PosKeywordsLocs
        {
            get { return posKeywordsLocs; }
            set { posKeywordsLocs = value; }
        }
    }
}
