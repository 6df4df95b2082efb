using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Caliburn.Micro;
using InSight.Camera.Services;
using InSight.Camera.Threads;
using P1.CameraSdk;
using P1Infrastructure.Logging;
using SdkCamera = P1.CameraSdk.Camera;

namespace InSight.Camera
{
    /// <summary>
    /// One camera the program knows, attached or not: a USB camera by its serial number or a
    /// network camera by its IP address. Connect opens it through the camera SDK in the background;
    /// property changes, readiness and downloaded images are passed on while it is open.
    /// </summary>
    public class CameraProxy
    {
        private readonly object _lock = new object();
        private readonly FocusControlService _focusControlService;
        private readonly Dictionary<uint, List<Action<uint>>> _propertySubscribers = new Dictionary<uint, List<Action<uint>>>();
        private SdkCamera _camera;
        private bool _isConnecting;
        private bool _isTerminated;
        private bool _isExpected;
        private bool _available;
        private string _lastConnectError;

        internal CameraProxy(string id, bool isUsb, string serialNo, string name, string ipAddress, bool isExpected,
            FocusControlService focusControlService, Func<CameraProxy, string> imageFolder)
        {
            Id = id;
            IsUsb = isUsb;
            SerialNo = serialNo;
            Name = name;
            IpAddress = ipAddress;
            _isExpected = isExpected;
            _focusControlService = focusControlService;
            ImageReceiverThread = new CameraImageReceiverThread(id, () => imageFolder(this));
        }

        /// <summary>
        /// Raised on the UI thread.
        /// </summary>
        public event Action ConnectedEvent;

        /// <summary>
        /// Raised on the UI thread.
        /// </summary>
        public event Action DisconnectedEvent;

        /// <summary>
        /// Raised when the name, expected state or focus lens state changes.
        /// </summary>
        public event Action ChangedEvent;
        public event Action<bool> ReadyForCaptureChanged;

        /// <summary>
        /// Raised when Available or Connected changes.
        /// </summary>
        internal event Action<CameraProxy> StateChanged;

        /// <summary>
        /// The key of the camera in CameraManager.CameraList: the serial number of a USB camera,
        /// the IP address of a network camera.
        /// </summary>
        public string Id { get; }
        public bool IsUsb { get; }

        /// <summary>
        /// Empty for a network camera until it has been connected once.
        /// </summary>
        public string SerialNo { get; private set; }

        /// <summary>
        /// The name the user gave a network camera, or the model name a USB camera reports.
        /// </summary>
        public string Name { get; private set; }
        public string IpAddress { get; }

        public string NiceName => !string.IsNullOrEmpty(Name) ? Name : !string.IsNullOrEmpty(SerialNo) ? SerialNo : Id;

        public string DisplayName => !string.IsNullOrEmpty(SerialNo) && NiceName != SerialNo ? $"{NiceName} ({SerialNo})" : NiceName;

        public CameraImageReceiverThread ImageReceiverThread { get; }

        /// <summary>
        /// The open camera, null while disconnected.
        /// </summary>
        public SdkCamera Camera
        {
            get
            {
                lock (_lock)
                {
                    return _camera;
                }
            }
        }

        public bool Connected => Camera != null;

        /// <summary>
        /// A USB camera is available while discovery finds it, a network camera while it answers.
        /// </summary>
        public bool Available
        {
            get => _available;
            internal set
            {
                if (_available == value)
                {
                    return;
                }
                _available = value;
                StateChanged?.Invoke(this);
            }
        }

        /// <summary>
        /// Expected cameras get a connection and are shown; setting it raises ChangedEvent.
        /// </summary>
        public bool IsExpected
        {
            get => _isExpected;
            set
            {
                if (_isExpected == value)
                {
                    return;
                }
                _isExpected = value;
                ChangedEvent?.Invoke();
            }
        }

        public bool IsReadyForCapture => Camera?.IsReadyForCapture ?? false;

        public string GetId()
        {
            return Id;
        }

        /// <summary>
        /// Opens the camera in the background unless it is open, opening or terminated.
        /// </summary>
        public void Connect()
        {
            lock (_lock)
            {
                if (_isTerminated || _camera != null || _isConnecting)
                {
                    return;
                }
                _isConnecting = true;
            }
            Task.Run(Open);
        }

        public void Disconnect()
        {
            SdkCamera camera;
            lock (_lock)
            {
                camera = _camera;
                _camera = null;
            }
            if (camera == null)
            {
                return;
            }
            camera.PropertyChanged -= OnPropertyChanged;
            camera.ReadyForCaptureChanged -= OnReadyForCaptureChanged;
            camera.Disconnected -= Disconnect;
            ImageReceiverThread.Detach();
            camera.Close();
            Logger.LogInformation("Camera {0} disconnected", NiceName);
            StateChanged?.Invoke(this);
            Execute.OnUIThread(() => DisconnectedEvent?.Invoke());
            ReadyForCaptureChanged?.Invoke(false);
        }

        /// <summary>
        /// Closes the camera for good: it is not connected again and its image thread ends.
        /// </summary>
        public void Terminate()
        {
            lock (_lock)
            {
                _isTerminated = true;
            }
            Disconnect();
            ImageReceiverThread.Stop();
        }

        /// <summary>
        /// Takes an image; with release false the camera is left to its hardware trigger input and
        /// the image is only expected. False when the camera is not open or refuses.
        /// </summary>
        internal bool Capture(CaptureContext captureContext, bool release)
        {
            var camera = Camera;
            if (camera == null)
            {
                return false;
            }
            ImageReceiverThread.ExpectCapture(captureContext);
            if (!release)
            {
                return true;
            }
            try
            {
                camera.TriggerCapture();
                return true;
            }
            catch (CameraSdkException ex)
            {
                ImageReceiverThread.CancelCapture(captureContext);
                Logger.LogWarning("Camera {0} could not capture: {1}", NiceName, ex.Message);
                return false;
            }
        }

        public void SubscribeToProperty(uint propertyId, Action<uint> onChanged)
        {
            lock (_propertySubscribers)
            {
                if (!_propertySubscribers.TryGetValue(propertyId, out var subscribers))
                {
                    subscribers = new List<Action<uint>>();
                    _propertySubscribers[propertyId] = subscribers;
                }
                subscribers.Add(onChanged);
            }
        }

        public void UnsubscribeFromProperty(uint propertyId, Action<uint> onChanged)
        {
            lock (_propertySubscribers)
            {
                if (_propertySubscribers.TryGetValue(propertyId, out var subscribers))
                {
                    subscribers.Remove(onChanged);
                }
            }
        }

        #region Focus lens

        public bool IsFocusControlSupported => _focusControlService.IsSupported(Camera);
        public double MinTargetDistance => _focusControlService.GetRange(Camera, PropertyIds.FocusDistance).Minimum;
        public double MaxTargetDistance => _focusControlService.GetRange(Camera, PropertyIds.FocusDistance).Maximum;

        /// <summary>
        /// Focus distance in metres of the encoder target.
        /// </summary>
        public double DistanceTarget => _focusControlService.Get(Camera, PropertyIds.FocusDistance);
        public int MinEncoderTarget => (int)_focusControlService.GetRange(Camera, PropertyIds.FocusEncoderTarget).Minimum;
        public int MaxEncoderTarget => (int)_focusControlService.GetRange(Camera, PropertyIds.FocusEncoderTarget).Maximum;

        public int EncoderTarget
        {
            get => (int)_focusControlService.Get(Camera, PropertyIds.FocusEncoderTarget);
            set => _focusControlService.SetEncoderTarget(Camera, value);
        }

        /// <summary>
        /// How far the lens still is from the encoder target; 0 once it is there.
        /// </summary>
        public int TargetDifference => EncoderTarget - (int)_focusControlService.Get(Camera, PropertyIds.FocusEncoderPosition);

        #endregion

        private void Open()
        {
            SdkCamera camera = null;
            string error = null;
            try
            {
                camera = IsUsb ? Sdk.Get.OpenUsbCamera(SerialNo) : Sdk.Get.OpenIpCamera(IpAddress);
            }
            catch (CameraSdkException ex)
            {
                error = ex.Message;
            }

            lock (_lock)
            {
                _isConnecting = false;
                if (camera != null && !_isTerminated)
                {
                    _camera = camera;
                    _lastConnectError = null;
                }
            }
            if (camera == null)
            {
                // Retries come every discovery round, so a camera that stays away is logged once.
                if (error != _lastConnectError)
                {
                    Logger.LogWarning("Camera {0} could not be opened: {1}", NiceName, error);
                    _lastConnectError = error;
                }
                if (!IsUsb)
                {
                    Available = false;
                }
                return;
            }
            if (Camera != camera)
            {
                camera.Close();
                return;
            }

            SerialNo = camera.SerialNumber;
            if (string.IsNullOrEmpty(Name))
            {
                Name = camera.Name;
            }
            camera.PropertyChanged += OnPropertyChanged;
            camera.ReadyForCaptureChanged += OnReadyForCaptureChanged;
            camera.Disconnected += Disconnect;
            ImageReceiverThread.Attach(camera);
            Logger.LogInformation("Camera {0} connected", DisplayName);

            _available = true;
            StateChanged?.Invoke(this);
            Execute.OnUIThread(() => ConnectedEvent?.Invoke());
            ChangedEvent?.Invoke();
            ReadyForCaptureChanged?.Invoke(camera.IsReadyForCapture);
        }

        private void OnPropertyChanged(uint propertyId)
        {
            Action<uint>[] subscribers;
            lock (_propertySubscribers)
            {
                subscribers = _propertySubscribers.TryGetValue(propertyId, out var list) ? list.ToArray() : Array.Empty<Action<uint>>();
            }
            foreach (var subscriber in subscribers)
            {
                subscriber(propertyId);
            }
            if (propertyId == PropertyIds.FocusEncoderTarget || propertyId == PropertyIds.FocusEncoderPosition || propertyId == PropertyIds.FocusDistance)
            {
                ChangedEvent?.Invoke();
            }
        }

        private void OnReadyForCaptureChanged(bool isReady)
        {
            ReadyForCaptureChanged?.Invoke(isReady);
        }
    }
}
