using System.Collections.Concurrent;

namespace TinyMessenger
{
    #region public interface ITinyMessage

    /// <summary>
    /// Message interface.
    /// </summary>
    public interface ITinyMessage
    {
        /// <summary>
        /// Listeners here compare it by reference with themselves to skip messages they published,
        /// so publishers must pass their own instance.
        /// </summary>
        object Sender { get; }
    }

    #endregion

    #region public interface ITinyMessageSubscription

    /// <summary>
    /// A subscription to a message.
    /// Can be closed explicitly or implicitly, which will unsubscribe from the message.
    /// </summary>
    public interface ITinyMessageSubscription
    {
        /// <summary>
        /// The open token for this subscription
        /// </summary>
        TinyMessageSubscriptionToken SubscriptionToken { get; }

        /// <summary>
        /// Tests if the given message should be delivered, based on its filter action
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        bool ShouldAttemptDelivery(ITinyMessage message);

        /// <summary>
        /// Deliver the given message to the action of this subscription
        /// </summary>
        /// <param name="message"></param>
        void Deliver(ITinyMessage message);
    }

    #endregion

    #region public interface ITinyMessageProxy

    /// <summary>
    /// A proxy used to deliver a message on a transport. This could be used to send a message to
    /// an external application, or even across the Internet.
    /// </summary>
    public interface ITinyMessageProxy
    {
        /// <summary>
        /// Delivery action
        /// </summary>
        /// <param name="message"></param>
        /// <param name="subscription"></param>
        void Deliver(ITinyMessage message, ITinyMessageSubscription subscription);
    }

    #endregion
}
