/*
 * Runs the base listener for PingMessage; HandleMessage is empty, so pings are taken off the
 * broker and discarded.
 */
using Microsoft.Extensions.Logging;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Services.SseConnection.Common;
using QuaraNo.Services.SseConnection.Common.Messages;

namespace QuaraNo.Services.SseConnection.Workers;

public class PingMessageListenerWorker : SseMessageListenerWorkerBase<PingMessage>
{
    public PingMessageListenerWorker(
        IMessageBroker broker,
        ILogger<PingMessage> logger
        ) : base(broker, logger)
    {
    }

    protected override void HandleMessage(PingMessage item)
    {
    }
}
