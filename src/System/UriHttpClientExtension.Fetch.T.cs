/*
 * Deserializes the fetched body into T with Newtonsoft.Json, and Fetch<T>(uri) does not throw on a
 * failed status, so an error body is parsed as T.
 */
using Newtonsoft.Json;

using QuaraNo.Common;

namespace System;

public static partial class UriHttpClientExtension
{
	public static T Fetch<T>(this Uri uri)
		=> JsonConvert.DeserializeObject<T>(uri.Fetch());

	public static T Fetch<T>(this Uri uri, bool useExceptionIfFailed)
		=> JsonConvert.DeserializeObject<T>(uri.Fetch(useExceptionIfFailed));

	public static T Fetch<T>(this Uri uri, Dictionary<string, string> headers, bool useExceptionIfFailed)
		=> JsonConvert.DeserializeObject<T>(uri.Fetch(headers, useExceptionIfFailed));
}
