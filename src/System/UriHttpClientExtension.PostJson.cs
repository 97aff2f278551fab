/*
 * Blocking PostJson overloads over PostJsonAsync, where headers: null picks the overload below by
 * its parameter name.
 */
using Newtonsoft.Json;

namespace System;

public static partial class UriHttpClientExtension
{
	public static T PostJson<T>(this Uri uri, object model)
		=> uri.PostJson<T>(model, headers: null);

	public static T PostJson<T>(this Uri uri, object model, Dictionary<string, string>? headers)
		=> uri
				.PostJsonAsync<T>(model, headers)
				.GetAwaiter()
				.GetResult();
}
