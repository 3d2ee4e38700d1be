/*
 * Routes messages to subscribers inside one process. Every Subscribe overload ends in
 * AddSubscription, which wraps the action and filter in a weak or strong subscription, stores it
 * with its message type and optional proxy in one list, and returns a new token that Unsubscribe
 * uses to remove it. Publishing takes a snapshot of the subscriptions whose ShouldAttemptDelivery
 * accepts the message, then delivers to each in list order, through its proxy when one was given.
 * PublishAsync does the same work on a thread-pool task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NorteNor.FormBuilder.EventBus
{
    public class TinyMessengerHub : ITinyMessengerHub
    {
        /// <summary>
        /// Guards every read and write of _Subscriptions, since subscribing, unsubscribing and
        /// publishing may run on different threads.
        /// </summary>
        private readonly object _SubscriptionsPadlock = new object();
        private readonly List<SubscriptionItem> _Subscriptions = new List<SubscriptionItem>();

        #region Subscribe

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction)
            where TMessage : class, ITinyMessage
        {
            // Overloads without a filter pass one that accepts every message, overloads without
            // useStrongReferences hold the action weakly, and those without a proxy deliver
            // directly.
            return AddSubscription(deliveryAction, m => true, false, null);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, m => true, false, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, m => true, useStrongReferences, null);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, bool useStrongReferences,
            ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, m => true, useStrongReferences, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, false, null);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, false, proxy);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            bool useStrongReferences)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, useStrongReferences, null);
        }

        public TinyMessageSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            bool useStrongReferences, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            return AddSubscription(deliveryAction, messageFilter, useStrongReferences, proxy);
        }

        #endregion

        public void Unsubscribe<TMessage>(TinyMessageSubscriptionToken subscriptionToken)
            where TMessage : class, ITinyMessage
        {
            if (subscriptionToken == null)
                throw new ArgumentNullException("subscriptionToken");

            lock (_SubscriptionsPadlock)
            {
                // Matches by message type and token reference, so the type argument must equal the
                // one used at Subscribe; an unknown token or a different type removes nothing and
                // does not throw.
                _Subscriptions.RemoveAll(x => x.MessageType == typeof(TMessage) && x.Subscription.SubscriptionToken == subscriptionToken);
            }
        }

        public void Publish<TMessage>(TMessage message)
            where TMessage : class, ITinyMessage
        {
            PublishInternal(message);
        }

        public void PublishAsync<TMessage>(TMessage message)
            where TMessage : class, ITinyMessage
        {
            PublishAsync(message, null);
        }

        /// <summary>
        /// Delivers on a thread-pool thread, so handlers run without the request's HttpContext.
        /// The callback gets the finished task as its IAsyncResult.
        /// </summary>
        public void PublishAsync<TMessage>(TMessage message, AsyncCallback callback)
            where TMessage : class, ITinyMessage
        {
            // An exception from a handler stays in the task and is not raised to the caller; the
            // callback, when given, still runs after the task ends, faulted or not.
            var task = Task.Run(() => PublishInternal(message));
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
        }

        private TinyMessageSubscriptionToken AddSubscription<TMessage>(Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter,
            bool useStrongReferences, ITinyMessageProxy proxy)
            where TMessage : class, ITinyMessage
        {
            // Both checks run before a token is made, so a failed call leaves the list unchanged.
            if (deliveryAction == null)
                throw new ArgumentNullException("deliveryAction");
            if (messageFilter == null)
                throw new ArgumentNullException("messageFilter");

            var token = new TinyMessageSubscriptionToken();
            // With weak references the subscription keeps neither delegate alive; with strong ones
            // it keeps the action, the action's target object and the filter until Unsubscribe.
            ITinyMessageSubscription subscription = useStrongReferences
                ? (ITinyMessageSubscription)new StrongTinyMessageSubscription<TMessage>(token, deliveryAction, messageFilter)
                : new WeakTinyMessageSubscription<TMessage>(token, deliveryAction, messageFilter);

            lock (_SubscriptionsPadlock)
            {
                _Subscriptions.Add(new SubscriptionItem { MessageType = typeof(TMessage), Proxy = proxy, Subscription = subscription });
            }
            return token;
        }

        private void PublishInternal<TMessage>(TMessage message)
            where TMessage : class, ITinyMessage
        {
            // Checked for both Publish and PublishAsync; under PublishAsync the exception lands in
            // the task instead of reaching the caller.
            if (message == null)
                throw new ArgumentNullException("message");

            List<SubscriptionItem> currentSubscriptions;
            lock (_SubscriptionsPadlock)
            {
                // Matching uses ShouldAttemptDelivery, which casts with as and ignores
                // MessageType, so a subscription for a base message type also receives derived
                // messages. The filters run inside the lock; the handlers run on the copy outside
                // it, so a handler that subscribes or unsubscribes changes only later publishes.
                currentSubscriptions = _Subscriptions.Where(x => x.Subscription.ShouldAttemptDelivery(message)).ToList();
            }

            foreach (var item in currentSubscriptions)
            {
                // A proxy receives both the message and the subscription and decides how to
                // deliver; without one the hub calls Deliver on the current thread.
                if (item.Proxy != null)
                {
                    item.Proxy.Deliver(message, item.Subscription);
                }
                else
                {
                    item.Subscription.Deliver(message);
                }
            }
        }

        private class SubscriptionItem
        {
            /// <summary>
            /// Read only by Unsubscribe; delivery ignores it.
            /// </summary>
            public Type MessageType { get; set; }
            public ITinyMessageProxy Proxy { get; set; }
            public ITinyMessageSubscription Subscription { get; set; }
        }

        /// <summary>
        /// Holds the delivery action and filter through weak references: once nothing else holds
        /// them, the subscription stops receiving messages.
        /// </summary>
        private class WeakTinyMessageSubscription<TMessage> : ITinyMessageSubscription
            where TMessage : class, ITinyMessage
        {
            private readonly WeakReference _DeliveryAction;
            private readonly WeakReference _MessageFilter;

            public WeakTinyMessageSubscription(TinyMessageSubscriptionToken subscriptionToken, Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter)
            {
                SubscriptionToken = subscriptionToken;
                _DeliveryAction = new WeakReference(deliveryAction);
                _MessageFilter = new WeakReference(messageFilter);
            }

            public TinyMessageSubscriptionToken SubscriptionToken { get; private set; }

            public bool ShouldAttemptDelivery(ITinyMessage message)
            {
                var typedMessage = message as TMessage;
                // The filter is copied to a local so collection cannot clear it between the null
                // check and the call.
                var messageFilter = _MessageFilter.Target as Func<TMessage, bool>;
                // A collected action or filter makes this false, so the entry stays in the list
                // but receives nothing.
                return typedMessage != null && _DeliveryAction.IsAlive && messageFilter != null && messageFilter(typedMessage);
            }

            public void Deliver(ITinyMessage message)
            {
                // The action may be collected between ShouldAttemptDelivery and this read; the
                // message is then dropped silently.
                var deliveryAction = _DeliveryAction.Target as Action<TMessage>;
                if (deliveryAction != null && message is TMessage)
                {
                    deliveryAction((TMessage)message);
                }
            }
        }

        private class StrongTinyMessageSubscription<TMessage> : ITinyMessageSubscription
            where TMessage : class, ITinyMessage
        {
            private readonly Action<TMessage> _DeliveryAction;
            private readonly Func<TMessage, bool> _MessageFilter;

            public StrongTinyMessageSubscription(TinyMessageSubscriptionToken subscriptionToken, Action<TMessage> deliveryAction, Func<TMessage, bool> messageFilter)
            {
                SubscriptionToken = subscriptionToken;
                _DeliveryAction = deliveryAction;
                _MessageFilter = messageFilter;
            }

            public TinyMessageSubscriptionToken SubscriptionToken { get; private set; }

            public bool ShouldAttemptDelivery(ITinyMessage message)
            {
                var typedMessage = message as TMessage;
                // Both delegates are held strongly, so only the message type and the filter
                // decide; neither is null because AddSubscription rejects null.
                return typedMessage != null && _MessageFilter(typedMessage);
            }

            public void Deliver(ITinyMessage message)
            {
                if (message is TMessage)
                {
                    _DeliveryAction((TMessage)message);
                }
            }
        }
    }
}
