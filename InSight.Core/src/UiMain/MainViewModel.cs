using System;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using InSight.Calibrations;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.CardDetect.Abstract;
using InSight.EventGroups;
using InSight.FileManagement;
using InSight.ImageFiles;
using InSight.Preview;
using InSight.Process;
using InSight.Project;
using InSight.Test;
using InSight.UiMain.UiThumbnailView;
using InSight.Undo;
using MiroRen;
using P1Infrastructure.Utils;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;
using P1WindowsFoundation.UiTitleBar;
using DataEventStorage = P1Infrastructure.DataEventStorage.DataEventStorage;

namespace InSight.UiMain
{
    /// <summary>
    /// The iXView main window: a title bar over the thumbnail page. Closing the window ends the
    /// application. The camera, card, copy and test services are iXTrigger's and come in null.
    /// </summary>
    public class MainViewModel : UiWindow
    {
        private readonly Action _terminate;

        public MainViewModel(string applicationName, ProgramOptions programOptions, GlobalKeyboardManager keyboardHandler, IWindowManager windowManager,
                             ICardMonitor monitor, ILogicalDriveCardHelper driveHelper, ApplicationVersion version, Action terminate,
                             UiConfigurationEventGroup uiConfigurationEventGroup, CameraEventGroup cameraEventGroup, DataEventStorage cameraSettingsStorage,
                             string cameraSettingsStorageGroup, ProjectEventGroup projectEventGroup, AdjustmentsEventGroup adjustmentsEventGroup,
                             ProjectManager projectManager, ProcessManager processManager, PreviewGenerator previewGenerator, FileCopyManager fileCopyManager,
                             CameraManager cameraManager, CaptureManager captureManager, CameraFirmwareService firmwareService, CameraTimeSyncService syncService,
                             CameraPropertyService propertyService, CameraHwTriggerService triggerService, TestManager testManager,
                             GeometricCalibrationManager calibrationManager, ProcessRecipeManager processRecipeManager, ProgramArguments commandLineArguments,
                             string titleMessage, RegistrationService registrationService, Action openRegistrationDialog, DataEventStorage dataEventStorage)
            : base("MainWindow", $"{applicationName} {version.major}.{version.minor}.{version.build}{titleMessage}", keyboardHandler)
        {
            _terminate = terminate;
            var imageFileManager = new ImageFileManager(projectManager, previewGenerator, new UndoManager(), uiConfigurationEventGroup, true);
            Contents = new ThumbnailViewModel("Images", projectManager, processManager, null, previewGenerator, imageFileManager, null,
                                              AddLocalShortcut, RemoveLocalShortcut, null, uiConfigurationEventGroup, null, programOptions, null, null);
            Contents.IsVisible = true;
        }

        public MainWindowContents Contents { get; }

        public TitleBarViewModel TitleBar { get; private set; }

        protected override void OnViewLoaded(object view)
        {
            TitleBar = new TitleBarViewModel(this, _terminate, true);
            NotifyOfPropertyChange(nameof(TitleBar));
            base.OnViewLoaded(view);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            if (close)
            {
                _terminate();
            }
        }
    }
}
