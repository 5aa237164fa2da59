// Stand-in for the TinyMessenger event hub, which no package registry here serves: only the members
// that ProjectorModule calls, beside the interfaces in src/TinyMessenger/TinyMessenger.cs.
using System;
using System.Collections.Concurrent;

namespace TinyMessenger
{
    /// <summary>
    /// A message that carries content of the given type.
    /// </summary>
    public class GenericTinyMessage<TContent> : ITinyMessage
    {
        public object Sender { get; private set; }

        public TContent Content { get; private set; }

        public GenericTinyMessage(object sender, TContent content)
        {
            Sender = sender;
            Content = content;
        }
    }

    /// <summary>
    /// Token of an open subscription: disposing it ends the subscription.
    /// </summary>
    public sealed class TinyMessageSubscriptionToken : IDisposable
    {
        private readonly Action<TinyMessageSubscriptionToken> m_unsubscribe;

        internal TinyMessageSubscriptionToken(Action<TinyMessageSubscriptionToken> unsubscribe)
        {
            m_unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            m_unsubscribe(this);
        }
    }

    /// <summary>
    /// Delivers each published message, on the publisher's thread, to the subscriptions of its type whose filter passes.
    /// Safe to subscribe, publish and unsubscribe from several threads.
    /// </summary>
    public class TinyMessengerHub
    {
        private readonly ConcurrentDictionary<TinyMessageSubscriptionToken, ITinyMessageSubscription> m_subscriptions = new ConcurrentDictionary<TinyMessageSubscriptionToken, ITinyMessageSubscription>();

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter) where TMessage : class, ITinyMessage
        {
            var token = new TinyMessageSubscriptionToken(t => m_subscriptions.TryRemove(t, out _));
            m_subscriptions[token] = new Subscription<TMessage>(token, deliveryAction, messageFilter);
            return token;
        }

        public void Publish<TMessage>(TMessage message) where TMessage : class, ITinyMessage
        {
            foreach (var subscription in m_subscriptions.Values)
            {
                if (subscription.ShouldAttemptDelivery(message))
                {
                    // An exception from a delivery action leaves Publish here and skips the
                    // remaining subscriptions, whereas TinyMessenger's own hub catches it and
                    // carries on.
                    subscription.Deliver(message);
                }
            }
        }

        private class Subscription<TMessage> : ITinyMessageSubscription where TMessage : class, ITinyMessage
        {
            private readonly Action<TMessage> m_deliveryAction;
            private readonly Func<TMessage, bool> m_messageFilter;

            public TinyMessageSubscriptionToken SubscriptionToken { get; private set; }

            public Subscription(TinyMessageSubscriptionToken token, Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter)
            {
                SubscriptionToken = token;
                m_deliveryAction = deliveryAction;
                m_messageFilter = messageFilter;
            }

            public bool ShouldAttemptDelivery(ITinyMessage message)
            {
                return message is TMessage typed && m_messageFilter(typed);
            }

            public void Deliver(ITinyMessage message)
            {
                m_deliveryAction((TMessage)message);
            }
        }
    }
}
