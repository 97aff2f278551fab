/*
 * Runs one background subscription for a payload type. The constructor starts a task that
 * subscribes, sets WaitForsubscription and passes each payload to onMessage. This continues until
 * Stop is called or the broker is cancelled, and then the subscription is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraNo.Common.MessageBroker.Listener
{
    public abstract class MessageBrokerListenerBase<T> where T : class, new()
	{
		/// <summary>
		/// For some cases we want to be sure, that we are correctly subscribed before continueing
		/// </summary>
		public readonly ManualResetEvent WaitForsubscription = new ManualResetEvent(false);
		public readonly IMessageBroker MessageBroker;

		protected virtual Task messageBusTask {get; set;}

		protected virtual Action<T> onMessage {get; set;}

		public MessageBrokerListenerBase(IMessageBroker broker)
		{
			// This must be set before Subscribe, which reads MessageBroker.Cancellation.
			this.MessageBroker = broker;
			this.Subscribe(broker);
		}

		protected virtual bool StopExecution { get; set; }

		protected virtual BrokerChannelSubscriber<T> Subscription { get; set; }

		public virtual void Stop()
		{
			this.StopExecution = true;
			// Wakes a read blocked in Next, so the loop sees StopExecution without waiting out the
			// timeout.
			Subscription?.CancelWait();
		}

		protected virtual void OnError(Exception ex)
		{
		}

		protected virtual void Subscribe(IMessageBroker broker)
		{
			messageBusTask = Task.Run(() =>{
				this.HandleSubscription(broker, MessageBroker.Cancellation);
			}, MessageBroker.Cancellation);
		}

		protected virtual void HandleSubscription(IMessageBroker broker, CancellationToken cancellationToken)
		{
			// using can't be used, because this method is called asynchronously
			// messing up the destruction.
			var subscription 	= this.Subscription = broker.Subscribe<T>();
			 try{
				this.WaitForsubscription.Set();
				T msg = null;
				using var registration = cancellationToken.Register(()=> {
					Subscription.CancelWait();
				});
				while(!this.StopExecution && !cancellationToken.IsCancellationRequested)
				{
					msg = this.Subscription.Next();
					// A null from a timeout or a dropped message just restarts the loop, which
					// checks both stop conditions again.
					if (msg == null || this.StopExecution || cancellationToken.IsCancellationRequested) continue;

					try{
						onMessage?.Invoke(msg);
					}catch(Exception e) {
						// Handler exceptions go to OnError, so one failing message does not end
						// the loop.
						OnError(e);
					}
				}	
			} finally {
				subscription?.Dispose();
			}
		}
	}
}
