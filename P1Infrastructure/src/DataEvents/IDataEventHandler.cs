/*
 * Callback that Signal invokes with the client id that was given to Subscribe.
 */
namespace P1Infrastructure.DataEvents
{
    public interface IDataEventHandler
    {
        void HandleDataEvent(int clientId, DataEventBase dataEvent);
    }
}
