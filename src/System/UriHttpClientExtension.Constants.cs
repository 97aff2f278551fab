/*
 * Constant strings: a user agent name and the form part name that UploadFile uses by default.
 */
namespace System;

public static partial class UriHttpClientExtension
{
	public const string UserAgent = "QuaraNo.Common";
	public const string DefaultFormVariable = "fileUpload";	
}
