/*
 * Contract the broker relies on for a channel: fan out envelopes to connected subscribers, and
 * keep a registered value for subscribers that join later.
 */
using Newtonsoft.Json;

namespace QuaraNo.Common.MessageBroker;

public interface IBrokerChannel
{
	string ChannelName {get;}

	/// <summary>
	/// The Payload Type
	/// </summary>
	Type ChannelType {get;}

	void Push<T>(MessageBrokerEnvelop<T> msg) where T : class, new();

	void Connect(IBrokerChannelSubscriber subscriber);

	void Disconnect(IBrokerChannelSubscriber subscriber);

	void RegisterValue<T>(MessageBrokerEnvelop<T> msg) where T : class, new();

	void UnsubscribeAll();
}
