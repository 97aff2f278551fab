/*
 * Exercises the SSE listener end to end. Each connected test starts a CmsStandIn process, builds
 * the real host against it through ServiceHost, and posts JSON that the CmsStandIn process passes
 * on to the connected service. Results are read from the lines that process logs, from the message
 * broker, or from the host lifetime. The last test runs no process: it subclasses
 * SseListenerWorker with a stream that never ends and checks that the worker fails rather than
 * hangs.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.WebClient;
using QuaraNo.Services.Cups.PrintService.Workers;
using QuaraNo.Services.SseConnection.Common;
using QuaraNo.Tools.PrintService.Tests.Support;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class SseServiceTests
{
    [Fact]
    public void PingAndUnknownJsonAreConsumedAndTheServiceStaysConnected()
    {
        using var cms = new CmsStandIn();
        using var service = new ServiceHost(cms);
        // Subscribes before anything is sent so no published envelope can be missed, and the
        // WaitFor that follows ensures the stream is open before the first Send.
        using var all = service.Host.Services.GetRequiredService<IMessageBroker>().SubscribeAll();
        cms.WaitFor("sse connected: test-client");

        cms.Send("{\"Ping\":7}");
        cms.Send("{\"Unknown\":true}");

        // Drains the broker for a full three seconds rather than stopping at the first envelope,
        // so anything else published for the unknown JSON is also collected and caught by the
        // message type check.
        var published = new List<MessageBrokerEnvelop<object>>();
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        while (!window.IsCancellationRequested)
        {
            var envelop = all.NextEnvelop(window.Token);
            if (envelop != null) published.Add(envelop);
        }

        // The payload's string form is matched with a space after the colon, so this check depends
        // on how the payload is written back out, not on the raw text that was sent.
        Assert.Contains(published, e => e.Payload.ToString()!.Contains("\"Ping\": 7"));
        Assert.All(published, e => Assert.EndsWith("pingmessage", e.MessageType));
        Assert.False(service.Stopping);
        // Exactly one connect and no disconnect shows that the unknown JSON neither dropped the
        // stream nor caused a reconnect.
        Assert.Equal(1, cms.Count("sse connected"));
        Assert.Equal(0, cms.Count("sse disconnected"));
    }

    [Fact]
    public void ServiceRestartMessageStopsTheHostWithExitCodeOne()
    {
        // Environment.ExitCode is process-wide, so the finally block resets it to keep later tests
        // in the same run from seeing the value set here.
        try
        {
            using var cms = new CmsStandIn();
            using var service = new ServiceHost(cms);
            cms.Send("{\"RestartServiceRequest\":\"2026-01-01T00:00:00\"}");

            // WaitForShutdownAsync completes only once the host stops on its own, and the
            // 30-second bound turns a host that never stops into a failed assert instead of a hung
            // test.
            Assert.True(service.Host.WaitForShutdownAsync().Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(1, Environment.ExitCode);
        }
        finally
        {
            Environment.ExitCode = 0;
        }
    }

    [Fact]
    public void TheServiceConnectsAgainAfterTheStreamIsDropped()
    {
        // Not in a using block, because it is disposed by hand partway through to kill the process
        // and drop the stream.
        var cms = new CmsStandIn();
        using var service = new ServiceHost(cms);
        cms.WaitFor("sse connected: test-client");
        cms.Dispose();

        // A new process on the old port must log a fresh connection, which shows the running host
        // reconnects by itself.
        using var restarted = new CmsStandIn(cms.Port);
        restarted.WaitFor("sse connected: test-client");
    }

    /// <summary>A stream that ignores its cancellation, and a watchdog that asks to reconnect at once.</summary>
    private class StuckStreamWorker : SseListenerWorker
    {
        public StuckStreamWorker(SseSettings settings)
            : base(null!, settings, NullLogger<SseListenerWorker>.Instance, null!, new ClientIdentification(settings)) { }

        /// <summary>
        /// Task.Delay with Timeout.Infinite and no token never completes, whatever the worker does
        /// with its cancellation.
        /// </summary>
        protected override Task ListenToStream(WebClientHelper webClient, string path, CancellationToken cancellation) => Task.Delay(Timeout.Infinite);

        protected override void MonitorConnectionWatchdog(CancellationToken cancellation, ManualResetEvent waitForTaskFinished) { }
    }

    [Fact]
    public void AStreamThatDoesNotStopInTimeFailsTheWorker()
    {
        // The url only needs to be valid for SseSettings, because the overridden ListenToStream
        // never opens it.
        var settings = new SseSettings(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["sse:url"] = "http://127.0.0.1:9/sse" }).Build());
        var worker = new StuckStreamWorker(settings);
        worker.StartAsync(CancellationToken.None).Wait();

        // Task.Wait wraps the worker's failure in an AggregateException, so the worker's own
        // exception type is checked on InnerException.
        var failure = Assert.Throws<AggregateException>(() => worker.ExecuteTask!.Wait(TimeSpan.FromSeconds(30)));
        Assert.IsType<SseListenerWorker.SseDidntExitCleanlyException>(failure.InnerException);
    }
}
