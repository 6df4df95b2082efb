using System;
using InSight.Camera.Threads;

namespace InSight.CaptureManagement
{
    public class CaptureImageReceivedEventArgs
    {
        public CaptureImageReceivedEventArgs(string cameraId, string fullPath, CaptureContext captureContext)
        {
            CameraId = cameraId;
            FullPath = fullPath;
            CaptureContext = captureContext;
        }

        public string CameraId { get; }
        public string FullPath { get; }
        public CaptureContext CaptureContext { get; }

        /// <summary>
        /// The camera's number of the image.
        /// </summary>
        public int SequenceNumber => CaptureContext.SequenceNumber;

        /// <summary>
        /// The SyncGroupId of the trigger that took the image.
        /// </summary>
        public Guid CaptureSequenceId => CaptureContext.CaptureSequenceId;
    }
}
