using System.Collections.Concurrent;
using System.Linq;
using Caliburn.Micro;
using InSight.Camera;
using InSight.EventGroups;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;

namespace InSight.UiMain.UiCamera.Dialogs
{
    /// <summary>
    /// The hardware synchronization window: switches EnableHwSynchronization and picks the lead
    /// camera (LeadCamera) among the known cameras; CameraManager applies both to the cameras'
    /// trigger inputs.
    /// </summary>
    public class CameraHwSynchSetupViewModel : UiWindow
    {
        private readonly CameraEventGroup _cameraEventGroup;

        public CameraHwSynchSetupViewModel(GlobalKeyboardManager keyboardManager, CameraManager cameraManager, CameraEventGroup cameraEventGroup)
            : base("CameraHwSynchSetup", "Hardware Synchronization Setup", keyboardManager)
        {
            _cameraEventGroup = cameraEventGroup;
            cameraManager.CameraListChangedEvent += UpdateCameras;
            UpdateCameras(cameraManager.CameraList);
        }

        public BindableCollection<CameraProxy> Cameras { get; } = new BindableCollection<CameraProxy>();

        public bool EnableHwSynchronization
        {
            get => _cameraEventGroup.EnableHwSynchronization.Data;
            set
            {
                _cameraEventGroup.EnableHwSynchronization.Data = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// The lead camera's id. The selection the list loses while it is refreshed is not a choice
        /// and is ignored.
        /// </summary>
        public string LeadCamera
        {
            get => _cameraEventGroup.LeadCamera.Data;
            set
            {
                if (value != null)
                {
                    _cameraEventGroup.LeadCamera.Data = value;
                }
            }
        }

        private void UpdateCameras(ConcurrentDictionary<string, CameraProxy> cameraList)
        {
            Cameras.Clear();
            Cameras.AddRange(cameraList.Values.OrderBy(c => c.DisplayName));
            NotifyOfPropertyChange(nameof(LeadCamera));
        }
    }
}
