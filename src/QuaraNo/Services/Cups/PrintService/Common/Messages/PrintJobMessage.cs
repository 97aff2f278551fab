/*
 * Print order: the target printer's name, print settings, the PDF's download URL and an optional
 * URL for posting the result.
 */
using QuaraNo.Common.Lpr;
using QuaraNo.Services.SseConnection.Common;

namespace QuaraNo.Services.Cups.PrintService.Common.Messages
{
    public class PrintJobMessage : SseMessageType
    {
        public string PrinterName { get; set; }
        public CupsPrinterSettings Settings { get; set; }
        public string DownloadUrl { get; set; }
        public string ResultCallback { get; set; }
    }
}
