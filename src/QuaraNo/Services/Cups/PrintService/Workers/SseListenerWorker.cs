/*
 * Keeps a server-sent-events connection open and turns each JSON data event into a typed message
 * published on the broker for the listener workers. ExecuteAsync runs RunInBackground, which calls
 * StartSSE in a loop. Each StartSSE round runs ListenToStream on a task, blocks in the watchdog
 * until the stream ends or goes quiet, then cancels the stream and waits for it. The stream
 * callbacks share _connected and _lastMessageTicks with the watchdog thread through Interlocked.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Common;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.WebClient;
using QuaraNo.Services.Cups.PrintService.Common;
using QuaraNo.Services.SseConnection.Common;
using Net = System.Net;

namespace QuaraNo.Services.Cups.PrintService.Workers
{
    public class SseListenerWorker : BackgroundService
    {

        /// <summary>
        /// Thrown when a cancelled stream task does not finish in time; RunInBackground rethrows it
        /// instead of retrying.
        /// </summary>
        public class SseDidntExitCleanlyException : Exception
        {
            public SseDidntExitCleanlyException() { }
        }

        public readonly IHostApplicationLifetime ApplicationLifetime;
        public readonly ILogger Logger;

        public readonly IMessageBroker MessageBroker;
        public readonly System.Collections.Generic.IEnumerable<Type> MessageTypes;
        public readonly SseSettings Settings;
        public readonly JsonSerializerSettings SerializerSettings;

        public readonly ClientIdentification ClientIdentification;

        public SseListenerWorker(IHostApplicationLifetime applicationLifetime,
                                    SseSettings settings,
                                    ILogger<SseListenerWorker> logger,
                                    IMessageBroker messageBroker,
                                    ClientIdentification client)
        {
            this.ApplicationLifetime = applicationLifetime;
            this.MessageBroker = messageBroker;
            this.Logger = logger;
            this.Settings = settings;
            MessageTypes = QuaraNo.Common.Types.FindTypesWithInterface(typeof(SseMessageType));
            ClientIdentification = client;
            SerializerSettings=new JsonSerializerSettings()
            {
                MissingMemberHandling = MissingMemberHandling.Error
            };
        }

        protected virtual object TryParseJson(string obj, Type type)
        {
            try
            {
                return JsonConvert.DeserializeObject(obj, type, SerializerSettings);
            }
            catch
            {
                return null;
            }
        }

        protected virtual void HandleMessage(string data)
        {
            Logger?.LogDebug("Message received: " + data);
            foreach (var mt in MessageTypes)
            {
                // The first type in MessageTypes order that parses wins. Example: JSON with
                // PrinterName and DownloadUrl fails CapabilitiesMessage, which has neither member,
                // and is published as PrintJobMessage. A payload matching no type is dropped.
                var item = TryParseJson(data, mt);
                if (item != null)
                {
                    MessageBroker.Publish(item.GetType(), item);
                    break;
                }
            }
        }

        protected virtual string ConnectionUrl()
        {
            return ConnectionUrl(Settings.Url, ClientIdentification.ClientID);
        }

        /// <summary>
        /// Any existing client_id is removed before the new one is added, so the URL carries
        /// exactly one. Example: query a=1&amp;client_id=old with clientId abc becomes
        /// a=1&amp;client_id=abc.
        /// </summary>
        protected virtual string ConnectionUrl(string url, string clientId)
        {
            var builder = new UriBuilder(url);
            NameValueCollection query = System.Web.HttpUtility.ParseQueryString(builder.Query);
            query.Remove("client_id");
            query.Add("client_id", clientId);
            builder.Query = query.ToString();
            Logger?.LogInformation($"Connection url: {builder}");
            return builder.ToString();
        }

        /// <summary>
        /// Exceptions are logged rather than rethrown and clear the connected flag, so the calling
        /// task always goes on to signal that it finished.
        /// </summary>
        protected virtual async Task ListenToStream(WebClientHelper webClient, string path, CancellationToken cancellation)
        {
            try
            {
                await webClient.GetEventStream(path,
                    cancellation,
                    null,
                    OnStateChange,
                    OnReceivedMessage,
                    reconnectOnClose: true);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _connected, 0);
                Logger?.LogError(ex.Message, ex);
            }
            Logger?.LogWarning("Listening to stream ended");
        }

        private long _connected = 0;
        protected virtual void OnReceivedMessage(WebClientHelper.SseEventTypes eventType, string message)
        {
            if(string.IsNullOrEmpty(message))
            {
                return;
            }

            switch(eventType)
            {
                case WebClientHelper.SseEventTypes.Data:
                    // Only data starting with { is treated as a message, and only such data resets
                    // the watchdog timer; other event types and non-JSON data do neither.
                    if (message.StartsWith("{"))
                    {
                        Interlocked.Exchange(ref _lastMessageTicks, DateTime.UtcNow.Ticks);
                        HandleMessage(message);
                    }
                    return;
            }
        }

        protected virtual void OnStateChange(WebClientHelper.SseStateChange state, object obj)
        {
            Logger?.LogInformation($"state changed={state}");
            switch (state)
            {
                case WebClientHelper.SseStateChange.Connected:
                    Interlocked.Exchange(ref _connected, 1);
                    // Restarting the timer on connect gives a new connection the full 30 seconds
                    // before the watchdog drops it for silence.
                    Interlocked.Exchange(ref _lastMessageTicks, DateTime.UtcNow.Ticks);
                    break;
                // Errors are only logged and leave the connected flag unchanged; every state other
                // than Connected and Error clears it.
                case WebClientHelper.SseStateChange.Error:
                    if (obj is Exception ex)
                    {
                        Logger?.LogError(ex.Message, ex);
                    }
                    break;
                default:
                    Interlocked.Exchange(ref _connected, 0);
                    break;
            }
        }

        protected virtual async Task RunInBackground(CancellationToken cancellation)
        {
            // Ordinary failures, such as the task not starting within ten seconds, are logged and
            // StartSSE is called again at once; only SseDidntExitCleanlyException escapes and ends
            // the worker.
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    await StartSSE(cancellation);
                }
                catch (SseDidntExitCleanlyException)
                {
                    Logger?.LogError("SSE didnt exit cleanly. Exiting");
                    throw;
                }
                catch (Exception ex)
                {
                    Logger?.LogError(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Milliseconds, as taken by WaitOne and Task.Delay: ten seconds to start the listener, to
        /// let it stop, and to pause between reconnects.
        /// </summary>
        public const int reconnectTimeout = 10000;
        public const int watchDogTimeout = 10000;

        public const int watchDogMessageTimeoutSeconds = 30;


        protected virtual async Task StartSSE(CancellationToken cancellation)
        {
            var url = ConnectionUrl();

            var uri = new System.Uri(url);
            var path = uri.PathAndQuery;

            // The client is built on the URL's GetSchemaDomain base, and the path with its
            // client_id query is passed to each stream request.
            var http = new WebClientHelper(Logger, new System.Uri(uri.GetSchemaDomain()));

            while (!cancellation.IsCancellationRequested)
            {
                using ManualResetEvent waitForTaskFinished = new ManualResetEvent(false);
                using ManualResetEvent waitForTaskToStart = new ManualResetEvent(false);
                
                using var taskCancellationSource = new CancellationTokenSource();

                Task.Run(async () =>
                {
                    waitForTaskToStart.Set();
                    await ListenToStream(http, path, taskCancellationSource.Token);
                    Logger?.LogWarning("ListenToStream exited");
                    waitForTaskFinished.Set();
                }, cancellation);

                if (!waitForTaskToStart.WaitOne(reconnectTimeout)) 
                {
                    throw new Exception("SSE task not started");
                }

                // Blocks this thread until the stream task ends, the stream stays silent too long,
                // or the worker is cancelled.
                MonitorConnectionWatchdog(cancellation, waitForTaskFinished);

                taskCancellationSource.Cancel();

                // A stream that does not stop within ten seconds of cancellation makes the worker
                // stop rather than reconnect.
                if (!waitForTaskFinished.WaitOne(reconnectTimeout))
                {
                    throw new SseDidntExitCleanlyException();
                }

                Logger?.LogDebug($"Reconnect timeout {reconnectTimeout}");
                await Task.Delay(reconnectTimeout, cancellation);
            }
        }

        long _lastMessageTicks;
        long _lastWatchdogRun;

        protected virtual void MonitorConnectionWatchdog(CancellationToken cancellation, ManualResetEvent waitForTaskFinished)
        {
            while(!cancellation.IsCancellationRequested)
            {
                // Each pass waits up to ten seconds on the finished event, so silence is only
                // checked about every ten seconds. Example: with the last message at 0 s, the
                // checks near 10, 20 and 30 s pass, and the first one past 30 s returns.
                if (waitForTaskFinished.WaitOne(watchDogTimeout))
                {
                    Logger?.LogWarning("SSE task has exited");
                    return;
                }

                if (Interlocked.Read(ref _connected) != 0)
                {
                    var lastMessage = Interlocked.Read(ref _lastMessageTicks);
                    var elapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - lastMessage);
                    if (elapsed.TotalSeconds > watchDogMessageTimeoutSeconds)
                    {
                        Logger?.LogWarning("Watchdog timeout");
                        return;
                    }
                    _lastWatchdogRun = DateTime.UtcNow.Ticks;
                }
                else
                {
                    // While the stream is disconnected the watchdog only logs and keeps waiting;
                    // reconnecting is left to GetEventStream with reconnectOnClose.
                    Logger?.LogWarning("Watchdog: SSE not connected");
                }
            }
        }

        /// <summary>
        /// LongRunning gives the loop its own thread, since StartSSE blocks on WaitOne and the
        /// watchdog; Unwrap makes the returned task complete or fault with RunInBackground.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken cancellation)
        {
            return Task.Factory.StartNew(() =>
            {
                return RunInBackground(cancellation);
            }, TaskCreationOptions.LongRunning).Unwrap();
        }
    }
}
