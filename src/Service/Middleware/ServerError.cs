/*
 * Plain mutable record pairing an error name with its start time and a count.
 */
using System;

namespace Service.Middleware
{
    public class ServerError
    {
        public string ServerErrorName { get; set; }
        public DateTime ServerErrorStartTime { get; set; }
        public int ServerErrorCount { get; set; }
        public ServerError() { }

    }
}
