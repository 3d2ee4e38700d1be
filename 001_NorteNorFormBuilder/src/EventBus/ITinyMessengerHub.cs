using System;

namespace NorteNor.FormBuilder.EventBus
{
    /// <summary>
    ///     A very simple Messenger class.
    ///     Supports the following delivery methods to subscribers:
    ///     - Strong References
    ///     - Weak References (default)
    ///     - Marshalled to a specified context
    ///     - Asynchronous delivery (can also be marshalled to a specified context)
    /// </summary>
    public interface ITinyMessengerHub
    {
        /// <summary>
        ///     Subscribe to a message type with the given destination and delivery action.
        ///     All messages will be delivered via weak reference, by default.
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination and delivery action.
        ///     All messages will be delivered via weak reference, by default.
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="proxy">Proxy responsible for intercepting delivery action. <c>null</c> to deliver directly.</param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination and delivery action with the given strategy
        ///     (string or weak).
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="useStrongReferences">
        ///     Use strong references to destination and deliveryAction.  Otherwise, a weak
        ///     reference is used.
        /// </param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination and delivery action with the given strategy
        ///     (string or weak).
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="proxy">Proxy responsible for intercepting delivery action. <c>null</c> to deliver directly.</param>
        /// <param name="useStrongReferences">
        ///     Use strong references to destination and deliveryAction.  Otherwise, a weak
        ///     reference is used.
        /// </param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences,
            ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination, delivery action and message filter with the given strategy.
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="messageFilter">
        ///     Filter function that will allow delivery to occur if it evaluates to <c>true</c> for a
        ///     message to be delivered.
        /// </param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination, delivery action and message filter with the given strategy.
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="messageFilter">
        ///     Filter function that will allow delivery to occur if it evaluates to <c>true</c> for a
        ///     message to be delivered.
        /// </param>
        /// <param name="proxy">Proxy responsible for intercepting delivery action. <c>null</c> to deliver directly.</param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination, delivery action and message filter with the given strategy
        ///     (string or weak).
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="messageFilter">
        ///     Filter function that will allow delivery to occur if it evaluates to <c>true</c> for a
        ///     message to be delivered.
        /// </param>
        /// <param name="useStrongReferences">
        ///     Use strong references to destination and deliveryAction.  Otherwise, a weak
        ///     reference is used.
        /// </param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            bool useStrongReferences)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Subscribe to a message type with the given destination, delivery action and message filter with the given strategy
        ///     (string or weak).
        ///     Message handler is invoked synchronously on publisher thread.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="deliveryAction">Action to invoke when message is delivered.</param>
        /// <param name="messageFilter">
        ///     Filter function that will allow delivery to occur if it evaluates to <c>true</c> for a
        ///     message to be delivered.
        /// </param>
        /// <param name="useStrongReferences">
        ///     Use strong references to destination and deliveryAction.  Otherwise, a weak
        ///     reference is used.
        /// </param>
        /// <param name="proxy">Proxy responsible for intercepting delivery action. <c>null</c> to deliver directly.</param>
        /// <returns>TinyMessageSubscription used to unsubscribing.</returns>
        TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            bool useStrongReferences, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Unsubscribe from a particular message type.
        ///     After unsubscribing, recipient will no longer receive messages of this type.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="subscriptionToken">Subscription token received from Subscribe.</param>
        void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken) 
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Publish a message to any subscribers.
        ///     Message delivery is synchronous.  This method will not return till all subscribers have received the message.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="message">Message to deliver.</param>
        void Publish<TMessage>(TMessage message)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Publish a message to any subscribers asynchronously.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="message">Message to deliver.</param>
        void PublishAsync<TMessage>(TMessage message)
            where TMessage : class, ITinyMessage;

        /// <summary>
        ///     Publish a message to any subscribers asynchronously.
        /// </summary>
        /// <typeparam name="TMessage">Type of message.</typeparam>
        /// <param name="message">Message to deliver.</param>
        /// <param name="callback">Func to be executed when async message delivery completed.</param>
        void PublishAsync<TMessage>(TMessage message, AsyncCallback callback)
            where TMessage : class, ITinyMessage;
    }
}
