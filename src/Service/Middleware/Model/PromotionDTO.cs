/*
 * Plain data holder for a promotion: its title, optional adjustment, days and date and time
 * window, categories, type, discount method and per-product adjustments.
 */
using System;
using System.Collections.Generic;

namespace Service.Middleware.Model
{
    public class PromotionDTO
    {
        public int Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Nullable, so a promotion can carry no single overall adjustment value.
        /// </summary>
        public decimal? Adjustment { get; set; }
        public string Days { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string ProductCategories { get; set; }
        public int PromotionTypeId { get; set; }
        public string DiscountMethod { get; set; }
        public List<PromotionProductDTO> Products { get; set; }
    }
}
