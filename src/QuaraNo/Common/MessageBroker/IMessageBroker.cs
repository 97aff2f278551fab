/*
 * Declares a disposable broker contract for sending and receiving messages over channels, either
 * chosen by message type or named explicitly, with an optional nullable ttl. Its members cover
 * publishing, push-registering, subscribing to one channel or to all, checking which channels
 * exist, naming message types and exposing a cancellation token.
 */
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.MessageBroker;

public interface IMessageBroker : IDisposable
{

    bool HasChannel<T>() where T : class, new();
    bool HasChannel<T>(string channelName) where T : class, new();
    List<string> ExistingChannels(string pattern);
    /// <summary>
    /// Every publish and push-register overload returns a string, and message types must be
    /// reference types with a parameterless constructor.
    /// </summary>
    string Publish<T>(T message) where T : class, new();
    string Publish<T>(T message, int? ttl) where T : class, new();
    string Publish<T>(string channelName, T message) where T : class, new();
    /// <summary>
    /// This untyped overload is the only publish that accepts any object, without the class and
    /// new() constraints.
    /// </summary>
    string Publish(string channelName, object message);
    string Publish<T>(string channelName, T message, int? ttl) where T : class, new();
    BrokerChannelSubscriber<T> Subscribe<T>() where T : class, new();
    BrokerChannelSubscriber<T> Subscribe<T>(string channelName) where T : class, new();
    string PushRegister<T>(T message) where T : class, new();
    string PushRegister<T>(T message, int? ttl) where T : class, new();
    string PushRegister<T>(string channelName, T message) where T : class, new();
    string PushRegister<T>(string channelName, T message, int? ttl) where T : class, new();
    /// <summary>
    /// Subscribers here receive messages typed as object, since no single message type applies
    /// across all channels.
    /// </summary>
    BrokerChannelSubscriber<object> SubscribeAll();
    string GetMessageType(object message);
    string GetMessageType(Type messageType);
    string GetMessageType<T>() where T : class, new();
    System.Threading.CancellationToken Cancellation { get; }
}
