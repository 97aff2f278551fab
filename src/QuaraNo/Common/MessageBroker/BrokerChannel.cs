/*
 * Holds one channel's subscribers and its last registered value. Push serializes an envelope to
 * JSON once and hands that string to each connected subscriber. RegisterValue keeps the latest
 * serialized envelope in memory and in the optional persistent storage, and Connect replays it to
 * each new subscriber. The channel instance guards the value with a lock, and the subscriber bag
 * guards delivery against the drain in Disconnect.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace QuaraNo.Common.MessageBroker
{
    /// <summary>
    /// T only fixes ChannelType; Push and RegisterValue take their own type parameter, so they
    /// accept any envelope type.
    /// </summary>
    public class BrokerChannel<T> : IBrokerChannel where T : class, new()
	{
		protected readonly IMessageBrokerRegisterPersistentStorage PersistentStorage;
		protected virtual ConcurrentBag<IBrokerChannelSubscriber> Subscribers { get; } = new ConcurrentBag<IBrokerChannelSubscriber>();

		protected string _CurrentValue;

		public BrokerChannel()
		{
			this.ChannelType = typeof(T);
		}

		public BrokerChannel(IMessageBrokerRegisterPersistentStorage persistentStorage) 
		{
			this.ChannelType = typeof(T);
			this.PersistentStorage = persistentStorage;
			if (persistentStorage != null)
			{
				// This seeds the in-memory copy, but while storage is set, Connect reads storage
				// again instead.
				_CurrentValue = persistentStorage?.Pop(this);
			}
		}

		public BrokerChannel(string channelName, IMessageBrokerRegisterPersistentStorage persistentStorage) 
		{
			this.ChannelType = typeof(T);
			this.ChannelName = channelName;
			this.PersistentStorage = persistentStorage;
			if (persistentStorage != null)
			{
				_CurrentValue = persistentStorage?.Pop(this);
			}
		}

		public virtual string ChannelName { get; set; }
		public virtual Type ChannelType { get; set; }

		public virtual void Connect(IBrokerChannelSubscriber subscriber)
		{
			// A subscriber already present is not added again and is not sent the value a second
			// time.
			if (!Subscribers.Contains(subscriber))
			{
				Subscribers.Add(subscriber);

				string value = null;
				// Without storage, the copy is read under the same lock that RegisterValue holds
				// while writing it.
				if (PersistentStorage != null)
				{
					value = PersistentStorage.Pop(this);
				} else
				{
					lock (this) {
						value = _CurrentValue;
					}
				}
				// Nothing is replayed before a value has been registered.
				if (value != null)
				{
					subscriber.Push(value);
				}
			}
		}

		public virtual void Disconnect(IBrokerChannelSubscriber subscriber)
		{
			IBrokerChannelSubscriber brokerChannelSubscriber = null;
			var others = new List<IBrokerChannelSubscriber>();
			// The bag has no removal by item, so it is drained until the match and the others are
			// put back. Subscribers added concurrently during the drain may be taken and re-added
			// out of order. Push takes the same lock, so it never misses the ones taken out.
			lock (Subscribers)
			{
				while (Subscribers.TryTake(out var taken))
				{
					if (Equals(taken, subscriber)) { brokerChannelSubscriber = taken; break; }
					others.Add(taken);
				}
				others.ForEach(Subscribers.Add);
			}
			if (brokerChannelSubscriber != null)
			{
				// Wakes the removed subscriber if it is blocked in a wait, so its reader returns
				// at once instead of sitting out the timeout.
				brokerChannelSubscriber.CancelWait();
			}
		}

		public virtual void UnsubscribeAll()
		{
			foreach(var sub in Subscribers.ToList()){
				this.Disconnect(sub);
			}
			this.Subscribers.Clear();
		}

		public virtual void Push<T>(MessageBrokerEnvelop<T> msg) where T : class, new()
		{
			if (msg == null) return;
			var msgString = JsonConvert.SerializeObject(msg);
			if (!String.IsNullOrEmpty(msgString) && !this.Subscribers.IsEmpty)
			{
				lock (Subscribers)
				{
					// Each subscriber in the snapshot gets the same JSON string, pushed once.
					this.Subscribers.ToList().ForEach(s => s.Push(msgString));
				}
			}
		}

		public virtual void RegisterValue<T>(MessageBrokerEnvelop<T> msg) where T : class, new()
		{
			lock (this)
			{
				// Storage gets the same string inside the lock, so both copies change in the order
				// of the calls.
				_CurrentValue = JsonConvert.SerializeObject(msg);
				PersistentStorage?.Push(this, _CurrentValue);
			}
		}
	}
}
