/*
 * Carries one event for LIST_EVENTS responses: level, creation time, provider name as Source,
 * event ID, account name or null, and the formatted or XML-derived message.
 */
using System;

namespace QuaneVex.RemoteManagement.DataProvider.eventlog
{
    public class EventPayload
    {
        public int Level
        {
            get;
            set;
        }


        public DateTime TimeCreated
        {
            get;
            set;
        }

        public string Source
        {
            get;
            set;
        }

        public int ID
        {
            get;
            set;
        }

        public string User
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }

    }
}
