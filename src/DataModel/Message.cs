/*
 * A queued outgoing message or event, kept until Posted is set. Attachments holds comma-separated
 * data file ids, and Event rows are read apart from the others.
 */
using System;
using Service.Configuration.Enums;

namespace DataModel
{
    public class Message
    {
        public int Id { get; set; }
        public MessageTypes MessageType { get; set; }
        public DateTime MessageTime { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Sale { get; set; }
        public string Attachments { get; set; }
        public bool Posted { get; set; }
    }
}
