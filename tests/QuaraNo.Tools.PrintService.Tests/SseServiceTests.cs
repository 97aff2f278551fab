using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using QuaraNo.Common.MessageBroker;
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
        using var all = service.Host.Services.GetRequiredService<IMessageBroker>().SubscribeAll();
        cms.WaitFor("sse connected: test-client");

        cms.Send("{\"Ping\":7}");
        cms.Send("{\"Unknown\":true}");

        var published = new List<MessageBrokerEnvelop<object>>();
        using var window = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        while (!window.IsCancellationRequested)
        {
            var envelop = all.NextEnvelop(window.Token);
            if (envelop != null) published.Add(envelop);
        }

        Assert.Contains(published, e => e.Payload.ToString()!.Contains("\"Ping\": 7"));
        Assert.All(published, e => Assert.EndsWith("pingmessage", e.MessageType));
        Assert.False(service.Stopping);
        Assert.Equal(1, cms.Count("sse connected"));
        Assert.Equal(0, cms.Count("sse disconnected"));
    }

    [Fact]
    public void ServiceRestartMessageStopsTheHostWithExitCodeOne()
    {
        try
        {
            using var cms = new CmsStandIn();
            using var service = new ServiceHost(cms);
            cms.Send("{\"RestartServiceRequest\":\"2026-01-01T00:00:00\"}");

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
        var cms = new CmsStandIn();
        using var service = new ServiceHost(cms);
        cms.WaitFor("sse connected: test-client");
        cms.Dispose();

        using var restarted = new CmsStandIn(cms.Port);
        restarted.WaitFor("sse connected: test-client");
    }
}
