/*
 * Runs a broker inside the process. Channels are found by payload type, by exact name or by
 * wildcard pattern, and each publish wraps the message in an envelope with an id, a type key and
 * the origin. A publish reaches the typed or named channel if it already exists, plus the
 * all-messages channel and every wildcard channel whose pattern matches the envelope's Channel
 * string. Subscribing creates channels on demand. PushRegister also stores the envelope as the
 * type channel's value, so later subscribers receive it when they connect. MessageBrokerBase
 * builds envelopes and type keys, and GenericMethodHandler caches the generic methods used to
 * publish by run-time type.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace QuaraNo.Common.MessageBroker
{
	public class MessageBroker : MessageBrokerBase, IMessageBroker, IDisposable
	{
		public readonly IHostApplicationLifetime ApplicationLifetime;
		public readonly IMessageBrokerRegisterPersistentStorage PersistentStorage;

		/// <summary>
		/// Type channels are keyed by payload type, named channels by their exact name, and
		/// wildcard channels by their raw pattern such as "orders.*".
		/// </summary>
		protected ConcurrentDictionary<Type, IBrokerChannel> Channels = new ConcurrentDictionary<Type, IBrokerChannel>();

		protected ConcurrentDictionary<string, IBrokerChannel> ChannelsByName = new ConcurrentDictionary<string, IBrokerChannel>();

		protected ConcurrentDictionary<string, IBrokerChannel> ChannelsByWildcard = new ConcurrentDictionary<string, IBrokerChannel>();

		/// <summary>
		/// Resolves PushToChannel closed over a run-time type, and builds it only once per type.
		/// </summary>
		protected GenericMethodHandler<MessageBroker> PushToChannelMethodInfoCache = new GenericMethodHandler<MessageBroker>(nameof(PushToChannel));

		public MessageBroker(){}

		public MessageBroker(IHostApplicationLifetime applicationLifetime, IMessageBrokerRegisterPersistentStorage persistentStorage)
		{
			this.ApplicationLifetime = applicationLifetime;
			this.PersistentStorage = persistentStorage;
			// Broker cancellation follows application shutdown, and listeners stop their loops on
			// it.
			this.Cancellation = ApplicationLifetime.ApplicationStopping;
			this.Origin = "local";
			// This channel is never given a registered value, so subscribers that join it get only
			// messages pushed afterwards.
			this.allMessagesChannel = new BrokerChannel<object>();
		}

		/// <inheritdoc />
		public virtual List<string> ExistingChannels(string pattern)
		{
			// Only '*' is a wildcard and the rest is escaped literally, so "app_*" becomes
			// ^app_.*$ and an empty pattern matches every name.
			string pat = !string.IsNullOrEmpty(pattern) ? Regex.Escape(pattern).Replace("\\*", ".*") : ".*";

			Regex channelRegex = new Regex("^" + pat + "$", RegexOptions.Compiled | RegexOptions.Singleline);

			var list = new List<string>();
			// Type channels are listed by their type key; wildcard channels are not listed.
			list.AddNotNull(this.Channels.Select(c => this.GetMessageType(c.Key)).Where(c => channelRegex.IsMatch(c)));
			list.AddNotNull(this.ChannelsByName.Select(c => c.Key).Where(c => channelRegex.IsMatch(c)));
			return list;
		}

		protected virtual IBrokerChannel allMessagesChannel {get; set;}

		protected virtual IBrokerChannel GetOrCreateChannel<T>() where T : class, new()
		{
			return Channels.GetOrAdd(typeof(T), channelType => new BrokerChannel<T>(PersistentStorage));
		}

		protected virtual IBrokerChannel GetOrCreateChannel<T>(string channelName) where T : class, new()
		{
			if (string.IsNullOrEmpty(channelName)) throw new NullReferenceException();
			// A name that contains '*' gives a pattern channel, which receives every publish whose
			// envelope Channel matches the pattern.
			if (channelName.Contains('*')) return this.GetOrCreateChannelWildcard<T>(channelName);
			return ChannelsByName.GetOrAdd(channelName, c => new BrokerChannel<T>(c, PersistentStorage) );
		}

		protected virtual IBrokerChannel GetOrCreateChannelWildcard<T>(string channelName) where T : class, new()
		{
			return ChannelsByWildcard.GetOrAdd(channelName, c => new BrokerChannelRegex<T>(c, PersistentStorage){ Expression = new Regex(this.WildCardToRegular(c), RegexOptions.Compiled | RegexOptions.Singleline)} );
		}

		public virtual string WildCardToRegular(string value)
		{
            // For example, "orders.*" becomes ^orders\..*$, which matches "orders.new" but not
            // "orders".
            return "^" + Regex.Escape(value).Replace("\\*", ".*") + "$";
		}

		protected virtual IBrokerChannel GetChannel<T>() where T : class, new()
		{
			return GetChannel(typeof(T));
		}

		protected virtual IBrokerChannel GetChannel(Type channelType)
		{
			IBrokerChannel channel = null;
			this.Channels.TryGetValue(channelType, out channel);
			return channel;
		}

		protected virtual IBrokerChannel GetChannel<T>(string channelName) where T : class, new()
		{
			return GetChannel(channelName, typeof(T));
		}

		protected virtual IBrokerChannel GetChannel(string channelName, Type channelType)
		{
			IBrokerChannel channel = null;
			// A name registered with another payload type counts as absent, so null is returned.
			if (ChannelsByName.TryGetValue(channelName, out channel) && channel.ChannelType == channelType)
			{
				return channel;
			}
			return null;
		}

		public virtual bool HasChannel<T>() where T : class, new()
		{
			IBrokerChannel channel = null;
			return this.Channels.TryGetValue(typeof(T), out channel);
		}

		public virtual bool HasChannel<T>(string channelName) where T : class, new()
		{
			IBrokerChannel channel = null;
			if (ChannelsByName.TryGetValue(channelName, out channel))
			{
				return channel?.ChannelType == typeof(T);
			}
			return false;
		}

		public virtual CancellationToken Cancellation {get; protected set;}

		public virtual string PushRegister<T>(T message) where T : class, new()
		{
			return PushRegister<T>(null, message, null);
		}

		public virtual string PushRegister<T>(T message, int? ttl) where T : class, new()
		{
			return PushRegister<T>(null, message, ttl);
		}

		public virtual string PushRegister<T>(string channelName, T message) where T : class, new()
		{
			return PushRegister<T>(channelName, message, null);
		}

		public virtual string PushRegister<T>(string channelName, T message, int? ttl) where T : class, new()
		{
			if (message == null) return null;

			// The envelope's Channel is the given name, or the type key when no name is given.
			var msg = !string.IsNullOrEmpty(channelName) ? this.CreateEnvelop(channelName, message, ttl) : this.CreateEnvelop<T>(message, ttl);
			
			// The value is stored and pushed on the type channel even when a name is given; the
			// name only goes into the envelope and into wildcard matching.
			var channel = this.GetOrCreateChannel<T>();
			channel?.RegisterValue(msg);
			channel?.Push(msg);
			allMessagesChannel.Push(msg);
			PublishWildcard(msg);
			return msg.MsgId;
		}

		public virtual string Publish<T>(T message) where T : class, new()
		{
			return Publish<T>(null, message, null);
		}

		public virtual string Publish<T>(T message, int? ttl) where T : class, new()
		{
			return Publish<T>(null, message, ttl);
		}

		public virtual string Publish<T>(string channel, T message) where T : class, new()
		{
			return Publish<object>(channel, message, null);
		}

		public string Publish(string channel, object message)
		{
			if (string.IsNullOrEmpty(channel)) throw new ArgumentNullException(nameof(channel));

			// Through Publish<object>, so the run-time type of the message picks its typed channel
			// and envelope, as in Publish<T>.
			return this.Publish<object>(channel, message, null);
		}

		public virtual string Publish<T>(string topic, T message, int? ttl) where T : class, new()
		{
			// When T is object, the message's run-time type picks the channel and type key. For
			// example, Publish<object>(topic, order) with an Order closes PushToChannel<Order>. A
			// null message with T as object throws at GetType.
			Type messageType = typeof(T) == typeof(object) ? message.GetType() : typeof(T);
			return  this.PushToChannelMethodInfoCache.GetGenericMethod(messageType).Invoke(this, new object[] { topic, message, ttl }) as string;
		}

		protected virtual string PushToChannel<T>(string topic, T message, int? ttl) where T : class, new()
		{
			if (message == null) return null;

			// Only messages whose run-time type code is TypeCode.Object get past this check.
			if (Type.GetTypeCode(message.GetType()) != TypeCode.Object) throw new Exception("Message is not an object");

			var hasTopic = !string.IsNullOrEmpty(topic);
			Type type = typeof(T);
			// This lookup never creates a channel. With a topic, only a named channel of exactly
			// this type is used; otherwise the type channel is used. If neither exists yet, only
			// the all-messages and wildcard channels get the message.
			IBrokerChannel channel = hasTopic ? GetChannel(topic, type) : GetChannel(type);
			var msg = CreateEnvelop<T>(topic, message, ttl);
			
			channel?.Push(msg);
			allMessagesChannel.Push(msg);
			PublishWildcard(msg);
			return msg.MsgId;
		}

		protected virtual void PublishWildcard<T>(MessageBrokerEnvelop<T> envelop) where T : class, new()
		{
			var wildcards		= this.ChannelsByWildcard;
			if (wildcards == null) return;

			// ToList forces the lazy Select to run, and that is where the pushes happen; each
			// matching wildcard channel gets the envelope once.
			wildcards.Where(c => c.Value is IBrokerChannelRegEx regx && regx.Expression.IsMatch(envelop.Channel))
				.Select(c => {c.Value.Push(envelop); return true;}).ToList();
		}

		public virtual BrokerChannelSubscriber<T> Subscribe<T>() where T : class, new()
		{
			var channel 	= this.GetOrCreateChannel<T>();
			var subscriber 	= new BrokerChannelSubscriber<T>(channel);
			// Connect replays the stored value, so the subscriber may already hold a message when
			// this returns.
			channel.Connect(subscriber);
			return subscriber;
		}

		public virtual BrokerChannelSubscriber<T> Subscribe<T>(string channelName) where T : class, new()
		{
			var channel 	= this.GetOrCreateChannel<T>(channelName);
			var subscriber 	= new BrokerChannelSubscriber<T>(channel);
			channel.Connect(subscriber);
			return subscriber;
		}

		public virtual BrokerChannelSubscriber<object> SubscribeAll()
		{
			var subscriber 	= new BrokerChannelSubscriber<object>(this.allMessagesChannel);
			this.allMessagesChannel.Connect(subscriber);
			return subscriber;
		}

		public virtual void Dispose()
		{
			
		}

        /// <summary>
        /// Its Expression is assigned after construction, by GetOrCreateChannelWildcard.
        /// </summary>
        public class BrokerChannelRegex<T> : BrokerChannel<T>, IBrokerChannelRegEx where T : class, new()
        {
			public Regex Expression { get; set; }

            public BrokerChannelRegex(IMessageBrokerRegisterPersistentStorage persistentStorage): base(persistentStorage)
            {
            }

			public BrokerChannelRegex(string channelName, IMessageBrokerRegisterPersistentStorage persistentStorage) : base(channelName, persistentStorage)
            {
			}
        }

		public interface IBrokerChannelRegEx
		{
			Regex Expression {get;}
		}
	}

    public class MessageBrokerBase
    {
		public virtual string Origin {get; protected set;}

		protected virtual string GetMessageId()
		{
			return Guid.NewGuid().ToString();
		}

		protected ConcurrentDictionary<Type, string> _messageTypeKeysCache = new ConcurrentDictionary<Type, string>();

		public virtual string GetMessageType<T>() where T : class, new()
		{
			return GetMessageType(typeof(T));
		}

		public virtual string GetMessageType(Type messageType)
		{
			if (messageType == null) throw new NullReferenceException();
			// The key is computed once per type and then served from the cache.
			return this._messageTypeKeysCache.GetOrAdd(messageType, NormalizeTypeString);
		}

		protected virtual string NormalizeTypeString(Type messageType)
		{
			// For example, a normalized type whose full name is A.B.Order gives the key a_b_order.
			return System.TypeExtension.NormalizeFieldType(messageType).FullName.Replace(".", "_").ToLower();
		}

		public virtual string GetMessageType(Object message)
		{
			return GetMessageType(message.GetType());
		}

		protected virtual MessageBrokerEnvelop<T> CreateEnvelop<T>(T message) where T : class, new()
		{
			return CreateEnvelop<T>(message, null);
		}

		protected virtual MessageBrokerEnvelop<T> CreateEnvelop<T>(T message, int? ttl) where T : class, new()
		{
			return CreateEnvelop<T>(null, message, ttl);
		}

		protected virtual MessageBrokerEnvelop<T> CreateEnvelop<T>(string channel, T message) where T : class, new()
		{
			return CreateEnvelop<T>(channel, message, null);
		}

		protected virtual MessageBrokerEnvelop<T> CreateEnvelop<T>(string channel, T message, int? ttl) where T : class, new()
		{
			var messageType = this.GetMessageType<T>();
			return CreateMessageEnvelop(channel, messageType, message, ttl);
		}

		protected virtual MessageBrokerEnvelop<T> CreateMessageEnvelop<T>(string channel, string messageType, T message, int? ttl) where T : class, new()
		{
			// ReceivedOn is the local time at creation and starts the Ttl window; MsgId is a new
			// GUID string.
			return new MessageBrokerEnvelop<T>{
				Origin			= this.Origin,
				Channel 		= channel ?? messageType,
				MessageType 	= messageType,
				MsgId 			= GetMessageId(),
				Payload 		= message,
				Ttl				= ttl,
				ReceivedOn		= DateTime.Now
			};
		}
    }

	/// <summary>
	/// Provides a smallway to cache generic methods.
	/// </summary>
    public class GenericMethodHandler<T> where T : class, new()
    {
		protected virtual ConcurrentDictionary<Type, MethodInfo> _methodInfoCache { get; } = new ConcurrentDictionary<Type, MethodInfo>();

		public GenericMethodHandler(string methodName)
		{
			this.MethodName = methodName;
		}

		protected virtual string MethodName{get; set;}

		public virtual MethodInfo GetGenericMethod(Type genericType)
		{
			return this._methodInfoCache.GetOrAdd(genericType, (Type messageType) => {
				// Takes the first generic method with that name among the public and non-public
				// instance methods, and throws NullReferenceException when there is none.
				var method = typeof(T).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.IsGenericMethod && m.Name == MethodName) ?? throw new NullReferenceException();
				var genericArguments = new[] { messageType };
				return method.MakeGenericMethod(genericArguments);
			});
		}
    }
}
