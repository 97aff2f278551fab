/*
 * Holds the capabilities report posted back to the server: the request UID echoed back, this
 * client's ID, and the detected printers with their settings.
 */
using System.Collections.Generic;
using QuaraNo.Common;
using QuaraNo.Common.Configuration;
using QuaraNo.Common.Lpr;
using QuaraNo.Services.Cups.PrintService.Common.Messages;
using QuaraNo.Services.SseConnection.Common;

namespace QuaraNo.Cms.Cups.PrintService.Common
{
    public class CapabilitiesModel
    {
        public bool? Connected { get; set; }
        public string uid { get; set; }
        public string ClientID { get; set; }
        public List<CupsPrinterSettingsOptions> Printers { get; set; }
    }
}
