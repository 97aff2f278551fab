// Stand-in for the CMS that the print service talks to. The real CMS can't be had here, so this
// small app does only what the service calls:
//   GET  <sse-path>?client_id=...  a text/event-stream: each queued message as one "data:" line,
//                                  and a PingMessage every 10 seconds
//   POST /send                     queues the JSON body for the connected clients (for the next
//                                  one when none is connected); answers how many it reached
//   GET  /<file>                   a file from the folder given with --files
//   POST /<any other path>         records the body (logged, and answered to a GET of that path)
//                                  and answers a ResponseModel with Succes true
// Start: dotnet run --project stubs/CmsStandIn -- --urls http://127.0.0.1:5080 --files <folder>
using System.Collections.Concurrent;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var ssePath = app.Configuration["sse-path"] ?? "/sse";
var files = Path.GetFullPath(app.Configuration["files"] ?? Directory.GetCurrentDirectory());
var clients = new ConcurrentDictionary<Channel<string>, string>();
var pending = new ConcurrentQueue<string>();
var posted = new ConcurrentDictionary<string, string>();

int Queue(string message)
{
    lock (clients)
    {
        if (clients.IsEmpty)
        {
            pending.Enqueue(message);
        }
        foreach (var client in clients.Keys)
        {
            client.Writer.TryWrite(message);
        }
        return clients.Count;
    }
}

// The heartbeat that keeps the service's watchdog quiet while it is connected.
_ = Task.Run(async () =>
{
    var ping = 0;
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping))
    {
        ping++;
        foreach (var client in clients.Keys)
        {
            client.Writer.TryWrite($"{{\"Ping\":{ping},\"dt\":\"{DateTime.UtcNow:O}\"}}");
        }
    }
});

app.MapGet(ssePath, async (HttpContext context, string client_id) =>
{
    var channel = Channel.CreateUnbounded<string>();
    lock (clients)
    {
        clients[channel] = client_id;
        while (pending.TryDequeue(out var message))
        {
            channel.Writer.TryWrite(message);
        }
    }
    Console.WriteLine($"sse connected: {client_id}");
    context.Response.ContentType = "text/event-stream";
    await context.Response.Body.FlushAsync();
    try
    {
        await foreach (var message in channel.Reader.ReadAllAsync(context.RequestAborted))
        {
            await context.Response.WriteAsync($"data: {message}\n\n", context.RequestAborted);
            await context.Response.Body.FlushAsync(context.RequestAborted);
        }
    }
    catch (OperationCanceledException)
    {
    }
    finally
    {
        clients.TryRemove(channel, out _);
        Console.WriteLine($"sse disconnected: {client_id}");
    }
});

app.MapPost("/send", async (HttpRequest request) =>
{
    // One message is one "data:" line, so line breaks in the body become spaces.
    var message = (await new StreamReader(request.Body).ReadToEndAsync()).ReplaceLineEndings(" ");
    var reached = Queue(message);
    Console.WriteLine($"sent to {reached}: {message}");
    return Results.Text(reached.ToString());
});

app.MapPost("/{**path}", async (HttpRequest request, string path) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    posted["/" + path] = body;
    Console.WriteLine($"posted /{path}: {body}");
    return Results.Text("{\"Succes\":true}", "application/json");
});

app.MapGet("/{**path}", (string path) =>
    posted.TryGetValue("/" + path, out var body) ? Results.Text(body, "application/json")
    : File.Exists(Path.Combine(files, path)) ? Results.File(Path.Combine(files, path)) : Results.NotFound());

app.Run();
