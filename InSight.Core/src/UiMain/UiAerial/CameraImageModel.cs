using InSight.CaptureManagement;

namespace InSight.UiMain.UiAerial
{
    /// <summary>
    /// The images of one camera tab's camera; its capture metrics are gathered from the first time
    /// they are asked for.
    /// </summary>
    public class CameraImageModel
    {
        private readonly CaptureManager _captureManager;
        private readonly string _cameraId;
        private CaptureMetrics _captureMetrics;

        public CameraImageModel(CaptureManager captureManager, string cameraId)
        {
            _captureManager = captureManager;
            _cameraId = cameraId;
        }

        public CaptureMetrics GetCaptureMetrics()
        {
            return _captureMetrics ??= new CaptureMetrics(_captureManager, _cameraId);
        }
    }
}
