/*
 * Prints a PDF on a CUPS printer when a PrintJobMessage arrives. It downloads the file from the
 * message's URL, finds the named printer, checks the PDF with Ghostscript when it is installed,
 * prints it, and reports the outcome to an optional callback URL. An invalid download URL, a
 * failed download or an unknown printer throws out of HandleMessage to the base class. Errors
 * while validating or reporting are only logged.
 */
using Microsoft.Extensions.Logging;
using System;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.Lpr;
using QuaraNo.Services.Cups.PrintService.Common.Messages;
using QuaraNo.Services.Cups.PrintService.Common;
using System.Net.Http;
using QuaraNo.Cms.Cups.PrintService.Common;
using System.Linq;
using QuaraNo.Services.SseConnection.Common;
using Newtonsoft.Json;
using QuaraNo.Common.WebClient;
using System.IO;
using QuaraNo.Common.Pdf;

namespace QuaraNo.Services.Cups.PrintService.Workers
{
    public class PrintJobMessageListenerWorker : SseMessageListenerWorkerBase<PrintJobMessage>
    {
        public readonly ICupsPrinterService PrinterService;

        /// <summary>
        /// Checked once in the constructor, so Ghostscript being installed or removed later goes
        /// unnoticed until the worker is recreated.
        /// </summary>
        public readonly bool GhostScriptAvailable;


        public PrintJobMessageListenerWorker(ICupsPrinterService printerService,
                                            IMessageBroker broker,
                                            ILogger<PrintJobMessage> logger)
            : base(broker, logger)
        {
            this.PrinterService = printerService;
            GhostScriptAvailable = GhostscriptHelper.Available();
            Logger?.LogInformation($"Ghostscript available: {GhostScriptAvailable}");
        }

        /// <summary>
        /// Validation errors are logged and swallowed, so a PDF that fails the check is still sent
        /// to the printer.
        /// </summary>
        protected virtual void ValidatePdf(FileInfo file)
        {
            try
            {
                Logger?.LogInformation("Validate the PDF");
                GhostscriptHelper.ValidatePdf(file.FullName);
            }
            catch (Exception ex)
            {
                Logger?.LogError(ex, ex.Message);
            }
        }

        protected override void HandleMessage(PrintJobMessage item)
        {
            Logger?.LogInformation("Received printmessage " + JsonConvert.SerializeObject(item));

            Uri downloadUrl = null;
            // Only absolute URLs pass; a relative or empty DownloadUrl throws before any download,
            // so there is no file to clean up.
            if(!Uri.TryCreate(item.DownloadUrl, UriKind.Absolute, out downloadUrl))
            {
                throw new Exception("Download url is invalid: " + item.DownloadUrl);
            }

            var file = downloadUrl.DownloadFile();
            if(file?.Exists != true)
            {
                throw new Exception("Failed to download " + item.DownloadUrl);
            }

            try
            {
                // The printer is matched by exact, case-sensitive name among the printers CUPS
                // reports at this moment; no match throws.
                var cups = PrinterService.GetPrintersWithDetails().FirstOrDefault(p => p.Printer == item.PrinterName)
                            ?? throw new Exception("Couldn't find printer " + item.PrinterName);

                if (GhostScriptAvailable)
                {
                    ValidatePdf(file);
                }
                else
                {
                    Logger?.LogWarning("Ghostscript not available, skipping validation");
                }

                (bool result, string? description, string? jobId) printResult = PrinterService.PrintPDF(cups, item.Settings, file);

                // The callback is optional. When it is set, Succes mirrors the print result, Error
                // carries the description only on failure, and State is always sent as Queued.
                if (string.IsNullOrEmpty(item.ResultCallback) == false)
                {
                    if(Uri.TryCreate(item.ResultCallback, UriKind.Absolute, out var callbackUrl))
                    {
                        try
                        {
                            callbackUrl.PostJson<ResponseModel>(new PrintJobResponseModel()
                            {
                                Data = new PrintJob()
                                {
                                    JobId = printResult.jobId,
                                    State = "Queued"
                                },
                                Succes = printResult.result,
                                Error = printResult.result == false ? printResult.description : null
                            });
                        }
                        catch(Exception ex)
                        {
                            // A failed callback post is only logged, not rethrown, because the
                            // print has already been submitted by this point.
                            Logger?.LogError(ex, ex.Message);
                        }
                    }
                    else
                    {
                        Logger?.LogError("Invalid callback url " + item.ResultCallback);
                    }
                }
            }
            finally
            {
                // Deleted on every path after the download, also when the printer is unknown or
                // printing throws.
                try
                {
                    File.Delete(file.FullName);
                }
                catch
                {
                    // A failed delete is logged and swallowed so it cannot replace an exception
                    // already thrown from the try block.
                    Logger?.LogError("Can't delete tempfile " + file.FullName);
                }
            }
        }
    }
}
