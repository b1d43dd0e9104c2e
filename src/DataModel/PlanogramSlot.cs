/*
 * A planogram slot row keyed by Id. The repository queries slots by Active, or by SlotNum together
 * with Active.
 */
using System;

namespace DataModel
{
    public class PlanogramSlot
    {
        public int Id { get; set; }
        public int SlotNum { get; set; }
        public int Par { get; set; }
        public string ProductCode { get; set; }
        public bool Active { get; set; }
        public DateTime FillDate { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
