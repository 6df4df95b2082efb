/*
 * Moves status messages from the project event group's shared queue into the bound Messages list.
 * This happens once at construction and again each time StatusBarQueueUpdated signals. Each read
 * empties the queue, so a queued message is moved once. ClearMessages empties only this window's
 * list.
 */
using Caliburn.Micro;
using InSight.EventGroups;
using P1Infrastructure.DataEvents;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;

namespace InSight.UiStatusBar
{
    /// <summary>
    /// The messages window: every status message the main window queued, oldest first.
    /// </summary>
    public class UiStatusBarViewModel : UiWindow, IDataEventHandler
    {
        private readonly ProjectEventGroup _projectEventGroup;

        public UiStatusBarViewModel(GlobalKeyboardManager keyboardManager, ProjectEventGroup projectEventGroup)
            : base("StatusBarWindow", "Messages", keyboardManager)
        {
            _projectEventGroup = projectEventGroup;
            _projectEventGroup.StatusBarQueueUpdated.Subscribe(this, 0);
            // Picks up messages that were queued before this window existed.
            ReadQueue();
        }

        public BindableCollection<StatusMessage> Messages { get; } = new BindableCollection<StatusMessage>();

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            ReadQueue();
        }

        public void ClearMessages()
        {
            Messages.Clear();
        }

        private void ReadQueue()
        {
            StatusMessage[] queued;
            // Locks the queue object itself, so writers must lock the same object. Copying and
            // clearing under one lock means no message added in between is dropped.
            lock (_projectEventGroup.StatusBarQueue)
            {
                queued = _projectEventGroup.StatusBarQueue.ToArray();
                _projectEventGroup.StatusBarQueue.Clear();
            }

            Messages.AddRange(queued);
        }
    }
}
