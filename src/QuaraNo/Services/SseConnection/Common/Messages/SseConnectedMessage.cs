/*
 * Plain connected flag; unlike the other messages, it does not extend SseMessageType.
 */
namespace QuaraNo.Services.SseConnection.Common.Messages;

public class SseConnectedMessage
{
    public bool Connected { get; set; }
}
