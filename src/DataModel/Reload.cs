/*
 * A recorded reload payment. Reads of pending reloads skip rows with Posted set, and marking
 * reloads complete sets Posted by Id.
 */
using System;
using Service.Configuration.Enums;

namespace DataModel
{
    public class Reload
    {
        public int Id { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionId { get; set; }
        public decimal ReloadAmount { get; set; }
        public string PaymentTransactionId { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        public bool Posted { get; set; }
    }
}
