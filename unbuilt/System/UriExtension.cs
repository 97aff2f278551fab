/*
 * Extension helpers that rewrite, normalise and fetch HTTP URIs. Port handling rests on the
 * protocols table: FixDefaultPort compares the port with the scheme's HttpProtocols value cast to
 * int, treating that value as the default port, and clears a match so UriBuilder omits it. Fetch,
 * Fetch<T> and DownloadFile share one lazily created HttpClient, and the Stream form of UploadFile
 * makes its own. Get, Post and PostInBody instead build an HttpWebRequest with a fixed user agent
 * and block on its response. On those paths, error responses become a plain Exception whose
 * message is the server's body.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using QuaraNo.Common;

namespace System
{
    public static class UriExtension
    {
        public const string UserAgent = "QuaraNo.Common";

        /// <summary>
        /// Mutable lookup from scheme text to protocol, and the only source GetProtocol and
        /// FixDefaultPort consult, so an entry added here extends both.
        /// </summary>
        public static Dictionary<string, HttpProtocols> protocols = new Dictionary<string, HttpProtocols>()
        {
            { "http", HttpProtocols.http },
            { "https", HttpProtocols.https }
        };

        public static Uri FixDefaultPort(this Uri uri)
        {
            return FixDefaultPort(new UriBuilder(uri)).Uri;
        }

        /// <summary>
        /// Returns first entry in <see cref="Dictionary{K,V}"/> which match criteria in predicate
        /// </summary>
        /// <param name="source">dictionary</param>
        /// <param name="equal">predicate criteria</param>
        /// <typeparam name="K">Key</typeparam>
        /// <typeparam name="V">Value</typeparam>
        /// <returns>KeyValuePair if found or null if not</returns>
        static KeyValuePair<K, V>? FirstOrNull<K, V>(this Dictionary<K, V> source,
            Func<KeyValuePair<K, V>, bool> equal) where V : new()
        {
            // A linear scan in enumeration order, so a predicate that ignores the dictionary's own
            // comparer, such as the case-insensitive match in GetProtocol, still finds its entry.
            foreach (var sample in source)
            {
                if (equal(sample))
                    return sample;
            }

            //No element equals to your criteria, so default condition will be executed
            return null;
        }

        public static HttpProtocols? GetProtocol(string scheme)
        {
            var x = protocols.FirstOrNull(k => string.Equals(k.Key, scheme, StringComparison.InvariantCultureIgnoreCase));
            // An unmatched scheme yields HttpProtocols.Unknown rather than null; for example
            // "HTTPS" matches the "https" entry, while "ftp" gives Unknown.
            return x?.Value ?? HttpProtocols.Unknown;
        }

        public static UriBuilder FixDefaultPort(this UriBuilder uri)
        {
            var port = uri.Port;
            var portDefault = GetProtocol(uri.Scheme);
            // Schemes outside the table are returned untouched, port included.
            if (portDefault == HttpProtocols.Unknown) return uri;
            uri.Port = (port == (int)portDefault.Value || port == 0) ? -1 : port;
            return uri;
        }

        public static Uri RewriteTo(this Uri uri, string hostname, HttpProtocols? scheme)
        {
            var url = new UriBuilder(uri).FixDefaultPort();
            // The enum member's name becomes the scheme text, so member names must read as valid
            // schemes.
            url.Scheme = (scheme ?? GetProtocol(uri.Scheme) ?? HttpProtocols.http).ToString();
            url.Host = hostname;
            // The second pass drops a port that happens to equal the new scheme's default.
            return url.FixDefaultPort().Uri;
        }

        public static Uri RewriteTo(this Uri uri, string hostname, HttpProtocols? scheme, int? port)
        {
            var url = new UriBuilder(uri).FixDefaultPort();
            url.Scheme = (scheme ?? GetProtocol(uri.Scheme) ?? HttpProtocols.http).ToString();
            url.Host = hostname;
            // A null port means the new scheme's default. An explicit port equal to that default
            // is then dropped by the pass below.
            url.Port = port.HasValue ? port.Value : -1;
            return url.FixDefaultPort().Uri;
        }

        /// <summary>
        /// Only the host changes, and scheme and any non-default port are kept.
        /// </summary>
        public static Uri RewriteToDomain(this Uri uri, string hostname)
        {
            var urlBuilder = new UriBuilder(uri);
            urlBuilder.Host = hostname;
            return urlBuilder.FixDefaultPort().Uri;
        }
        
        [Obsolete("Change to RewriteToScheme")]
        public static Uri RewriteToProtocol(this Uri uri, HttpProtocols scheme)
        {
            return RewriteToScheme(uri, scheme);
        }
        /// <summary>
        /// Same clear-then-set order as RewriteTo, so a default port of the old scheme does not
        /// survive the switch.
        /// </summary>
        public static Uri RewriteToScheme(this Uri uri, HttpProtocols scheme)
        {
            var urlBuilder = new UriBuilder(uri).FixDefaultPort();
            urlBuilder.Scheme = scheme.ToString();
            return urlBuilder.FixDefaultPort().Uri;
        }

        public static string GetSchemaDomainAndPath(this Uri uri)
        {
            return $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath}";
        }

        public static string Fetch(this Uri uri)
        {
            var protocol = GetProtocol(uri.Scheme);
            HttpResponseMessage msg;
            if (protocol.HasValue)
            {
                switch (protocol.Value)
                {
                    case HttpProtocols.http:
                    case HttpProtocols.https:
                        // The status code is not checked, so the body of an error page comes back
                        // as ordinary text.
                        using (msg = httpClient.Value.GetAsync(uri).Result)
                        {
                            var content = msg.Content.ReadAsStringAsync().Result;
                            if(!string.IsNullOrEmpty(content) && content[0] == 65279)  // fix for byte order mark at beginning of string
                                return content.Substring(1);

                            return content;
                        }
                }
            }
            // Any scheme the switch does not handle, including Unknown, ends here.
            throw new Exception("Invalid protocol");
        }

        public static T Fetch<T>(this Uri uri)
        {
            var protocol = GetProtocol(uri.Scheme);
            if (protocol.HasValue)
            {
                switch (protocol.Value)
                {
                    case HttpProtocols.http:
                    case HttpProtocols.https:
                        // GetStreamAsync throws on a non-success status, and .Result wraps that in
                        // AggregateException.
                        var stream = httpClient.Value.GetStreamAsync(uri).Result;
                        return stream.Deserialize<T>();
                }
            }
            throw new Exception("Invalid protocol");
        }

        public static FileInfo DownloadFile(this Uri uri)
        {
            FileInfo downloadLocation = null;
            try
            {
                using (var msg = httpClient.Value.GetAsync(uri).Result)
                {
                    // Any status but 200, other 2xx codes included, counts as a failure.
                    if (msg.StatusCode != HttpStatusCode.OK)
                        throw new Exception("Couldn't download file");
                    // The file gets a random name in the temp folder, and the caller owns it and
                    // must delete it.
                    downloadLocation = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                    using (var f = File.Create(downloadLocation.FullName))
                        msg.Content.ReadAsStreamAsync().Result.CopyTo(f);
                    // FileInfo caches its state, so a refresh is needed for Exists and Length to
                    // show the written file.
                    downloadLocation.Refresh();
                }
            }
            catch
            {
                // A partly written file is removed, since the caller gets no name to delete it by.
                downloadLocation?.Delete();
                downloadLocation = null;
            }

            // Null means the download failed; the exception itself is swallowed by the catch.
            return downloadLocation;
        }

        #region Helpers

        public static string AsUriQuery(this Dictionary<string, string> query)
        {
            return AsUriQuery(query, null);
        }

        /// <summary>
        /// baseQuery is copied verbatim without encoding, and "&amp;" goes in only when text
        /// precedes it. For example, baseQuery "p=1" with {a: "x y"} gives "p=1&amp;a=x+y", and an
        /// empty dictionary with no base gives "".
        /// </summary>
        public static string AsUriQuery(this Dictionary<string, string> query, string? baseQuery)
        {
            var values = new StringBuilder();
            if (!string.IsNullOrEmpty(baseQuery))
                values.Append(baseQuery);

            foreach (var item in query)
            {
                if(values.Length > 0)
                    values.Append("&");
                values.Append(WebUtility.UrlEncode(item.Key)).Append("=").Append(WebUtility.UrlEncode(item.Value));
            }

            return values.ToString();
        }

        public static string AsUriQuery(this Dictionary<string, StringValues> query)
        {
            return AsUriQuery(query, null);
        }

        public static string AsUriQuery(this Dictionary<string, StringValues> query, string? baseQuery)
        {
            var values = new StringBuilder();
            if (!string.IsNullOrEmpty(baseQuery))
                values.Append(baseQuery);

            foreach (var item in query)
            {
                if (values.Length > 0)
                    values.Append("&");
                // StringValues converts to one comma-joined string before encoding, so {k:
                // ["a","b"]} gives "k=a%2Cb".
                values.Append(WebUtility.UrlEncode(item.Key)).Append("=").Append(WebUtility.UrlEncode(item.Value));
            }

            return values.ToString();
        }

        #endregion

        #region GET HttpWebRequest

        public static WebRequest GetWebRequest(this Uri uri)
        {
            WebRequest request = WebRequest.Create(uri);

            ((HttpWebRequest) request).UserAgent = UserAgent;
            request.Method = "GET";
            return request;
        }

        public static string Get(this Uri uri)
        {
            using (var response = uri.GetWebRequest().GetResponse() as HttpWebResponse)
            {
                // Error statuses throw WebException from GetResponse, so the null below is reached
                // only for a success status other than 200, such as 204.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var encoding = Encoding.UTF8;
                    using (var stream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(stream, encoding))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
                return null;
            }
        }

        public static T Get<T>(this UriBuilder uriBuilder) where T : new()
        {
            return Get<T>(uriBuilder.Uri);
        }

        public static T Get<T>(this Uri uri) where T : new()
        {
            var request = uri.GetWebRequest();
            try
            {
                using (var response = request.GetResponse())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        return stream.DeserializeObject<T>();
                    }
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // The server's error body becomes the message, with the WebException kept as the
                // inner exception.
                throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex);
            }
        }

        #endregion
        #region POST HttpWebRequest

        public static T Post<T>(this Uri uri, Dictionary<string, string> values) where T : new()
        {
            var postData = new StringBuilder();
            // A null or empty dictionary sends an empty body.
            var data = values != null && values.Count > 0 ? values.AsUriQuery() : string.Empty;
            var ascii = new ASCIIEncoding();
            // ASCII suffices because UrlEncode escapes every non-ASCII character, so the encoded
            // form contains only ASCII.
            byte[] postBytes = ascii.GetBytes(data);

            var client = uri.GetWebRequest();
            client.Method = "POST";
            client.ContentType = "application/x-www-form-urlencoded";
            // The body is written and closed before the response is requested. Failures while
            // writing are not caught below and propagate unchanged.
            using (var postStream = client.GetRequestStream())
            {
                postStream.Write(postBytes, 0, postBytes.Length);
            }

            try
            {
                using (var response = client.GetResponse())
                    using (var stream = response.GetResponseStream())
                    {
                        return stream.DeserializeObject<T>();
                    }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex);
            }
        }
        public static string Post(this Uri uri, Dictionary<string, string> values)
        {
            var postData = new StringBuilder();
            var data = values?.Count > 0 ? values.AsUriQuery() : string.Empty;
            var ascii = new ASCIIEncoding();
            byte[] postBytes = ascii.GetBytes(data);

            var client = uri.GetWebRequest();
            client.Method = "POST";
            client.ContentType = "application/x-www-form-urlencoded";
            using (var postStream = client.GetRequestStream())
            {
                postStream.Write(postBytes, 0, postBytes.Length);
            }

            try
            {
                // GetResponseString rethrows the WebException after its null callback, and the
                // catch below turns it into the body-as-message Exception.
                return client.GetResponseString();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex);
            }
        }

        public static T PostJson<T>(this Uri uri, object model)
        {
            // The cast selects the header overload; a bare null would be ambiguous with the
            // exception-handler overload.
            return uri.PostJson<T>(model, (Dictionary<string, string>)null);
        }

        public static T PostJson<T>(this Uri uri, object model, Dictionary<string, string> headerData)
        {
            return uri.PostInBody<T>(JsonConvert.SerializeObject(model), headerData);
        }

        public static T PostInBody<T>(this Uri uri, string body, Dictionary<string, string> headerData)
        {
            var request = uri.GetWebRequest();
            request.ContentType = "application/json";
            request.Method = "POST";
            if (headerData?.Count > 0)
            {
                foreach (var h in headerData)
                {
                    request.Headers[h.Key] = h.Value;
                }
            }

            // StreamWriter writes UTF-8 without a byte order mark, and disposing it closes the
            // request stream before the response is requested.
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(body);
            }

            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        // get the response as a string
                        var ret = reader.ReadToEnd();

                        // deserialize the string into the object and return it
                        return JsonConvert.DeserializeObject<T>(ret);
                    }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Unlike Get<T>, the thrown Exception keeps no inner exception, only the error
                // body as its message.
                using (var errorResponse = ex.Response)
                using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    throw new Exception(reader.ReadToEnd());
            }
        }

        private static WebRequest GetWebRequest(string url)
        {
            WebRequest wr = WebRequest.Create(url);
            ((HttpWebRequest) wr).UserAgent = typeof(UriExtension).FullName;
            wr.Method = "GET";
            return wr;
        }

        #endregion

        #region UPLOAD

        public static T UploadFile<T>(this Uri uri, FileInfo file, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            // The response text is deserialized whatever the HTTP status was.
            return JsonConvert.DeserializeObject<T>(uri.UploadFile(file, formFields));
        }

        public static string UploadFile(this Uri uri, FileInfo file, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            using (var stream = File.OpenRead(file.FullName))
            {
                var name = file.Name;
                return uri.UploadFile(file, name, formFields);
            }
        }
        public static string UploadFile(this Uri uri, FileInfo file, string filename, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            // The stream stays open until the upload below has finished and is closed afterwards.
            using (var stream = File.OpenRead(file.FullName))
            {
                return uri.UploadFile(stream, filename, formFields);
            }
        }

        /// <summary>
        /// Mutable field, so reassigning it changes the content type of every upload made without
        /// an explicit mimetype.
        /// </summary>
        public static string ApplicationOctetStream = "application/octet-stream";

        public static string UploadFile(this Uri uri, Stream stream, string filename, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            // A new HttpClient is created and disposed for each call rather than using the shared
            // httpClient.
            using var client = new HttpClient();
            return client.UploadFile(uri, stream, filename, formFields);
        }

        public static string UploadFile(this HttpClient client, Uri uri, Stream stream, string filename, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            return client.UploadFile(uri, stream, filename, ApplicationOctetStream, formFields);
        }

        public static string UploadFile(this HttpClient client, Uri uri, Stream stream, string filename, string mimetype, System.Collections.Specialized.NameValueCollection formFields = null)
        {
            var formData = new MultipartFormDataContent();

            var streamedContent = new StreamContent(stream);

            // The file goes in a part named "fileUpload", and a null filename becomes
            // "upload.bin".
            formData.Add(streamedContent, "fileUpload", filename ?? "upload.bin");

            streamedContent.Headers.ContentType = new MediaTypeHeaderValue(mimetype ?? ApplicationOctetStream);

            if (formFields != null && formFields.Count > 0)
                foreach (string key in formFields.AllKeys)
                {
                    // The NameValueCollection indexer joins several values for one key with commas
                    // into a single part.
                    formData.Add(new StringContent(formFields[key]), key);

                }
            // Blocks on the post and returns the response body whatever its status.
            using var response = client.PostAsync(uri, formData).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        #endregion

        public static T PostJson<T>(this Uri uri, object model, Func<Exception,T> exceptionHandler)
        {
            // The null headers argument picks the handler overload of PostInBody.
            return uri.PostInBody<T>(JsonConvert.SerializeObject(model), null, exceptionHandler);
        }

        public static T PostJson<T>(this Uri uri, object model, Dictionary<string, string> headerData, Func<Exception, T> exceptionHandler)
        {
            return uri.PostInBody<T>(JsonConvert.SerializeObject(model), headerData, exceptionHandler);
        }

        public static T PostInBody<T>(this Uri uri, string body, Dictionary<string, string> headerData, Func<Exception, T> exceptionHandler)
        {
            var request = uri.GetWebRequest();
            request.ContentType = "application/json";
            request.Method = "POST";
            if (headerData?.Count > 0)
            {
                foreach (var h in headerData)
                {
                    request.Headers[h.Key] = h.Value;
                }
            }

            // Exceptions while writing the body fall outside the try below and reach the handler
            // never.
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                writer.Write(body);
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // get the response as a string
                    var ret = reader.ReadToEnd();

                    // deserialize the string into the object and return it
                    return JsonConvert.DeserializeObject<T>(ret);
                }
            }
            catch (WebException ex) when (exceptionHandler != null || ex.Response != null)
            {
                if (exceptionHandler == null)
                    throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                // Whatever the handler returns is the method's result.
                return exceptionHandler(ex);
            }
        }

        public static string GetSchemaDomain(this Uri uri)
        {
            return uri.Scheme + "://" + uri.Authority;
        }

        /// <summary>
        /// Lazy's default thread-safe mode builds a single client on first use, shared by Fetch,
        /// Fetch&lt;T&gt; and DownloadFile for the life of the process.
        /// </summary>
        public static Lazy<HttpClient> httpClient = new Lazy<HttpClient>(() =>
        {
            var h = new HttpClient();
            h.DefaultRequestHeaders.UserAgent.TryParseAdd(typeof(UriExtension).FullName);
            return h;
        });
    }
}
