/*
 * Payment methods fixed at values 1 to 3, recorded on sales and reloads.
 */
namespace Service.Configuration.Enums
{
    public enum PaymentTypes
    {
        Cash = 1,
        Credit = 2,
        Badge = 3
    }
}
