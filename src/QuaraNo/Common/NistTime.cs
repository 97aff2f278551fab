/*
 * Reads the current time from the Date header of one blocking GET to a public time service. It
 * returns null for a non-OK status or a missing header, and ignores the page body.
 */
using System;
using System.Net.Http;

namespace QuaraNo.Common;

public class NistTime
{
    public static DateTime? Fetch()
    {
        using (var httpClient = new HttpClient())
        {
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)");
            httpClient.DefaultRequestHeaders.Accept.TryParseAdd("text/html, application/xhtml+xml, */*");
            using (var response = httpClient.GetAsync("http://nist.time.gov/actualtime.cgi").Result)
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    return null;
                if (!response.Headers.Date.HasValue)
                    return null;
                // DateTime drops the offset, leaving the header's clock time with Kind
                // Unspecified.
                return response.Headers.Date.Value.DateTime;
            }
        }
    }
}
