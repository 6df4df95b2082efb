using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using InSight.Camera.Threads;
using InSight.Camera.UiViewModels;
using P1.CameraSdk;
using P1Infrastructure.Logging;

namespace InSight.Camera.Services
{
    /// <summary>
    /// Auto exposure of one camera: test shots are taken and the exposure compensation corrected
    /// by each shot's deviation from mid grey until it is within ToleranceEv, then a final image is
    /// taken. The shots are flagged in their CaptureContext, the final one with no images remaining.
    /// </summary>
    public class AutoExposureService
    {
        public const string TriggerSource = "AutoExposure";
        private const double ToleranceEv = 0.3;
        private static readonly TimeSpan ImageTimeout = TimeSpan.FromSeconds(30);
        private readonly CameraProxy _cameraProxy;
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        private volatile bool _isRunning;

        public AutoExposureService(CameraProxy cameraProxy)
        {
            _cameraProxy = cameraProxy;
        }

        public bool IsRunning => _isRunning;

        internal string CameraName => _cameraProxy.NiceName;

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        /// <summary>
        /// True when the exposure was brought within the tolerance in at most maxTestImages shots.
        /// </summary>
        internal async Task<bool> RunAsync(int maxTestImages)
        {
            _cancellation = new CancellationTokenSource();
            var cancellationToken = _cancellation.Token;
            _isRunning = true;
            try
            {
                var converged = false;
                for (var shot = 0; shot < maxTestImages; shot++)
                {
                    var path = await CaptureAsync(maxTestImages - shot, cancellationToken);
                    var preview = path == null ? null : ImagePreviewService.ExtractPreview(path);
                    if (preview == null || !preview.ExposureDeviationValid)
                    {
                        return false;
                    }
                    if (Math.Abs(preview.ExposureDeviation) <= ToleranceEv)
                    {
                        converged = true;
                        break;
                    }
                    if (!Correct(preview.ExposureDeviation))
                    {
                        break;
                    }
                }
                await CaptureAsync(0, cancellationToken);
                return converged;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                _isRunning = false;
            }
        }

        /// <summary>
        /// Moves the exposure compensation by -deviation within its range; false when it can't
        /// move, so further shots would not change anything.
        /// </summary>
        private bool Correct(float deviation)
        {
            var camera = _cameraProxy.Camera;
            if (camera == null)
            {
                return false;
            }
            try
            {
                var current = camera.GetProperty(PropertyIds.ExposureCompensation).Number;
                var range = camera.GetPropertyRange(PropertyIds.ExposureCompensation);
                var target = current - deviation;
                if (range.Step > 0)
                {
                    target = Math.Round(target / range.Step) * range.Step;
                }
                target = Math.Clamp(target, range.Minimum, range.Maximum);
                if (target == current)
                {
                    return false;
                }
                camera.SetProperty(PropertyIds.ExposureCompensation, new PropertyValue(target));
                return true;
            }
            catch (CameraSdkException ex)
            {
                Logger.LogWarning("Exposure of camera {0} could not be corrected: {1}", CameraName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes one shot and waits for its file; null when the camera did not capture or no image
        /// came within ImageTimeout.
        /// </summary>
        private async Task<string> CaptureAsync(int remainingImages, CancellationToken cancellationToken)
        {
            var captureContext = new CaptureContext(Guid.NewGuid(), TriggerSource) { IsAutoExposure = true, AutoExposureRemainingImages = remainingImages };
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string, CaptureContext> onImage = (folder, fileName, context) =>
            {
                if (context == captureContext)
                {
                    received.TrySetResult(Path.Combine(folder, fileName));
                }
            };
            _cameraProxy.ImageReceiverThread.Subscribe(onImage);
            try
            {
                if (!_cameraProxy.Capture(captureContext, true))
                {
                    return null;
                }
                var finished = await Task.WhenAny(received.Task, Task.Delay(ImageTimeout, cancellationToken));
                cancellationToken.ThrowIfCancellationRequested();
                return finished == received.Task ? received.Task.Result : null;
            }
            finally
            {
                _cameraProxy.ImageReceiverThread.Unsubscribe(onImage);
            }
        }
    }
}
