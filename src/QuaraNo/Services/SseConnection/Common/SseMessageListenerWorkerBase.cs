/*
 * A hosted background service subscribes to one message type on the message broker and passes each
 * received message to HandleMessage on a long-running task. Subclasses choose T and override
 * HandleMessage. Host cancellation calls CancelWait on the subscription and ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaraNo.Common.MessageBroker;

namespace QuaraNo.Services.SseConnection.Common;

public abstract class SseMessageListenerWorkerBase<T> : BackgroundService
    where T : class, SseMessageType, new()
{
    public readonly ILogger Logger;

    public readonly IMessageBroker MessageBroker;

    public SseMessageListenerWorkerBase(IMessageBroker broker, ILogger<T> logger)
    {
        MessageBroker = broker;
        Logger = logger;
    }

    #region Service Execute Logic

    protected override Task ExecuteAsync(CancellationToken cancellationToken)
    {

        // LongRunning asks the scheduler for a dedicated thread for the receive loop.
        return Task.Factory.StartNew(() =>
        {
            WaitForMessage(cancellationToken);
        },
        TaskCreationOptions.LongRunning);
    }

    protected virtual BrokerChannelSubscriber<T> Subscription { get; set; }

    protected void WaitForMessage(CancellationToken cancellationToken)
    {
        // The subscription is stored in the property so the cancellation callback can reach it,
        // and it is disposed when the loop exits.
        using (var subscribe = Subscription = MessageBroker.Subscribe<T>())
        {
            Logger.LogInformation($"Listening for {typeof(T).Name}");

            T message = null;

            cancellationToken.Register(() =>
            {
                Subscription.CancelWait();
            });

            while (!cancellationToken.IsCancellationRequested)
            {
                message = Subscription.Next();

                // A null result goes back to the loop test, so cancellation is seen at once.
                if (message == null)
                    continue;

                // A message that arrives after cancellation is dropped without being handled.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    HandleMessage(message);
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the loop keeps receiving.
                    Logger.LogError(ex.Message);
                }
            }
        }

        Logger.LogInformation($"Stopped listening for {typeof(T).Name}");
    }

    /// <summary>
    /// Override to handle message
    /// </summary>
    protected virtual void HandleMessage(T item)
    {
    }

    void Cancelation()
    {
        Subscription.CancelWait();
    }

    #endregion Service Execute Logic
}
