/*
 * A cash collection: its time with offset, its transaction id, and the count of each denomination.
 */
using System;
using System.Collections.Generic;

namespace Service.Middleware.Model
{
    public class CollectionDTO
    {
        public DateTimeOffset CollectionDateOffset { get; set; }
        public string TransactionId { get; set; }
        public List<CollectionDenominationDTO> Denominations { get; set; }
    }
}
