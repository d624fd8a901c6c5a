// Stand-in for the MvvmCross Messenger plugin (MvvmCross.Plugins.Messenger): publish/subscribe by
// message type. A subscription lasts until its token is disposed. Main-thread subscribers are
// delivered through the dispatcher given to the hub, or at once when it has none.
using System;
using System.Collections.Generic;

namespace MvvmCross.Plugins.Messenger
{
    public abstract class MvxMessage
    {
        protected MvxMessage(object sender)
        {
            Sender = sender;
        }

        public object Sender { get; private set; }
    }

    public sealed class MvxSubscriptionToken : IDisposable
    {
        private Action iDispose;

        internal MvxSubscriptionToken(Action aDispose)
        {
            iDispose = aDispose;
        }

        public void Dispose()
        {
            System.Threading.Interlocked.Exchange(ref iDispose, null)?.Invoke();
        }
    }

    public interface IMvxMessenger
    {
        MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage;
        MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage;
        void Publish<TMessage>(TMessage message) where TMessage : MvxMessage;
    }

    public class MvxMessengerHub : IMvxMessenger
    {
        private readonly Action<Action> iMainThreadDispatcher;
        private readonly Dictionary<Type, List<Action<MvxMessage>>> iSubscriptions = new Dictionary<Type, List<Action<MvxMessage>>>();

        public MvxMessengerHub(Action<Action> aMainThreadDispatcher = null)
        {
            iMainThreadDispatcher = aMainThreadDispatcher;
        }

        /// <summary>
        /// The delivery action is held strongly until the token is disposed, unlike MvvmCross,
        /// whose Subscribe keeps a weak reference by default, so that a subscription ends once its
        /// token is collected.
        /// </summary>
        public MvxSubscriptionToken Subscribe<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            return Add(typeof(TMessage), m => deliveryAction((TMessage)m));
        }

        public MvxSubscriptionToken SubscribeOnMainThread<TMessage>(Action<TMessage> deliveryAction) where TMessage : MvxMessage
        {
            if (iMainThreadDispatcher == null)
            {
                return Subscribe(deliveryAction);
            }
            return Add(typeof(TMessage), m => iMainThreadDispatcher(() => deliveryAction((TMessage)m)));
        }

        public void Publish<TMessage>(TMessage message) where TMessage : MvxMessage
        {
            Action<MvxMessage>[] subscribers;
            lock (iSubscriptions)
            {
                if (!iSubscriptions.TryGetValue(typeof(TMessage), out var list))
                {
                    return;
                }
                subscribers = list.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(message);
            }
        }

        private MvxSubscriptionToken Add(Type aMessageType, Action<MvxMessage> aDelivery)
        {
            lock (iSubscriptions)
            {
                if (!iSubscriptions.TryGetValue(aMessageType, out var list))
                {
                    list = new List<Action<MvxMessage>>();
                    iSubscriptions.Add(aMessageType, list);
                }
                list.Add(aDelivery);
            }
            return new MvxSubscriptionToken(() =>
            {
                lock (iSubscriptions)
                {
                    iSubscriptions[aMessageType].Remove(aDelivery);
                }
            });
        }
    }
}
