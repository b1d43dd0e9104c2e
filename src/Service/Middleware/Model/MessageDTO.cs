using System;
using Service.Configuration.Enums;

namespace Service.Middleware.Model
{
    /// <summary>
    /// A message in transfer form, like Message but with the time as a DateTimeOffset and the sale
    /// as a SaleDTO object instead of a string.
    /// </summary>
    public class MessageDTO
    {
        public MessageTypes MessageType { get; set; }
        public DateTimeOffset MessageTimeOffset { get; set; }
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public SaleDTO Sale { get; set; }
    }
}
