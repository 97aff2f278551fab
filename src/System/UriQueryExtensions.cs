/*
 * Merges the given pairs into a URL's query string and returns the rebuilt URL.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;

namespace System;

public static class UriQueryExtensions
{
    public static string AddQueryParameters(this string url,Dictionary<string,string> parameters)
    {
        UriBuilder uriBuilder = new UriBuilder(url);
        // Parsing decodes the existing query into a collection so new pairs can be merged.
        NameValueCollection nameValueCollection = HttpUtility.ParseQueryString(uriBuilder.Query) ;
        foreach(KeyValuePair<string,string> keyValuePair in parameters)
        {
            // Setting by key replaces every existing value for that key instead of appending.
            nameValueCollection[keyValuePair.Key] = keyValuePair.Value;
        }
        // The collection's string form is URL-encoded again before it goes back into the builder.
        uriBuilder.Query = nameValueCollection.ToString();
        return uriBuilder.ToString();
    }
}
