/*
 * Get overloads are Fetch with useExceptionIfFailed set to true, so a non-success status throws
 * FetchFailedException instead of returning the body. The UriBuilder overloads use the builder's
 * current Uri. GetAsync sends a request message built by the caller on the shared client.
 */
using Microsoft.Extensions.Primitives;

using Newtonsoft.Json;

using QuaraNo.Common;

namespace System;

using static System.String;

public static partial class UriHttpClientExtension
{
	public static string Get(this Uri uri)
		=> Fetch(uri, true);

	public static string Get(this Uri uri, Dictionary<string, string> headers)
		=> Fetch(uri, headers, true);

	public static T Get<T>(this UriBuilder uriBuilder)
		where T : new()
		=> Fetch<T>(uriBuilder.Uri, true);

	public static T Get<T>(this UriBuilder uriBuilder, Dictionary<string, string> headers)
		where T : new()
		=> Fetch<T>(uriBuilder.Uri, headers, true);

	public static T Get<T>(this Uri uri)
		where T : new()
		=> Fetch<T>(uri, true);

	public static T Get<T>(this Uri uri, Dictionary<string, string> headers)
		where T : new()
		=> Fetch<T>(uri, headers, true);

	public static async Task<string> GetAsync(this HttpRequestMessage requestMessage)
		=> await GetAsync(requestMessage, true);

	/// <summary>
	/// The response is read before the status check so FetchFailedException carries the body. A
	/// leading byte order mark is removed, as in FetchWithHeadersAsync.
	/// </summary>
	public static async Task<string> GetAsync(this HttpRequestMessage requestMessage, bool useExceptionIfFailed)
	{
		// Only the response is disposed here, and the request message stays with the caller.
		using var response = await _httpClient.Value.SendAsync(requestMessage);
		var result = await response.Content.ReadAsStringAsync();

		if(useExceptionIfFailed && !response.IsSuccessStatusCode)
		{
			throw new FetchFailedException(result, response.StatusCode);
		}

		return !IsNullOrEmpty(result) && result[0] == '\uFEFF' ? result.Substring(1) : result;
	}
}
