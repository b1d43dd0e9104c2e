/*
 * Plain data holder for one sale transaction: offset-aware time, id, tiered-pricing flag, payment
 * type, grand total, badge number and its list of items.
 */
using System;
using System.Collections.Generic;

namespace Service.Middleware.Model
{
    public class SaleDTO
    {
        public DateTimeOffset TransactionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public bool TieredPricing { get; set; }
        public int PaymentTypeId { get; set; }
        public decimal GrandTotal { get; set; }
        public string BadgeNum { get; set; }
        public List<SaleItemDTO> SaleItems { get; set; }
    }
}
