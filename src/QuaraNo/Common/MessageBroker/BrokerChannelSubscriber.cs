/*
 * Buffers the JSON strings a channel pushes and turns them back into typed envelopes when asked.
 * Push enqueues a string and sets a manual-reset event. A read first tries a dequeue that does not
 * block; if that yields nothing, it blocks on the event for at most WaitTimeout and then tries
 * once more. Dispose detaches the subscriber from its channel.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Newtonsoft.Json;

namespace QuaraNo.Common.MessageBroker
{
	/// <summary>
	/// Provides a Handler for a subscription to a Channel
	/// </summary>
	public class BrokerChannelSubscriber<T> : IBrokerChannelSubscriber, IDisposable where T : class, new()
	{
		/// <summary>
		/// This is in milliseconds, as passed to WaitOne, so a blocked read gives up after ten
		/// seconds.
		/// </summary>
		public const int WaitTimeout = 10000;

		protected virtual ManualResetEvent waitForMessage { get; } = new ManualResetEvent(false);
		protected virtual  ConcurrentQueue<string> queue { get; } = new ConcurrentQueue<string>();

		protected virtual IBrokerChannel Channel {get; set;}

		public BrokerChannelSubscriber(IBrokerChannel channel)
		{
			this.Channel = channel;
		}

		public virtual void Dispose()
		{
			this.Disconnect();
		}

		public virtual void Disconnect()
		{
			if (Channel != null) 
			{
				this.Channel.Disconnect(this);
			}
		}

		public virtual void Push(string msg)
		{
			this.queue.Enqueue(msg);
			this.CancelWait();
		}

		public virtual MessageBrokerEnvelop<T> GetEnvelop()
		{
			return this.Get();			
		}

		public virtual MessageBrokerEnvelop<T> NextEnvelop()
		{
			// Returns at once when a message is queued; otherwise it waits once, so the result may
			// still be null.
			return this.Get() ?? this.Wait();
		}

		public virtual MessageBrokerEnvelop<T> NextEnvelop(CancellationToken cancellationToken)
		{
			return this.Get() ?? this.Wait(cancellationToken);
		}

		public virtual void OnNextEnvelop(CancellationToken cancellationToken, Action<MessageBrokerEnvelop<T>> action)
		{
			while(!cancellationToken.IsCancellationRequested)
			{
				var msg = this.NextEnvelop(cancellationToken);
				if (msg != null && action != null) 
				{
					action.Invoke(msg);
				}
			}
		}

		/// <summary>
		/// Never blocks; returns null when the queue is empty or the dequeued message is dropped.
		/// </summary>
		public virtual T Pop()
		{
			var envelop = this.Get();
			if (envelop == null) {
				return null;
			}
			return envelop.Payload;
		}

		public virtual T Next()
		{
			var envelop = this.Get() ?? this.Wait();
			if (envelop == null) {
				return null;
			}
			return envelop.Payload;
		}

		public virtual T Next(CancellationToken cancellationToken)
		{
			var envelop = this.Get() ?? this.Wait(cancellationToken);
			if (envelop == null) {
				return null;
			}
			return envelop.Payload;
		}

		public virtual void OnNext(CancellationToken cancellationToken, Action<T> action)
		{
			while(!cancellationToken.IsCancellationRequested)
			{
				var msg = this.Next(cancellationToken);
				if (msg != null && action != null) 
				{
					action.Invoke(msg);
				}
			}
		}

		protected virtual MessageBrokerEnvelop<T> Get()
		{
			string msg = null;
			var hasError = false;
			// Starts from a copy of any global default settings and then makes missing members
			// errors. The handler marks each error handled, so deserialization returns instead of
			// throwing, and hasError records the failure.
			var defaultSettings = JsonConvert.DefaultSettings?.Invoke();
			var serializerSettings = defaultSettings != null ? new JsonSerializerSettings(defaultSettings) : new JsonSerializerSettings();
			serializerSettings.MissingMemberHandling = MissingMemberHandling.Error;
			serializerSettings.Error += (sender, args) => { 
				args.ErrorContext.Handled = true;
				hasError = true;
			};

			// Each call takes only one string. A string that fails to deserialize or has expired
			// is consumed and discarded, and null is returned even if more strings remain queued.
			if (this.queue.TryDequeue(out msg) && msg != null) {
				
				var envelop = JsonConvert.DeserializeObject<MessageBrokerEnvelop<T>>(msg, serializerSettings);	
				if (envelop != null && !hasError && !envelop.Expired()) return envelop;
			}

			return null;
		}

		protected virtual MessageBrokerEnvelop<T> Wait()
		{
			waitForMessage.WaitOne(WaitTimeout);	
			// Resetting right after the wait makes the next Wait block again.
			waitForMessage.Reset();
			return this.Get();		
		}

		protected virtual MessageBrokerEnvelop<T> Wait(CancellationToken cancellationToken)
		{
			CancellationTokenRegistration tokenReg = cancellationToken.Register(()=>
			{
				waitForMessage.Set();
			});
			waitForMessage.WaitOne(WaitTimeout);
			waitForMessage.Reset();

			tokenReg.Dispose();
			// A cancelled wait returns null without dequeuing, which leaves queued messages for
			// later.
			if (cancellationToken.IsCancellationRequested) return null;

			return this.Get();		
		}

		/// <summary>
		/// The event stays set until the waiting reader resets it, so a push that comes just
		/// before the reader starts to wait is not missed.
		/// </summary>
		public virtual void CancelWait()
		{
			this.waitForMessage.Set();
		}
	}
}
