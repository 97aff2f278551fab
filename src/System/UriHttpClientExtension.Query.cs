/*
 * Joins a dictionary into a query string of key=value pairs separated by &. Each key and value is
 * URL-encoded with WebUtility.UrlEncode, after an optional baseQuery that is added unencoded.
 */
using System.Text;

using Microsoft.Extensions.Primitives;


namespace System;

public static partial class UriHttpClientExtension
{
	public static string AsUriQuery(this Dictionary<string, string> query)
		=> AsUriQuery(query, null);

	public static string AsUriQuery(this Dictionary<string, string> query, string? baseQuery)
	{
		var builder = new StringBuilder();

		if(!String.IsNullOrEmpty(baseQuery))
		{
			builder.Append(baseQuery);
		}

		foreach(var (key, value) in query)
		{
			if(builder.Length > 0)
			{
				builder.Append("&");
			}

			// Example: baseQuery p=1 and {a: x y} give p=1&a=x+y.
			builder.Append(Net.WebUtility.UrlEncode(key)).Append("=").Append(Net.WebUtility.UrlEncode(value));
		}

		return builder.ToString();
	}

	public static string AsUriQuery(this Dictionary<string, StringValues> query)
		=> AsUriQuery(query, null);

	public static string AsUriQuery(this Dictionary<string, StringValues> query, string? baseQuery)
	{
		var builder = new StringBuilder();

		if(!String.IsNullOrEmpty(baseQuery))
		{
			builder.Append(baseQuery);
		}

		foreach(var (key, value) in query)
		{
			if(builder.Length > 0)
			{
				builder.Append("&");
			}

			// The cast joins several values with commas, so {tag: [a, b]} gives tag=a%2Cb.
			builder.Append(Net.WebUtility.UrlEncode(key)).Append("=").Append(Net.WebUtility.UrlEncode((string)value));
		}

		return builder.ToString();
	}

}
