/*
 * Checks SseConnectionWatchdogHandler's TimeoutValidation outcomes for given connecting,
 * connected, closed and last-message times, and that timeouts request a reconnect. Both timeouts
 * come from an in-memory "sse" section, set to the same number of minutes.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Services.SseConnection.Common;
using Xunit;
using static QuaraNo.Services.SseConnection.Common.SseConnectionWatchdogHandler;

namespace QuaraNo.Tools.PrintService.Tests;

public class SseConnectionWatchdogTests
{
    private static SseConnectionWatchdogHandler Watchdog(int minutes) =>
        new(NullLogger.Instance, new SseSettings(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["sse:connection-retry-timeout"] = minutes.ToString(),
            ["sse:message-reconnect-timeout"] = minutes.ToString()
        }).Build()));

    /// <summary>
    /// A fixed tick count keeps the results independent of the clock.
    /// </summary>
    private static readonly long Now = new DateTime(2026, 12, 14, 10, 10, 0).Ticks;
    private static long MinutesAgo(int minutes) => Now - TimeSpan.FromMinutes(minutes).Ticks;

    [Fact]
    public void TimeoutValidationTellsEachOutcome()
    {
        var watchdog = Watchdog(5);

        // The arguments are now, then the connecting, connected, closed and last-message times.
        // All zeros, or a connected time after now, give InvalidValues.
        Assert.Equal(WatchdogResult.InvalidValues, watchdog.TimeoutValidation(0, 0, 0, 0, 0));
        Assert.Equal(WatchdogResult.InvalidValues, watchdog.TimeoutValidation(Now, 0, Now + 1, 0, 0));
        Assert.Equal(WatchdogResult.NotConnected, watchdog.TimeoutValidation(Now, 0, 0, 0, 0));
        // With 5 minutes, connecting 5 minutes ago still counts as not connected; only 6 gives
        // ConnectingFailed.
        Assert.Equal(WatchdogResult.NotConnected, watchdog.TimeoutValidation(Now, MinutesAgo(5), 0, 0, 0));
        Assert.Equal(WatchdogResult.ConnectingFailed, watchdog.TimeoutValidation(Now, MinutesAgo(6), 0, 0, 0));
        Assert.Equal(WatchdogResult.ConnectionClosedTimeout, watchdog.TimeoutValidation(Now, 0, 0, MinutesAgo(6), 0));
        // A last message 3 minutes ago keeps the connection Connected, while 6 minutes gives
        // LastMessageTimeout.
        Assert.Equal(WatchdogResult.Connected, watchdog.TimeoutValidation(Now, 0, MinutesAgo(10), 0, MinutesAgo(3)));
        Assert.Equal(WatchdogResult.LastMessageTimeout, watchdog.TimeoutValidation(Now, 0, MinutesAgo(10), 0, MinutesAgo(6)));
    }

    [Fact]
    public void ATimeoutRequestsAReconnectAndAFreshConnectionDoesNot()
    {
        var requests = 0;
        var patient = Watchdog(5);
        patient.OnRequestReconnect = () => requests++;
        patient.SetConnected();
        patient.SetLastMessage();
        // Connected and messaged just now, the check requests no reconnect.
        patient.TimeoutValidation();
        Assert.Equal(0, requests);

        // A timeout of 0 makes any elapsed time too long; the 5 ms sleeps make time pass, so each
        // of the two checks requests a reconnect.
        var impatient = Watchdog(0);
        impatient.OnRequestReconnect = () => requests++;
        impatient.SetConnecting();
        Thread.Sleep(5);
        impatient.TimeoutValidation();
        impatient.SetConnected();
        Thread.Sleep(5);
        impatient.TimeoutValidation();
        Assert.Equal(2, requests);
    }
}
