/*
 * A stored bill: CollectionDate stays null until the bill is marked collected, and Posted stays
 * false until the bill is marked complete.
 */
using System;

namespace DataModel
{
    public class Bill
    {
        public int Id { get; set; }
        public decimal Denomination { get; set; }
        public DateTime? CollectionDate { get; set; }
        public bool Posted { get; set; }
    }
}
