/*
 * Links one camera proxy to the tab that shows it. Proxy changes become callbacks to the owning
 * page, and the shared alarm manager's list changes become the tab's AlarmLevel. Images come
 * through the proxy's image receiver thread: Connect subscribes to it and Close unsubscribes. The
 * _isReceiving flag keeps repeated Connect or Close calls from subscribing twice or unsubscribing
 * a handler that was never added. Connects and disconnects are forwarded as CameraConnectedEvent
 * with the proxy and true or false.
 */
using System;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.Camera.Threads;
using InSight.CaptureManagement;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain.UiAerial
{
    /// <summary>
    /// The settings tab of one camera. Between Connect and Close it passes on the path of every
    /// image the camera delivers (auto exposure test shots excepted); it reports each change of the
    /// camera's expected state, and its alarm level is the number of the camera's active alarms.
    /// </summary>
    public class AerialCameraViewModel : TabViewModel
    {
        private readonly CaptureManager _captureManager;
        private readonly Action<AerialCameraViewModel> _onCameraProxyChanged;
        private readonly Action<string> _onImageReceived;
        /// <summary>
        /// Last expected state seen, so only a real change of IsExpected reaches
        /// _onCameraProxyChanged.
        /// </summary>
        private bool _isExpected;
        private bool _isReceiving;

        public AerialCameraViewModel(string name, IPreviewKeyboardHandler keyboardHandler, IWindowManager windowManager,
            CameraProxy cameraProxy, CaptureManager captureManager, CameraFirmwareService cameraFirmwareService,
            CameraTimeSyncService cameraTimeSyncService, CameraPropertyService cameraPropertyService,
            CameraHwTriggerService cameraHwTriggerService, Action<AerialCameraViewModel> onCameraProxyChanged,
            Action<string> onImageReceived, Action<string, bool> selectImageForViewing, CameraSettingsSet cameraSettingsSet)
            : base(name)
        {
            CameraProxy = cameraProxy;
            // Bound to this camera's Id, so the metrics it gathers are this camera's only.
            ImageModel = new CameraImageModel(captureManager, cameraProxy.Id);
            _captureManager = captureManager;
            _onCameraProxyChanged = onCameraProxyChanged;
            _onImageReceived = onImageReceived;
            _isExpected = cameraProxy.IsExpected;
            cameraProxy.ChangedEvent += OnCameraChanged;
            cameraProxy.ConnectedEvent += () => CameraConnectedEvent?.Invoke(cameraProxy, true);
            cameraProxy.DisconnectedEvent += () => CameraConnectedEvent?.Invoke(cameraProxy, false);
            // The alarm manager is shared by all cameras; OnAlarmListChanged picks out this
            // camera's list.
            captureManager.CameraManager.AlarmManager.AlarmListChanged += OnAlarmListChanged;
        }

        public event Action<CameraProxy, bool> CameraConnectedEvent;

        public CameraProxy CameraProxy { get; }

        public CameraImageModel ImageModel { get; }

        public bool IsConnected => CameraProxy.Connected;

        public void Connect()
        {
            if (!_isReceiving)
            {
                _isReceiving = true;
                CameraProxy.ImageReceiverThread.Subscribe(OnImageReceived);
            }
            // The proxy is asked to connect even when this tab is already receiving.
            CameraProxy.Connect();
        }

        public void Close()
        {
            if (_isReceiving)
            {
                _isReceiving = false;
                CameraProxy.ImageReceiverThread.Unsubscribe(OnImageReceived);
            }
            CameraProxy.Disconnect();
        }

        private void OnCameraChanged()
        {
            // ChangedEvent fires on any change of the proxy, so changes that leave the expected
            // state alone return here.
            if (CameraProxy.IsExpected == _isExpected)
            {
                return;
            }
            _isExpected = CameraProxy.IsExpected;
            _onCameraProxyChanged(this);
        }

        private void OnImageReceived(string folder, string fileName, CaptureContext captureContext)
        {
            // Example: an auto exposure shot with 2 remaining images is dropped, and the last one,
            // with 0 remaining, is passed on.
            if (captureContext.IsAutoExposure && captureContext.AutoExposureRemainingImages > 0)
            {
                return;
            }
            _onImageReceived(Path.Combine(folder, fileName));
        }

        private void OnAlarmListChanged()
        {
            // Lists are matched by the camera's NiceName. A camera without a list gets level 0.
            var alarmList = _captureManager.CameraManager.AlarmManager.AlarmLists.FirstOrDefault(l => l.Name == CameraProxy.NiceName);
            var alarmLevel = alarmList?.ActiveAlarms.Count ?? 0;
            // Set on the UI thread because the setter raises binding notifications and AlarmEvent.
            Execute.OnUIThread(() => AlarmLevel = alarmLevel);
        }
    }
}
