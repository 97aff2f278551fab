/*
 * Message type carrying an optional time for a service restart request.
 */
namespace QuaraNo.Services.SseConnection.Common.Messages;

public class ServiceRestartMessage : SseMessageType
{
    public DateTime? RestartServiceRequest { get; set; }
}
