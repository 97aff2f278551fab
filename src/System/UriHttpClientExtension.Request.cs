/*
 * Builds a GET request message for a URI with a fixed User-Agent product token and optional extra
 * headers, for the download and fetch methods to send.
 */
using QuaraNo.Common;
using HttpMethod = System.Net.Http.HttpMethod;

namespace System;

using static System.String;

public static partial class UriHttpClientExtension
{
	public static HttpRequestMessage HttpRequestForGet(Uri uri)
		=> HttpRequestForGet(uri, null);

	public static HttpRequestMessage HttpRequestForGet(Uri uri, Dictionary<string, string>? headers)
	{
		var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri.ToString());

		requestMessage.Headers.UserAgent.Add(new Net.Http.Headers.ProductInfoHeaderValue(
			"QuaraNo.Cms.UrlExtensions",
			"1.0"
		));

		// These are added as request headers, so a content header name throws.
		if(headers != null && headers.Any())
		{
			foreach(var (k, v) in headers)
			{
				requestMessage.Headers.Add(k, v);
			}
		}

		return requestMessage;
	}
}
