using System;
using System.Collections.Generic;
using InSight.UiStatusBar;
using P1Infrastructure.DataEvents;

namespace InSight.EventGroups
{
    /// <summary>
    /// Events of the open project and the status-bar message queue the status window reads.
    /// </summary>
    public class ProjectEventGroup
    {
        public DataEvent<bool> IsFilesImported { get; } = new DataEvent<bool>(false);
        public DataEvent<Guid> SelectedThumbnailImageId { get; } = new DataEvent<Guid>(Guid.Empty);

        /// <summary>
        /// Shared between threads: lock on the queue itself for every access.
        /// </summary>
        public Queue<StatusMessage> StatusBarQueue { get; } = new Queue<StatusMessage>();

        /// <summary>
        /// Signalled after messages are queued; its value is not used.
        /// </summary>
        public DataEvent<bool> StatusBarQueueUpdated { get; } = new DataEvent<bool>(false);
    }
}
