namespace NorteNor.FormBuilder.EventBus
{
/// <summary>
    ///     Represents a message subscription
    /// </summary>
    public interface ITinyMessageSubscription
    {
        /// <summary>
        ///     The message subscription's unique token
        /// </summary>
        TinyMessageSubscriptionToken SubscriptionToken { get; }

        /// <summary>
        ///     Returns a value indicating whether this subscription should receive message deliveries.
        /// </summary>
        /// <remarks>
        ///     Allows message providers to avoid checking the message type, as well as provides
        ///     a point to intercept delivery failures which might otherwise be exposed as obscure exceptions.
        /// </remarks>
        /// <returns><c>true</c> if this instance should attempt delivery; otherwise, <c>false</c>.</returns>
        bool ShouldAttemptDelivery(ITinyMessage message);

        /// <summary>
        ///     Delivers a message.
        ///     Before delivery is attempted, the caller should used <see cref="ShouldAttemptDelivery"/> to ensure that
        ///     <paramref name="message" /> is of a supported type.
        /// </summary>
        void Deliver(ITinyMessage message);
    }
}
