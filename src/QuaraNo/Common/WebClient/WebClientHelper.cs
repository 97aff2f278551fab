/*
 * Wraps an HttpClient and its handler, inherited from WebClientHelperBase, to send GET, JSON POST,
 * form POST and raw POST requests to a base address and to read long-lived streaming responses.
 * Each request is built through CreateDefaultRequestMessage, which adds a user agent and a CSRF
 * header from the handler's cookie jar when those options are on. Most send methods then pass the
 * message to an onBefore callback. Paths are joined onto BaseAddress by CombineUrl, except in
 * Post, which takes an absolute URL. EventStream parses server-sent-event lines into typed
 * callbacks and reconnects after a delay that a retry field can change, while EventStreamRaw hands
 * over raw lines and repeats until cancelled or a read fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;

namespace QuaraNo.Common.WebClient;

using HttpMethod = System.Net.Http.HttpMethod;

public class WebClientHelper : WebClientHelperBase
{
    /// <summary>
    /// Set once by the constructor; every use goes through the null-conditional operator, so a null
    /// logger only silences logging.
    /// </summary>
    public readonly ILogger? Logger;
    
    /// <summary>
    /// Sent only when AddUseragent is true, because CreateDefaultRequestMessage checks that flag
    /// before writing the header.
    /// </summary>
    public virtual string UserAgent { get; set; } = "quarano-common-webclient";
    /// <summary>
    /// Milliseconds, as passed to Task.Delay: the default is 5 * 1000 = 5000 ms between stream
    /// reconnects, and it seeds both EventStream's delay and EventStreamRaw's default.
    /// </summary>
    public virtual int ReconnectTimeout { get; set; } = 5 * 1000;

    public WebClientHelper(ILogger logger, Uri baseAddress) : base(baseAddress)
    {
        this.Logger = logger;
    }
    
    
    /// <summary>
    /// Reads the cookies stored for BaseAddress in the handler's shared CookieContainer, so a token
    /// cookie set by an earlier response from that address is echoed back on later requests. The
    /// name is compared without regard to letter case, and the first match wins; null means no such
    /// cookie.
    /// </summary>
    protected virtual string? GetCsrfToken()
    {
        var cookies = ClientHandler.CookieContainer.GetCookies(BaseAddress);
        if (cookies != null && !cookies.Any())
            return null;
        foreach(Cookie cookie in cookies!)
        {
            if (string.Equals(cookie.Name, "csrf_token", StringComparison.OrdinalIgnoreCase))
            {
                return cookie.Value;
            }
        }
        return null;
    }
    
    
    /// <summary>
    /// Both typed Get overloads fetch the body as text and then run it through Deserialize, so HTTP
    /// failures surface as exceptions before any JSON parsing happens.
    /// </summary>
    public virtual async Task<T?> Get<T>(string path)
    {
        var data = await Get(path);
        return Deserialize<T?>(data);
    }
    public virtual async Task<T?> Get<T>(string path, Action<HttpRequestMessage>? onBeforeGet)
    {
        var data = await Get(path, onBeforeGet);
        return Deserialize<T?>(data);
    }
    
    /// <summary>
    /// Both flags default to false, so a fresh instance adds neither the CSRF header nor the user
    /// agent until a caller turns them on.
    /// </summary>
    public virtual bool useCsrf { get; set; }
    public virtual bool AddUseragent { get; set; }

    /// <summary>
    /// The method-only overload leaves RequestUri unset, so each caller assigns it afterwards,
    /// usually through GetUri.
    /// </summary>
    protected virtual HttpRequestMessage CreateDefaultRequestMessage(HttpMethod method)
    {
        var message = new HttpRequestMessage()
        {
            Method = method
        };
        return CreateDefaultRequestMessage(message);
    }
    protected virtual HttpRequestMessage CreateDefaultRequestMessage(HttpMethod method, string path)
    {
        var message = new HttpRequestMessage(method, path);
        return CreateDefaultRequestMessage(message);
    }
    
    /// <summary>
    /// A null uri gives a message with no address, which matches the method-only overload.
    /// </summary>
    protected virtual HttpRequestMessage CreateDefaultRequestMessage(HttpMethod method, Uri? uri)
    {
        var message = (uri == null) ? new HttpRequestMessage()
        {
            Method = method
        } : new HttpRequestMessage(method, uri);
        return CreateDefaultRequestMessage(message);
    }
    
    /// <summary>
    /// Every overload ends here, so it is the single place where default headers are applied. The
    /// callers run their onBefore callbacks only after this method returns, which lets those
    /// callbacks replace or remove these headers.
    /// </summary>
    protected virtual HttpRequestMessage CreateDefaultRequestMessage(HttpRequestMessage request)
    {
        if (AddUseragent)
        {
            // Clearing first keeps the header down to one value. TryParseAdd does not throw, so a
            // UserAgent string it cannot parse leaves the header empty.
            request.Headers.UserAgent.Clear();
            request.Headers.UserAgent.TryParseAdd(UserAgent);
        }
        if (useCsrf)
        {
            var csrfToken = GetCsrfToken();
            // If no token cookie exists yet, the request goes out with no X-Csrf-Token header at
            // all.
            if (csrfToken != null)
            {
                request.Headers.Add("X-Csrf-Token", csrfToken);
            }
        }
        return request;
    }


    /// <summary>
    /// With no path, GetUri resolves to the base address itself, so this fetches BaseAddress with a
    /// trailing slash.
    /// </summary>
    public virtual async Task<string?> Get()
    {
        return await Get(null, null);
    }
    

    public virtual async Task<string?> Get(string? path)
    {
        return await Get(path, null);
    }
    
    public virtual Uri GetUri(string path)
    {
        return CombineUrl(BaseAddress, path)!;
    }
    
    /// <summary>
    /// Parses baseUrl as an absolute URI before joining, so a relative string here throws in the
    /// Uri constructor.
    /// </summary>
    public virtual Uri? CombineUrl(string baseUrl, string relativePath)
    {
        return CombineUrl(new Uri(baseUrl), relativePath);
    }
    public virtual Uri? CombineUrl(Uri baseUri, string relativePath)
    {
        UriBuilder baseUriBuilder = new UriBuilder(baseUri);
        if (baseUriBuilder.Path.Length > 0 && !baseUriBuilder.Path.EndsWith("/"))
        {
            baseUriBuilder.Path += "/";
        }
        
        if (relativePath?.Length >= 1 && relativePath.StartsWith("/"))
        {
            relativePath = relativePath.Substring(1);
        }
        
        // A null path becomes empty and resolves to the base directory itself. An absolute URL
        // string cannot be built as a relative Uri and throws here.
        Uri relativeUri = new Uri(relativePath ?? string.Empty, UriKind.Relative);
        return new Uri(baseUriBuilder.Uri, relativeUri);
    }


    public virtual async Task<string?> Get(string? path, Action<HttpRequestMessage>? onBeforeGet)
    {
        return await Get(path, onBeforeGet, CancellationToken.None);
    }
    /// <summary>
    /// Builds the GET, lets onBeforeGet change it, sends it through SendAsync so the optional
    /// timeout applies, and returns the body as text. A non-success status throws before any body
    /// is read.
    /// </summary>
    public virtual async Task<string?> Get(string? path, Action<HttpRequestMessage>? onBeforeGet, CancellationToken cancellationToken)
    {
        var requestMessage = CreateDefaultRequestMessage(HttpMethod.Get);
        requestMessage.RequestUri = GetUri(path!);

        onBeforeGet?.Invoke(requestMessage);
        
        var result = await SendAsync(requestMessage, cancellationToken);
        result.EnsureSuccessStatusCode();
        if (!result.IsSuccessStatusCode)
        {
            throw new Exception("!IsSuccessStatusCode");
        }
        return await result.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The text is handed to JsonConvert unchanged, so the result type and its nullability follow
    /// the generic argument chosen by the typed Get and PostJson overloads.
    /// </summary>
    protected virtual T? Deserialize<T>(string? responseDataString)
    {
        return JsonConvert.DeserializeObject<T>(responseDataString!);
    }
    

    public virtual async Task<string?> Post(string path, string body, string mimetype)
    {
        return await Post(path, body, mimetype, CancellationToken.None);
    }
    
    /// <summary>
    /// Unlike the other senders, this one builds the address with new Uri(path), so path must be an
    /// absolute URL and BaseAddress plays no part.
    /// </summary>
    public virtual async Task<string?> Post(string path, string body, string mimetype, CancellationToken cancellationToken)
    {
        var content = new StringContent(body, Encoding.UTF8);
        // StringContent first sets text/plain with a UTF-8 charset, and this line replaces it with
        // the parsed mimetype. The body is still encoded as UTF-8, but a charset is declared only
        // if mimetype includes one. Parse throws on a malformed media type.
        content.Headers.ContentType = MediaTypeHeaderValue.Parse(mimetype);

        var requestMessage = CreateDefaultRequestMessage(HttpMethod.Post);
        requestMessage.RequestUri = new Uri(path);
        requestMessage.Content = content;
        
        var result = await SendAsync(requestMessage, cancellationToken);
        
        // On failure the response body is read and appended to the exception message after a
        // newline, so the server's error text reaches the caller.
        if (!result.IsSuccessStatusCode)
        {
            string? responseData = await result.Content.ReadAsStringAsync();
            throw new Exception("!IsSuccessStatusCode\n"+responseData);
        }
        return await result.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Central send path for Get, Post and PostJson. When UseCancellationTimeoutOnSend is false the
    /// caller's token is used as it is. Otherwise a source that cancels after
    /// CancellationRequestTimeout seconds is created, and the caller's token is registered to
    /// cancel that source too, so whichever fires first ends the call. This SendAsync overload
    /// waits for the full response body, so the timeout also covers reading the body.
    /// </summary>
    protected virtual async Task<HttpResponseMessage> SendAsync(HttpRequestMessage requestMessage, CancellationToken cancellationToken)
    { // DO NOT CLOSE, USE OR DISPOSE THIS ONE!
        if (!UseCancellationTimeoutOnSend)
        {
            // Start the HTTP request without applying a timeout
            return await Client.SendAsync(requestMessage, cancellationToken);
        }

        // Apply timeout for the cancellation token (only for the request phase)
        var requestCancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds((double)CancellationRequestTimeout));

        // Merge the original cancellationToken with requestCancellationSource
        CancellationTokenRegistration tokenRegistration = cancellationToken.Register(() => requestCancellationSource.Cancel());

        try
        {
            // Start the HTTP request with timeout applied
            return await Client.SendAsync(requestMessage, requestCancellationSource.Token);
        }
        finally
        {
            // Both are disposed in finally so a timeout or error does not leave the registration
            // attached to the caller's long-lived token.
            tokenRegistration.Dispose(); // Clean up the token registration
            requestCancellationSource.Dispose(); // Clean up the request source
        }
    }


    /// <summary>
    /// Every typed PostJson overload sends through the string overload with the same arguments and
    /// deserializes its result, so status handling is identical for both forms.
    /// </summary>
    public virtual async Task<T?> PostJson<T>(string path, object data)
    {
        var responseDataString = await PostJson(path, data, null, CancellationToken.None);
        return Deserialize<T?>(responseDataString);
    }
    public virtual async Task<T?> PostJson<T>(string path, object data, Action<HttpRequestMessage>? onBeforePost)
    {
        var responseDataString = await PostJson(path, data, onBeforePost, CancellationToken.None);
        return Deserialize<T?>(responseDataString);
    }
    public virtual async Task<T?> PostJson<T>(string path, object data, Action<HttpRequestMessage>? onBeforePost, CancellationToken cancellationToken)
    {
        var responseDataString = await PostJson(path, data, onBeforePost, cancellationToken);
        return Deserialize<T?>(responseDataString);
    }

    public virtual async Task<string?> PostJson(string path, object data)
    {
        return await PostJson(path, data, null);
    }
    public virtual async Task<string?> PostJson(string path, object data, Action<HttpRequestMessage>? onBeforePost)
    {
        return await PostJson(path, data, onBeforePost, CancellationToken.None);
    }
    /// <summary>
    /// The data object is serialized with Newtonsoft.Json into a UTF-8 application/json body. The
    /// message is built and sent the same way as in Get, except that here the body is read with the
    /// caller's token.
    /// </summary>
    public virtual async Task<string?> PostJson(string path, object data, Action<HttpRequestMessage>? onBeforePost, CancellationToken cancellationToken)
    {
        var body = JsonConvert.SerializeObject(data);
        var content = new StringContent(body, Encoding.UTF8, MediaTypeNames.Application.Json);

        var requestMessage = CreateDefaultRequestMessage(HttpMethod.Post);
        requestMessage.RequestUri = GetUri(path);
        requestMessage.Content = content;
        
        onBeforePost?.Invoke(requestMessage);
        
        var result = await SendAsync(requestMessage, cancellationToken);
        
        if (!result.IsSuccessStatusCode)
        {
            string? responseData = await result.Content.ReadAsStringAsync(cancellationToken);
            throw new Exception("!IsSuccessStatusCode\n"+responseData);
        }
        return await result.Content.ReadAsStringAsync(cancellationToken);
    }



    public virtual async Task<string?> PostForm(string path, Dictionary<string, string>? values)
    {
        return await PostForm(path, values, null);
    }
    public virtual async Task<string?> PostForm(string path, Dictionary<string, string>? values, Action<HttpRequestMessage>? onBeforePost)
    {
        return await PostForm(path, values, onBeforePost, CancellationToken.None);
    }
    public virtual async Task<string?> PostForm(string path, Dictionary<string, string>? values, Action<HttpRequestMessage>? onBeforePost, CancellationToken cancellationToken)
    {
        // A null dictionary posts an empty form.
        var content = new FormUrlEncodedContent(values?.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value)) ?? []);
        
        var requestMessage = CreateDefaultRequestMessage(HttpMethod.Post);
        requestMessage.RequestUri = GetUri(path);
        requestMessage.Content = content;
        
        onBeforePost?.Invoke(requestMessage);
        
        // This sends through Client directly rather than SendAsync, so
        // UseCancellationTimeoutOnSend and CancellationRequestTimeout have no effect on form
        // posts.
        var result = await Client.SendAsync(requestMessage, cancellationToken);
        
        if (!result.IsSuccessStatusCode)
        {
            string? responseData = await result.Content.ReadAsStringAsync();
            throw new Exception("!IsSuccessStatusCode\n"+responseData);
        }
        return await result.Content.ReadAsStringAsync();
    }

    
    /// <summary>
    /// Passed to onStateChange by EventStream. Each attempt raises Connecting, then either
    /// Connected or Error, and always Disconnected last. Error carries the exception as its object
    /// argument, and the other states carry null.
    /// </summary>
    public enum SseStateChange
    {
        Connecting = 0,
        Connected = 1,
        Error = 2,
        Disconnected = 3
    }
    /// <summary>
    /// Member names match SSE field names, and EventStream maps a parsed field name to one of these
    /// members.
    /// </summary>
    public enum SseEventTypes
    {
        Id = 0,
        Event = 1,
        Retry = 2,
        Data = 3
    }

    /// <summary>
    /// Splits a line of the form name: value, where the name is one or more letters in any case and
    /// at least one whitespace character follows the colon. Example: data: hello gives groups data
    /// and hello. Lines without that whitespace, lines starting with a colon and blank lines do not
    /// match, so EventStream skips them.
    /// </summary>
    public static readonly Regex SseEventTypeMatch = new Regex("^([a-z]{1,}):\\s(.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    
    public virtual async Task GetEventStream(string path, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<SseStateChange, object?>? onStateChange, Action<SseEventTypes, string>? onReceiveData, bool reconnectOnClose)
    {
        await EventStream(path, HttpMethod.Get, null, cancellationToken, onBeforePost, onStateChange, onReceiveData, reconnectOnClose);
    }
    
    /// <summary>
    /// The data object is serialized once, and the same content object is handed to every
    /// connection attempt.
    /// </summary>
    public virtual async Task PostEventStream(string path, object data, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<SseStateChange, object?>? onStateChange, Action<SseEventTypes, string>? onReceiveData, bool reconnectOnClose)
    {
        var payload = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, MediaTypeNames.Application.Json);
        await EventStream(path, HttpMethod.Post, payload, cancellationToken, onBeforePost, onStateChange, onReceiveData, reconnectOnClose);
    }
    public virtual async Task PostJsonEventStreamRaw(string path, object data, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData)
    {
        await PostJsonEventStreamRaw(path, data, cancellationToken, onBeforePost, onReceiveData, ReconnectTimeout);
    }
    /// <summary>
    /// false maps to -1, which EventStreamRaw reads as do not reconnect. true uses the
    /// ReconnectTimeout property.
    /// </summary>
    public virtual async Task PostJsonEventStreamRaw(string path, object data, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData, bool reconnect)
    {
        await PostJsonEventStreamRaw(path, data, cancellationToken, onBeforePost, onReceiveData, reconnect ? ReconnectTimeout : -1);
    }
    public virtual async Task PostJsonEventStreamRaw(string path, object data, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData, int reconnectTimeout)
    {
        var payload = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, MediaTypeNames.Application.Json);
        await EventStreamRaw(path, HttpMethod.Post, payload, cancellationToken, onBeforePost, onReceiveData, reconnectTimeout);
    }

    /// <summary>
    /// ResponseHeadersRead lets SendAsync return once headers arrive. With full-content reading it
    /// would wait for the end of a stream that may stay open indefinitely.
    /// </summary>
    public virtual async Task EventStream(string path, HttpMethod method, HttpContent? payload, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<SseStateChange, object?>? onStateChange, Action<SseEventTypes, string>? onReceiveData, bool reconnectOnClose)
    {
        await EventStream(path, method, payload, cancellationToken, onBeforePost, onStateChange, onReceiveData, HttpCompletionOption.ResponseHeadersRead, reconnectOnClose);
    }
    public virtual async Task EventStream(string path, HttpMethod method, HttpContent? payload, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<SseStateChange, object?>? onStateChange, Action<SseEventTypes, string>? onReceiveData, HttpCompletionOption? httpCompletionOption, bool reconnectOnClose)
    {
        
        // Declared outside the loop so a retry value received on one connection keeps applying to
        // later reconnects.
        var reconnectTimeout = ReconnectTimeout;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // A new message is built on each pass because a request message cannot be sent
                // twice.
                var requestMessage = CreateDefaultRequestMessage(method, GetUri(path));
                requestMessage.Headers.Connection.Add("keep-alive");
                requestMessage.Headers.CacheControl = new CacheControlHeaderValue()
                {
                    NoCache = true
                };
                requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
                
                onBeforePost?.Invoke(requestMessage);
                onStateChange?.Invoke(SseStateChange.Connecting, null);
                
                // The payload is attached only for non-GET methods, so GetEventStream's null
                // payload and any payload passed with GET are both left off.
                if (method != HttpMethod.Get)
                {
                    requestMessage.Content = payload;
                }
                
                // Sent through Client directly with the caller's token, so the SendAsync timeout
                // does not limit a long-running stream.
                using var result = await Client.SendAsync(requestMessage, httpCompletionOption ?? HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                
                if (!result.IsSuccessStatusCode)
                {
                    string? responseData = await result.Content.ReadAsStringAsync();
                    throw new Exception("!IsSuccessStatusCode\n"+responseData);
                }
                
                // The media type is compared exactly and is case-sensitive, so any other type is
                // raised as an error and reported to onStateChange as Error.
                if (result.Content.Headers.ContentType!.MediaType! != "text/event-stream")
                {
                    throw new Exception("Not a event-stream");    
                }
                
                await using var stream = await result.Content.ReadAsStreamAsync(cancellationToken);
                using var streamReader = new StreamReader(stream);
                // Closing the reader on cancellation ends a read that is waiting for server data.
                // The resulting exception is caught below, and the loop then stops because the
                // token is cancelled.
                using var registration = cancellationToken.Register(() => { 
                    Logger?.LogDebug("Cancel the stream");
                    streamReader.Close();
                });
                onStateChange?.Invoke(SseStateChange.Connected, null);

                while (!streamReader.EndOfStream && !cancellationToken.IsCancellationRequested)
                {
                    var line = await streamReader.ReadLineAsync(cancellationToken);
                    if (line == null) continue;

                    var match = SseEventTypeMatch.Match(line);
                    if (match.Success)
                    {
                        // The field name maps to its SseEventTypes member in any letter case
                        // ("data" gives Data); a name that is no member comes back null and the
                        // line is skipped.
                        var type = ConvertValue.To<SseEventTypes?>(match.Groups[1].ToString());
                        if (type != null)
                        {
                            var text = match.Groups[2].ToString();
                            // Each matching line is delivered on its own as it arrives.
                            // Consecutive data lines are not joined, and blank lines mark no event
                            // boundary.
                            switch (type)
                            {
                                case SseEventTypes.Id:
                                case SseEventTypes.Event:
                                case SseEventTypes.Data:
                                    onReceiveData?.Invoke((SseEventTypes)type, text);
                                    break;
                                
                                case SseEventTypes.Retry:
                                    var retry = ConvertValue.To<int?>(text);
                                    if (retry != null)
                                    {
                                        // Values below one second are raised to 1000 ms. Example:
                                        // retry: 300 sets 1000, and retry: 5000 sets 5000. A value
                                        // that is not a number is ignored.
                                        reconnectTimeout = Math.Max(1000, (int)retry);
                                    }
                                    break;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure in connecting or reading is logged and reported, not thrown, so the
                // loop can decide whether to reconnect.
                Logger?.LogError(e, e.Message);
                onStateChange?.Invoke(SseStateChange.Error, e);
            }
            finally
            {
                onStateChange?.Invoke(SseStateChange.Disconnected, null);
            }
            if (cancellationToken.IsCancellationRequested)
            {
                Logger?.LogDebug("Won't reconnect due to being cancelled");
                break;
            }

            if (!reconnectOnClose)
            {
                Logger?.LogDebug("Reconnect disabled");
                break;
            }
            
            // This is only skipped when the ReconnectTimeout property is zero or negative and no
            // retry field arrived, because a retry value is never below 1000. In that case the
            // stream reconnects at once.
            if (reconnectTimeout > 0)
            {
                Logger?.LogDebug("Wait to reconnect");
                await Task.Delay(reconnectTimeout);
            }
            
        }
        
    }
    
    
    public virtual async Task EventStreamRaw(string path, HttpMethod method, HttpContent? payload, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData)
    {
        await EventStreamRaw(path, method, payload, cancellationToken, onBeforePost, onReceiveData, ReconnectTimeout);
    }
    
    /// <summary>
    /// Repeats OpenAndReadStreamRaw while the token is not cancelled, waiting reconnectTimeout ms
    /// between attempts. A negative value reads once. Because OpenAndReadStreamRaw rethrows, any
    /// failure leaves this loop and reaches the caller, so only a stream that ends normally is
    /// reopened.
    /// </summary>
    public virtual async Task EventStreamRaw(string path, HttpMethod method, HttpContent? payload, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData, int reconnectTimeout)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await OpenAndReadStreamRaw(path, method, payload, cancellationToken, onBeforePost, onReceiveData);
            if (reconnectTimeout < 0)
                break;
            if (!cancellationToken.IsCancellationRequested)
            { 
                await Task.Delay(reconnectTimeout);
            }
        }
    }
    
    /// <summary>
    /// Sends the request, checks the status and media type, and forwards the body line by line.
    /// Errors are logged, written to standard error and rethrown.
    /// </summary>
    protected virtual async Task OpenAndReadStreamRaw(string path, HttpMethod method, HttpContent? payload, CancellationToken cancellationToken, Action<HttpRequestMessage>? onBeforePost, Action<string>? onReceiveData)
    {
        try
        {
            var requestMessage = CreateDefaultRequestMessage(method);
            requestMessage.RequestUri = GetUri(path);
            requestMessage.Content = payload;
                
            onBeforePost?.Invoke(requestMessage);
                
            // Sent with no cancellation token, so cancellation takes effect only once reading has
            // started in ReadResponse.
            using var result = await Client.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);
            if (!result.IsSuccessStatusCode)
            {
                string? responseData = await result.Content.ReadAsStringAsync();
                throw new Exception("!IsSuccessStatusCode\n"+responseData);
            }
            
            // Lowercased so the media type comparison ignores letter case. A missing content type
            // becomes "?" and falls to the default branch.
            string? mediaType = result.Content?.Headers?.ContentType?.MediaType?.ToLower();
            switch (mediaType??"?")
            {
                // All three accepted types are read the same way, with no SSE parsing, so
                // event-stream lines such as data: x reach the callback unchanged.
                case "text/event-stream":
                    await ReadResponse(cancellationToken, result, onReceiveData);
                    break;
                case "application/json":
                    await ReadResponse(cancellationToken, result, onReceiveData);
                    break;
                case "application/x-ndjson":
                    await ReadResponse(cancellationToken, result, onReceiveData);
                    break;
                default:
                    throw new Exception("Not a valid response type: "+mediaType);

            }
        }
        catch (Exception e)
        {
            Logger?.LogError(e, e.Message);
            Console.Error.WriteLine(e.Message);
            throw;
        }
    }

    /// <summary>
    /// Delivers each line of the response body to onReceiveData until the stream ends or the token
    /// is cancelled. On cancellation the registration closes the reader, which stops a read that is
    /// still waiting for data.
    /// </summary>
    protected virtual async Task ReadResponse(CancellationToken cancellationToken, HttpResponseMessage responseMessage, Action<string>? onReceiveData)
    {
        await using var stream = await responseMessage.Content.ReadAsStreamAsync(cancellationToken);
        using var streamReader = new StreamReader(stream);
        using var registration = cancellationToken.Register(() => { 
            Logger?.LogDebug("Cancel the stream");
            streamReader.Close();
        });
                
        while (!streamReader.EndOfStream && !cancellationToken.IsCancellationRequested)
        {
            var line = await streamReader.ReadLineAsync(cancellationToken);
            if (line == null) continue;
            onReceiveData?.Invoke(line);
        }
    }
}
