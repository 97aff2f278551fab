/*
 * Tracks SSE connection state as UTC tick timestamps and decides when a reconnect should be
 * requested. Callers mark the state changes with SetConnecting, SetConnected and SetDisconnected,
 * and record traffic with SetLastMessage. Each state change zeroes the other state fields and
 * LastMessage, so once it finishes only one of Connecting, Connected or Closed is nonzero.
 * TimeoutValidation reads all four fields, classifies them with the pure overload, logs the result
 * and invokes OnRequestReconnect for the three timeout results.
 */
using Microsoft.Extensions.Logging;

namespace QuaraNo.Services.SseConnection.Common;

public class SseConnectionWatchdogHandler
{
    #region Public property members

    public readonly ILogger Logger;

    public readonly SseSettings Settings;

    /// <summary>
    /// Each state field holds DateTime.UtcNow ticks or 0, so a daylight saving shift does not move
    /// them. It is written and read only through Interlocked, so the watchdog can run on another
    /// thread.
    /// </summary>
    private long Connecting;

    /// <summary>
    /// Set when the connection opens; it also starts the message timeout until the first message
    /// arrives.
    /// </summary>
    private long Connected;

    private long Closed;

    /// <summary>
    /// Zeroed on every state change, so a message time from an earlier connection never counts
    /// toward the new one.
    /// </summary>
    private long LastMessage;

    public SseConnectionWatchdogHandler(
        ILogger logger,
        SseSettings settings)
    {
        Logger = logger;
        Settings = settings;
    }

    /// <summary>
    /// Null when Settings is null; the checking overload then falls back to 5 minutes.
    /// </summary>
    public virtual int? ConnectionRetryTimeout => Settings?.ConnectionRetryTimeout;

    public virtual int? MessageReconnectTimeout => Settings?.MessageReconnectTimeout;

    /// <summary>
    /// Invoked only for ConnectingFailed, ConnectionClosedTimeout and LastMessageTimeout; when it
    /// is null, those results are only logged.
    /// </summary>
    public virtual Action OnRequestReconnect { get; set; }

    public virtual void SetConnecting()
    {
        Interlocked.Exchange(ref Connecting, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref Connected, 0);
        Interlocked.Exchange(ref Closed, 0);
        Interlocked.Exchange(ref LastMessage, 0);
    }

    public virtual void SetConnected()
    {
        Interlocked.Exchange(ref Connecting, 0);
        Interlocked.Exchange(ref Connected, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref Closed, 0);
        Interlocked.Exchange(ref LastMessage, 0);
    }

    public virtual void SetDisconnected()
    {
        Interlocked.Exchange(ref Connecting, 0);
        Interlocked.Exchange(ref Connected, 0);
        Interlocked.Exchange(ref Closed, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref LastMessage, 0);
    }

    /// <summary>
    /// Touches only LastMessage, which matters only while Connected is set; it does not change the
    /// state.
    /// </summary>
    public virtual void SetLastMessage() => Interlocked.Exchange(ref LastMessage, DateTime.UtcNow.Ticks);

    public virtual void TimeoutValidation()
    {
        // Each field is read once, so the classification works on one fixed set of values.
        var now = DateTime.UtcNow.Ticks;
        var connecting = Interlocked.Read(ref Connecting);
        var connection = Interlocked.Read(ref Connected);
        var closed = Interlocked.Read(ref Closed);
        var message = Interlocked.Read(ref LastMessage);

        var result = TimeoutValidation(now, connecting, connection, closed, message);

        switch (result)
        {
            // Invalid values are only logged and never trigger a reconnect.
            case WatchdogResult.InvalidValues:
                Logger?.LogWarning("Watchdog found invalid time values");
                break;
            case WatchdogResult.ConnectingFailed:
                Logger?.LogWarning("Sse connections didn't seem to connect. Attempt to reinitialise connection.");
                OnRequestReconnect?.Invoke();
                break;
            case WatchdogResult.ConnectionClosedTimeout:
                Logger?.LogWarning("Sse connections seems to be down. Attempt to reinitialise connection.");
                OnRequestReconnect?.Invoke();
                break;
            case WatchdogResult.LastMessageTimeout:
                Logger?.LogWarning($"Sse connections didn't receive a message for more then {MessageReconnectTimeout} minutes. Attempt to reinitialise connection.");
                OnRequestReconnect?.Invoke();
                break;
            // A healthy or idle state needs no action.
            case WatchdogResult.Connected:
            case WatchdogResult.NotConnected:
            default:
                break;
        }
    }

    /// <summary>
    /// The checks run in order (invalid values, connecting, closed, connected) and the first match
    /// wins. For example, with connTimeout 5 and connecting set 6 minutes ago, 6 &gt; 5 gives
    /// ConnectingFailed, while exactly 5 minutes does not time out because the test is strictly
    /// greater.
    /// </summary>
    public virtual WatchdogResult TimeoutValidation(long now, long connecting, long connection, long closed, long lastMessage)
    {
        // still being cautions and will wait at least 5 minutes before determining there is a problem.
        int msgTimeout = MessageReconnectTimeout ?? 5;
        int connTimeout = ConnectionRetryTimeout ?? 5;

        // Only lastMessage and connection are checked for future values; a future connecting or
        // closed value gives a negative elapsed time, which never exceeds the timeout.
        if (now == 0 || lastMessage > now || connection > now)
            return WatchdogResult.InvalidValues;

        if (connecting != 0)
        {
            // The tick difference converts straight to a TimeSpan, at 100 ns per tick.
            var connectingElapsed = new TimeSpan(now - connecting);
            if (connectingElapsed.TotalMinutes > connTimeout)
                return WatchdogResult.ConnectingFailed;
        }

        if (closed != 0)
        {
            var closedElapsed = new TimeSpan(now - closed);
            if (closedElapsed.TotalMinutes > connTimeout)
                return WatchdogResult.ConnectionClosedTimeout;
        }

        if (connection != 0)
        {
            // use the greater of lastMessage and connection
            var timeoutStart = Math.Max(connection, lastMessage);
            // For example, connected at minute 0, last message at minute 3 and now at minute 9
            // give 6 elapsed minutes, which is over 5, so the result is LastMessageTimeout. With
            // lastMessage 0, Max picks the connection time.
            var lastMessageElapsed = new TimeSpan(now - timeoutStart);
            if (lastMessageElapsed.TotalMinutes > msgTimeout)
                return WatchdogResult.LastMessageTimeout;

            return WatchdogResult.Connected;
        }

        // All fields zero, as before the first SetConnecting, ends here, and the caller ignores
        // this result.
        return WatchdogResult.NotConnected;
    }


    #endregion Public property members

    #region Public functions

    /// <summary>
    /// Connected is 0 and every other result is negative.
    /// </summary>
    public enum WatchdogResult
    {
        Connected = 0,
        ConnectionClosedTimeout = -1,
        LastMessageTimeout = -2,
        ConnectingFailed = -3,
        InvalidValues = -4,
        NotConnected = -5
    }

    /// <summary>
    /// Converts stored ticks back to a DateTime in UTC. Zero, the "not set" marker, gives null.
    /// </summary>
    public virtual DateTime? GetFromTicks(ref long referencedValue)
    {
        // Read through Interlocked to match how the fields are written.
        long value = Interlocked.Read(ref referencedValue);
        if (value != 0)
            return new DateTime(value, DateTimeKind.Utc);

        return null;
    }

    #endregion Public functions
}
