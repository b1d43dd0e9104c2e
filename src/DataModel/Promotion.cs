/*
 * A price promotion with its product list. The repository's cleanup deletes rows whose EndDate is
 * before today, loading PromotionProducts so that the children go with it. Updating a promotion
 * also walks its product list.
 */
using System;
using System.Collections.Generic;
using Service.Configuration.Enums;

namespace DataModel
{
    public class Promotion
    {
        public int Id { get; set; }
        public int PromotionCode { get; set; }
        public string Title { get; set; }
        public decimal Adjustment { get; set; }
        public string AdjustmentType { get; set; }
        public string Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string Categories { get; set; }
        /// <summary>
        /// Stored as the enum's integer value, 1 for Discount or 2 for Bundle.
        /// </summary>
        public PromotionTypes PromotionTypeId { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<PromotionProduct> PromotionProducts { get; set; }
    }
}
