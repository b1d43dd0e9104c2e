/*
 * One denomination and its count; Denomination 5 with Quantity 3 means three 5s.
 */
namespace Service.Middleware.Model
{
    public class CollectionDenominationDTO
    {
        public decimal Denomination { get; set; }
        public int Quantity { get; set; }
    }
}
