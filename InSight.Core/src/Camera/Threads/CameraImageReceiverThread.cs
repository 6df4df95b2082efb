/*
 * Turns a camera's image announcements into downloaded files and notifications, matching each
 * announcement to a capture context. Before a capture is taken, its context is registered with
 * ExpectCapture. The SDK's ImageAvailable event then takes these contexts in order, falling back
 * to a fresh one when none is waiting. The event only queues the download: a background thread
 * runs the downloads one at a time, sets the sequence number and calls a snapshot of the
 * subscribers on the UI thread. Stop ends that thread once the queued downloads are done.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using P1.CameraSdk;
using P1Infrastructure.Logging;
using SdkCamera = P1.CameraSdk.Camera;

namespace InSight.Camera.Threads
{
    /// <summary>
    /// Downloads each image a camera announces into the camera's image folder on a thread of its
    /// own, then calls the subscribers with folder, file name and the context of the capture that
    /// took it, on the UI thread, since they update bound views.
    /// </summary>
    public class CameraImageReceiverThread
    {
        /// <summary>
        /// Guards _camera and _expectedCaptures; the subscriber list is locked on itself.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<Action<string, string, CaptureContext>> _subscribers = new List<Action<string, string, CaptureContext>>();
        /// <summary>
        /// Contexts in capture order: the n-th announced image gets the n-th context, so a capture
        /// that never yields an image has to be taken out with CancelCapture.
        /// </summary>
        private readonly Queue<CaptureContext> _expectedCaptures = new Queue<CaptureContext>();
        /// <summary>
        /// Filled by OnImageAvailable and drained by Run; each entry keeps the camera it came from,
        /// so a later Detach doesn't affect a queued download.
        /// </summary>
        private readonly BlockingCollection<(SdkCamera Camera, CapturedImage Image, CaptureContext Context)> _downloads = new BlockingCollection<(SdkCamera, CapturedImage, CaptureContext)>();
        /// <summary>
        /// Called for each image, so a change of folder takes effect with the next download.
        /// </summary>
        private readonly Func<string> _folder;
        private readonly string _cameraId;
        private SdkCamera _camera;

        internal CameraImageReceiverThread(string cameraId, Func<string> folder)
        {
            _cameraId = cameraId;
            _folder = folder;
            // A background thread, so it doesn't keep the process alive; it waits in Run until
            // downloads are queued or Stop is called.
            new Thread(Run) { IsBackground = true, Name = "Image receiver " + cameraId }.Start();
        }

        public void Subscribe(Action<string, string, CaptureContext> onImageReceived)
        {
            lock (_subscribers)
            {
                _subscribers.Add(onImageReceived);
            }
        }

        public void Unsubscribe(Action<string, string, CaptureContext> onImageReceived)
        {
            lock (_subscribers)
            {
                _subscribers.Remove(onImageReceived);
            }
        }

        internal void Attach(SdkCamera camera)
        {
            lock (_lock)
            {
                _camera = camera;
            }
            camera.ImageAvailable += OnImageAvailable;
        }

        internal void Detach()
        {
            SdkCamera camera;
            lock (_lock)
            {
                camera = _camera;
                _camera = null;
                // The contexts still expected belong to the detached camera and are dropped, so
                // images from a later camera don't take them.
                _expectedCaptures.Clear();
            }
            if (camera != null)
            {
                camera.ImageAvailable -= OnImageAvailable;
            }
        }

        /// <summary>
        /// The next image the camera announces belongs to this capture.
        /// </summary>
        internal void ExpectCapture(CaptureContext captureContext)
        {
            lock (_lock)
            {
                _expectedCaptures.Enqueue(captureContext);
            }
        }

        internal void CancelCapture(CaptureContext captureContext)
        {
            lock (_lock)
            {
                // Rebuilds the queue without that context, keeping the order of the others;
                // nothing changes if the context isn't queued.
                var remaining = _expectedCaptures.Where(c => c != captureContext).ToList();
                _expectedCaptures.Clear();
                remaining.ForEach(_expectedCaptures.Enqueue);
            }
        }

        internal void Stop()
        {
            Detach();
            // Lets Run finish the queued downloads and then end.
            _downloads.CompleteAdding();
        }

        private void OnImageAvailable(CapturedImage image)
        {
            lock (_lock)
            {
                // Stop's Detach clears _camera before CompleteAdding, so no download is queued
                // after that point; Add after CompleteAdding would throw.
                if (_camera == null || _downloads.IsAddingCompleted)
                {
                    return;
                }
                // An image nobody asked for was released by the camera itself or its trigger input.
                var context = _expectedCaptures.Count > 0 ? _expectedCaptures.Dequeue() : new CaptureContext(Guid.NewGuid(), "Camera");
                _downloads.Add((_camera, image, context));
            }
        }

        private void Run()
        {
            foreach (var (camera, image, context) in _downloads.GetConsumingEnumerable())
            {
                var folder = _folder();
                try
                {
                    Directory.CreateDirectory(folder);
                    camera.DownloadImage(image, Path.Combine(folder, image.FileName));
                }
                catch (Exception ex) when (ex is CameraSdkException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    Logger.LogWarning("Image {0} of camera {1} could not be downloaded: {2}", image.FileName, _cameraId, ex.Message);
                    // A failed download skips the notification, so a capture waiting for this
                    // context is never told about it.
                    continue;
                }
                // Set before any subscriber sees the context.
                context.SequenceNumber = image.SequenceNumber;

                Action<string, string, CaptureContext>[] subscribers;
                lock (_subscribers)
                {
                    // A snapshot, so callbacks can subscribe or unsubscribe without changing this
                    // loop.
                    subscribers = _subscribers.ToArray();
                }
                try
                {
                    Execute.OnUIThread(() =>
                    {
                        foreach (var subscriber in subscribers)
                        {
                            subscriber(folder, image.FileName, context);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // An exception from the subscribers is logged here so the thread goes on with
                    // the next download; subscribers after the failing one are not called for this
                    // image.
                    Logger.LogWarning("Image {0} of camera {1} could not be handed on: {2}", image.FileName, _cameraId, ex.Message);
                }
            }
        }
    }
}
