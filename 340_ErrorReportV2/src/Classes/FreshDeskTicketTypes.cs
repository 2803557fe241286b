/*
 * Defines the ticket shapes. Ticket is what a user fills in to create a ticket: text fields, an
 * optional file given as bytes, name, URL or path, and a custom urgency field. FreshDeskTicket is
 * a ticket as it is listed and shown: ids, status with its label and icon, dates, attachments,
 * conversations, address lists and display flags. Defaults are set so that a ticket built in code,
 * or read from JSON that lacks these keys, still has a status, a label, a type and empty
 * collections.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ErrorReportV2.Classes
{
    public class Ticket
    {
        /// <summary>
        /// Text fields default to empty strings instead of null, so a blank form still serializes
        /// them as strings.
        /// </summary>
        public string email { get; set; } = "";
        public string title { get; set; } = "";
        public string description { get; set; } = "";

        /// <summary>
        /// The attachment can be given in four ways: bytes, file name, URL or local path.
        /// </summary>
        public byte[] file { get; set; }
        public string fileName { get; set; }
        public string fileUrl { get; set; }
        public string filePath { get; set; }

        public bool repeatedTicket { get; set; }

        /// <summary>
        /// A new Ticket always carries a CustomField object with its default urgency.
        /// </summary>
        public CustomField custom_fields { get; set; } = new CustomField();
    }

    public class FreshDeskTicket
    {
        public string title { get; set; }
        public long requester_id { get; set; }
        public long id { get; set; }
        /// <summary>
        /// A ticket built without a status gets 2 and the label "Unbekannt" until real values are
        /// assigned.
        /// </summary>
        public int status { get; set; } = 2;
        public string statusString { get; set; } = "Unbekannt";
        public DateTime edit_date { get; set; }
        public DateTime create_date { get; set; }
        public string statusIcon { get; set; } = "\uf1da";
        public int source { get; set; }
        public int priority { get; set; }
        public Attachment[] attachments { get; set; }

        /// <summary>
        /// Starts empty, so conversations can be appended without a null check.
        /// </summary>
        public List<Conversation> conversations { get; set; } = new List<Conversation>();

        public string[] tags { get; set; }
        public long group_id { get; set; }
        public int notification { get; set; }
        public string type { get; set; } = "Supportfall";

        public Dictionary<string, string> custom_fields { get; set; } = new Dictionary<string, string>();

        public List<string> cc_emails { get; set; } = new List<string>();
        public List<string> fwd_emails { get; set; } = new List<string>();
        public List<string> reply_cc_emails { get; set; } = new List<string>();
        public List<string> ticket_cc_emails { get; set; } = new List<string>();

        public bool isUnpinned { get; set; }
        public bool isForeign { get; set; }
        /// <summary>
        /// Defaults to true, unlike isForeign and isUnpinned, which default to false.
        /// </summary>
        public bool isForeignVerified { get; set; } = true;
    }

    public class CustomField
    {
        /// <summary>
        /// This default urgency text is sent whenever the caller does not set another value.
        /// </summary>
        public string cf_dringlichkeit { get; set; } = $"mittel -> kann nur eingeschränkt weiterarbeiten";
    }

}
