using System.Windows.Threading;

namespace P1Infrastructure.DataEvents
{
    /// <summary>
    /// Subscribes on behalf of a handler and moves each event onto the handler's dispatcher. It
    /// lives in the WPF assembly because it needs the WPF dispatcher.
    /// </summary>
    public class DataEventDispatcher : IDataEventHandler
    {
        private readonly IDataEventHandler _handler;
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherPriority _priority;

        public DataEventDispatcher(IDataEventHandler handler, Dispatcher dispatcher, DispatcherPriority priority)
        {
            _handler = handler;
            _dispatcher = dispatcher;
            _priority = priority;
        }

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            _dispatcher.InvokeAsync(() => _handler.HandleDataEvent(clientId, dataEvent), _priority);
        }
    }
}
