/*
 * Answers a capabilities request taken from the broker. It builds a report of this client's ID and
 * the CUPS printers with details, then posts it as JSON to the message's reply address. A missing
 * client ID or printer list only produces a warning, and the report is still sent with that field
 * null. The server's ResponseModel reply only decides whether success or failure is logged.
 */
using Microsoft.Extensions.Logging;
using QuaraNo.Services.Cups.PrintService.Common;
using QuaraNo.Services.SseConnection.Common;
using System;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Cms.Cups.PrintService.Common;
using QuaraNo.Common.Lpr;
using QuaraNo.Services.Cups.PrintService.Common.Messages;
using QuaraNo.Common.Configuration;
using Microsoft.Extensions.Hosting;

namespace QuaraNo.Services.Cups.PrintService.Workers
{
    public class CapabilitiesMessageListenerWorker : SseMessageListenerWorkerBase<CapabilitiesMessage>
    {
        public readonly ICupsPrinterService PrinterService;

        public readonly ClientIdentification ClientIdentification;

        public CapabilitiesMessageListenerWorker(IMessageBroker broker,
                                        ILogger<CapabilitiesMessage> logger,
                                        ICupsPrinterService printerService,
                                        ClientIdentification clientIdentification)
            : base(broker, logger)
        {
            this.PrinterService = printerService;
            this.ClientIdentification = clientIdentification;
        }
        protected override void HandleMessage(CapabilitiesMessage item)
        {
            Logger?.LogInformation("Received CapabilitiesMessage message");
            Logger?.LogInformation("Attempt to detect printers");

            // A null message or one without a UID throws here, before printers are queried, so
            // nothing is posted.
            var capabilities = new CapabilitiesModel()
            {
                uid = item?.UID ?? throw new Exception("Missing UID"),
                ClientID = ClientIdentification?.ClientID,
                Printers = PrinterService?.GetPrintersWithDetails()
            };

            if (capabilities.ClientID == null)
            {
                Logger?.LogWarning("ClientIdentification not set");
            }

            if (capabilities.Printers == null)
            {
                Logger?.LogWarning("No printers found");
            }

            if (!capabilities.Printers.IsEmpty())
            {
                foreach (var printer in capabilities.Printers)
                {
                    Logger?.LogWarning($"Found: {printer.Printer}, {printer.Offline}");
                }
            }

            Logger?.LogInformation("Post capabilities to " + item?.ReplyAddress);
            // new Uri throws for a null or relative ReplyAddress, so such a message ends here with
            // nothing posted; PostJson parses the server's answer as ResponseModel, whose Succes
            // and Error drive the logging below.
            var response = new Uri(item.ReplyAddress).PostJson<ResponseModel>(capabilities);
            if (response.Succes)
            {
                Logger?.LogInformation("Posted capabilities to server");
            }
            else
            {
                Logger?.LogError("Posting capabilities failed: " + response.Error);
            }
        }

    }
}
