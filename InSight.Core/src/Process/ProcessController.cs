/*
 * Reacts to changes in the image list and to ProcessManager's start and end event; both handlers
 * are moved onto the UI thread. OnImagesChanged collects paths not seen before into
 * _pendingImages. StartPending starts them either immediately or, during a run, once OnProcessing
 * sees that run end. OnProcessing times each run and, for automatic runs only, stores the
 * milliseconds per image in the shared estimate event, which UpdateEstimate multiplies by the
 * image count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Caliburn.Micro;
using InSight.ImageFiles;
using InSight.UiMain;
using P1Infrastructure.DataEvents;

namespace InSight.Process
{
    /// <summary>
    /// Drives the process controls: shows the estimated time for the loaded images, marks runs as
    /// they start and end, and, when auto-processing is on, selects the images that were dropped
    /// in and processes them (after the current run if one is going). The time per image is
    /// learnt from these automatic runs.
    /// </summary>
    public class ProcessController : IDataEventHandler
    {
        private readonly ImageFileManager _imageFileManager;
        private readonly ProcessControlViewModel _processControlViewModel;
        private readonly DataEvent<int> _estimatedProcessingTimeMs;
        /// <summary>
        /// Seeded in the constructor with the paths already loaded, so those are never
        /// auto-processed. A path that is removed and added again stays in the set and is not
        /// treated as new.
        /// </summary>
        private readonly HashSet<string> _seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ImageFile> _pendingImages = new List<ImageFile>();
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private int _autoRunImageCount;
        private int _runImageCount;

        public ProcessController(ImageFileManager imageFileManager, ProcessManager processManager,
                                 ProcessControlViewModel processControlViewModel, DataEvent<int> estimatedProcessingTimeMs)
        {
            _imageFileManager = imageFileManager;
            _processControlViewModel = processControlViewModel;
            _estimatedProcessingTimeMs = estimatedProcessingTimeMs;

            _seenPaths.UnionWith(imageFileManager.Images.Select(i => i.ScpRawPath));
            imageFileManager.ImagesChangedEvent += () => Execute.OnUIThread(OnImagesChanged);
            processManager.ProcessProjectEvent += isRunning => Execute.OnUIThread(() => OnProcessing(isRunning));
            // Changes to the estimate from anywhere reach HandleDataEvent, which refreshes the
            // text on the UI thread.
            estimatedProcessingTimeMs.Subscribe(this, 0);
            UpdateEstimate();
        }

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            Execute.OnUIThread(UpdateEstimate);
        }

        private void OnImagesChanged()
        {
            // Add returns true only for a path not seen before, and ToList runs the filter exactly
            // once, so each path is reported once.
            var added = _imageFileManager.Images.Where(i => _seenPaths.Add(i.ScpRawPath)).ToList();
            UpdateEstimate();
            if (added.Count == 0 || !_processControlViewModel.IsAutoProcessingEnabled)
            {
                return;
            }

            _pendingImages.AddRange(added);
            if (!_processControlViewModel.IsProcessing)
            {
                StartPending();
            }
        }

        private void StartPending()
        {
            // Drops pending images that left the list while they waited for a run.
            var images = _pendingImages.Where(_imageFileManager.Images.Contains).ToList();
            _pendingImages.Clear();
            if (images.Count == 0)
            {
                return;
            }

            _imageFileManager.Select(images);
            // The count is picked up only if OnProcessing(true) runs while Start is executing. It
            // is cleared afterwards so that a later manual run is not timed as an automatic one.
            _autoRunImageCount = images.Count;
            _processControlViewModel.Start();
            _autoRunImageCount = 0;
        }

        private void OnProcessing(bool isRunning)
        {
            _processControlViewModel.IsProcessing = isRunning;
            if (isRunning)
            {
                // Manual runs arrive with a count of 0, so their duration never changes the
                // estimate.
                _runImageCount = _autoRunImageCount;
                _autoRunImageCount = 0;
                _stopwatch.Restart();
                return;
            }

            _stopwatch.Stop();
            if (_runImageCount > 0)
            {
                // Whole milliseconds per image: a 60,000 ms run over 20 images stores 3000.
                _estimatedProcessingTimeMs.Data = (int)(_stopwatch.ElapsedMilliseconds / _runImageCount);
                _runImageCount = 0;
            }

            // Starts the images that were dropped in while this run was going.
            StartPending();
        }

        private void UpdateEstimate()
        {
            var count = _imageFileManager.Images.Count;
            // The product is computed in double, so a large count times a large per-image time
            // cannot overflow int. For example, 150 images at 3000 ms give 450,000 ms, shown as
            // "00:07:30".
            var estimate = TimeSpan.FromMilliseconds((double)count * _estimatedProcessingTimeMs.Data);
            _processControlViewModel.EstimatedTimeText = count == 0 ? string.Empty : $"About {estimate:hh\\:mm\\:ss} for {count} images";
        }
    }
}
