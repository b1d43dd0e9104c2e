/*
 * Plain data holder pairing a slot number and par value with a product code.
 */
namespace Service.Middleware.Model
{
    public class PlanogramSlotDTO
    {
        public int SlotNum { get; set; }
        public int Par { get; set; }
        public string ProductCode { get; set; }
    }
}
