namespace QuaraNo.Common.MessageBroker.Listener
{
    /// <summary>
    /// Turns each received message into a call to ForceUpdate, which subclasses override.
    /// </summary>
    public abstract class MessageBrokerListener<T> : MessageBrokerListenerBase<T> where T : class, new()
	{
		public MessageBrokerListener(IMessageBroker broker) : base(broker)
		{
			this.onMessage = (message) => {
				this.ForceUpdate(message);
			};
		}

		public virtual void ForceUpdate(T messageItem)
		{
		}
	}
}
