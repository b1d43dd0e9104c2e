/*
 * Plain data holder for one reload transaction: offset-aware time, transaction ids, amount and
 * payment type.
 */
using System;

namespace Service.Middleware.Model
{
    public class ReloadDTO
    {
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public decimal ReloadAmount { get; set; }
        public string PaymentTransactionId { get; set; }
        public int PaymentTypeId { get; set; }
    }
}
