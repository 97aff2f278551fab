/*
 * Copies bytes from a file or stream into a target stream in 1024-byte chunks, writing only the
 * count each read returned, and reads a whole stream into a byte array.
 */
namespace System.IO;

public static class StreamExtension
{
    public static void WriteFileToStream(this Stream stream, FileInfo file)
    {
        var bufferSize = 1024;
        var bytes = new byte[bufferSize];
        using (var m = new BinaryReader(File.Open(file.FullName, FileMode.Open, FileAccess.Read)))
        {
            int read;
            while ((read = m.Read(bytes, 0, bufferSize)) > 0)
            {
                stream.Write(bytes, 0, read);
            }
        }
    }

    public static void WriteStream(this Stream stream, Stream streamToRead)
    {
        var bytes = new byte[1024];
        int read;
        while ((read = streamToRead.Read(bytes, 0, bytes.Length)) > 0)
        {
            stream.Write(bytes, 0, read);
        }
    }

    public static byte[] ReadByteArray(this Stream input)
    {
        // Rewinds first so bytes already read are included; setting Position throws on a stream
        // that cannot seek.
        input.Position = 0;
        using (var ms = new MemoryStream())
        {
            input.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
