/*
 * Turns a NameValueCollection into a URL query string by escaping each key and value and joining
 * the pairs with ampersands.
 */
using System;
using System.Collections.Specialized;
using System.Linq;

namespace GeodeWPF.WebUtils
{
    static class QueryFormatter
    {
        public static string ToQueryString(this NameValueCollection nvc)
        {
            // Blank keys are dropped, a key whose values come back null still yields one "key="
            // pair, and a multi-valued key repeats once per value.
            var valuePairs = nvc.AllKeys
                .Where(key => !String.IsNullOrWhiteSpace(key))
                .SelectMany(key => nvc.GetValues(key) ?? new string[] { null }, (key, value) => Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString((value ?? "")))
                .ToArray();
            return String.Join("&", valuePairs);
        }
    }
}
