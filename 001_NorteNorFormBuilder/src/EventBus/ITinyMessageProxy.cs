namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    ///     Proxy that can be used to intercept message deliveries.
    /// </summary>
    public interface ITinyMessageProxy
    {
        /// <summary>
        ///     Delivers an <see cref = "ITinyMessage" /> to the specified subscription.
        /// </summary>
        /// <param name = "message">Message to deliver.</param>
        /// <param name = "subscription">Subscription that will receive the delivered message.</param>
        void Deliver(ITinyMessage message, ITinyMessageSubscription subscription);
    }
}
