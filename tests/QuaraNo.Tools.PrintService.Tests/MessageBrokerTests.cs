/*
 * Exercises MessageBroker's publish and subscribe: typed subscriptions matched by message type,
 * named channels with '*' patterns, subscribe-all envelopes carrying the type name, values
 * retained by PushRegister for later subscribers, dropping of expired messages, and
 * MessageBrokerListener's callbacks. Subscriptions are disposed with using, and each test gets a
 * fresh broker because xUnit creates a new instance per test.
 */
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.MessageBroker;
using QuaraNo.Common.MessageBroker.Listener;
using Xunit;

namespace QuaraNo.Tools.PrintService.Tests;

public class MessageBrokerTests
{
    public class Order { public int Number { get; set; } }
    public class Invoice { public string Text { get; set; } = ""; }

    /// <summary>
    /// The tests pass null for the broker's second constructor argument.
    /// </summary>
    private readonly MessageBroker broker = new(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance), null!);

    [Fact]
    public void ATypedMessageReachesSubscribersOfItsTypeOnly()
    {
        using var orders = broker.Subscribe<Order>();
        using var invoices = broker.Subscribe<Invoice>();

        broker.Publish(new Order { Number = 7 });

        Assert.Equal(7, orders.Pop()!.Number);
        // Pop returns null when a subscription has nothing queued.
        Assert.Null(invoices.Pop());
    }

    [Fact]
    public void NamedAndWildcardChannelsGetMessagesPublishedToTheirName()
    {
        using var named = broker.Subscribe<Order>("orders-eu");
        using var wildcard = broker.Subscribe<Order>("orders-*");
        using var other = broker.Subscribe<Order>("invoices");

        broker.Publish("orders-eu", new Order { Number = 1 });
        broker.Publish("orders-us", new Order { Number = 2 });
        // The object overload routes by runtime type, so this still reaches the Order
        // subscriptions.
        broker.Publish("orders-eu", (object)new Order { Number = 3 });

        Assert.Equal(1, named.Pop()!.Number);
        Assert.Equal(3, named.Pop()!.Number);
        Assert.Null(named.Pop());
        // "orders-*" receives both the eu and the us message in publish order.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { wildcard.Pop()!.Number, wildcard.Pop()!.Number, wildcard.Pop()!.Number });
        Assert.Null(other.Pop());
        // Names containing '_' are filtered out, so only the named channels are compared;
        // descending order puts "orders-eu" before "invoices".
        Assert.Equal(new[] { "orders-eu", "invoices" }, broker.ExistingChannels("*s*").Where(c => !c.Contains('_')).OrderByDescending(c => c));
    }

    [Fact]
    public void SubscribeAllGetsEveryMessageWithItsType()
    {
        using var all = broker.SubscribeAll();

        broker.Publish(new Order { Number = 3 });
        broker.Publish(new Invoice { Text = "x" });

        // MessageType is the lower-case type name, with '+' for the nested class, and envelopes
        // come out in publish order.
        Assert.EndsWith("messagebrokertests+order", all.GetEnvelop()!.MessageType);
        Assert.EndsWith("messagebrokertests+invoice", all.GetEnvelop()!.MessageType);
    }

    [Fact]
    public void PushRegisterHandsTheLastValueToALaterSubscriber()
    {
        // Only the last registered value is kept, and the plain Publish of 3 is not kept for a
        // subscriber that arrives later.
        broker.PushRegister(new Order { Number = 1 });
        broker.PushRegister(new Order { Number = 2 });
        broker.Publish(new Order { Number = 3 });

        using var later = broker.Subscribe<Order>();
        Assert.Equal(2, later.Pop()!.Number);
        Assert.Null(later.Pop());
    }

    [Fact]
    public void AnEnvelopPastItsTtlIsDropped()
    {
        using var orders = broker.Subscribe<Order>();
        // A TTL of 1 has passed after the 1.5-second sleep, while 60 has not.
        broker.Publish(new Order { Number = 1 }, 1);
        broker.Publish(new Order { Number = 2 }, 60);
        Thread.Sleep(1500);

        // The expired envelope makes Pop return null once, so null does not always mean the queue
        // is empty.
        Assert.Null(orders.Pop());
        Assert.Equal(2, orders.Pop()!.Number);
    }

    /// <summary>
    /// Records each ForceUpdate and delays the end of Subscribe until the subscription is signalled
    /// and 200 ms more have passed.
    /// </summary>
    private class OrderListener : MessageBrokerListener<Order>
    {
        public readonly List<int> Updates = new();

        public OrderListener(IMessageBroker broker) : base(broker) { }

        // A constructor that takes a while after the subscription started, as a subclass's may.
        protected override void Subscribe(IMessageBroker broker)
        {
            base.Subscribe(broker);
            WaitForsubscription.WaitOne(5000);
            Thread.Sleep(200);
        }

        public override void ForceUpdate(Order messageItem)
        {
            Updates.Add(messageItem.Number);
        }
    }

    [Fact]
    public void AListenerGetsForceUpdateForAPublishedMessage()
    {
        // The value registered before the listener exists arrives as its first update, followed by
        // the published 5.
        broker.PushRegister(new Order { Number = 4 });
        var listener = new OrderListener(broker);
        Assert.True(listener.WaitForsubscription.WaitOne(5000));

        broker.Publish(new Order { Number = 5 });

        // Updates arrive on another thread, so the test polls with a time limit.
        Assert.True(SpinWait.SpinUntil(() => listener.Updates.Count == 2, 5000));
        Assert.Equal(new[] { 4, 5 }, listener.Updates);
        listener.Stop();
    }
}
