/*
 * Keeps the Cameras rows in step with the camera manager's list, using each camera's NiceName as
 * the row key. InitializeCaptureManager hooks the list-changed event and then runs UpdateCameras
 * once. UpdateCameras removes rows whose name has left the list, adds a row with new
 * CaptureMetrics for each new name, and subscribes to each proxy's connect and disconnect events.
 * Those events set IsConnected on the matching row through UpdateCameraConnectionStatus, and the
 * row raises a property change for the bound view.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using InSight.Camera;
using InSight.CaptureManagement;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;

namespace InSight.UiPerformanceDashboard
{
    /// <summary>
    /// The test mode dashboard: one row of capture metrics per camera, by name, with its
    /// connection state. Once it has the capture manager it keeps a row for every camera the
    /// camera manager knows.
    /// </summary>
    public class PerformanceDashboardWindowViewModel : UiWindow
    {
        /// <summary>
        /// Records proxies whose events are already hooked. A proxy stays here after its row is
        /// removed, so a camera that comes back is not subscribed a second time.
        /// </summary>
        private readonly HashSet<CameraProxy> _subscribedCameras = new HashSet<CameraProxy>();
        private CaptureManager _captureManager;

        public PerformanceDashboardWindowViewModel(GlobalKeyboardManager keyboardManager)
            : base("PerformanceDashboard", "Performance Dashboard", keyboardManager)
        {
        }

        public BindableCollection<DashboardCamera> Cameras { get; } = new BindableCollection<DashboardCamera>();

        public void InitializeCaptureManager(CaptureManager captureManager)
        {
            // Passing the same manager again does nothing, so UpdateCameras is not attached to its
            // event twice.
            if (_captureManager == captureManager)
            {
                return;
            }
            _captureManager = captureManager;
            captureManager.CameraManager.CameraListChangedEvent += UpdateCameras;
            // Called directly so cameras already in the list get rows before any change event
            // fires.
            UpdateCameras(captureManager.CameraManager.CameraList);
        }

        public void AddCamera(string name, CaptureMetrics captureMetrics, bool isConnected)
        {
            // Names act as unique keys. A call with a name that already has a row leaves that row,
            // its metrics and its state unchanged.
            if (Cameras.All(c => c.Name != name))
            {
                Cameras.Add(new DashboardCamera(name, captureMetrics) { IsConnected = isConnected });
            }
        }

        public void SubscribeToCameraProxy(CameraProxy cameraProxy, string name)
        {
            if (_subscribedCameras.Add(cameraProxy))
            {
                // Each lambda captures the name given here, so later events look up the row by
                // that name.
                cameraProxy.ConnectedEvent += () => UpdateCameraConnectionStatus(name, true);
                cameraProxy.DisconnectedEvent += () => UpdateCameraConnectionStatus(name, false);
            }
        }

        public void UpdateCameraConnectionStatus(string name, bool isConnected)
        {
            var camera = Cameras.FirstOrDefault(c => c.Name == name);
            if (camera != null)
            {
                camera.IsConnected = isConnected;
            }
        }

        public void RemoveCamera(string name)
        {
            var camera = Cameras.FirstOrDefault(c => c.Name == name);
            if (camera != null)
            {
                Cameras.Remove(camera);
            }
        }

        private void UpdateCameras(ConcurrentDictionary<string, CameraProxy> cameraList)
        {
            var cameras = cameraList.Values.ToList();
            // The stale rows are copied to a list first because RemoveCamera changes Cameras, and
            // changing a collection while enumerating it throws. For example, list {A, B} with
            // rows {A, C} removes C here, and the loop below adds B.
            foreach (var row in Cameras.Where(r => cameras.All(c => c.NiceName != r.Name)).ToList())
            {
                RemoveCamera(row.Name);
            }
            foreach (var camera in cameras)
            {
                if (Cameras.All(r => r.Name != camera.NiceName))
                {
                    // Metrics are created only for a new row, and the starting connection state
                    // comes from the proxy's Connected flag.
                    AddCamera(camera.NiceName, new CaptureMetrics(_captureManager, camera.Id), camera.Connected);
                }
                // This runs for every camera on each update, and the _subscribedCameras set turns
                // repeat calls into no-ops.
                SubscribeToCameraProxy(camera, camera.NiceName);
            }
        }
    }

    /// <summary>
    /// One dashboard row. Name and Metrics are fixed at construction, and only IsConnected changes.
    /// </summary>
    public class DashboardCamera : PropertyChangedBase
    {
        private bool _isConnected;

        public DashboardCamera(string name, CaptureMetrics metrics)
        {
            Name = name;
            Metrics = metrics;
        }

        public string Name { get; }

        public CaptureMetrics Metrics { get; }

        public bool IsConnected
        {
            get => _isConnected;
            // Caliburn's Set assigns the value and raises PropertyChanged only when the new value
            // differs from the old one.
            set => Set(ref _isConnected, value);
        }
    }
}
