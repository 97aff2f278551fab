namespace System;

using static System.String;

public static partial class UriHttpClientExtension
{
	public static string GetTempFileName()
		=> GetTempFileName(null);

	public static IO.FileInfo GetTempFileInfo()
		=> new IO.FileInfo(GetTempFileName(null));

	public static string GetTempFileName(string? fileExtension)
	{
		var tempPath = IO.Path.GetTempPath();

		// Each attempt draws a new random name. After 100 clashes or open failures,
		// TemporaryFileCreationFailed is thrown.
		var attempts = 100;

		while(attempts-- > 0)
		{
			var namePart = !IsNullOrEmpty(fileExtension) ? IO.Path.GetRandomFileName() + "." + fileExtension : IO.Path.GetRandomFileName();
			var path = Normalize(tempPath, namePart);

			if(IO.File.Exists(path))
			{
				continue;
			}

			try
			{
				// File.Create(..) leaves the file open, so if we don't Dispose 
				// we can't be used to upload. If there's some weird option then
				// i forgot it. So we open explicitly and dispose after. :`
				using var tempFile = IO.File.Open(path, IO.FileMode.CreateNew, IO.FileAccess.Write);

				return path;
			}
			catch { }
		}

		throw new TemporaryFileCreationFailed();
	}
}
