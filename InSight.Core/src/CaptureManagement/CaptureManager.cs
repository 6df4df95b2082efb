using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InSight.Camera;
using InSight.Camera.Threads;
using InSight.UiStatusBar;
using P1Infrastructure.Logging;

namespace InSight.CaptureManagement
{
    /// <summary>
    /// Releases all connected cameras together and reports each image they deliver. With hardware
    /// synchronization only the lead camera is released; its trigger output releases the others.
    /// </summary>
    public class CaptureManager
    {
        public const string ManualTrigger = "ManualCapture";
        private readonly Dictionary<CameraProxy, Action<string, string, CaptureContext>> _receivers = new Dictionary<CameraProxy, Action<string, string, CaptureContext>>();

        internal CaptureManager(CameraManager cameraManager)
        {
            CameraManager = cameraManager;
        }

        public event Action<CaptureTriggeredEventArgs> CaptureTriggered;

        /// <summary>
        /// Raised on the UI thread for every image a camera delivers, whoever released it.
        /// </summary>
        public event Action<CaptureImageReceivedEventArgs> ImageReceived;

        public CameraManager CameraManager { get; }

        public void ManualCapture()
        {
            Capture(ManualTrigger);
        }

        /// <summary>
        /// Releases the connected cameras under one sync group id; false when capture is blocked or
        /// no camera is connected, and then CaptureTriggered is not raised.
        /// </summary>
        internal bool Capture(string triggerSource)
        {
            if (CameraManager.IsCaptureBlocked)
            {
                Logger.LogWarning("{0} blocked: two cameras store their images in the same folder", triggerSource);
                StatusBar.Status("Capture blocked: image folder is not unique");
                return false;
            }
            var cameras = CameraManager.CameraList.Values.Where(c => c.Connected).ToList();
            if (cameras.Count == 0)
            {
                Logger.LogDebug("{0}: no camera connected", triggerSource);
                return false;
            }

            var syncGroupId = Guid.NewGuid();
            CaptureTriggered?.Invoke(new CaptureTriggeredEventArgs(triggerSource, syncGroupId));
            var lead = CameraManager.HardwareLead;
            foreach (var camera in cameras)
            {
                camera.Capture(new CaptureContext(syncGroupId, triggerSource), lead == null || camera == lead);
            }
            return true;
        }

        internal void Attach(CameraProxy cameraProxy)
        {
            Action<string, string, CaptureContext> receiver = (folder, fileName, captureContext) =>
                ImageReceived?.Invoke(new CaptureImageReceivedEventArgs(cameraProxy.Id, Path.Combine(folder, fileName), captureContext));
            lock (_receivers)
            {
                _receivers[cameraProxy] = receiver;
            }
            cameraProxy.ImageReceiverThread.Subscribe(receiver);
        }

        internal void Detach(CameraProxy cameraProxy)
        {
            Action<string, string, CaptureContext> receiver;
            lock (_receivers)
            {
                if (!_receivers.Remove(cameraProxy, out receiver))
                {
                    return;
                }
            }
            cameraProxy.ImageReceiverThread.Unsubscribe(receiver);
        }
    }
}
