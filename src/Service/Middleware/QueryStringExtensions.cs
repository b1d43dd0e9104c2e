/*
 * Extension method that turns a string dictionary into a query string beginning with '?'.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service.Middleware
{
    public static class QueryStringExtensions
    {
        /// <summary>
        /// The pairs as a URL-encoded query string: ?k=v&amp;k2=v2
        /// </summary>
        public static string ToQueryString(this Dictionary<string, string> queryString)
        {
            // Null or empty input gives an empty string, not a bare '?'.
            if (queryString == null || !queryString.Any())
            {
                return string.Empty;
            }
            // Keys and values are escaped and a null value becomes empty, e.g. {"a b": null} gives
            // ?a%20b=.
            return "?" + string.Join("&", queryString.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? string.Empty)));
        }
    }
}
