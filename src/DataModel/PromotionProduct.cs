/*
 * One product in a promotion, linked to it through PromotionId.
 */
namespace DataModel
{
    public class PromotionProduct
    {
        public int Id { get; set; }
        public int PromotionId { get; set; }
        public string ProductCode { get; set; }
        public decimal Adjust { get; set; }
    }
}
