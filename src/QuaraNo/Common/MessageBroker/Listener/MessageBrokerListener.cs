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

		/// <summary>
		/// The base constructor starts the subscription before the handler above is set, so a
		/// message read in between goes to ForceUpdate instead of being dropped.
		/// </summary>
		protected override Action<T> onMessage { get => base.onMessage ?? this.ForceUpdate; set => base.onMessage = value; }

		public virtual void ForceUpdate(T messageItem)
		{
		}
	}
}
