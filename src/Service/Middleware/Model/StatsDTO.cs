/*
 * Plain data holder for one key and value string pair with its creation time.
 */
using System;

namespace Service.Middleware.Model
{
    public class StatsDTO
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTime Created { get; set; }
    }
}
