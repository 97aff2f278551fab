/*
 * URI and path helpers. Most rewrite methods copy the Uri into a UriBuilder, change host, scheme
 * or port, and pass it through FixDefaultPort. That method clears the port when it equals the
 * scheme's HttpProtocols value or is 0, so the built Uri leaves it out. CombineUrl appends a
 * relative path below the base path.
 */
using QuaraNo.Common;

namespace System;

public static partial class UriHttpClientExtension
{
	public static string Normalize(string path)
		=> IO.Path.GetFullPath(path);

	/// <summary>
	/// Path.Combine drops earlier parts when a later one is rooted, and the result is then made
	/// absolute against the current directory.
	/// </summary>
	public static string Normalize(params string[] path)
		=> Normalize(IO.Path.Combine(path));

	public static UriBuilder FixDefaultPort(this UriBuilder uri)
	{
		var port = uri.Port;
		var protocol = GetProtocol(uri.Scheme);

		// An unknown scheme, for which GetProtocol gives Unknown, keeps its port as it is.
		if(protocol == HttpProtocols.Unknown)
		{
			return uri;
		}

		uri.Port = port == (int)protocol || port == 0 ? -1 : port;

		return uri;
	}

	public static Uri FixDefaultPort(this Uri uri)
		=> new UriBuilder(uri)
							.FixDefaultPort()
							.Uri;

	public static Uri RewriteTo(this Uri uri, string hostname, HttpProtocols? scheme)
	{
		// Clearing the port before the scheme changes keeps a port that matches the old scheme
		// from being carried into the new one.
		var uribuilder = FixDefaultPort(new UriBuilder(uri));

		uribuilder.Scheme = (scheme ?? GetProtocol(uri.Scheme) ?? HttpProtocols.http).ToString();
		uribuilder.Host = hostname;

		return FixDefaultPort(uribuilder).Uri;
	}

	public static Uri RewriteTo(this Uri uri, string hostname, HttpProtocols? scheme, int? port)
	{
		var uribuilder = FixDefaultPort(new UriBuilder(uri));

		uribuilder.Scheme = (scheme ?? GetProtocol(uri.Scheme) ?? HttpProtocols.http).ToString();
		uribuilder.Host = hostname;
		uribuilder.Port = port.HasValue ? port.Value : -1;

		return FixDefaultPort(uribuilder).Uri;
	}

	public static Uri RewriteToDomain(this Uri uri, string hostname)
		=> FixDefaultPort(new UriBuilder(uri) { Host = hostname }).Uri;

	public static Uri RewriteToScheme(this Uri uri, HttpProtocols scheme)
	{
		var builder = new UriBuilder(uri);

		FixDefaultPort(builder);

		builder.Scheme = scheme.ToString();

		return FixDefaultPort(builder).Uri;
	}

	public static Uri RemovePort(this Uri uri)
		=> FixDefaultPort(new UriBuilder(uri) { Port = -1 }).Uri;

	public static string GetSchemaDomainAndPath(this Uri uri)
		=> $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}";

	public static Uri CombineUrl(this Uri baseUri, string relativePath)
	{
		var uribuilder = new UriBuilder(baseUri);

		if(uribuilder.Path.Length > 0 && !uribuilder.Path.EndsWith("/"))
		{
			uribuilder.Path = uribuilder.Path + "/";
		}

		if(relativePath != null && relativePath.Length >= 1 && relativePath.StartsWith("/"))
		{
			relativePath = relativePath.Substring(1);
		}

		var relativeUri = new Uri(relativePath, UriKind.Relative);

		return new Uri(uribuilder.Uri, relativeUri);
	}
}
