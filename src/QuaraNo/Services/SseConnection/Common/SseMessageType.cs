namespace QuaraNo.Services.SseConnection.Common;

/// <summary>
/// Marks a class as a message that can arrive on the SSE stream; SseListenerWorker tries each
/// implementing class in turn when it parses a received JSON message.
/// </summary>
public interface SseMessageType
{
}
