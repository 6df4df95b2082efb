using System;

namespace InSight.Camera.Threads
{
    /// <summary>
    /// Why and in which round an image was taken; handed on with the downloaded file.
    /// </summary>
    public class CaptureContext
    {
        public CaptureContext(Guid captureSequenceId, string triggerSource)
        {
            CaptureSequenceId = captureSequenceId;
            TriggerSource = triggerSource;
        }

        /// <summary>
        /// Shared by the images all cameras take for one trigger.
        /// </summary>
        public Guid CaptureSequenceId { get; }
        public string TriggerSource { get; }

        /// <summary>
        /// A shot of an auto exposure run.
        /// </summary>
        public bool IsAutoExposure { get; init; }

        /// <summary>
        /// Shots the auto exposure run may still take after this one; 0 for its final image.
        /// </summary>
        public int AutoExposureRemainingImages { get; init; }

        /// <summary>
        /// The camera's number of the image, set when it is downloaded.
        /// </summary>
        public int SequenceNumber { get; internal set; }
    }
}
