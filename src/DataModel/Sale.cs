/*
 * A recorded sale with its items, pending until Posted is set. Reading pending sales loads
 * SaleItems with each sale, and marking sales complete matches them by Id.
 */
using System;
using System.Collections.Generic;
using Service.Configuration.Enums;

namespace DataModel
{
    public class Sale
    {
        public int Id { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TransactionId { get; set; }
        public bool TieredPricing { get; set; }
        public PaymentTypes PaymentTypeId { get; set; }
        public decimal GrandTotal { get; set; }
        public string BadgeNum { get; set; }
        public List<SaleItem> SaleItems { get; set; }
        public bool Posted { get; set; }
    }
}
