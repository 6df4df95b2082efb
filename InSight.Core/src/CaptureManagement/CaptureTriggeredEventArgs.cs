using System;

namespace InSight.CaptureManagement
{
    public class CaptureTriggeredEventArgs
    {
        public CaptureTriggeredEventArgs(string triggerSource, Guid syncGroupId)
        {
            TriggerSource = triggerSource;
            SyncGroupId = syncGroupId;
        }

        /// <summary>
        /// CaptureManager.ManualTrigger or IntervalTrigger.TriggerSource.
        /// </summary>
        public string TriggerSource { get; }

        /// <summary>
        /// Shared by the images the cameras take for this trigger.
        /// </summary>
        public Guid SyncGroupId { get; }
    }
}
