/*
 * Defines the JSON data shapes for ticket conversations. A Conversation holds a message body,
 * sender and recipient addresses, timestamps, a private flag and attachments.
 * GetConversationsResponse wraps a list of these messages, and ConversationPutRequest pairs one
 * message with an email and a ticket id. UpdateEntry and ReturnUpdatedEntries carry per-ticket
 * status changes with their conversations, together with the result of the connection. UpdateDate
 * pairs an email with a last-update time, and VerifyCodeResponse holds a verification answer with
 * a map of string ids.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ErrorReportV2.Classes
{
    public class Conversation
    {
        public string body { get; set; }
        public string content { get; set; }

        public long user_id { get; set; }
        public long ticket_id { get; set; }

        public string user_email { get; set; }
        public string user_name { get; set; }

        public string support_email { get; set; }

        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
        /// <summary>
        /// The JSON key is "private", which is a C# keyword, so this attribute maps it onto
        /// is_private when serializing and deserializing.
        /// </summary>
        [JsonProperty("private")]
        public bool is_private { get; set; }

        public bool isCustomerMessage { get; set; }
        public string[] to_emails { get; set; }
        public string[] cc_emails { get; set; }
        public string[] bcc_emails { get; set; }

        public Attachment[] attachments { get; set; }
        /// <summary>
        /// Starts as an empty list instead of null, so code can read or add URLs without a null
        /// check.
        /// </summary>
        public List<string> in_text_attachment_urls { get; set; } = new List<string>();

        public List<string> content_sections { get; set; } = new List<string>();
    }

    public class GetConversationsResponse
    {
        public List<Conversation> messages { get; set; }
    }

    public class ConversationPutRequest
    {
        public Conversation message { get; set; }
        public string email { get; set; }
        public long ticketId { get; set; }
    }

    public class Attachment
    {
        public long id { get; set; }
        public long size { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Holds the file content as raw bytes; attachment_url holds the remote location instead.
        /// </summary>
        public byte[] attachment_file { get; set; }

        public string attachment_url { get; set; }

        public DateTime created_at { get; set; }
        public DateTime updated_at { get; set; }
    }

    public class ReturnUpdatedEntries
    {
        public List<UpdateEntry> updatedEntries { get; set; }
        public ConnectionTyp api_answer { get; set; }
    }

    public class UpdateEntry
    {
        public long id { get; set; }

        public int status { get; set; }
        public string statusString { get; set; }

        /// <summary>
        /// Default icon glyph, the same one FreshDeskTicket.statusIcon starts with.
        /// </summary>
        public string statusIcon { get; set; } = "\uf1da";

        public List<Conversation> conversations { get; set; }
    }
    

    public class UpdateDate
    {
        public string email { get; set; }
        public DateTime lastUpdate { get; set; } 
    }

    public class VerifyCodeResponse
    {
        public VerifyEmailAnswerEnum verifyEmailAnswerEnum { get; set; }
        /// <summary>
        /// Starts empty, so a response without ids still yields a usable dictionary.
        /// </summary>
        public Dictionary<string, string> dicOfIds { get; set; } = new Dictionary<string, string>();
    }
}
