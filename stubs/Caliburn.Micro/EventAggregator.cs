// Replacement for Caliburn.Micro's IEventAggregator / EventAggregator: keeps its subscribers.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    public interface IEventAggregator
    {
        void Subscribe(object subscriber);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<object> subscribers = new List<object>();

        public void Subscribe(object subscriber)
        {
            // Subscribers are held strongly and never published to, unlike Caliburn, which keeps
            // weak references and publishes.
            if (!subscribers.Contains(subscriber))
            {
                subscribers.Add(subscriber);
            }
        }
    }
}
