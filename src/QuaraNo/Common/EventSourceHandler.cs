using Microsoft.Extensions.Logging;

namespace QuaraNo.Common;

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Lightweight implementation of SSE
/// Supports only [comments, id, event, retry, data] and no support for event field processing
/// </summary>
public class EventSourceHandler : IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Its token is registered in every connection attempt, so cancelling it cancels the current
    /// _shutdownRequested.
    /// </summary>
    private readonly CancellationTokenSource _CancellationTokenSource = new CancellationTokenSource();

    /// <summary>
    /// Set by the first Connect and never cleared, so later Connect calls do nothing and an
    /// instance listens at most once.
    /// </summary>
    protected Task _connectionTask;

    public const char SseFieldSeparator = ':';

    public EventSourceHandler(string uri) : this(new Uri(uri))
    {
    }

    /// <summary>
    /// Retry time in ms The server can suggest a time resent by sending a retry line
    /// </summary>
    public virtual int Retry { get; set; } = 5000;

    public EventSourceState ReadyState { get; protected set; } = EventSourceState.Closed;

    public enum EventSourceState
    {
        Connecting,
        Open,
        Closed,
        Shutdown
    }

    public class SseMessage
    {
        public virtual int? Retry { get; set; }
        public virtual string Id { get; set; }
        public virtual string Data { get; set; }
        public virtual string Event { get; set; }
    }

    public EventSourceHandler(Uri uri)
    {
        var httpClientHandler = new HttpClientHandler
        {
            AllowAutoRedirect = true
        };

        _httpClient = new HttpClient(httpClientHandler);
        // Requests pass the absolute Uri string, so BaseAddress only matters for relative URLs
        // from overriding methods.
        _httpClient.BaseAddress = uri;
        Uri = uri;
    }

    /// <summary>
    /// Logger part of ILogger pattern
    /// </summary>
    public virtual ILogger Logger { get; set; }

    /// <summary>
    /// Location to listen to
    /// </summary>
    public virtual Uri Uri { get; protected set; }

    public class ServerSentEventArgs : EventArgs
    {
        public virtual string Data { get; set; }

        public virtual string EventId { get; set; }

        public virtual string EventType { get; set; }
    }

    /// <summary>
    /// Indicate a message has arrived
    /// </summary>
    public virtual event EventHandler<ServerSentEventArgs> Message;

    public class StateChangeEventArgs : EventArgs
    {
        public virtual EventSourceState NewState { get; set; }
    }

    /// <summary>
    /// Indicate the ready state has changed
    /// </summary>
    public virtual event EventHandler<StateChangeEventArgs> StateChange;

    public class ServerSentErrorEventArgs : EventArgs
    {
        public virtual Exception Exception { get; set; }
    }

    public virtual event EventHandler<ServerSentErrorEventArgs> Error;

    /// <summary>
    /// Configures the client to get messages from URI
    /// </summary>
    public void Connect()
    {
        if (_connectionTask != null) return;

        // Runs synchronously up to the first await, then continues in the background; the task is
        // not awaited here.
        _connectionTask =
            EstablishSseConnectionAsync(Uri.ToString(), null, _CancellationTokenSource.Token);
    }

    /// <summary>
    /// Configures the client to get messages from URI and send in the payload
    /// </summary>
    /// <param name="payload">The payload to send</param>

    public void Connect(object payload)
    {
        if (_connectionTask != null) return;
        // A non-null payload switches every attempt to POST with a JSON body; Connect(null)
        // behaves like Connect().
        _connectionTask = EstablishSseConnectionAsync(Uri.ToString(), payload,
            _CancellationTokenSource.Token);
    }

    /// <summary>
    /// shut down the background task. A new connection cannot be established.
    /// </summary>
    public void Shutdown()
    {
        // Both handles are null before Connect, making this a no-op; otherwise it blocks up to 10
        // seconds and returns even if the loop is still running.
        _shutdownRequested?.Cancel();
        _shutdownDone?.WaitOne(10000);
    }

    /// <summary>
    /// Ends the background loop through the instance-wide token, waits for it through Shutdown,
    /// and then releases the client and handles.
    /// </summary>
    public void Dispose()
    {
        _CancellationTokenSource.Cancel();
        Shutdown();
        _httpClient.Dispose();
        _CancellationTokenSource.Dispose();
        _shutdownDone?.Dispose();
    }

    protected virtual void SetReadyState(EventSourceState state)
    {
        ReadyState = state;
        // Raised on whichever thread runs the loop, once per transition in every attempt.
        StateChange?.Invoke(this, new StateChangeEventArgs { NewState = state });
    }

    protected virtual void PublishData(SseMessage sseEvent)
    {
        Message?.Invoke(this, new ServerSentEventArgs
            { Data = sseEvent.Data, EventId = sseEvent.Id, EventType = sseEvent.Event });
    }

    protected virtual void SendError(Exception ex)
    {
        Error?.Invoke(this, new ServerSentErrorEventArgs { Exception = ex });
    }

    protected virtual CancellationTokenSource _shutdownRequested { get; set; }
    protected virtual ManualResetEvent _shutdownDone { get; set; }

    protected virtual async Task EstablishSseConnectionAsync(string url, object payload,
        CancellationToken globalCancellationToken)
    {
        // New handles for each call; Shutdown reads them through the properties, so it acts on the
        // current connection.
        _shutdownDone = new ManualResetEvent(false);
        _shutdownRequested = new CancellationTokenSource();
        // Links the instance-wide token; the registration is removed when the loop ends.
        using var registration = globalCancellationToken.Register(() => { _shutdownRequested.Cancel(); });

        try
        {
            var cancellation = _shutdownRequested.Token;
            await ConnectAndListen(cancellation, url, payload);
        }
        finally
        {
            // Cleared before signalling, so a later Shutdown skips the cancel and WaitOne returns
            // at once on the set event.
            _shutdownRequested = null;
            _ = _shutdownDone?.Set();
        }
    }

    protected virtual HttpClient GetClient()
    {
        return _httpClient;
    }

    protected virtual HttpRequestMessage GetRequestMessage(string url)
    {
        return new HttpRequestMessage(System.Net.Http.HttpMethod.Get, url)
            { Headers = { Accept = { new MediaTypeWithQualityHeaderValue("text/event-stream") } } };
    }

    protected virtual HttpRequestMessage GetRequestMessagePost(string url, object payload)
    {
        var requestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        if (payload is not null)
            requestMessage.Content = GetPostPayload(payload);

        return requestMessage;
    }

    protected virtual HttpContent GetPostPayload(object payload)
    {
        return new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(payload), Encoding.UTF8,
                "application/json");
    }

    protected virtual async Task ConnectAndListen(CancellationToken cancellation, string url, object payload)
    {
        while (!cancellation.IsCancellationRequested)
        {
            SetReadyState(EventSourceState.Connecting);
            try
            {
                // Built again for each attempt, because HttpClient rejects sending the same
                // HttpRequestMessage twice.
                var httpRequestMessage = payload is not null
                    ? GetRequestMessagePost(url, payload)
                    : GetRequestMessage(url);
                var client = GetClient();
                // ResponseHeadersRead returns once headers arrive instead of buffering an endless
                // body.
                using var httpResponse =
                    await client.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead,
                        cancellation);

                // A non-success status is reported through Error like any other failure and then
                // retried.
                httpResponse.EnsureSuccessStatusCode();
                await ReadSseStreamAsync(httpResponse, cancellation);
            }
            catch (Exception exception)
            {
                // Every exception, including cancellation, is reported here; only the loop
                // condition or the delay ends the loop.
                SendError(exception);
            }

            // Closed follows each attempt, even after a normal end of stream, before reconnecting.
            SetReadyState(EventSourceState.Closed);
            if (!cancellation.IsCancellationRequested)
                await WaitRetryAsync(cancellation);
        }
    }

    protected virtual async Task WaitRetryAsync(CancellationToken cancellationToken)
    {
        // Read at every wait, so a server retry value applies to the next reconnect; 0 reconnects
        // at once.
        await Task.Delay(TimeSpan.FromMilliseconds(Retry), cancellationToken);
    }

    protected virtual async Task ReadSseStreamAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        SetReadyState(EventSourceState.Open);
        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var streamReader = new StreamReader(stream, Encoding.UTF8);
        // Closing the reader on cancellation ends a pending read with an exception, which
        // ConnectAndListen reports.
        using var ct = cancellationToken.Register(() =>
        {
            Logger?.LogDebug("Cancel the stream");
            streamReader.Close();
        });

        var buffer = new StringBuilder();
        // EndOfStream can block on a synchronous read from the network when the reader's buffer is
        // empty.
        while (!streamReader.EndOfStream && !cancellationToken.IsCancellationRequested)
        {
            var line = await streamReader.ReadLineAsync(cancellationToken);
            if (line != null)
            {
                ReceivedMessage(cancellationToken, buffer, line);
            }
        }
    }

    protected virtual void ReceivedMessage(CancellationToken cancellationToken, StringBuilder buffer, string message)
    {
        Logger?.LogInformation("Received message: {Message}", message);
        // Every line, including the empty one that ends the block, is appended with a line break.
        _ = buffer.AppendLine(message);
        if (!cancellationToken.IsCancellationRequested &&
            message.Length == 0) // dispatch event messages after an empty line
        {
            // The whole block goes to the parser, which reads each of its lines; "data: hi" then
            // "" yields Data "hi".
            var sseMessage = ParseSseMessage(buffer.ToString());
            if (sseMessage != null)
            {
                if (sseMessage.Retry.HasValue)
                    Retry = Math.Max(0, sseMessage.Retry.Value);

                // Blocks without data, such as comments or retry-only blocks, are not published.
                if (sseMessage.Data?.Length > 0)
                    PublishData(sseMessage);
            }

            // Cleared even when parsing returned null, so a bad block does not leak into the next
            // one.
            _ = buffer.Clear();
        }
    }

    protected virtual SseMessage ParseSseMessage(string block)
    {
        SseMessage result = null;
        // Every line of the block is a field; several data lines are joined with a line break.
        foreach (var line in block.Split(Environment.NewLine))
        {
            var fieldIndex = line.IndexOf(SseFieldSeparator);
            if (fieldIndex < 0)
            {
                continue;
            }

            result ??= new SseMessage();
            // Field names match case-insensitively; TrimStart below removes all leading whitespace.
            var field = line.Substring(0, fieldIndex).ToLowerInvariant();
            // An optional space (U+0020) after the colon 
            var value = line.Substring(fieldIndex + 1).TrimStart();
            switch (field)
            {
                case "data":
                    result.Data = result.Data == null ? value : result.Data + "\n" + value;
                    break;
                case "retry":
                    // A non-numeric value throws, ending the attempt and triggering a reconnect.
                    result.Retry = int.Parse(value);
                    break;
                case "id":
                    result.Id = value;
                    break;
                case "event":
                    result.Event = value;
                    break;
                default:
                    // comment or unknow event field
                    break;
            }
        }

        // Null when no line of the block holds a field.
        return result;
    }
}
