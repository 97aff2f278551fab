/*
 * Sends a JSON request with any HTTP method on the shared client and turns the response into T,
 * and PostJsonAsync is SendJsonAsync fixed to POST. SendJsonAsync builds the request, lets the
 * caller adjust it, sends it and reads the body. It then hands response and body either to
 * onHandleResponse or to HandleResponse, which throws FetchFailedException on a failed status and
 * otherwise parses with GetJsonResult.
 */
using System.Text;

using Newtonsoft.Json;

using QuaraNo.Common;
using HttpMethod = System.Net.Http.HttpMethod;

namespace System;

public static partial class UriHttpClientExtension
{
	public static async Task<T> PostJsonAsync<T>(this Uri uri, object model, Dictionary<string, string> headers)
		=> await PostJsonAsync<T>(uri, model, headers, null, null);

	public static async Task<T> PostJsonAsync<T>(this Uri uri, object model, Dictionary<string, string> headers, Action<HttpRequestMessage>? onBeforeSend)
		=> await PostJsonAsync<T>(uri, model, headers, onBeforeSend, null);

	public static async Task<T> PostJsonAsync<T>(this Uri uri, object model, Dictionary<string, string> headers, Action<HttpRequestMessage>? onBeforeSend, Func<HttpResponseMessage, string, T>? onHandleResponse)
		=> await SendJsonAsync<T>(uri, HttpMethod.Post, model, headers, onBeforeSend, onHandleResponse);

	public static async Task<T> SendJsonAsync<T>(this Uri uri, HttpMethod method, Dictionary<string, string> headers)
		=> await SendJsonAsync<T>(uri, method, null, headers, null, null);

	public static async Task<T> SendJsonAsync<T>(this Uri uri, HttpMethod method, object? model, Dictionary<string, string> headers)
		=> await SendJsonAsync<T>(uri, method, model, headers, null, null);

	public static async Task<T> SendJsonAsync<T>(this Uri uri, HttpMethod method, object? model, Dictionary<string, string>? headers, Action<HttpRequestMessage>? onBeforeSend, Func<HttpResponseMessage, string, T>? onHandleResponse)
	{
		var client = _httpClient.Value;

		// A null model sends no content at all, as for a GET or DELETE.
		var requestMessage = new HttpRequestMessage(method, uri.ToString())
		{
			Content = model != null
							? new StringContent(JsonConvert.SerializeObject(model), Encoding.UTF8, "application/json")
							: null
		};

		if(headers?.Any() ?? false)
		{
			foreach(var (key, value) in headers)
			{
				requestMessage.Headers.Add(key, value);
			}
		}

		// Runs after the headers are added, so it can add or change any of them.
		onBeforeSend?.Invoke(requestMessage);

		using var response = await client.SendAsync(requestMessage);

		var result = await response.Content.ReadAsStringAsync();

		// A handler replaces the status check, and the response is disposed once it returns, so
		// the handler must not keep it for later.
		if(onHandleResponse != null)
		{
			return onHandleResponse.Invoke(response, result);
		}
		else
		{
			return HandleResponse<T>(response, result);
		}


	}

	public static T HandleResponse<T>(HttpResponseMessage response, string body)
	{
		if(!response.IsSuccessStatusCode)
		{
			throw new FetchFailedException(body, response.StatusCode);
		}

		return GetJsonResult<T>(body);
	}

	/// <summary>
	/// For T of string the body is returned as it is, unparsed, and the dynamic cast lets the
	/// string branch compile for any T.
	/// </summary>
	public static T GetJsonResult<T>(string body)
		=> typeof(T) == typeof(string)
						? (dynamic)body
						: JsonConvert.DeserializeObject<T>(body);
}
