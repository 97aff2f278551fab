namespace QuaraNo.Common.IO;

public static class PathHelpers
{
    public static bool DirectoryExists(string dir) => Directory.Exists(dir);

    /// <summary>
    /// Joins the folder and the file name into one full, normalized path.
    /// </summary>
    public static string Normalize(string dir, string file) => UriHttpClientExtension.Normalize(dir, file);
}
