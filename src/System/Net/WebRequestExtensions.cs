/*
 * Adds blocking wrappers over WebRequest's async methods that read a response as UTF-8 text or as
 * JSON deserialized with Newtonsoft.Json. When the server answers with an error status, its body
 * is read and passed to an optional callback. The original exception is then rethrown, so callers
 * get both the body and the failure. The one-argument overloads pass a null callback.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace System.Net
{
    public static class WebRequestExtensions
    {
        public static T GetResponseAs<T>(this WebRequest wr) where T : new()
        {
            return wr.GetResponseAs<T>(null);
        }
        public static T GetResponseAs<T>(this WebRequest wr, Action<string?> onError) where T: new()
        {
            try
            {
                using (var response = wr.GetResponseAsync().GetAwaiter().GetResult())
                {
                    var stream = response.GetResponseStream();
                    // Disposing the reader also closes the response stream it wraps.
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
                }
            }
            // GetResult throws the WebException itself, not wrapped. ex.Response is only present
            // when the server answered; failures before any response, such as name resolution,
            // have none and pass on untouched.
            catch (WebException ex) when (ex.Response != null)
            {
                // The error body is decoded as UTF-8 whatever charset the server declared.
                using (var stream = ex.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        onError?.Invoke(reader.ReadToEnd());
                }

                // A bare throw keeps the original stack trace, but the error body has already been
                // read out of ex.Response by the time the caller catches it.
                throw;
            }
        }
        public static string GetResponseString(this WebRequest wr)
        {
            return wr.GetResponseString(null);
        }
        public static string GetResponseString(this WebRequest wr, Action<string>? onError)
        {
            try
            {
                using (var response = wr.GetResponseAsync().GetAwaiter().GetResult())
                {
                    var stream = response.GetResponseStream();
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                using (var stream = ex.Response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        onError?.Invoke(reader.ReadToEnd());
                }
                throw;
            }
        }
        public static Stream GetRequestStream(this WebRequest request)
        {
            // .Result wraps a failure in AggregateException, unlike GetAwaiter().GetResult()
            // above, so a WebException from here arrives nested inside it.
            return request.GetRequestStreamAsync().Result;
        }
        public static WebResponse GetResponse(this WebRequest request)
        {
            return request.GetResponseAsync().Result;
        }
    }
}
