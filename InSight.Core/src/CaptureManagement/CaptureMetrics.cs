/*
 * Keeps one camera's capture statistics from both CaptureManager events: a trigger stamps the time
 * under its sync group id, and this camera's image carrying that id as CaptureSequenceId turns the
 * stamp into a latency. Triggers may arrive on a timer thread and images on the UI thread, so the
 * state changes under _lock and change notification is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;

namespace InSight.CaptureManagement
{
    /// <summary>
    /// Capture figures of one camera: the triggers while it was connected, the images it delivered,
    /// the time from a trigger to the camera's image of it (last and mean) and the time between its
    /// last two images.
    /// </summary>
    public class CaptureMetrics : PropertyChangedBase
    {
        private readonly object _lock = new object();
        private readonly CaptureManager _captureManager;
        private readonly string _cameraId;
        /// <summary>
        /// An entry is removed by the first matching image, so a second image with the same id adds
        /// no latency.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _triggerTimes = new Dictionary<Guid, DateTime>();
        private DateTime _lastImageTime;
        private double _latencySumMs;
        private int _latencyCount;

        public CaptureMetrics(CaptureManager captureManager, string cameraId)
        {
            _captureManager = captureManager;
            _cameraId = cameraId;
            captureManager.CaptureTriggered += OnCaptureTriggered;
            captureManager.ImageReceived += OnImageReceived;
        }

        public int TriggerCount { get; private set; }
        public int ImageCount { get; private set; }
        public double LastLatencyMs { get; private set; }
        public double MeanLatencyMs { get; private set; }
        public double LastIntervalMs { get; private set; }

        private void OnCaptureTriggered(CaptureTriggeredEventArgs args)
        {
            // A trigger while this camera is absent or disconnected is neither counted nor timed.
            if (!_captureManager.CameraManager.CameraList.TryGetValue(_cameraId, out var camera) || !camera.Connected)
            {
                return;
            }
            lock (_lock)
            {
                _triggerTimes[args.SyncGroupId] = DateTime.UtcNow;
                TriggerCount++;
            }
            NotifyOfPropertyChange(nameof(TriggerCount));
        }

        private void OnImageReceived(CaptureImageReceivedEventArgs args)
        {
            if (args.CameraId != _cameraId)
            {
                return;
            }
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                ImageCount++;
                // The first image only sets the reference time, so LastIntervalMs stays 0 until
                // the second one; images 250 ms apart then give 250.
                if (_lastImageTime != default)
                {
                    LastIntervalMs = (now - _lastImageTime).TotalMilliseconds;
                }
                _lastImageTime = now;
                if (_triggerTimes.Remove(args.CaptureSequenceId, out var triggerTime))
                {
                    LastLatencyMs = (now - triggerTime).TotalMilliseconds;
                    _latencySumMs += LastLatencyMs;
                    // The pre-increment counts this latency before dividing: latencies 120 and 80
                    // give a sum of 200 over a count of 2, so the mean is 100.
                    MeanLatencyMs = _latencySumMs / ++_latencyCount;
                }
            }
            // Refresh notifies every property at once, since several of them changed.
            Refresh();
        }
    }
}
