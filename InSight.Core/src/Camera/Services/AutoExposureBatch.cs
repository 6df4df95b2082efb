using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InSight.UiMain.UiProgressBar;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Runs the auto exposure of several cameras at once behind a progress bar whose cancel stops
    /// them all, then reports the cameras that failed.
    /// </summary>
    public class AutoExposureBatch
    {
        private readonly List<AutoExposureService> _services;
        private readonly CameraManager _cameraManager;
        private readonly string _progressTitle;
        private readonly int _maxTestImages;
        private volatile bool _cancelled;
        private int _started;

        public AutoExposureBatch(IEnumerable<AutoExposureService> services, CameraManager cameraManager, string progressTitle, int maxTestImages)
        {
            _services = services.ToList();
            _cameraManager = cameraManager;
            _progressTitle = progressTitle;
            _maxTestImages = maxTestImages;
        }

        /// <summary>
        /// The names of the cameras that failed, and whether the batch was cancelled.
        /// </summary>
        public event Action<IReadOnlyList<string>, bool> Finished;

        /// <summary>
        /// False, and nothing runs, when the batch ran before, capture is blocked or one of the
        /// services is still running.
        /// </summary>
        public bool Start()
        {
            if (_cameraManager.IsCaptureBlocked || _services.Any(s => s.IsRunning) || Interlocked.Exchange(ref _started, 1) == 1)
            {
                return false;
            }
            var progressBar = ProgressBar.Create(_progressTitle, Cancel);
            progressBar.SetMax(_services.Count);
            var done = 0;
            Task.Run(async () =>
            {
                var results = await Task.WhenAll(_services.Select(async service =>
                {
                    var succeeded = await service.RunAsync(_maxTestImages);
                    progressBar.SetProgress(Interlocked.Increment(ref done));
                    return (service.CameraName, succeeded);
                }));
                progressBar.Close();
                Finished?.Invoke(results.Where(r => !r.succeeded).Select(r => r.CameraName).ToList(), _cancelled);
            });
            return true;
        }

        private void Cancel()
        {
            _cancelled = true;
            _services.ForEach(s => s.Cancel());
        }
    }
}
