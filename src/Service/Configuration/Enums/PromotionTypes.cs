/*
 * Promotion kinds fixed at values 1 and 2, stored on each Promotion.
 */
namespace Service.Configuration.Enums
{
    public enum PromotionTypes
    {
        Discount = 1,
        Bundle = 2
    }
}
