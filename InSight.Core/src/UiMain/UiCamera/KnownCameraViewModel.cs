using System;
using Caliburn.Micro;
using InSight.Camera;

namespace InSight.UiMain.UiCamera
{
    /// <summary>
    /// One camera in the list of known cameras: whether it is expected (read from and written to
    /// the camera, and raised whenever the camera changes) and, for a network camera, its removal.
    /// </summary>
    public class KnownCameraViewModel : PropertyChangedBase
    {
        private readonly Action<CameraProxy> _onRemove;
        private bool _isExpectedEnabled = true;

        public KnownCameraViewModel(CameraProxy cameraProxy, Action<CameraProxy> onOpen, Action<CameraProxy> onClose,
            Action<CameraProxy> onRemove)
        {
            CameraProxy = cameraProxy;
            _onRemove = onRemove;
            cameraProxy.ChangedEvent += () => NotifyOfPropertyChange(nameof(IsExpected));
        }

        public CameraProxy CameraProxy { get; }

        public bool CameraIsUsb => CameraProxy.IsUsb;

        public bool CameraIsAvailable => CameraProxy.Available;

        public bool IsExpected
        {
            get => CameraProxy.IsExpected;
            set => CameraProxy.IsExpected = value;
        }

        public bool IsExpectedEnabled
        {
            get => _isExpectedEnabled;
            set => Set(ref _isExpectedEnabled, value);
        }

        public void OnRemove()
        {
            _onRemove(CameraProxy);
        }
    }
}
