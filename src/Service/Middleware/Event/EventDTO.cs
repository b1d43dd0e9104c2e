/*
 * An event record carrying its time with offset, text, an optional sale and the attached files
 * with their data.
 */
using System;
using Service.Middleware.Model;

namespace Service.Middleware.Event
{
    public class EventDTO
    {
        public DateTimeOffset EventTimeOffset { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
        public DataFileDTO[] Attachments { get; set; }
    }
}
