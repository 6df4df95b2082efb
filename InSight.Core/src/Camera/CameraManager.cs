using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using InSight.Camera.Alarms;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.EventGroups;
using P1.CameraSdk;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using DataEventStorage = P1Infrastructure.DataEventStorage.DataEventStorage;

namespace InSight.Camera
{
    /// <summary>
    /// Knows the cameras: USB cameras that discovery finds or that are expected by id, and network
    /// cameras the user added. Every discovery round it looks for USB cameras, connects the
    /// expected cameras that are not connected and disconnects the others. Each camera stores its
    /// images in a subfolder of ImageFolder named after it (see FolderName).
    /// </summary>
    public class CameraManager : IDataEventHandler
    {
        private const int DiscoveryPeriodMs = 2000;
        private readonly object _lock = new object();
        private readonly CameraHwTriggerService _hwTriggerService;
        private readonly FocusControlService _focusControlService;
        private readonly CameraEventGroup _cameraEventGroup;
        private readonly Timer _discoveryTimer;
        private int _isDiscovering;

        public CameraManager(AlarmManager alarmManager, CameraHwTriggerService hwTriggerService, FocusControlService focusControlService,
            CameraEventGroup cameraEventGroup, DataEventStorage cameraSettingsStorage, string cameraSettingsGroup)
        {
            AlarmManager = alarmManager;
            _hwTriggerService = hwTriggerService;
            _focusControlService = focusControlService;
            _cameraEventGroup = cameraEventGroup;
            cameraSettingsStorage.RegisterDataEvent(ImageFolder, "ImageFolder", cameraSettingsGroup);
            CaptureManager = new CaptureManager(this);

            cameraEventGroup.EnableHwSynchronization.Subscribe(this, 0);
            cameraEventGroup.LeadCamera.Subscribe(this, 0);
            _discoveryTimer = new Timer(_ => Discover(), null, 0, DiscoveryPeriodMs);
            Termination.OnBeginTerminate += () => _discoveryTimer.Dispose();
        }

        /// <summary>
        /// Raised on the UI thread when a camera is added or removed, or its availability or
        /// connection changes.
        /// </summary>
        public event Action<ConcurrentDictionary<string, CameraProxy>> CameraListChangedEvent;

        public AlarmManager AlarmManager { get; }
        public CaptureManager CaptureManager { get; }

        public DataEvent<string> ImageFolder { get; } = new DataEvent<string>(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Captures"));

        /// <summary>
        /// The cameras by CameraProxy.Id.
        /// </summary>
        public ConcurrentDictionary<string, CameraProxy> CameraList { get; } = new ConcurrentDictionary<string, CameraProxy>();

        /// <summary>
        /// True while two connected cameras would store their images in the same folder.
        /// </summary>
        public bool IsCaptureBlocked => CameraList.Values.Where(c => c.Connected).GroupBy(GetImageFolder, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1);

        /// <summary>
        /// With hardware synchronization on, the connected lead camera, whose trigger output
        /// releases the others; else null.
        /// </summary>
        internal CameraProxy HardwareLead =>
            _cameraEventGroup.EnableHwSynchronization.Data && CameraList.TryGetValue(_cameraEventGroup.LeadCamera.Data ?? "", out var lead) && lead.Connected ? lead : null;

        /// <summary>
        /// The network camera at ipAddress; it is added unless it is known already.
        /// </summary>
        public CameraProxy AddIpCamera(string name, string ipAddress)
        {
            return Add(ipAddress, false, "", name, ipAddress);
        }

        /// <summary>
        /// The USB camera with this serial number, known even while it is not attached.
        /// </summary>
        public CameraProxy AddUsbCamera(string serialNo)
        {
            return Add(serialNo, true, serialNo, "", null);
        }

        public void RemoveIpCamera(CameraProxy cameraProxy)
        {
            if (cameraProxy.IsUsb)
            {
                Logger.LogWarning("Camera {0} is not a network camera", cameraProxy.NiceName);
                return;
            }
            Remove(cameraProxy);
        }

        /// <summary>
        /// Copies the logs of every connected camera into a subfolder of folder per camera;
        /// overwrite first deletes the logs fetched before. Returns the number of log files.
        /// </summary>
        public Task<int> GetCameraLogsAsync(string folder, bool overwrite)
        {
            return Task.Run(() =>
            {
                var count = 0;
                foreach (var cameraProxy in CameraList.Values)
                {
                    var camera = cameraProxy.Camera;
                    if (camera == null)
                    {
                        continue;
                    }
                    var cameraFolder = Path.Combine(folder, FolderName(cameraProxy));
                    try
                    {
                        if (overwrite && Directory.Exists(cameraFolder))
                        {
                            Directory.Delete(cameraFolder, true);
                        }
                        Directory.CreateDirectory(cameraFolder);
                        count += camera.DownloadLogs(cameraFolder).Count;
                    }
                    catch (Exception ex) when (ex is CameraSdkException || ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Logger.LogWarning("Logs of camera {0} could not be fetched: {1}", cameraProxy.NiceName, ex.Message);
                    }
                }
                return count;
            });
        }

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            ApplyTriggerInputs();
        }

        internal string GetImageFolder(CameraProxy cameraProxy)
        {
            return Path.Combine(ImageFolder.Data, FolderName(cameraProxy));
        }

        /// <summary>
        /// The serial number of a USB camera, the name the user gave a network camera.
        /// </summary>
        private static string FolderName(CameraProxy cameraProxy)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var name = cameraProxy.IsUsb ? cameraProxy.SerialNo : cameraProxy.NiceName;
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        private CameraProxy Add(string id, bool isUsb, string serialNo, string name, string ipAddress)
        {
            CameraProxy cameraProxy;
            lock (_lock)
            {
                if (CameraList.TryGetValue(id, out cameraProxy))
                {
                    return cameraProxy;
                }
                var isExpected = _cameraEventGroup.ExpectedCameraList.Data.Contains(id);
                cameraProxy = new CameraProxy(id, isUsb, serialNo, name, ipAddress, isExpected, _focusControlService, GetImageFolder);
                cameraProxy.StateChanged += OnCameraStateChanged;
                cameraProxy.ChangedEvent += () => UpdateConnection(cameraProxy);
                CaptureManager.Attach(cameraProxy);
                CameraList[id] = cameraProxy;
            }
            Logger.LogInformation("Camera {0} added ({1})", cameraProxy.NiceName, isUsb ? "USB" : ipAddress);
            RaiseCameraListChanged();
            UpdateConnection(cameraProxy);
            return cameraProxy;
        }

        private void Remove(CameraProxy cameraProxy)
        {
            if (!CameraList.TryRemove(cameraProxy.Id, out _))
            {
                return;
            }
            CaptureManager.Detach(cameraProxy);
            cameraProxy.StateChanged -= OnCameraStateChanged;
            cameraProxy.Terminate();
            Logger.LogInformation("Camera {0} removed", cameraProxy.NiceName);
            RaiseCameraListChanged();
        }

        private void Discover()
        {
            if (Interlocked.Exchange(ref _isDiscovering, 1) == 1)
            {
                return;
            }
            try
            {
                IReadOnlyList<CameraInfo> found;
                try
                {
                    found = Sdk.Get.FindUsbCameras();
                }
                catch (CameraSdkException ex)
                {
                    Logger.LogWarning("USB cameras could not be listed: {0}", ex.Message);
                    return;
                }
                foreach (var info in found.Where(f => !CameraList.ContainsKey(f.SerialNumber)))
                {
                    Add(info.SerialNumber, true, info.SerialNumber, info.Name, null);
                }
                foreach (var cameraProxy in CameraList.Values.Where(c => c.IsUsb).ToList())
                {
                    cameraProxy.Available = found.Any(f => f.SerialNumber == cameraProxy.Id);
                    // A camera that is gone and that nobody expects is forgotten.
                    if (!cameraProxy.Available && !cameraProxy.IsExpected && !cameraProxy.Connected)
                    {
                        Remove(cameraProxy);
                    }
                }
                foreach (var cameraProxy in CameraList.Values)
                {
                    UpdateConnection(cameraProxy);
                }
            }
            finally
            {
                Interlocked.Exchange(ref _isDiscovering, 0);
            }
        }

        private void UpdateConnection(CameraProxy cameraProxy)
        {
            if (cameraProxy.IsExpected && (!cameraProxy.IsUsb || cameraProxy.Available))
            {
                cameraProxy.Connect();
            }
            else if (!cameraProxy.IsExpected && cameraProxy.Connected)
            {
                cameraProxy.Disconnect();
            }
        }

        private void OnCameraStateChanged(CameraProxy cameraProxy)
        {
            if (cameraProxy.Connected)
            {
                ApplyTriggerInputs();
            }
            RaiseCameraListChanged();
        }

        private void RaiseCameraListChanged()
        {
            Execute.BeginOnUIThread(() => CameraListChangedEvent?.Invoke(CameraList));
        }

        private void ApplyTriggerInputs()
        {
            var lead = HardwareLead;
            foreach (var cameraProxy in CameraList.Values.Where(c => c.Connected))
            {
                _hwTriggerService.SetTriggerInput(cameraProxy, lead != null && cameraProxy != lead);
            }
        }
    }
}
