/*
 * Builds and starts the real host with in-memory overrides, and points Console.Out at a string
 * buffer while the host runs so the console log sink writes there. Dispose stops the host before
 * it restores the original console.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace QuaraNo.Tools.PrintService.Tests.Support;

/// <summary>
/// The service as Program builds it, its sse url pointed at a stand-in, with its console log kept.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public readonly IHost Host;
    private readonly StringBuilder log = new();
    private readonly TextWriter console = Console.Out;
    private readonly TextWriter writer;

    public ServiceHost(CmsStandIn cms)
    {
        // Synchronized returns a writer that locks on itself for each write, which is why Log
        // locks the same writer to read the buffer consistently.
        writer = TextWriter.Synchronized(new StringWriter(log));
        Console.SetOut(writer);
        // These keys are added after Program's own configuration sources, so they override its
        // values.
        Host = Program.CreateHostBuilder(Array.Empty<string>())
            .ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["sse:url"] = cms.Url + "/sse",
                ["sse:client_id"] = "test-client",
                ["Serilog:WriteTo:0:Name"] = "Console"
            }))
            .Build();
        Host.Start();
    }

    public string Log
    {
        get { lock (writer) return log.ToString(); }
    }

    public bool Stopping => Host.Services.GetService(typeof(IHostApplicationLifetime)) is IHostApplicationLifetime l && l.ApplicationStopping.IsCancellationRequested;

    public void Dispose()
    {
        Host.StopAsync(TimeSpan.FromSeconds(15)).Wait();
        Host.Dispose();
        // The console is restored only after the host has stopped, so its last log lines still
        // land in the buffer.
        Console.SetOut(console);
    }
}
