/*
 * Publishes with a type known only at run time by closing IMessageBroker's one-parameter generic
 * Publish over messageType; a null message throws.
 */
namespace QuaraNo.Common.MessageBroker;

public static class IMessageBrokerExtensions
{
	public static string Publish(this IMessageBroker broker, Type messageType, object message)
	{
		if (message == null) throw new NullReferenceException();

		return typeof(IMessageBroker).GetMethods()
						.First(m => m.Name == nameof(IMessageBroker.Publish) && m.ContainsGenericParameters && m.GetParameters().Length == 1)
						.MakeGenericMethod(messageType)
						.Invoke(broker, new[]{message}) as string;
	}
}
