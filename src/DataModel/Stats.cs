/*
 * A named statistic keyed by Key; network usage rows are upserted by Key.
 */
using System;

namespace DataModel
{
    public class Stats
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime Created { get; set; }
    }
}
