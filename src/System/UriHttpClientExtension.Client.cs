/*
 * Holds the shared HTTP client and the scheme helpers that the other request methods of this class
 * use. The client is built lazily on the first request, and CertificateValidation decides at that
 * moment whether it gets a custom handler. GetProtocol maps a scheme name to HttpProtocols through
 * the protocols table, which it scans with FirstOrNull.
 */
using System.Security.Cryptography.X509Certificates;

using QuaraNo.Common;

namespace System;

public static partial class UriHttpClientExtension
{
	/// <summary>
	/// Read only once, when _httpClient is first created, so changing it after the first request
	/// has no effect.
	/// </summary>
	public static bool CertificateValidation = true;

	private static Lazy<Net.Http.HttpClient> _httpClient = new Lazy<Net.Http.HttpClient>(() =>
	{
		if(!CertificateValidation)
		{
			var handler = new Net.Http.HttpClientHandler();
			handler.ServerCertificateCustomValidationCallback = (Net.Http.HttpRequestMessage sender, X509Certificate2? cert, X509Chain? chain, Net.Security.SslPolicyErrors sslPolicyErrors) => { return sslPolicyErrors == Net.Security.SslPolicyErrors.None; };

			return new Net.Http.HttpClient(handler);
		}
		else
		{
			return new Net.Http.HttpClient();
		}
	});

	public static string ApplicationOctetStream = "application/octet-stream";

	private static Nullable<KeyValuePair<K, V>> FirstOrNull<K, V>(this Dictionary<K, V> source, Func<KeyValuePair<K, V>, bool> equal) where V : new()
	{
		foreach(var item in source)
		{
			if(equal(item))
			{
				return item;
			}
		}
		return null;
	}


	/// <summary>
	/// An unknown scheme yields HttpProtocols.Unknown, never null. So the ?? fallbacks in RewriteTo
	/// never apply.
	/// </summary>
	public static Nullable<HttpProtocols> GetProtocol(string scheme)
	{
		var h = protocols.FirstOrNull((k) => string.Equals(k.Key, scheme, StringComparison.InvariantCultureIgnoreCase));

		return h.HasValue ? h.Value.Value : HttpProtocols.Unknown;
	}

	public static string GetSchemaDomain(this Uri uri)
		=> uri.Scheme + "://" + uri.Authority;
}
