using System.Linq;

namespace QuaraNo.Common.MessageBroker;

/// <summary>
/// Only the per-channel storage of registered messages is pluggable here; messages cross this
/// boundary as strings, so implementations never see message types.
/// </summary>
public interface IMessageBrokerRegisterPersistentStorage
{

    /// <summary>
    /// Persists a message to a channel.
    /// </summary>
    /// <param name="channel">The target channel.</param>
    /// <param name="msg">The message to persist.</param>
    void Push(IBrokerChannel channel, string msg);
    /// <summary>
    /// Fetches a registered message from a channel.
    /// </summary>
    /// <param name="channel">The target channel.</param>
    /// <returns>The message persisted for the channel.</returns>
    string Pop(IBrokerChannel channel);
}
