/*
 * Posts a string body, JSON by default, and turns the response into T. The overloads narrow down
 * step by step: PostJson serializes the model, the media type falls back to application/json, the
 * shared client is taken, the request is built with the headers, and the last overload sends it. A
 * failed status is passed as FetchFailedException to exceptionHandler, or thrown when there is
 * none, and a success body goes through GetJsonResult.
 */
using System.Text;

using Newtonsoft.Json;

using QuaraNo.Common;
using HttpMethod = System.Net.Http.HttpMethod;

namespace System;

public static partial class UriHttpClientExtension
{
	/// <summary>
	/// A non-success status gives a FetchFailedException, which goes to exceptionHandler when one
	/// is given, and whose result is then returned; without a handler it is thrown.
	/// </summary>
	public static T PostJson<T>(this Uri uri, object model, Func<Exception, T> exceptionHandler)
		=> PostInBody<T>(uri, JsonConvert.SerializeObject(model), null, exceptionHandler);

	public static T PostJson<T>(this Uri uri, object model, Dictionary<string, string>? headerData, Func<Exception, T> exceptionHandler)
		=> PostInBody<T>(uri, JsonConvert.SerializeObject(model), headerData, exceptionHandler);

	public static T PostInBody<T>(this Uri uri, string body, Dictionary<string, string>? headers, Func<Exception, T> exceptionHandler)
		=> PostInBodyAsync<T>(uri, body, headers, exceptionHandler).GetAwaiter().GetResult();

	public static async Task<T> PostInBodyAsync<T>(this Uri uri, string body, Dictionary<string, string>? headers, Func<Exception, T> exceptionHandler)
		=> await PostInBodyAsync<T>(uri, body, "application/json", headers, exceptionHandler);

	public static async Task<T> PostInBodyAsync<T>(this Uri uri, string body, string? mediaType, Dictionary<string, string>? headers, Func<Exception, T> exceptionHandler)
	{
		var client = _httpClient.Value;

		return await PostInBodyAsync<T>(uri, client, body, mediaType, headers, exceptionHandler);
	}

	/// <summary>
	/// Headers go to the request headers, so a content header name such as Content-Type makes
	/// Headers.Add throw, and the media type sets that header instead.
	/// </summary>
	public static async Task<T> PostInBodyAsync<T>(this Uri uri, HttpClient client, string body, string? mediaType, Dictionary<string, string>? headers, Func<Exception, T> exceptionHandler)
	{
		var request = new HttpRequestMessage(HttpMethod.Post, uri.ToString())
		{
			Content = new StringContent(body, Encoding.UTF8, mediaType ?? "application/json")
		};

		// Null or empty headers add nothing.
		if(headers?.Any() ?? false)
		{
			foreach(var h in headers)
			{
				request.Headers.Add(h.Key, h.Value);
			}
		}

		return await PostInBodyAsync<T>(uri, client, request, exceptionHandler);
	}

	public static async Task<T> PostInBodyAsync<T>(this Uri uri, HttpClient client, HttpRequestMessage request, Func<Exception, T> exceptionHandler)
	{
		// The response is disposed after the body is read, but the request is not.
		using var response = await client.SendAsync(request);

		var result = await response.Content.ReadAsStringAsync();

		if(!response.IsSuccessStatusCode)
		{
			var exception = new FetchFailedException(result, response.StatusCode);
			if(exceptionHandler != null)
			{
				return exceptionHandler(exception);
			}
			throw exception;
		}

		return GetJsonResult<T>(result);
	}
}
