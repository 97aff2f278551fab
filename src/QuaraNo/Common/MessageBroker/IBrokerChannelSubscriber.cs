/*
 * Receiving end that a channel writes JSON strings to, and that can be woken or detached.
 */
namespace QuaraNo.Common.MessageBroker
{
	public interface IBrokerChannelSubscriber : IDisposable
	{
		void Push(string msg);

		void Disconnect();

		void CancelWait();
	}
}
