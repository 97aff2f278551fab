/*
 * Sends form-encoded values to a Uri and returns the response body as text, optionally
 * deserialized from JSON with Newtonsoft. Every overload, typed or synchronous, ends in SendAsync,
 * which uses the client held in _httpClient, so all calls share one client. A non-success status
 * throws FetchFailedException carrying the body and the status code. The synchronous overloads
 * block on the task with GetAwaiter().GetResult(), which rethrows the original exception rather
 * than an AggregateException.
 */
using Newtonsoft.Json;

using QuaraNo.Common;
using HttpMethod = System.Net.Http.HttpMethod;

namespace System;

public static partial class UriHttpClientExtension
{
	public static async Task<string> PostAsync(this Uri uri, Dictionary<string, string> values)
		=> await PostAsync(uri, values, null);

	public static async Task<string> PostAsync(this Uri uri, Dictionary<string, string> values, Dictionary<string, string>? headers)
		=> await SendAsync(uri, HttpMethod.Post, values, headers);

	/// <summary>
	/// An empty or null values map still sends an empty form body, so the request always carries
	/// form content.
	/// </summary>
	public static async Task<string> SendAsync(this Uri uri, HttpMethod method, Dictionary<string, string> values, Dictionary<string, string>? headers)
	{
		var client = _httpClient.Value;

		// The request goes to the absolute string form of the Uri.
		var requestMessage = new HttpRequestMessage(method, uri.ToString())
		{
			Content = values?.Any() ?? false
							? new FormUrlEncodedContent(values)
							: new FormUrlEncodedContent(new Dictionary<string, string>())
		};

		// Headers go on the request, not on the content, so content headers such as Content-Type
		// make HttpRequestHeaders.Add throw; null or empty maps add nothing.
		if(headers?.Any() ?? false)
		{
			foreach(var (key, value) in headers)
			{
				requestMessage.Headers.Add(key, value);
			}
		}

		// The response is disposed when the method returns, after its body has been read.
		using var response = await client.SendAsync(requestMessage);

		// The body is read before the status is checked, so a failing call still hands the
		// server's error text to FetchFailedException.
		var result = await response.Content.ReadAsStringAsync();

		if(!response.IsSuccessStatusCode)
		{
			throw new FetchFailedException(result, response.StatusCode);
		}

		return result;
	}

	/// <summary>
	/// An empty or JSON-null response deserializes to null, even with the new() constraint.
	/// </summary>
	public static async Task<T> PostAsync<T>(this Uri uri, Dictionary<string, string> values)
		where T : new()
		=> JsonConvert.DeserializeObject<T>(await PostAsync(uri, values));

	public static async Task<T> PostAsync<T>(this Uri uri, Dictionary<string, string> values, Dictionary<string, string>? headers)
		where T : new()
		=> JsonConvert.DeserializeObject<T>(await PostAsync(uri, values, headers));

	/// <summary>
	/// Blocks the calling thread until the asynchronous post completes.
	/// </summary>
	public static string Post(this Uri uri, Dictionary<string, string> values)
		=> uri
			.PostAsync(values)
			.GetAwaiter()
			.GetResult();

	public static string Post(this Uri uri, Dictionary<string, string> values, Dictionary<string, string>? headers)
		=> uri
			.PostAsync(values, headers)
			.GetAwaiter()
			.GetResult();

	public static T Post<T>(this Uri uri, Dictionary<string, string> values)
		where T : new()
		=> uri
			.PostAsync<T>(values)
			.GetAwaiter()
			.GetResult();

	public static T Post<T>(this Uri uri, Dictionary<string, string> values, Dictionary<string, string>? headers)
		where T : new()
		=> uri
			.PostAsync<T>(values, headers)
			.GetAwaiter()
			.GetResult();
}
