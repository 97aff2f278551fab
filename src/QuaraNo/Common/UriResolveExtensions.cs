/*
 * Maps a local HTTP method enum onto System.Net.Http methods, finds where a URI ends up after
 * redirects using one shared redirect-following client, and rebuilds URIs with UriBuilder to
 * change the host, port and scheme or to merge query parameters.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace QuaraNo.Common;
public static class UriResolveExtensions
{
    /// <summary>
    /// Created on first use and shared by every resolve call; because redirects are followed, the
    /// response's request message holds the last URI reached.
    /// </summary>
    private static Lazy<HttpClient> _clientWithAutoRedirect =
        new(() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }));

    public static System.Net.Http.HttpMethod GetMethod(HttpMethod method)
    {
        // Unknown, BehindProxy and any undefined value fall through to GET.
        switch (method)
        {
            case HttpMethod.Head:
                return System.Net.Http.HttpMethod.Head;
            case HttpMethod.Post:
                return System.Net.Http.HttpMethod.Post;
            case HttpMethod.Delete:
                return System.Net.Http.HttpMethod.Delete;
            case HttpMethod.Put:
                return System.Net.Http.HttpMethod.Put;
            case HttpMethod.Trace:
                return System.Net.Http.HttpMethod.Trace;
            case HttpMethod.Connect:
                return System.Net.Http.HttpMethod.Connect;
            case HttpMethod.Options:
                return System.Net.Http.HttpMethod.Options;
            case HttpMethod.Get:
            default:
                return System.Net.Http.HttpMethod.Get;
        }
    }

    /// <summary>
    /// Makes a Http HEAD or GET request to the URI and resolves the url returned in the Location header
    /// </summary>
    /// <param name="uri">URI to resolve</param>
    /// <param name="method">Http method to use when resolving</param>
    /// <returns></returns>
    public static Uri ResolveUrl(this Uri uri, HttpMethod method)
    {
        // Blocks the calling thread until the async resolve completes.
        return ResolveUrlAsync(uri, method).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Makes a Http HEAD or GET request to the URI and resolves the url returned in the Location header
    /// </summary>
    /// <param name="uri">URI to resolve</param>
    /// <param name="method">Http method to use when resolving</param>
    /// <returns></returns>
    public static async Task<Uri> ResolveUrlAsync(this Uri uri, HttpMethod method)
    {
        var client = _clientWithAutoRedirect.Value;
        var request = UriHttpClientExtension.HttpRequestForGet(uri);
        // The method is set after the request is built, so passing Head sends a HEAD request.
        request.Method = GetMethod(method);
        using var res = await client.SendAsync(request);
        // A non-success status throws HttpRequestException, so a URI is returned only for
        // successful responses.
        res.EnsureSuccessStatusCode();
        return res.RequestMessage?.RequestUri;
    }

    /// <summary>
    /// The host is always replaced, the port only when one is given, and the scheme is taken from
    /// the enum name, so HttpProtocols.https gives "https".
    /// </summary>
    public static Uri RewriteToScheme(this Uri uri, string hostname, int? port, HttpProtocols scheme)
    {
        var builder = new UriBuilder(uri)
        {
            Host = hostname
        };
        if (port != null)
            builder.Port = port.Value;

        builder.Scheme = scheme.ToString();
        return builder.FixDefaultPort().Uri;
    }

    public static Uri AppendQueryParameters(this Uri uri, Dictionary<string, string> parameters)
    {
        // Existing query pairs are kept unless a given parameter has the same name, so "?a=1&b=2"
        // with {a: "9"} ends with a=9 and b=2.
        var currentParameters = QueryHelpers.ParseQuery(uri.Query);
        foreach (var kvp in parameters)
        {
            currentParameters.AddOrReplace(kvp.Key, (StringValues)kvp.Value);
        }

        var builder = new UriBuilder(uri)
        {
            Query = currentParameters.AsUriQuery()
        };
        return builder.FixDefaultPort().Uri;
    }

    /// <summary>
    /// Sets the key whether or not it exists and returns the same dictionary, so calls can chain.
    /// </summary>
    internal static Dictionary<V, W> AddOrReplace<V, W>(this Dictionary<V, W> dct, V key, W value)
    {
        if (dct.ContainsKey(key))
        {
            dct[key] = value;
        }
        else
        {
            dct.Add(key, value);
        }

        return dct;
    }
}

public enum HttpMethod
{
    Unknown = 0,
    Get = 1,
    Post = 2,
    Delete = 3,
    Put = 4,
    Head = 5,
    Trace = 6,
    Connect = 7,
    Options = 8,
    BehindProxy = 9
}

/// <summary>
/// Each named scheme's value is its usual default port; RewriteToScheme uses only the name.
/// </summary>
public enum HttpProtocols
{
    Unknown = -1,
    http = 80,
    https = 443
}
