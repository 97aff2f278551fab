/*
 * Stops the host when the server sends a ServiceRestartMessage, first setting the process exit
 * code to 1 so the exit is not reported as a normal one.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Services.SseConnection.Common;
using QuaraNo.Services.SseConnection.Common.Messages;

namespace QuaraNo.Services.Cups.PrintService.Workers
{
    public class ServiceRestartListenerWorker : SseMessageListenerWorkerBase<ServiceRestartMessage>
    {
        public readonly IHostApplicationLifetime ApplicationLifetime;

        public ServiceRestartListenerWorker(IMessageBroker broker,
                                        ILogger<ServiceRestartMessage> logger,
                                        IHostApplicationLifetime applicationLifetime)
            : base(broker, logger)
        {
            this.ApplicationLifetime = applicationLifetime;
        }

        protected override void HandleMessage(ServiceRestartMessage item)
        {
            Logger?.LogInformation($"Received ServiceRestartMessage message with request {item.RestartServiceRequest}");
            // Set before StopApplication so the code is already in place when the host finishes
            // shutting down and the process exits.
            Environment.ExitCode = 1;
            ApplicationLifetime.StopApplication();
        }
    }
}
