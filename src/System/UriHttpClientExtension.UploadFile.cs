/*
 * Uploads a file or stream as a multipart form POST and returns the response body as a string. The
 * overloads fill in defaults in turn: the file's name, the shared client, application/octet-stream
 * as MIME type and DefaultFormVariable as the file part name. UploadFileAsync then builds and
 * sends the form. The response status is not checked, so an error body comes back like any other.
 */
using Newtonsoft.Json;

namespace System;

public static partial class UriHttpClientExtension
{
	/// <summary>
	/// An error body is parsed as T too.
	/// </summary>
	public static T UploadFile<T>(this Uri uri, FileInfo file, Collections.Specialized.NameValueCollection? formFields = null)
		=> JsonConvert.DeserializeObject<T>(uri.UploadFile(file, formFields));


	public static string UploadFile(this Uri uri, FileInfo file, Collections.Specialized.NameValueCollection? formFields = null)
	{
		// Opening the file here makes a missing or unreadable file fail before any request, and
		// the next overload opens its own read stream, which read sharing allows.
		using var openCheck = file.OpenRead();
		var filename = file.Name;

		return uri.UploadFile(file, filename, formFields);
	}

	public static string UploadFile(this Uri uri, FileInfo file, string? filename, Collections.Specialized.NameValueCollection? formFields = null)
	{
		using var fileStream = file.OpenRead();

		return uri.UploadFile(fileStream, filename, formFields);
	}

	public static string UploadFile(this Uri uri, IO.Stream stream, string? filename, Collections.Specialized.NameValueCollection? formFields = null)
		=> _httpClient.Value.UploadFile(uri, stream, filename, formFields);

	public static string UploadFile(this HttpClient client, Uri uri, IO.Stream stream, string? filename, Collections.Specialized.NameValueCollection? formFields = null)
		=> client.UploadFile(uri, stream, filename, ApplicationOctetStream, formFields);

	public static string UploadFile(this HttpClient client, Uri uri, IO.Stream stream, string? filename, string mimetype, Collections.Specialized.NameValueCollection? formFields = null)
		=> client.UploadFile(uri, stream, filename, mimetype, DefaultFormVariable, formFields);

	/// <summary>
	/// fileVariableName is the form part name, which defaults to DefaultFormVariable.
	/// </summary>
	public static string UploadFile(this HttpClient client, Uri uri, IO.Stream stream, string? filename, string? mimetype, string fileVariableName, Collections.Specialized.NameValueCollection? formFields = null)
		=> client
			.UploadFileAsync(uri, stream, filename, mimetype, fileVariableName, formFields)
			.GetAwaiter()
			.GetResult();

	/// <summary>
	/// The stream is read from its current position.
	/// </summary>
	public static async Task<string> UploadFileAsync(this HttpClient client, Uri uri, IO.Stream stream, string? filename, string? mimetype, string fileVariableName, Collections.Specialized.NameValueCollection? formFields = null)
	{
		var multiPartFormContent = new MultipartFormDataContent();
		var fileStreamContent = new StreamContent(stream);
		fileStreamContent.Headers.ContentType = new Net.Http.Headers.MediaTypeHeaderValue(mimetype ?? ApplicationOctetStream);

		// A null filename is sent as upload.bin.
		multiPartFormContent.Add(fileStreamContent, fileVariableName, filename ?? "upload.bin");

		if(formFields?.Count > 0)
		{
			foreach(var key in formFields.AllKeys)
			{
				// A key with several values sends them comma-joined, as the NameValueCollection
				// indexer returns them.
				multiPartFormContent.Add(new StringContent(formFields[key]), key);
			}
		}

		using var response = await client.PostAsync(uri, multiPartFormContent);

		return await response.Content.ReadAsStringAsync();
	}
}
