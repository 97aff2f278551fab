/*
 * String-returning Fetch overloads that all end in FetchWithHeadersAsync, which does the GET. The
 * Fetch overloads default useExceptionIfFailed to false, so a failed status returns the error body
 * as text, while the FetchWithHeadersAsync overloads here default it to true.
 */
using QuaraNo.Common;

namespace System;

public static partial class UriHttpClientExtension
{
	public static string Fetch(this Uri uri)
		=> Fetch(uri, false);

	public static string Fetch(this Uri uri, Dictionary<string, string> headers)
		=> Fetch(uri, headers, false);

	public static string Fetch(this Uri uri, bool useExceptionIfFailed)
		=> FetchAsync(uri, useExceptionIfFailed)
					.GetAwaiter()
					.GetResult();

	public static string Fetch(this Uri uri, Dictionary<string, string> headers, bool useExceptionIfFailed)
		=> FetchAsync(uri, headers, useExceptionIfFailed)
					.GetAwaiter()
					.GetResult();

	public static async Task<string> FetchAsync(this Uri uri, bool useExceptionIfFailed)
		=> await FetchAsync(uri, null, useExceptionIfFailed);

	/// <summary>
	/// Headers may be null, and only the body is returned, so the response headers are dropped.
	/// </summary>
	public static async Task<string> FetchAsync(this Uri uri, Dictionary<string, string> headers, bool useExceptionIfFailed)
	{
		var result = await FetchWithHeadersAsync(uri, headers, useExceptionIfFailed);
		return result.Body;
	}

	public static async Task<GetResult> FetchWithHeadersAsync(this Uri uri)
		=> await FetchWithHeadersAsync(uri, null, true);

	public static async Task<GetResult> FetchWithHeadersAsync(this Uri uri, Dictionary<string, string> headers)
		=> await FetchWithHeadersAsync(uri, headers, true);
}
