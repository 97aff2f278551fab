/*
 * Message type carrying an integer ping value and two optional values.
 */
namespace QuaraNo.Services.SseConnection.Common.Messages;

public class PingMessage : SseMessageType
{
    public int Ping { get; set; }

    public DateTime? dt { get; set; }

    public int? r { get; set; }
}
