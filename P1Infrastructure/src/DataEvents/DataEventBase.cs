using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace P1Infrastructure.DataEvents
{
    /// <summary>
    /// Untyped base of an observable value. Subscribers are held strongly and called on the thread
    /// that changes the value; a DataEventDispatcher moves the call to its own thread.
    /// </summary>
    public abstract class DataEventBase
    {
        private readonly List<(IDataEventHandler Handler, int ClientId)> _subscribers = new List<(IDataEventHandler, int)>();

        public void Subscribe(IDataEventHandler handler, int clientId)
        {
            lock (_subscribers)
            {
                _subscribers.Add((handler, clientId));
            }
        }

        public void Unsubscribe(IDataEventHandler handler)
        {
            lock (_subscribers)
            {
                _subscribers.RemoveAll(subscriber => subscriber.Handler == handler);
            }
        }

        /// <summary>
        /// Notifies every subscriber without changing the value.
        /// </summary>
        public void Signal()
        {
            (IDataEventHandler Handler, int ClientId)[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber.Handler.HandleDataEvent(subscriber.ClientId, this);
            }
        }

        internal abstract JsonNode ToJson();

        internal abstract void FromJson(JsonNode node);
    }
}
