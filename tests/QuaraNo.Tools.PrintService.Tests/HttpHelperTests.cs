/*
 * Drives the HTTP helpers against a local CmsStandIn server: Uri extensions for JSON posts,
 * fetches, downloads, query strings and URL resolution; WebRequest extensions that hand on the
 * error body; EventSourceHandler, both live and fed line by line; and WebClientHelper's requests
 * and event stream. xUnit builds a new instance for every test, so each test gets its own server
 * and disposes it.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common;
using QuaraNo.Common.WebClient;
using QuaraNo.Services.Cups.PrintService.Common;
using QuaraNo.Tools.PrintService.Tests.Support;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

/// <summary>
/// The HTTP helpers of 008 and 009 against the CMS stand-in.
/// </summary>
public class HttpHelperTests : IDisposable
{
    private readonly CmsStandIn cms = new();

    public void Dispose() => cms.Dispose();

    private Uri At(string path) => new(cms.Url + path);

    /// <summary>A loopback server that answers one request with the given status.</summary>
    private static Uri AnswersOnce(HttpStatusCode status)
    {
        // The continuation answers the first request with the given status, closes it and stops
        // the listener, so a later request finds nothing listening.
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{CmsStandIn.FreePort()}/");
        listener.Start();
        listener.GetContextAsync().ContinueWith(context =>
        {
            context.Result.Response.StatusCode = (int)status;
            context.Result.Response.Close();
            listener.Stop();
        });
        // The listener is already started when the Uri is returned, so the caller can send at
        // once.
        return new Uri(listener.Prefixes.Single());
    }

    [Fact]
    public void UriExtensionsPostJsonFetchAndDownload()
    {
        // The server keeps what was posted to /reply/a, which the fetches below read back.
        Assert.True(At("/reply/a").PostJson<ResponseModel>(new PrintJob { JobId = "j1" }).Succes);

        // State is serialized as null because the posted job never set it.
        Assert.Equal("{\"JobId\":\"j1\",\"State\":null}", At("/reply/a").Fetch());
        Assert.Equal("j1", At("/reply/a").Fetch<PrintJob>().JobId);
        // With true a 404 throws FetchFailedException; without it the same miss returns an empty
        // string.
        Assert.Throws<FetchFailedException>(() => At("/missing").Fetch(true));
        Assert.Equal("", At("/missing").Fetch());

        File.WriteAllText(Path.Combine(cms.Files, "doc.pdf"), "%PDF-1.4 body");
        // DownloadFile writes the body to a local file and returns it; the test deletes it.
        var file = At("/doc.pdf").DownloadFile();
        Assert.Equal("%PDF-1.4 body", File.ReadAllText(file.FullName));
        file.Delete();
        Assert.Throws<DownloadFileFailedException>(() => At("/none.pdf").DownloadFile());

        // The error callback gets the FetchFailedException for the 500, and its return value
        // becomes the result instead of a throw.
        Assert.Equal("handled", AnswersOnce(HttpStatusCode.InternalServerError).PostJson<string>(new PrintJob(),
            e => e is FetchFailedException { StatusCode: HttpStatusCode.InternalServerError } ? "handled" : e.Message));
    }

#pragma warning disable SYSLIB0014 // WebRequest is what these helpers extend.
    [Fact]
    public void WebRequestsHandTheErrorBodyOnAndKeepTheOriginalFailure()
    {
        string? body = null;
        // The callback receives the error body, empty for this 404, before the WebException is
        // rethrown.
        Assert.Throws<WebException>(() => WebRequest.Create(cms.Url + "/missing").GetResponseString(b => body = b));
        Assert.Equal("", body);
        // Nothing listens on a free port, so the connection failure surfaces as WebException even
        // with no callback.
        Assert.Throws<WebException>(() => WebRequest.Create($"http://127.0.0.1:{CmsStandIn.FreePort()}/").GetResponseAs<PrintJob>(null));
    }
#pragma warning restore SYSLIB0014

    [Fact]
    public void UrlsGetQueryParametersAndResolveToWhereTheyAreServed()
    {
        var uri = new Uri("http://127.0.0.1:80/print?a=1&b=2").AppendQueryParameters(new() { ["a"] = "9", ["c"] = "x y" });
        // "a" is replaced, "c" is appended with its space encoded as '+', and the default port 80
        // is dropped from the string.
        Assert.Equal("http://127.0.0.1/print?a=9&b=2&c=x+y", uri.ToString());

        File.WriteAllText(Path.Combine(cms.Files, "doc.pdf"), "%PDF");
        // A reachable address resolves to itself; a missing file makes ResolveUrl throw an
        // HttpRequestException or a subclass.
        Assert.Equal(At("/doc.pdf"), At("/doc.pdf").ResolveUrl(QuaraNo.Common.HttpMethod.Get));
        Assert.ThrowsAny<HttpRequestException>(() => At("/none.pdf").ResolveUrl(QuaraNo.Common.HttpMethod.Get));
    }

    [Fact]
    public void EventSourceHandlerReceivesAMessage()
    {
        // The completion source carries the first message to the test thread; TrySetResult ignores
        // any later ones.
        var received = new TaskCompletionSource<string>();
        var events = new EventSourceHandler(cms.Url + "/sse?client_id=handler");
        events.Message += (_, e) => received.TrySetResult(e.Data);
        events.Connect();
        // Waiting for the server's connect entry keeps Send from going out before the handler
        // listens.
        cms.WaitFor("sse connected: handler");

        cms.Send("{\"Ping\":1}");

        Assert.True(received.Task.Wait(10000));
        // Trim removes whitespace the handler may leave around the data.
        Assert.Equal("{\"Ping\":1}", received.Task.Result.Trim());
        events.Shutdown();
        Assert.Equal(EventSourceHandler.EventSourceState.Closed, events.ReadyState);

        var disposed = new EventSourceHandler(cms.Url + "/sse?client_id=disposed");
        disposed.Connect();
        cms.WaitFor("sse connected: disposed");
        // Dispose alone must close the connection, as the server's disconnect entry shows.
        disposed.Dispose();
        cms.WaitFor("sse disconnected: disposed", 10);
    }

    /// <summary>
    /// Feeds lines straight into ReceivedMessage through one shared buffer and records published
    /// messages, so block parsing is tested without a network; the base URL is never connected.
    /// </summary>
    private class EventBlocks : EventSourceHandler
    {
        public readonly List<SseMessage> Published = new();

        public EventBlocks() : base("http://127.0.0.1/") { }

        protected override void PublishData(SseMessage message) => Published.Add(message);

        public void Read(params string[] lines)
        {
            var buffer = new StringBuilder();
            foreach (var line in lines) ReceivedMessage(CancellationToken.None, buffer, line);
        }
    }

    [Fact]
    public void EventSourceHandlerReadsEveryFieldOfABlock()
    {
        var blocks = new EventBlocks();
        // The first blank line ends the block, the data lines are joined with "\n", the ":
        // comment" line is ignored, and the closing blank line publishes nothing because its block
        // is empty.
        blocks.Read("id: 7", "event: job", "data: a", "data: b", "", ": comment", "");

        var message = Assert.Single(blocks.Published);
        Assert.Equal(("7", "job", "a\nb"), (message.Id, message.Event, message.Data));
    }

    [Fact]
    public void WebClientHelperGetsPostsJsonAndReadsAnEventStream()
    {
        var client = new WebClientHelper(NullLogger.Instance, new Uri(cms.Url));
        Assert.True(client.PostJson<ResponseModel>("/reply/b", new PrintJob { JobId = "j2" }).Result!.Succes);
        // The base Uri resolves paths with or without a leading slash alike.
        Assert.Equal("j2", client.Get<PrintJob>("reply/b").Result!.JobId);
        // Reading Result wraps the failure in AggregateException, hence ThrowsAny.
        Assert.ThrowsAny<Exception>(() => client.Get("/missing").Result);

        var received = new TaskCompletionSource<(WebClientHelper.SseEventTypes, string)>();
        var states = new List<WebClientHelper.SseStateChange>();
        using var stop = new CancellationTokenSource();
        // With reconnectOnClose false, cancelling the token ends the stream task instead of
        // reconnecting, so the Wait below can finish.
        var stream = client.GetEventStream("/sse?client_id=helper", stop.Token, null,
            (state, _) => states.Add(state), (type, text) => received.TrySetResult((type, text)), reconnectOnClose: false);
        cms.Send("{\"Ping\":2}");

        Assert.True(received.Task.Wait(10000));
        Assert.Equal((WebClientHelper.SseEventTypes.Data, "{\"Ping\":2}"), received.Task.Result);
        stop.Cancel();
        Assert.True(stream.Wait(10000));
        // Connected comes second in the state list, and Disconnected is last after cancellation.
        Assert.Equal(WebClientHelper.SseStateChange.Connected, states[1]);
        Assert.Equal(WebClientHelper.SseStateChange.Disconnected, states[^1]);
    }
}
