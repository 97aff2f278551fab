/*
 * Downloads a URL into a new temporary file and returns its FileInfo, and the caller then owns and
 * deletes that file. Each overload builds a GET request through HttpRequestForGet and ends in the
 * request-message overload, which sends it on the shared client.
 */
using QuaraNo.Common;

namespace System;

using static System.String;

public static partial class UriHttpClientExtension
{
	public static IO.FileInfo DownloadFile(this Uri uri)
		=> DownloadFileAsync(uri)
					.GetAwaiter()
					.GetResult();

	public static async Task<IO.FileInfo> DownloadFileAsync(this Uri uri)
		=> await DownloadFileAsync(HttpRequestForGet(uri));

	public static async Task<IO.FileInfo> DownloadFileAsync(this Uri uri, Action<HttpRequestMessage>? onBeforeSend)
	{
		var request = HttpRequestForGet(uri);

		onBeforeSend?.Invoke(request);

		return await DownloadFileAsync(request);
	}

	public static async Task<IO.FileInfo> DownloadFileAsync(this HttpRequestMessage requestMessage)
	{
		var response = await _httpClient.Value.SendAsync(requestMessage);

		if(!response.IsSuccessStatusCode)
		{
			throw new DownloadFileFailedException();
		}

		// GetTempFileName has already created this file empty, and File.Create truncates and
		// reopens it.
		var tmpFile = new IO.FileInfo(GetTempFileName());

		try
		{
			using(var fileStream = IO.File.Create(tmpFile.FullName))
			{
				using(var stream = await response.Content.ReadAsStreamAsync())
				{
					await stream.CopyToAsync(fileStream);
				}
			}
		}
		catch
		{
			// A partly written file is removed, since the caller gets no file to delete.
			tmpFile.Delete();
			throw;
		}

		// FileInfo caches its data, so without this Length and similar values would be stale.
		tmpFile.Refresh();

		return tmpFile;

	}
}
