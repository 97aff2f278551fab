using System.IO;
using Newtonsoft.Json;
using QuaraNo.Common;

namespace Newtonsoft.Json;
public static class JsonConvertExtensions
{
    /// <summary>
    /// The Deserialize function takes a stream and deserializes it into an object of type T.
    /// </summary>
    /// <returns>The deserialized object</returns>
    /// <param name="stream">Stream containing the json data</param>
    /// <typeparam name="T">Type of object to deserialize</typeparam>
    public static T Deserialize<T>(this System.IO.Stream stream)
    {
        // Disposing the StreamReader also disposes the passed stream, so the caller cannot reuse
        // it afterwards.
        using var sr = new StreamReader(stream);
        using var jtr = new JsonTextReader(sr);
        // A plain JsonSerializer uses default settings; JsonConvert.DefaultSettings is not applied
        // here.
        var js = new JsonSerializer();
        return js.Deserialize<T>(jtr);
    }

    /// <summary>
    /// Deserializes a stream into an object of type T.
    /// </summary>
    /// <returns>The deserialize object.</returns>
    /// <param name="stream">The stream containing the JSON data.</param>
    /// <typeparam name="T">The type of object to deserialize.</typeparam>
    public static T DeserializeObject<T>(this Stream stream)
    {
        // Behaves the same as Deserialize, including closing the stream on return.
        using var sr = new StreamReader(stream);
        using var jsr = new JsonTextReader(sr);
        var js = new JsonSerializer();
        return js.Deserialize<T>(jsr);
    }
}
