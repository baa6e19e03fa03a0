// Stand-in for Caliburn.Micro 3.x's event aggregator (IHandle<T>, IEventAggregator,
// EventAggregator, PublishOnUIThread/PublishOnUIThreadAsync): written from the app's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    /// <summary>Marks a subscriber; the typed form says which messages it takes.</summary>
    public interface IHandle
    {
    }

    public interface IHandle<TMessage> : IHandle
    {
        void Handle(TMessage message);
    }

    public interface IEventAggregator
    {
        void Subscribe(object subscriber);

        /// <summary>Hands the message to every matching subscriber through <paramref name="marshal"/>.</summary>
        void Publish(object message, System.Action<System.Action> marshal);
    }

    /// <summary>
    /// Holds subscribers weakly (a subscriber that is no longer used is dropped) and delivers each
    /// message to every subscriber with an IHandle&lt;T&gt; whose T the message's type matches.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<WeakReference> _subscribers = new List<WeakReference>();

        public void Subscribe(object subscriber)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }

            lock (_subscribers)
            {
                if (_subscribers.All(x => !ReferenceEquals(x.Target, subscriber)))
                {
                    _subscribers.Add(new WeakReference(subscriber));
                }
            }
        }

        public void Publish(object message, System.Action<System.Action> marshal)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            List<object> targets;
            lock (_subscribers)
            {
                _subscribers.RemoveAll(x => !x.IsAlive);
                targets = _subscribers.Select(x => x.Target).Where(x => x != null).ToList();
            }

            marshal(() =>
            {
                foreach (var target in targets)
                {
                    foreach (var handle in HandlersFor(target.GetType(), message.GetType()))
                    {
                        try
                        {
                            handle.Invoke(target, new[] { message });
                        }
                        catch (TargetInvocationException ex) when (ex.InnerException != null)
                        {
                            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        }
                    }
                }
            });
        }

        private static IEnumerable<MethodInfo> HandlersFor(Type subscriberType, Type messageType)
        {
            return subscriberType.GetInterfaces()
                .Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IHandle<>)
                    && x.GetGenericArguments()[0].IsAssignableFrom(messageType))
                .Select(x => x.GetMethod(nameof(IHandle<object>.Handle)));
        }
    }

    public static class EventAggregatorExtensions
    {
        /// <summary>Delivers the message on the UI thread and returns when it was handled.</summary>
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.OnUIThread);
        }

        /// <summary>Delivers the message on the UI thread; the task ends when it was handled.</summary>
        public static Task PublishOnUIThreadAsync(this IEventAggregator eventAggregator, object message)
        {
            Task task = Task.CompletedTask;
            eventAggregator.Publish(message, action => task = action.OnUIThreadAsync());
            return task;
        }
    }
}
