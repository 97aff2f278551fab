/*
 * Turns a string dictionary into URL-encoded key=value pairs joined by ampersands, for form bodies
 * or query strings, in the dictionary's enumeration order.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace QuaraNo.Common;
public static class DictionaryExtension
{
    public static string ToPostDataString(this Dictionary<string,string> postdata)
    {
        var sb = new StringBuilder();
        foreach (var kvp in postdata)
        {
            // A non-empty builder means a pair has already been written, so the separator goes
            // before every pair but the first.
            if (sb.Length > 0)
                sb.Append("&");
            // {"a b": "c&d"} becomes "a+b=c%26d".
            sb.AppendFormat("{0}={1}", WebUtility.UrlEncode(kvp.Key), WebUtility.UrlEncode(kvp.Value));
        }

        return sb.ToString();
    }

    public static string ToUrlQueryDataString(this Dictionary<string, string> postdata)
    {
        // Null or empty input gives an empty string rather than throwing.
        if (postdata is null || postdata.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        foreach (var kvp in postdata)
        {
            if (sb.Length > 0)
                sb.Append("&");
            sb.AppendFormat("{0}={1}", WebUtility.UrlEncode(kvp.Key), WebUtility.UrlEncode(kvp.Value));
        }

        return sb.ToString();
    }
}
