/*
 * Performs the GET behind the Fetch and Get methods, and keeps the scheme table that GetProtocol
 * reads. Only http and https requests are sent, and any other scheme throws
 * InvalidProtocolException before a request is made.
 */
using Microsoft.Extensions.Primitives;

using Newtonsoft.Json;

using QuaraNo.Common;

namespace System;

public static partial class UriHttpClientExtension
{
	public static Dictionary<string, HttpProtocols> protocols = new()
		{
			{ "http", HttpProtocols.http },
			{ "https", HttpProtocols.https }
		};

	public static async Task<GetResult> FetchWithHeadersAsync(this Uri uri, Dictionary<string, string> headers, bool useExceptionIfFailed)
	{
		switch(GetProtocol(uri.Scheme))
		{
			case HttpProtocols.http:
			case HttpProtocols.https:
				{
					var client = _httpClient.Value;

					var result = new GetResult();

					using var response = await client.SendAsync(HttpRequestForGet(uri, headers));

					// Each header's values are joined with a space, and content headers such as
					// Content-Type are not in response.Headers, so they are left out.
					result.Headers = [.. response.Headers.Select((h) => new KeyValuePair<string, string>(h.Key, String.Join(" ", h.Value)))];
					result.Body = await response.Content.ReadAsStringAsync();

					if(useExceptionIfFailed && !response.IsSuccessStatusCode)
					{
						throw new FetchFailedException(result.Body, response.StatusCode);
					}

					// Stripped only after the status check, so a thrown body keeps its byte order
					// mark.
					if(!String.IsNullOrEmpty(result.Body) && result.Body[0] == '\uFEFF')
					{
						result.Body = result.Body.Substring(1);
					}

					return result;
				}

			default:
				throw new InvalidProtocolException();
		}
	}

	public class GetResult
	{
		public List<KeyValuePair<string, string>> Headers { get; set; }

		public string Body { get; set; }
	}
}
