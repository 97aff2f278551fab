/*
 * Carries a payload together with its routing data and an optional lifetime in seconds, counted
 * from ReceivedOn.
 */
using System;

namespace QuaraNo.Common.MessageBroker
{
    public class MessageBrokerEnvelop<T> where T : class, new()
	{
		public virtual string Origin { get; set; }
		public virtual string Channel { get; set; }
		public virtual string MessageType { get;set; }
		public virtual string MsgId { get; set; }
		public T Payload { get; set; }
		public int? Ttl { get; set; }
		public DateTime? ReceivedOn { get; set; }

		public virtual bool Expired()
		{
			// A null or non-positive Ttl never expires; with a Ttl of 30, the envelope expires
			// once the time is more than 30 seconds past ReceivedOn.
			if (this.Ttl > 0 && ReceivedOn != null)
			{
				return DateTime.Now > ReceivedOn.AddSeconds(Ttl);
			}
			return false;
		}
    }
}

namespace QuaraNo.Common.MessageBroker
{
	public static class DateTimeExtensions
	{
		public static DateTime? AddSeconds(this DateTime? dateTime, int? ttl)
		{
			if (dateTime != null && ttl != null)
			{
				return ((DateTime)dateTime).AddSeconds((double)ttl);
			}
			return dateTime;
		}
	}
}
