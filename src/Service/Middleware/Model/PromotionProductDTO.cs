/*
 * Plain data holder giving one product code's adjustment within a promotion's product list.
 */
namespace Service.Middleware.Model
{
    public class PromotionProductDTO
    {
        public string ProductCode { get; set; }
        public decimal Adjust { get; set; }
    }
}
