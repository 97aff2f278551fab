/*
 * Request for a printer report; the worker puts UID into its reply and posts that reply to
 * ReplyAddress.
 */
using System;
using QuaraNo.Services.SseConnection.Common;

namespace QuaraNo.Services.Cups.PrintService.Common.Messages
{
    public class CapabilitiesMessage : SseMessageType
    {
        public string UID { get; set; }
        public string ReplyAddress { get; set; }
        public string Identifier { get; set; }
        public DateTime Now { get; set; }
        public string RuntimeHash { get; set; }
    }
}
