/*
 * Main-window view model: the constructor wires the configuration, project and camera event
 * groups, managers and services into child views (thumbnails, image, review, camera settings,
 * copy, settings, help, about), builds the menus and starts on the Review view. Navigation runs
 * through GoToViewModel and the Contents setter, which together keep a back stack and refuse every
 * view except thumbnails while a project is processing. Configuration changes arrive as data
 * events on the dispatcher of the constructing thread and are routed by EventId in
 * HandleDataEvent. Background work, such as creating the resource monitor, status-bar messages and
 * processing-state changes, posts back to that UI dispatcher before it touches bound properties.
 */
using P1Infrastructure;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Diagnostics;
using P1Infrastructure.Localization;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1License;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;
using P1WindowsFoundation.UiMessageBox;
using P1WindowsFoundation.UiProgressBar;
using P1WindowsFoundation.UiResourceMonitor;
using P1WindowsFoundation.UiTitleBar;
using P1WindowsFoundation.Utils;
using P1WindowsFoundation.Window;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Caliburn.Micro;
using InSight.Process.SideCar;
using iXTrigger.UiMain.UiCameraSettings;
using iXTrigger.UiMain.UiExpectedCameras;
using iXTrigger.UiMain.UiGenerateLogs;
using iXTrigger.UiMain.UiReview;
using InSight;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.CardDetect;
using InSight.CardDetect.Abstract;
using InSight.EventGroups;
using InSight.FileManagement;
using InSight.ImageFiles;
using InSight.Preview;
using InSight.Process;
using InSight.Project;
using InSight.Project.Abstract;
using InSight.Test;
using InSight.UiMain;
using InSight.UiMain.UiAboutView;
using InSight.UiMain.UiAerial;
using InSight.UiMain.UiCamera.Dialogs;
using InSight.UiMain.UiCopyView;
using InSight.UiMain.UiExternalDrive;
using InSight.UiMain.UiHelpView;
using InSight.UiMain.UiImageInfoView;
using InSight.UiMain.UiProgressBar;
using InSight.UiMain.UiProtoTypeView;
using InSight.UiMain.UiSettingsView;
using InSight.UiMain.UiTestView;
using InSight.UiMain.UiThumbnailView;
using InSight.UiPerformanceDashboard;
using InSight.UiStatusBar;
using InSight.UIAlarms;
using InSight.Undo;
using Microsoft.Win32;
using P1.ImageSdk;
using Logger = P1Infrastructure.Logging.Logger;
using Menu = P1WindowsFoundation.Window.Menu;
using ProgressBar = InSight.UiMain.UiProgressBar.ProgressBar;

namespace iXTrigger.UiMain
{
    /// <summary>
    /// One object serves as the window, the menu host and the data-event handler; UiWindow supplies
    /// the window plumbing and the local shortcut registration that child views reach through
    /// AddLocalShortcut and RemoveLocalShortcut, and HandleDataEvent is the single entry point for
    /// configuration changes.
    /// </summary>
    internal class IXTriggerMainViewModel : UiWindow, IMenuViewModel, IDataEventHandler
    {
        /// <summary>
        /// Backing field for DisableImageView, which OnProcessingProjectInProgress sets while a
        /// project is processing and clears when processing ends.
        /// </summary>
        private bool _disableImageView;

        private string _statusText;
        private readonly Brush _selectedBrush;
        private readonly Brush _unselectedBrush;
        /// <summary>
        /// Callback given by the caller that ends the application; CheckBeforeTermination invokes
        /// it only after the copy and processing checks pass.
        /// </summary>
        private readonly Action _terminate;

        /// <summary>
        /// The view shown in the main area; it is changed only through the Contents setter, so
        /// visibility, activation, drop handling and the info bar stay in step.
        /// </summary>
        private MainWindowContents _contents;
        private IXTriggerMainView _mainView;
        private ThumbnailViewModel _thumbnailViewModel;
        private MainWindowContents _testViewModel;
        private MainWindowContents _protoTypeViewModel;
        private readonly AlarmViewModel _alarmViewModel;
        private readonly ImageFileManager _imageFileManager;
        private ImageInfoViewModel _imageViewModel;
        private readonly UiExpectedCameras.ExpectedCamerasViewModel _expectedCamerasViewModel;
        private readonly UiCameraSettings.CameraSettingsViewModel _cameraSettingsViewModel;
        private readonly UiReview.ReviewViewModel _reviewViewModel;
        /// <summary>
        /// Back history used by the Back menu and the info bar's back button: GoToViewModel pushes
        /// the view being left when that view allows it, and OnPreviousView pops it after a
        /// successful return.
        /// </summary>
        private Stack<MainWindowContents> _viewModelStack = new Stack<MainWindowContents>();
        /// <summary>
        /// Kept so that navigation code can enable Back exactly when the back stack has entries.
        /// </summary>
        private MenuItem _goBackMenu;
        private bool _allowDrop;

        private readonly IWindowManager _windowManager;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly ProjectEventGroup _projectEventGroup;
        private readonly CameraEventGroup _cameraEventGroup;
        /// <summary>
        /// Top-level menus in menu-bar order; OnViewLoaded moves each one's MenuItem into the
        /// view's menu, and BuildShortcutHelpText reads their shortcut keys.
        /// </summary>
        private readonly BindableCollection<Menu> _menus = [];
        private System.Windows.Controls.Menu _menu;
        private readonly string _applicationName;
        private ProgramOptions _programOptions;
        private readonly GlobalKeyboardManager _keyboardHandler;

        private readonly ProjectManager _projectManager;
        private readonly CameraManager _cameraManager;
        private readonly CaptureManager _captureManager;
        private readonly InSight.Camera.Services.CameraFirmwareService _cameraFirmwareService;
        private readonly InSight.Camera.Services.CameraTimeSyncService _cameraTimeSyncService;
        private readonly InSight.Camera.Services.CameraPropertyService _cameraPropertyService;
        private readonly InSight.Camera.Services.CameraHwTriggerService _cameraHwTriggerService;
        private readonly InSight.Camera.Services.ImageLogService _imageLogService;
        private readonly InSight.Camera.Services.ImageFileCheckService _imageFileCheckService;

        private readonly UndoManager _undoManager;
        /// <summary>
        /// Dispatcher of the thread that built this view model; background work posts through it
        /// before it sets bound properties such as StatusText and ResourceMonitor.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _uiDispatcher;

        /// <summary>
        /// Backing fields for the two processing flags; ProcessingInProgress is true while either
        /// of them is set.
        /// </summary>
        private bool _processingProjectInProgress;
        private bool _processingPreviewsInProgress;

        private ProcessManager _processManager;
        private PreviewGenerator _previewGenerator;
        private FileCopyManager _fileCopyManager;

        private HelpViewModel _helpViewModel;
        private InSight.UiMain.UiHelpView.ShortCutViewModel _shortCutViewModel;
        private AboutViewModel _aboutViewModel;
        private SettingsViewModel _settingsViewModel;
        private CopyViewModel _copyViewModel;

        private Menu _testMenu;
        /// <summary>
        /// Clears StatusText when it ticks; OnStatusBarStart sets its interval for each message,
        /// for example 20 seconds for the messages replayed in the constructor.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _statusBarTimer;

        private readonly ICardMonitor _cardMonitor;
        private readonly ILogicalDriveCardHelper _logicalDriveHelper;
        private readonly TestManager _testManager;

        /// <summary>
        /// Receives every subscribed data event and hands it to HandleDataEvent, tagged with the
        /// EventId value that was cast to int at subscription.
        /// </summary>
        private readonly DataEventDispatcher _dataEventDispatcher;
        private readonly ProcessController _processController;
        private readonly InSight.UiMain.ProcessControlViewModel _processControlViewModel;
        private readonly DistributedProcessManager _distributedProcessManager;
        /// <summary>
        /// Upper-case drive letters that UpdateHarddrivesToMonitor has put on the resource
        /// monitor's warning list for output files; CreateResourceMonitor replays them into a newly
        /// created monitor.
        /// </summary>
        private readonly List<string> _outputDriveList = new List<string>();

        private bool _isInfoBarVisible;
        private bool _isAlarmFlashing;
        private bool _isAlarmVisible;
        /// <summary>
        /// Colour of the alarm indicator, chosen by OnAlarm and by the alarm window's close
        /// callback; it starts as the red brush.
        /// </summary>
        private Brush _alarmBrush;
        protected Brush _greenBrush;
        protected Brush _redBrush;
        private string _titleMessage;
        private bool _sideCarStitching;
        private bool _sideCarStacking;

        /// <summary>
        /// Base name of the icon file that IconImageSource reads, taken from the application
        /// domain's friendly name.
        /// </summary>
        private string _iconName;
        private readonly Action _openRegisterWindow;
        private PerformanceDashboardWindowViewModel _performanceDashboardWindow;
        private CameraHwSynchSetupViewModel _cameraHwSynchronizationWindow;

        #region Initializers

        /// <summary>
        /// Stores the injected managers and services, then builds everything in one pass:
        /// data-event subscriptions, menus, child view models, the info bar and status bar, and
        /// finally the start view. Much of it depends on options: processing entries on
        /// EnableProcessing, copying on EnableCopying, the test menu and views on debug mode, and
        /// every camera view on a non-null camera manager.
        /// </summary>
        public IXTriggerMainViewModel(
            string title,
            ProgramOptions programOptions,
            GlobalKeyboardManager keyboardHandler,
            IWindowManager windowManager,
            ICardMonitor cardMonitor,
            ILogicalDriveCardHelper logicalDriveHelper,
            ApplicationVersion version,
            Action terminate,
            UiConfigurationEventGroup uiConfigurationEventGroup,
            CameraEventGroup cameraEventGroup,
            P1Infrastructure.DataEventStorage.DataEventStorage cameraSettingsStorage,
            string cameraSettingsStorageGroup,
            ProjectEventGroup projectEventGroup,
            AdjustmentsEventGroup adjustmentsEventGroup,
            ProjectManager projectManager,
            ProcessManager processManager,
            PreviewGenerator previewGenerator,
            FileCopyManager fileCopyManager,
            CameraManager cameraManager,
            CaptureManager captureManager,
            InSight.Camera.Services.CameraFirmwareService cameraFirmwareService,
            InSight.Camera.Services.CameraTimeSyncService cameraTimeSyncService,
            InSight.Camera.Services.CameraPropertyService cameraPropertyService,
            InSight.Camera.Services.CameraHwTriggerService cameraHwTriggerService,
            InSight.Camera.Services.ImageLogService imageLogService,
            InSight.Camera.Services.ImageFileCheckService imageFileCheckService,
            TestManager testManager,
            InSight.Calibrations.GeometricCalibrationManager calibrationManager,
            ProcessRecipeManager processRecipeManager,
            ProgramArguments commandLineArguments,
            string titleMessage,
            Action openRegisterWindow,
            P1Infrastructure.DataEventStorage.DataEventStorage dataEventStorage,
            bool showExpectedCameraView = false)
            : base("MainWindow", title, keyboardHandler)
        {
            _applicationName = title;
            _programOptions = programOptions;
            _keyboardHandler = keyboardHandler;
            _windowManager = windowManager;
            _terminate = terminate;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            _projectEventGroup = projectEventGroup;
            _cameraEventGroup = cameraEventGroup;
            _previewGenerator = previewGenerator;
            _fileCopyManager = fileCopyManager;
            _projectManager = projectManager;
            _processManager = processManager;
            _cameraManager = cameraManager;
            _captureManager = captureManager;
            _cameraFirmwareService = cameraFirmwareService;
            _cameraTimeSyncService = cameraTimeSyncService;
            _cameraPropertyService = cameraPropertyService;
            _cameraHwTriggerService = cameraHwTriggerService;
            _imageLogService = imageLogService;
            _imageFileCheckService = imageFileCheckService;
            _testManager = testManager;
            _titleMessage = titleMessage;
            _openRegisterWindow = openRegisterWindow;

            _iconName = AppDomain.CurrentDomain.FriendlyName;

            // The undo manager is created here and passed only to the image file manager.
            _undoManager = new UndoManager();
            // The last argument is the negation of EnableAerial, so aerial builds pass false.
            _imageFileManager = new ImageFileManager(_projectManager, previewGenerator, _undoManager,
                uiConfigurationEventGroup, !_programOptions.EnableAerial);

            _uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Events are delivered at Normal priority on the dispatcher of the constructing
            // thread, which is the same dispatcher captured in _uiDispatcher.
            _dataEventDispatcher = new DataEventDispatcher(this, System.Windows.Threading.Dispatcher.CurrentDispatcher,
                System.Windows.Threading.DispatcherPriority.Normal);


            // Each subscription tags the event with an EventId value cast to int; HandleDataEvent
            // casts it back to choose its case.
            _projectEventGroup.IsFilesImported.Subscribe(_dataEventDispatcher, (int)EventId.kIsFilesImported);
            _projectEventGroup.SelectedThumbnailImageId.Subscribe(_dataEventDispatcher,
                (int)EventId.kSelectedThumbnailImageId);
            // The recipe list and the selected recipe share kProcessRecipesChanged, so a change to
            // either runs the same refresh of help text, image adjustments and monitored drives.
            _uiConfigurationEventGroup.ProcessRecipeListChanged.Subscribe(_dataEventDispatcher,
                (int)EventId.kProcessRecipesChanged);
            _uiConfigurationEventGroup.SelectedProcessRecipe.Subscribe(_dataEventDispatcher,
                (int)EventId.kProcessRecipesChanged);
            // Both import-recipe events likewise share kImportRecipeChanged and only refresh the
            // help text.
            _uiConfigurationEventGroup.ImportRecipes.Subscribe(_dataEventDispatcher,
                (int)EventId.kImportRecipeChanged);
            _uiConfigurationEventGroup.SelectedImportRecipe.Subscribe(_dataEventDispatcher,
                (int)EventId.kImportRecipeChanged);
            _uiConfigurationEventGroup.ResourceMonitorVisibility.Subscribe(_dataEventDispatcher,
                (int)EventId.kShowResourceMonitor);
            _uiConfigurationEventGroup.AutomaticallyCreatePreviews.Subscribe(_dataEventDispatcher,
                (int)EventId.kAutomaticallyCreatePreviews);
            _uiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs.Subscribe(_dataEventDispatcher,
                (int)EventId.kSaveCreatedPreviewsAsJpegs);
            _uiConfigurationEventGroup.AutoProcessOnDrop.Subscribe(_dataEventDispatcher,
                (int)EventId.kAutoProcessOnDrop);
            _uiConfigurationEventGroup.UseDistributedProcessing.Subscribe(_dataEventDispatcher,
                (int)EventId.kUseDistributedProcessing);
            _uiConfigurationEventGroup.ProcessType.Subscribe(_dataEventDispatcher,
                (int)EventId.kProcessType);
            _cameraEventGroup.EnableImageIdLog.Subscribe(_dataEventDispatcher,
                (int)EventId.kEnableImageIdLog);
            _cameraEventGroup.EnableExifLog.Subscribe(_dataEventDispatcher,
                (int)EventId.kEnableExifLog);
            _cameraEventGroup.GpsTimeIsUTC.Subscribe(_dataEventDispatcher,
                (int)EventId.kGpsTimeIsUTC);
            _cameraEventGroup.EnableNoGpsAlarm.Subscribe(_dataEventDispatcher,
                (int)EventId.kEnableNoGpsAlarm);

            // Initial values are copied here once; later changes to UseDistributedProcessing and
            // GpsTimeIsUTC arrive through HandleDataEvent.
            processManager.EnableDistributedProcessing = uiConfigurationEventGroup.UseDistributedProcessing.Data;
            // Both handlers marshal to the UI thread before setting their flags, so these events
            // may be raised from any thread.
            processManager.ProcessProjectEvent += OnProcessingProjectInProgress;
            processManager.ProcessPreviewsEvent += OnProcessPreviewsInProgress;

            // The alarm indicator is recomputed from all alarm lists every time this event fires.
            _cameraManager.AlarmManager.AlarmListChanged += OnAlarmListChanged;
            _alarmViewModel = new AlarmViewModel(_cameraManager.AlarmManager);

            _distributedProcessManager = processManager.DistributedProcessManager;

            _imageFileManager.ImagesChangedEvent += OnImageFileImagesChangedEvent;
            ImageMetaData.GpsTimeIsUTC = _cameraEventGroup.GpsTimeIsUTC.Data;

            // Card monitoring is set up only when both the monitor and the drive helper are given;
            // otherwise _cardMonitor stays null and UpdateExternalDrives returns at once.
            if (cardMonitor != null && logicalDriveHelper != null)
            {
                _cardMonitor = cardMonitor;
                _logicalDriveHelper = logicalDriveHelper;
                // Insertions and removals rebuild the external drive buttons on the UI thread,
                // because that rebuild changes a bound collection.
                _cardMonitor.DeviceInserted += (_, args) => Execute.OnUIThread(UpdateExternalDrives);
                _cardMonitor.DeviceRemoved += (_, args) => Execute.OnUIThread(UpdateExternalDrives);
                _cardMonitor.Start();
            }

            // Registers AddProgressBar with the shared ProgressBar helper, so the progress bars it
            // produces land in ProgressBarList and are shown in this window.
            ProgressBar.Initialize(AddProgressBar);

            Menu fileMenu = new Menu("File", this, _keyboardHandler);

            // Processing entries exist only when processing is enabled; Process All Images is
            // bound to Ctrl+P, and the Ixt1 edition gets no Process Selected Images entry.
            if (programOptions.EnableProcessing)
            {
                fileMenu.AddActionMenu("Process All Images",
                    Process, Key.P, ModifierKeys.Control);
                if (_programOptions.Edition != ProgramOptions.ProgramEdition.Ixt1)
                {
                    fileMenu.AddActionMenu("Process Selected Images",
                        ProcessSelected);
                }
            }

            // Created unconditionally, so both the hardware synchronization entry in Help and the
            // callback passed to the settings view have a window to open.
            _cameraHwSynchronizationWindow = new CameraHwSynchSetupViewModel(_keyboardHandler,
                _cameraManager, cameraEventGroup);

            // The dashboard view model exists only in test mode or when the dashboard option is
            // set, and the Open Dashboard entry below depends on it.
            if (programOptions.IsTestMode || programOptions.EnableDashboard)
            {
                _performanceDashboardWindow = new PerformanceDashboardWindowViewModel(_keyboardHandler);
            }

            if (programOptions.EnableCopying)
            {
                fileMenu.AddActionMenu("Copy Images", ImportFromFileSystem, Key.None, ModifierKeys.None,
                    "Copy files or folders using current copy recipe");
            }

            // The settings icon is optional: without a SettingsIcon resource, or with one that is
            // not a DrawingImage, the entry is added with a null icon.
            DrawingImage settingsIcon = null;
            if (System.Windows.Application.Current.Resources.Contains("SettingsIcon"))
            {
                settingsIcon = System.Windows.Application.Current.Resources["SettingsIcon"] as DrawingImage;
            }

            // The lambda reads _settingsViewModel when the entry is used, so it works even though
            // the settings view model is created further down.
            fileMenu.AddActionMenu("Settings", () => { GoToViewModel(_settingsViewModel); },
                Key.S, ModifierKeys.None, string.Empty, settingsIcon);
            fileMenu.AddMenuSeparator();
            fileMenu.AddActionMenu("Exit", OnClose);

            Menu helpMenu = new Menu("Help", this, _keyboardHandler);
            helpMenu.AddActionMenu("Keyboard Shortcuts", ShowHelp,
                Key.H);
            helpMenu.AddActionMenu("Open Messages Window", ShowStatusBar,
                Key.M, ModifierKeys.None);
            // Refers by name to the ShowResourceMonitor property, whose setter writes
            // ResourceMonitorVisibility; the resulting data event creates or destroys the monitor
            // in HandleDataEvent.
            helpMenu.AddOptionMenu("Show Resource Monitor", "ShowResourceMonitor", Key.M,
                ModifierKeys.Control);

            if (_performanceDashboardWindow != null)
            {
                helpMenu.AddActionMenu("Open Dashboard", ShowPerformanceDashboard, Key.D,
                    ModifierKeys.None, string.Empty);
            }
            if (_cameraHwSynchronizationWindow != null)
            {
                helpMenu.AddActionMenu("Hardware Synchronization Setup...", ShowCameraHwSynchronizationWindow);
            }
            helpMenu.AddMenuSeparator();
            helpMenu.AddActionMenu("About...", () => { GoToViewModel(_aboutViewModel); });
            // Both labels open the same register callback; only the wording differs between aerial
            // and other builds.
            if (programOptions.EnableAerial)
            {
                helpMenu.AddActionMenu("License...", _openRegisterWindow);
            }
            else
            {
                helpMenu.AddActionMenu("Registration...", _openRegisterWindow);
            }

            helpMenu.AddActionMenu("Save Diagnostics Log...", Diagnostics, Key.None, ModifierKeys.None,
                "Collect data for support");

            // Debug mode adds the Test menu here and the Test and Prototype views below;
            // IsDebugMode is read only during construction, so a later change neither adds nor
            // removes them.
            if (_uiConfigurationEventGroup.IsDebugMode.Data)
            {
                _testMenu = new Menu("Test", this, _keyboardHandler);
                _testMenu.AddActionMenu("Set Window Size to 1920x1080", SetViewSize);
                _testMenu.AddActionMenu("Generate Logs", GenerateLogs);
                _testMenu.AddActionMenu("Show Alarms", OnOpenAlarmWindow);
            }

            Menu viewMenu = new Menu("View", this, _keyboardHandler);
            // Escape goes back; the returned item is kept so that navigation can enable it only
            // when the back stack has entries.
            _goBackMenu = viewMenu.AddActionMenu("Back", OnPreviousView, Key.Escape);
            viewMenu.AddMenuSeparator();
            viewMenu.AddActionMenu("Thumbnails", () => { GoToViewModel(_thumbnailViewModel); }, Key.T);
            // The Image entry does nothing when no image is selected, whereas the view button
            // calls EditAdjustment directly and shows a message when the project is empty.
            viewMenu.AddActionMenu("Image", () =>
            {
                if (_imageFileManager.CurrentSelectedImage != null)
                {
                    EditAdjustment();
                }
            }, Key.I);
            if (_uiConfigurationEventGroup.IsDebugMode.Data)
            {
                viewMenu.AddActionMenu("Test View", () => { GoToViewModel(_testViewModel); });
                viewMenu.AddActionMenu("Prototype View", () => { GoToViewModel(_protoTypeViewModel); }, Key.P,
                    ModifierKeys.Alt);
            }

            if (_cameraManager != null)
            {
                viewMenu.AddActionMenu("Review", () => { GoToViewModel(_reviewViewModel); }, Key.R);
            }

            // A single process control view model is shared by the thumbnail view, the info bar,
            // the process controller and the keyboard handler; its start events run
            // ProcessSelected and Process.
            _processControlViewModel = new InSight.UiMain.ProcessControlViewModel();
            _processControlViewModel.StartEvent += ProcessSelected;
            _processControlViewModel.StartAllEvent += Process;
            _processControlViewModel.IsAutoProcessingEnabled = _uiConfigurationEventGroup.AutoProcessOnDrop.Data;

            // FindResource throws for a missing key; the as casts yield null when a resource has a
            // different type, and for the two colours the ?? operator then supplies fixed RGB
            // values.
            _selectedBrush = System.Windows.Application.Current.FindResource("SelectionBrush") as Brush;
            _unselectedBrush = System.Windows.Application.Current.FindResource("ColorGrayBrush") as Brush;
            var green = System.Windows.Application.Current.FindResource("Green") as Color?;
            _greenBrush = new SolidColorBrush(green ?? Color.FromRgb(0x00, 0xAE, 0x00));
            var red = System.Windows.Application.Current.FindResource("Red") as Color?;
            _redBrush = new SolidColorBrush(red ?? Color.FromRgb(0xFF, 0x00, 0x00));
            _alarmBrush = _redBrush;

            // These delegates let the thumbnail view process images, register shortcuts, open an
            // image, focus the window, add files through a dialog and generate logs without
            // holding a reference to this view model.
            _thumbnailViewModel = new ThumbnailViewModel("Images", _projectManager, _processManager,
                _processControlViewModel,
                previewGenerator, _imageFileManager,
                ProcessImages,
                AddLocalShortcut, RemoveLocalShortcut,
                SelectImageForViewing, _uiConfigurationEventGroup, SetFocus,
                _programOptions, AddFromFileSystem, GenerateLogs);


            // The image view receives callbacks that return to thumbnails and step through images;
            // stepping goes through GoToNextImage and GoToPreviousImage, which select the
            // neighbouring image and show it.
            _imageViewModel = new ImageInfoViewModel("Image",
                AddLocalShortcut, RemoveLocalShortcut,
                _projectManager, _processManager,
                previewGenerator, _imageFileManager, calibrationManager,
                OnSelectThumbnailView,
                GoToNextImage, GoToPreviousImage,
                SelectImageForViewing, _uiConfigurationEventGroup, adjustmentsEventGroup,
                keyboardHandler, windowManager,
                processRecipeManager, programOptions);

            // SaveRecipe writes recipe updates from the image view to the recipe folder.
            _imageViewModel.OnUpdateRecipe += SaveRecipe;

            if (_uiConfigurationEventGroup.IsDebugMode.Data)
            {
                _testViewModel = new TestViewModel("Test", AddLocalShortcut, RemoveLocalShortcut,
                    keyboardHandler, windowManager);
                _protoTypeViewModel = new ProtoTypeViewModel("ProtoType", AddLocalShortcut, RemoveLocalShortcut);
            }

            _shortCutViewModel = new ShortCutViewModel();

            _helpViewModel = new HelpViewModel("Help", AddLocalShortcut, RemoveLocalShortcut,
                _shortCutViewModel);

            // The thumbnail view and the help view share one ShortCutViewModel, which
            // BuildShortcutHelpText fills.
            _thumbnailViewModel.ShortCutView = _shortCutViewModel;

            _aboutViewModel = new AboutViewModel("About",
                AddLocalShortcut, RemoveLocalShortcut, version, programOptions);

            _settingsViewModel = new SettingsViewModel("Settings",
                AddLocalShortcut, RemoveLocalShortcut,
                ShowCameraHwSynchronizationWindow, programOptions, uiConfigurationEventGroup,
                cameraEventGroup, keyboardHandler, dataEventStorage, windowManager);

            // Every camera view needs the camera manager; without it their fields stay null, the
            // Review entry and the camera buttons are missing, and GoToViewModel ignores attempts
            // to open those views.
            if (_cameraManager != null)
            {
                ShowSelectCameraViewButton = true;

                if (showExpectedCameraView)
                {
                    _expectedCamerasViewModel = new UiExpectedCameras.ExpectedCamerasViewModel("Expected Cameras",
                    cameraManager,
                    cameraEventGroup,
                    AddLocalShortcut, RemoveLocalShortcut,
                    _keyboardHandler, windowManager);
                }

                _cameraSettingsViewModel = new UiCameraSettings.CameraSettingsViewModel("Camera Settings",
                    cameraManager,
                    captureManager,
                    cameraFirmwareService,
                    cameraTimeSyncService,
                    cameraPropertyService,
                    cameraHwTriggerService,
                    _keyboardHandler, windowManager,
                    projectManager,
                    cameraEventGroup, cameraSettingsStorage, cameraSettingsStorageGroup,
                    SelectImageForViewing,
                    AddLocalShortcut, RemoveLocalShortcut);
                // The review view gets a new camera collection service over the camera manager and
                // opens images by full path through SelectImageFromPathForViewing.
                _reviewViewModel = new UiReview.ReviewViewModel("Review", new InSight.Camera.Services.CameraCollectionService(cameraManager), captureManager,
                    cameraEventGroup, cameraPropertyService,
                    SelectImageFromPathForViewing,
                    AddLocalShortcut, RemoveLocalShortcut, _imageFileManager);
            }

            // The copy manager's running state locks and unlocks the menus even when copying is
            // disabled, but the copy view, and with it OpenCopyWindow, exists only with
            // EnableCopying.
            if (fileCopyManager != null)
            {
                fileCopyManager.IsRunningEvent += OnFileCopyManagerIsRunning;

                if (programOptions.EnableCopying)
                {
                    _copyViewModel = new CopyViewModel("Card",
                        projectManager, uiConfigurationEventGroup,
                        AddLocalShortcut, RemoveLocalShortcut,
                        fileCopyManager);
                    _copyViewModel.CloseEvent += OnPreviousView;
                }
            }

            // The info bar is created after the image view because it takes that view's token
            // browse handler.
            InfoBar = new InfoBarViewModel(_windowManager, _keyboardHandler, programOptions, uiConfigurationEventGroup, processRecipeManager, _imageFileManager,
                _imageViewModel.FileSettingsControls.OnBrowseTokens);
            InfoBar.GoBackEvent += OnPreviousView;
            InfoBar.GoToCameraEvent += OnGoToReviewView;
            InfoBar.PreviewControlViewModel = new PreviewControlViewModel(previewGenerator);
            InfoBar.ProcessControlViewModel = _processControlViewModel;
            InfoBar.ShowExternalDrives = _programOptions.EnableCardSupport;
            // The camera button starts hidden; OnCameraListChanged shows it once any camera
            // reports itself available.
            InfoBar.ShowCamera = false;

            if (_cameraManager != null)
            {
                _cameraManager.CameraListChangedEvent += OnCameraListChanged;
            }

            if (programOptions.EnableProcessing)
            {
                InfoBar.ProcessControlViewModel.IsVisible = true;
            }

            StatusBarViewModel = new UiStatusBarViewModel(_keyboardHandler, projectEventGroup);

            // create main Menu
            _menus.Add(fileMenu);
            // The order of these additions is the menu-bar order: File, the thumbnail and image
            // menus, the optional Test menu, the camera settings, review and copy menus, and Help
            // last.
            _menus.Add(_thumbnailViewModel.Menu);
            _menus.Add(_imageViewModel.Menu);
            if (_uiConfigurationEventGroup.IsDebugMode.Data)
            {
                _menus.Add(_testMenu);
            }

            if (_cameraSettingsViewModel != null)
            {
                _menus.Add(_cameraSettingsViewModel.Menu);
            }

            if (_reviewViewModel != null)
            {
                _menus.Add(_reviewViewModel.Menu);
            }

            if (_copyViewModel != null)
            {
                _menus.Add(_copyViewModel.Menu);
            }

            _menus.Add(helpMenu);

            // When a Back item exists, both back buttons start visible but disabled until a view
            // is pushed; without one, the info bar hides its back button.
            if (_goBackMenu != null)
            {
                _goBackMenu.IsEnabled = false;
                InfoBar.IsGoBackEnabled = _goBackMenu.IsEnabled;
                InfoBar.IsGoBackVisible = true;
            }
            else
            {
                InfoBar.IsGoBackVisible = false;
            }

            // Both calls need the info bar and thumbnail view created above; the help text becomes
            // the thumbnail view's message for an empty project.
            UpdateExternalDrives();
            UpdateHelpText();

            // The timer is created before the status events are subscribed, because
            // OnStatusBarStart sets its interval.
            _statusBarTimer = new System.Windows.Threading.DispatcherTimer();
            _statusBarTimer.Tick += OnClearStatusBar;
            StatusBar.OnStatusStart += OnStatusBarStart;
            StatusBar.OnStatusDone += OnStatusBarDone;

            // Drain any messages that were produced before this VM subscribed.
            foreach (var pending in StatusBar.GetAllMessages())
            {
                // Each pending message is replayed as complete, with its start time made relative
                // to StatusBar.ReferenceTimeMs and clamped at zero, and is shown for 20 seconds;
                // for example StartMs 5000 with a reference of 4200 gives 800, while 4000 gives 0.
                var elapsed = Math.Max(0L, pending.StartMs - StatusBar.ReferenceTimeMs);
                OnStatusBarStart(pending.Id, elapsed, true, pending.Message, 20);
            }

            // A second handler on the same event: this one refreshes IsSelectImageViewEnabled,
            // while OnImageFileImagesChangedEvent updates the image count and the monitored
            // drives.
            _imageFileManager.ImagesChangedEvent += OnImagesChanged;

            // The controller is given the estimated processing time setting from the configuration
            // group.
            _processController =
                new ProcessController(_imageFileManager, _processManager, _processControlViewModel,
                    _uiConfigurationEventGroup.EstimatedProcessingTimeMs);

            // Registers the process control view model with the keyboard handler so that its own
            // shortcuts are handled.
            _keyboardHandler.AddClient(_processControlViewModel);

            // Built here so the help view has content from the start; ShowHelp rebuilds it before
            // each showing.
            BuildShortcutHelpText();
            // Review is the start view; without a camera manager this assigns null, so no view is
            // shown, drops are refused and the info-bar visibility flag keeps its default.
            Contents = _reviewViewModel;
        }

        #endregion


        #region Internal methods

        /// <summary>
        /// Brings the window to the front by making it topmost, activating it and focusing the
        /// application's main window, then clears Topmost so it does not stay above other windows;
        /// before the view is attached this does nothing.
        /// </summary>
        private void SetFocus()
        {
            if (Window != null)
            {
                Window.Topmost = true;
                Window.Activate();
                System.Windows.Application.Current.MainWindow?.Focus();
                Window.Topmost = false;
            }
        }

        /// <summary>
        /// Raises the cap on parallel distributed jobs by one and reports the new value in the
        /// status bar for 10 seconds.
        /// </summary>
        private void IncrementNoOfParallelJobs()
        {
            _distributedProcessManager.MaxNoOfParallelJobs++;
            StatusBar.Status($"Max Job Nodes: {_distributedProcessManager.MaxNoOfParallelJobs}", 10);
        }

        /// <summary>
        /// Lowers the cap but never below one: 3 becomes 2, and 1 stays 1.
        /// </summary>
        private void DecrementNoOfParallelJobs()
        {
            _distributedProcessManager.MaxNoOfParallelJobs =
                Math.Max(1, _distributedProcessManager.MaxNoOfParallelJobs - 1);
            StatusBar.Status($"Max Job Nodes: {_distributedProcessManager.MaxNoOfParallelJobs}", 10);
        }

        #endregion

        /// <summary>
        /// Runs on every image change, so the Image view button is enabled exactly when at least
        /// one image exists.
        /// </summary>
        private void OnImagesChanged()
        {
            NotifyOfPropertyChange(nameof(IsSelectImageViewEnabled));
        }

        /// <summary>
        /// Maps a level to the indicator: 0 hides it, 1 shows it steady green and 2 shows it
        /// flashing red; level 0 leaves the brush as it was, and any other value changes nothing.
        /// </summary>
        private void OnAlarm(int alarmLevel)
        {
            switch (alarmLevel)
            {
                case 0:
                    IsAlarmFlashing = false;
                    IsAlarmVisible = false;
                    break;
                case 1:
                    IsAlarmFlashing = false;
                    IsAlarmVisible = true;
                    AlarmBrush = _greenBrush;
                    break;
                case 2:
                    IsAlarmFlashing = true;
                    IsAlarmVisible = true;
                    AlarmBrush = _redBrush;
                    break;
            }
        }

        public void AlarmButton()
        {
            OnOpenAlarmWindow();
        }

        /// <summary>
        /// Because the method is async void, its exceptions are caught here; the catch logs a
        /// warning and releases the busy cursor. The recipe folder is always included, and the
        /// camera log folder only when GetCameraLogsAsync reports more than zero for it.
        /// </summary>
        private async void Diagnostics()
        {
            BusyCursor busyCursor = new BusyCursor();
            try
            {
                var optionalDiagnosticsFiles = new Dictionary<string, string>();
                optionalDiagnosticsFiles.Add("Recipe",
                    ((IApplicationContext)System.Windows.Application.Current).RecipeFolder);
                if (_cameraManager != null &&
                    (await _cameraManager.GetCameraLogsAsync(
                        ((IApplicationContext)System.Windows.Application.Current).CameraLogFolder, true) > 0))
                {
                    optionalDiagnosticsFiles.Add("Camera Logs",
                        ((IApplicationContext)System.Windows.Application.Current).CameraLogFolder);
                }

                // The busy cursor is released before the folder dialog opens, so the user sees a
                // normal cursor while choosing where to export; cancelling the dialog exports
                // nothing.
                busyCursor.Dispose();

                using (var fbd = new System.Windows.Forms.FolderBrowserDialog())
                {
                    if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        var path = fbd.SelectedPath;
                        DiagnosticLogsExport.ExportLogs(
                            ((IApplicationContext)System.Windows.Application.Current).DebugLogFolder,
                            ((IApplicationContext)System.Windows.Application.Current).ConfigFolder, path,
                            optionalDiagnosticsFiles);
                    }
                }
            }
            catch (Exception exception)
            {
                busyCursor.Dispose();
                Logger.LogWarning("Unable to create diagnostics log: " + exception.Message);
            }
        }

        #region Internal Event Handlers

        /// <summary>
        /// The flag is set on the UI thread because it feeds bindings and ProcessingInProgress.
        /// </summary>
        private void OnProcessPreviewsInProgress(bool processingInProgress)
        {
            Execute.OnUIThread(() =>
            {
                ProcessingPreviewsInProgress = processingInProgress;
            });
        }

        /// <summary>
        /// Counts alarms over every list: any active alarm gives level 2, otherwise any alarm at
        /// all gives level 1, and none gives 0. For example, two lists with 3 and 1 alarms and none
        /// active give level 1, a steady green indicator.
        /// </summary>
        private void OnAlarmListChanged()
        {
            var noOfActiveAlarms = 0;
            var noOfAlarms = 0;
            foreach (var alarmList in _cameraManager.AlarmManager.AlarmLists)
            {
                noOfActiveAlarms += alarmList.ActiveAlarms.Count;
                noOfAlarms += alarmList.Alarms.Count;
            }

            if (noOfActiveAlarms > 0)
            {
                OnAlarm(2);
            }
            else if (noOfAlarms > 0)
            {
                OnAlarm(1);
            }
            else
            {
                OnAlarm(0);
            }

            _alarmViewModel.UpdateAlarmList();
        }

        /// <summary>
        /// Refreshes the alarm list before showing it in an OK popup; on close, a request to clear
        /// removes the alarms in the alarm manager, otherwise the alarms count as seen and the
        /// indicator turns steady green without flashing.
        /// </summary>
        public void OnOpenAlarmWindow()
        {
            var title = "Camera Alarms";

            _alarmViewModel.UpdateAlarmList();
            PopupMessage.ShowOkWithContent(-1, title, _alarmViewModel, () =>
            {
                if (_alarmViewModel.ClearAlarms)
                {
                    ClearAlarms();
                }
                else
                {
                    IsAlarmVisible = true;
                    IsAlarmFlashing = false;
                    AlarmBrush = _greenBrush;
                }
            });
        }

        private void ClearAlarms()
        {
            _cameraManager.AlarmManager.ClearAlarms();
        }

        #endregion

        /// <summary>
        /// Runs once for each subscribed event, with the client id given at subscription; ids that
        /// have no case pass through the switch with no effect.
        /// </summary>
        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            EventId eventId = (EventId)clientId;
            switch (eventId)
            {
                case EventId.kSelectedThumbnailImageId:
                {
                    // A thumbnail selection opens the image view only when a current image exists;
                    // EditAdjustment then shows that image.
                    if (_imageFileManager.CurrentSelectedImage != null)
                    {
                        EditAdjustment();
                    }

                    break;
                }
                case EventId.kProcessRecipesChanged:
                {
                    // Order: the help text, then the recipe's adjustments in the image view, then
                    // the drives watched for output space under the selected recipe.
                    UpdateHelpText();
                    UpdateAdjustmentsInImageView();
                    UpdateHarddrivesToMonitor();
                    break;
                }
                case EventId.kImportRecipeChanged:
                {
                    UpdateHelpText();
                    break;
                }
                case EventId.kShowResourceMonitor:
                    // The property change is raised first, so the bound menu option shows the new
                    // state whatever then happens to the monitor.
                    NotifyOfPropertyChange(() => ShowResourceMonitor);
                    // The monitor is created only when visibility is on and none exists yet, and
                    // destroyed only when visibility is off and one exists. Because creation
                    // publishes through the dispatcher, a second toggle before it lands can start
                    // another creation; CreateResourceMonitor stops any monitor that is no longer
                    // wanted when it lands.
                    if (_uiConfigurationEventGroup.ResourceMonitorVisibility.Data && ResourceMonitor == null)
                    {
                        // Create ResourceMonitorViewModel on background thread to avoid blocking UI
                        Task.Run(() => CreateResourceMonitor());
                    }
                    else if (!_uiConfigurationEventGroup.ResourceMonitorVisibility.Data && ResourceMonitor != null)
                    {
                        DestroyResourceMonitor();
                    }
                    break;
                case EventId.kAutomaticallyCreatePreviews:
                {
                    NotifyOfPropertyChange(nameof(AutomaticallyCreatePreviews));
                    UpdateHelpText();
                    break;
                }

                case EventId.kSaveCreatedPreviewsAsJpegs:
                {
                    NotifyOfPropertyChange(nameof(SaveCreatedPreviewsAsJpegs));
                    UpdateHelpText();
                    break;
                }
                case EventId.kAutoProcessOnDrop:
                {
                    // The process control view model keeps its own copy of the flag, so it is
                    // updated here before the change is announced.
                    _processControlViewModel.IsAutoProcessingEnabled = _uiConfigurationEventGroup.AutoProcessOnDrop.Data;
                    NotifyOfPropertyChange(() => AutoProcessOnDrop);
                    UpdateHelpText();
                    break;
                }
                case EventId.kUseDistributedProcessing:
                {
                    // The process manager also holds its own copy of this setting, set here and
                    // once in the constructor.
                    _processManager.EnableDistributedProcessing =
                        _uiConfigurationEventGroup.UseDistributedProcessing.Data;
                    NotifyOfPropertyChange(() => UseDistributedProcessing);
                    UpdateHelpText();
                    break;
                }
                case EventId.kEnableImageIdLog:
                {
                    // The image-log and GPS-check settings are passed straight to the services on
                    // every change.
                    _imageLogService.EnableImageIdLog = _cameraEventGroup.EnableImageIdLog.Data;
                    break;
                }
                case EventId.kEnableExifLog:
                {
                    _imageLogService.EnableExifLog = _cameraEventGroup.EnableExifLog.Data;
                    break;
                }
                case EventId.kEnableNoGpsAlarm:
                {
                    _imageFileCheckService.EnableNoGpsCheck = _cameraEventGroup.EnableNoGpsAlarm.Data;
                    break;
                }
                case EventId.kGpsTimeIsUTC:
                {
                    // The static flag is set before the re-read, so the images added again are
                    // read with the new setting.
                    ImageMetaData.GpsTimeIsUTC = _cameraEventGroup.GpsTimeIsUTC.Data;
                    // Fire-and-forget: re-read GPS data to update all currently loaded images.
                    Execute.OnUIThreadAsync(ReReadGpsData);
                    break;
                }
                case EventId.kProcessType:
                {
                    // Auto is treated like Cuda. If SetArchitecture throws, IsCudaUsed keeps its
                    // previous value and a warning is always logged, but the status-bar hint about
                    // the NVIDIA driver appears only when Cuda was chosen explicitly, not for
                    // Auto.
                    try
                    {
                        switch (_uiConfigurationEventGroup.ProcessType.Data)
                        {
                            case UiConfigurationEventGroup.ImageSdkProcessType.Auto:
                            case UiConfigurationEventGroup.ImageSdkProcessType.Cuda:
                                Sdk.SetArchitecture(Sdk.Architecture.Cuda);
                                _uiConfigurationEventGroup.IsCudaUsed.Data = true;
                                break;
                            case UiConfigurationEventGroup.ImageSdkProcessType.Cpu:
                                Sdk.SetArchitecture(Sdk.Architecture.Cpu);
                                _uiConfigurationEventGroup.IsCudaUsed.Data = false;
                                break;
                        }
                    }
                    catch (Exception exception)
                    {
                        if (_uiConfigurationEventGroup.ProcessType.Data ==
                            UiConfigurationEventGroup.ImageSdkProcessType.Cuda)
                        {
                            StatusBar.Status(
                                Strings.Lookup("Generic", "Unable to set ImageSDK to use Cuda - try to upgrade the NVIDIA driver"), 10);
                        }

                        Logger.LogWarning("Unable to use Cuda. Exception: " + exception.Message);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// The view-button handlers all go through GoToViewModel, so the null check and the back
        /// stack apply to each of them.
        /// </summary>
        public void OnSelectThumbnailView()
        {
            GoToViewModel(_thumbnailViewModel);
        }

        public void OnSelectImageView()
        {
            EditAdjustment();
        }

        public void OnSelectCameraView()
        {
        }

        /// <summary>
        /// The expected cameras view exists only when it was requested at construction; otherwise
        /// this does nothing.
        /// </summary>
        public void OnSelectExpectedCamerasView()
        {
            GoToViewModel(_expectedCamerasViewModel);
        }

        public void OnSelectCameraSettingsView()
        {
            GoToViewModel(_cameraSettingsViewModel);
        }

        public void OnSelectReviewView()
        {
            GoToViewModel(_reviewViewModel);
        }

        #region Menu actions

        /// <summary>
        /// Sets the main view to 1920 by 1080 from the Test menu; before the view has loaded it
        /// does nothing.
        /// </summary>
        private void SetViewSize()
        {

            if (_mainView != null)
            {
                _mainView.Width = 1920;
                _mainView.Height = 1080;
            }

        }

        /// <summary>
        /// Opens a yes/no popup with the log choices; the callback returns without work when no log
        /// is selected, and otherwise generates each chosen log in turn with the same overwrite
        /// choice, each reporting its own result popup.
        /// </summary>
        private void GenerateLogs()
        {
            GenerateLogsViewModel generateLogsViewModel = new GenerateLogsViewModel();
            PopupMessage.ShowYesNoWithContent(-1, "Generate Logs", generateLogsViewModel, () =>
             {
                 if (!generateLogsViewModel.AnyLogSelected)
                 {
                     return;
                 }

                 if (generateLogsViewModel.GenerateImageIdLog)
                 {
                     GenerateImageIdLog(generateLogsViewModel.OverwriteExistingFiles);
                 }

                 if (generateLogsViewModel.GenerateExifLog)
                 {
                     GenerateExifLog(generateLogsViewModel.OverwriteExistingFiles);
                 }
             });
        }

        /// <summary>
        /// Passes the current project's images, fetched with the same true argument that
        /// ReReadGpsData uses, and reports the outcome through AnalyzeResult.
        /// </summary>
        private void GenerateImageIdLog(bool overwrite)
        {
            ImageLogReport report = _imageLogService.CreateImageIdLog(_projectManager.CurrentProject.GetImages(true), overwrite);
            AnalyzeResult("ImageIdLog", report);
        }

        private void GenerateExifLog(bool overwrite)
        {
            ImageLogReport report = _imageLogService.CreateExifLog(_projectManager.CurrentProject.GetImages(true), overwrite);
            AnalyzeResult("ExifLog", report);
        }

        /// <summary>
        /// Reloads every image of the current project so that GPS data is read again: the paths are
        /// collected first, the project is cleared, the paths are added back and queued images are
        /// flushed. An empty project returns before anything is cleared.
        /// </summary>
        public async Task ReReadGpsData()
        {
            var filesToReRead = new List<string>();
            foreach (var imageData in _projectManager.CurrentProject.GetImages(true))
            {
                filesToReRead.Add(imageData.AbsoluteRawPath);
            }
            if (filesToReRead.Count == 0)
            {
                return;
            }
            // Sorting on add is forced on while the project is cleared and reloaded, then
            // restored, so the reloaded images come back sorted whatever the user's setting.
            var oldSort = _imageFileManager.SortImagesWhenAdded;
            _imageFileManager.SortImagesWhenAdded = true;
            try
            {
                _projectManager.CurrentProject.Clear();
                await _projectManager.CurrentProject.TryAddImages(filesToReRead, true);
                await _imageFileManager.FlushQueuedImagesAsync();
            }
            finally
            {
                // The finally block restores the setting even when adding or flushing throws.
                _imageFileManager.SortImagesWhenAdded = oldSort;
            }
        }

        /// <summary>
        /// Chooses the popup text by counts: no failures with at least one created file gives a
        /// short success line; failures together with created files, or no created files at all,
        /// list every failed file with its reason. Zero created and zero failed falls into the last
        /// branch, for example "Generated 0 ExifLog file(s) with 0 images." followed by "0 log
        /// file(s) failed".
        /// </summary>
        private void AnalyzeResult(string logName, ImageLogReport report)
        {
            if (report.FailedLogFiles.Count == 0 && report.CreatedLogFiles.Count > 0)
            {
                PopupMessage.Show(-1, "Create Logs",
                    $"Successfully generated {report.CreatedLogFiles.Count} {logName} file(s) with " +
                    $"{report.TotalImagesWritten} images");
            }
            else if (report.FailedLogFiles.Count > 0 && report.CreatedLogFiles.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Generated {report.CreatedLogFiles.Count} {logName} file(s) with {report.TotalImagesWritten} images.");
                sb.AppendLine($"{report.FailedLogFiles.Count} log file(s) failed ({report.TotalImagesFailed} images).");
                foreach (var failed in report.FailedLogFiles)
                {
                    sb.AppendLine($"Failed log file: {failed.LogFilePath} ({failed.Reason} images)");
                }

                PopupMessage.Show(-1, "Create Logs", sb.ToString());
            }
            else
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Generated {report.CreatedLogFiles.Count} {logName} file(s) with {report.TotalImagesWritten} images.");
                sb.AppendLine($"{report.FailedLogFiles.Count} log file(s) failed ({report.TotalImagesFailed} images).");
                foreach (var failed in report.FailedLogFiles)
                {
                    sb.AppendLine($"Failed log file: {failed.LogFilePath} ({failed.Reason} images)");
                }
                PopupMessage.Show(-1, "Create Logs", sb.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Locks the main menu and the info bar for as long as the copy manager runs.
        /// </summary>
        private void OnFileCopyManagerIsRunning(bool isRunning)
        {
            if (isRunning)
            {
                DisableMenus();
            }
            else
            {
                EnableMenus();
            }
        }

        /// <summary>
        /// Keeps the resource monitor's disk warnings in step with where output goes: with output
        /// placed beside the sources, the drive letters of all image roots count; otherwise only
        /// the first letter of the destination root counts. With no selected recipe nothing
        /// changes.
        /// </summary>
        private void UpdateHarddrivesToMonitor()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            if (processRecipe != null)
            {
                if (processRecipe.PlaceOutputFilesWithSourceFiles)
                {
                    var availableDrives = new List<string>();
                    var selectedDrives = new List<string>();
                    foreach (var image in _imageFileManager.Images)
                    {
                        // For example "d:\flights\a.iiq" gives the root "d:\" and the drive "D";
                        // later images on the same root are skipped by the availableDrives check,
                        // and relative paths give an empty root and are skipped.
                        var pathRoot = Path.GetPathRoot(image.ScpRawPath);
                        if (pathRoot != null && pathRoot.Length > 0 && !availableDrives.Contains(pathRoot))
                        {
                            availableDrives.Add(pathRoot);
                            var drive = pathRoot?.Substring(0, 1).ToUpper();
                            selectedDrives.Add(drive);
                        }
                    }

                    // Drives no longer in use are dropped from the monitor's warning list and from
                    // _outputDriveList, so a drive that comes back later is added again.
                    foreach (var drive in _outputDriveList)
                    {
                        if (!selectedDrives.Contains(drive))
                        {
                            ResourceMonitor?.RemoveDriveFromWarningList(drive);
                        }
                    }
                    // For example, with C and E in the list and D and E selected: C's warning is
                    // removed, the list becomes E, and then the loop below adds D to both the
                    // monitor and the list.
                    _outputDriveList.RemoveAll(drive => !selectedDrives.Contains(drive));

                    foreach (var drive in selectedDrives)
                    {
                        if (!_outputDriveList.Contains(drive))
                        {
                            ResourceMonitor?.AddDriveToWarningList(drive);
                            _outputDriveList.Add(drive);
                        }
                    }
                }
                else
                {
                    // An empty destination changes nothing; otherwise its upper-cased first letter
                    // replaces the whole list. For example "e:\out" with C and E in the list
                    // removes C's warning, keeps E's, and leaves the list holding E alone.
                    if (processRecipe.DestinationRootDirectory.Length > 0)
                    {
                        var drive = processRecipe.DestinationRootDirectory.Substring(0, 1).ToUpper();
                        var noDriveFound = true;
                        foreach (var drv in _outputDriveList)
                        {
                            if (drv != drive)
                            {
                                ResourceMonitor?.RemoveDriveFromWarningList(drv);
                            }
                            else
                            {
                                noDriveFound = false;
                            }
                        }

                        _outputDriveList.Clear();
                        _outputDriveList.Add(drive);
                        if (noDriveFound)
                        {
                            ResourceMonitor?.AddDriveToWarningList(drive);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the image by raw path with an exact string comparison; a path that is not in the
        /// list gives null, which the overload below ignores.
        /// </summary>
        private void SelectImageForViewing(string path, bool forceOpenImageViewer)
        {
            ImageFile selectedImage = _imageFileManager.Images.FirstOrDefault(i => i.ScpRawPath == path);
            SelectImageForViewing(selectedImage, forceOpenImageViewer);
        }

        /// <summary>
        /// Selects the image, then opens the image view when it is already visible or the caller
        /// forces it; otherwise only the selection changes, for example while browsing thumbnails.
        /// </summary>
        private void SelectImageForViewing(ImageFile imageFile, bool forceOpenImageViewer)
        {
            if (imageFile == null)
            {
                return;
            }

            _imageFileManager.SelectOne(imageFile);
            if (_imageViewModel.IsVisible || forceOpenImageViewer)
            {
                EditAdjustment();
            }
        }

        /// <summary>
        /// Looks the path up through the image file manager instead of scanning Images; an unknown
        /// path is ignored.
        /// </summary>
        private void SelectImageFromPathForViewing(string fullPath, bool forceOpenImageViewer)
        {
            var imageFile = _imageFileManager.GetImageFile(fullPath);
            if (imageFile == null)
            {
                return;
            }

            SelectImageForViewing(imageFile, forceOpenImageViewer);
        }

        /// <summary>
        /// Steps the selection and shows the result without forcing the viewer; when the manager
        /// returns null, SelectImageForViewing changes nothing.
        /// </summary>
        private void GoToNextImage()
        {
            var imageFile = _imageFileManager.SelectNext();
            SelectImageForViewing(imageFile, false);
        }

        private void GoToPreviousImage()
        {
            var imageFile = _imageFileManager.SelectPrevious();
            SelectImageForViewing(imageFile, false);
        }

        /// <summary>
        /// Adds the bar, removes it again when the bar raises CloseEvent, and announces
        /// ShowProgressBars each time, so the panel appears with the first bar and hides after the
        /// last.
        /// </summary>
        private void AddProgressBar(ProgressBarViewModel progress)
        {
            ProgressBarList.Add(progress);
            progress.CloseEvent += RemoveProgressBar;
            NotifyOfPropertyChange(nameof(ShowProgressBars));
        }

        private void RemoveProgressBar(ProgressBarViewModel progress)
        {
            ProgressBarList.Remove(progress);
            progress.CloseEvent -= RemoveProgressBar;
            NotifyOfPropertyChange(nameof(ShowProgressBars));
        }

        public BindableCollection<ProgressBarViewModel> ProgressBarList { get; } = new BindableCollection<ProgressBarViewModel>();

        /// <summary>
        /// Lets the user pick a single file and tries to add it to the current project.
        /// </summary>
        private void TestImageImport()
        {
            using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var path = openFileDialog.FileName;
                    _projectManager.CurrentProject.TryAddImage(path);
                }
            }
        }
        public bool ShowProgressBars => ProgressBarList.Count > 0;

        /// <summary>
        /// Builds a progress bar view model from a title and an optional cancel action, shows it
        /// through the overload above and returns it as IProgressBar.
        /// </summary>
        private IProgressBar AddProgressBar(string title, Action cancelAction = null)
        {
            var progress = new ProgressBarViewModel(title, cancelAction);
            AddProgressBar(progress);
            return progress;
        }

        #region Protected methods

        /// <summary>
        /// Before OnViewLoaded creates the title bar this returns without effect. The title is the
        /// application name, followed by a space and the title message when one is set.
        /// </summary>
        private void UpdateTitle()
        {
            if (TitleBar == null)
            {
                return;
            }

            var title = new StringBuilder();
            title.Append(_applicationName);
            if (!string.IsNullOrEmpty(_titleMessage))
            {
                title.Append(" " + _titleMessage);
            }

            TitleBar.IsProjectRed = false;
            TitleBar.WindowTitle = title.ToString();
        }

        #endregion

        #region Protected Event Handlers

        /// <summary>
        /// The title bar is created here with CheckBeforeTermination as its close check, so the
        /// window's close button goes through the same checks as File, Exit.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            TitleBar = new TitleBarViewModel(this, CheckBeforeTermination, true);
            UpdateTitle();
            NotifyOfPropertyChange(nameof(TitleBar));

            // Defer ResourceMonitorViewModel initialization to not block UI loading.
            _ = Task.Run(() => InitializeResourceMonitorDeferred());

            // Each menu item is detached from any Menu that already holds it before being added,
            // because a WPF element can have only one logical parent; this lets a reloaded view
            // take the menus again.
            if (view is IXTriggerMainView mainView)
            {
                _mainView = mainView;
                _menu = mainView.MainMenu;
                foreach (var menu in _menus)
                {
                    if (menu.MenuItem != null)
                    {
                        if (menu.MenuItem.Parent is System.Windows.Controls.Menu parent)
                        {
                            parent.Items.Remove(menu.MenuItem);
                        }

                        _menu.Items.Add(menu.MenuItem);
                    }
                }
            }

            base.OnViewLoaded(view);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
        }

        /// <summary>
        /// Runs on a worker thread after load; when visibility is off it returns, and
        /// HandleDataEvent creates the monitor later if the option is turned on.
        /// </summary>
        private void InitializeResourceMonitorDeferred()
        {
            if (!_uiConfigurationEventGroup.ResourceMonitorVisibility.Data)
            {
                Logger.LogDebug("ResourceMonitor visibility is disabled — skipping initialization");
                return;
            }

            CreateResourceMonitor();
        }

        /// <summary>
        /// Constructs the monitor on the calling thread, which is a worker thread for both callers,
        /// then publishes it on the UI thread. The try covers only construction; failures inside
        /// the posted action are not caught here.
        /// </summary>
        private void CreateResourceMonitor()
        {
            try
            {
                Logger.LogDebug("Creating ResourceMonitorViewModel on background thread");
                var resourceMonitor = new ResourceMonitorViewModel(
                    _uiConfigurationEventGroup.ResourceMonitorVisibility,
                    _uiConfigurationEventGroup.IsDebugMode.Data, true);

                // Must set on UI thread since StatusBar.Status and NotifyOfPropertyChange are UI operations
                _uiDispatcher.BeginInvoke(new Action(() =>
                {
                    // A monitor that lands after visibility was turned off, or after another
                    // monitor was published, is stopped instead of replacing the current one.
                    if (!_uiConfigurationEventGroup.ResourceMonitorVisibility.Data || ResourceMonitor != null)
                    {
                        resourceMonitor.StopMonitoring();
                        return;
                    }

                    ResourceMonitor = resourceMonitor;

                    // A monitor that failed to start is still published and still receives drives;
                    // the user is told through the status bar.
                    if (resourceMonitor.FailedToStart)
                    {
                        Logger.LogWarning("ResourceMonitor failed to start");
                        StatusBar.Status(Strings.Lookup("Generic", "Unable to start resource monitor. Windows performance counters are most likely corrupted or misconfigured"), 10);
                    }

                    // Drive C is always watched, plus every drive in _outputDriveList, because
                    // UpdateHarddrivesToMonitor may have run before this monitor existed.
                    ResourceMonitor?.AddDriveToWarningList("C"); // System drive
                    foreach (var drive in _outputDriveList)
                    {
                        ResourceMonitor.AddDriveToWarningList(drive);
                    }

                    NotifyOfPropertyChange(nameof(ResourceMonitor));
                }));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to initialize ResourceMonitor: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops and clears the monitor on the UI thread; actions posted at the same priority run
        /// in order, so a publish queued earlier is undone by this one.
        /// </summary>
        private void DestroyResourceMonitor()
        {
            _uiDispatcher.BeginInvoke(new Action(() =>
            {
                ResourceMonitor?.StopMonitoring();
                ResourceMonitor = null;
                NotifyOfPropertyChange(nameof(ResourceMonitor));
            }));
        }

        public TitleBarViewModel TitleBar { get; private set; }
        public ResourceMonitorViewModel ResourceMonitor { get; set; }

        /// <summary>
        /// Reads and writes the stored setting; a write raises the ResourceMonitorVisibility data
        /// event, which HandleDataEvent turns into a property change and a monitor creation or
        /// removal.
        /// </summary>
        public bool ShowResourceMonitor
        {
            get => _uiConfigurationEventGroup.ResourceMonitorVisibility.Data;
            set => _uiConfigurationEventGroup.ResourceMonitorVisibility.Data = value;
        }

        public InfoBarViewModel InfoBar { get; private set; }

        /// <summary>
        /// A write changes the stored setting, and HandleDataEvent then passes the new value to the
        /// process control view model.
        /// </summary>
        public bool AutoProcessOnDrop
        {
            get => _uiConfigurationEventGroup.AutoProcessOnDrop.Data;
            set => _uiConfigurationEventGroup.AutoProcessOnDrop.Data = value;
        }

        /// <summary>
        /// A write changes the stored setting, and HandleDataEvent then passes the new value to the
        /// process manager.
        /// </summary>
        public bool UseDistributedProcessing
        {
            get => _uiConfigurationEventGroup.UseDistributedProcessing.Data;
            set => _uiConfigurationEventGroup.UseDistributedProcessing.Data = value;
        }

        public System.Windows.Controls.Menu MainMenu
        {
            get => _menu;
            set
            {
                _menu = value;
            }
        }

        public bool DisableImageView
        {
            get => _disableImageView;
            set => Set(ref _disableImageView, value);
        }

        /// <summary>
        /// Has no backing field: it reads and writes the distributed process manager's flag
        /// directly and raises the change itself.
        /// </summary>
        public bool EnableImageSdkLogging
        {
            get => _distributedProcessManager.EnableImageSdkLogging;
            set
            {
                _distributedProcessManager.EnableImageSdkLogging = value;
                NotifyOfPropertyChange(() => EnableImageSdkLogging);
            }
        }

        /// <summary>
        /// A switch hides the old view, stores the new one, starts activating it without awaiting,
        /// shows it and copies its info-bar visibility. The sort and thumbnail-size controls are
        /// shown only with thumbnails, and the notifications at the end refresh the view-selection
        /// flags and button brushes.
        /// </summary>
        public MainWindowContents Contents
        {
            get => _contents;
            private set
            {
                // While a project is processing, only the thumbnail view may become the contents;
                // any other target is logged and ignored, and the current view stays shown.
                if (ProcessingProjectInProgress && value != _thumbnailViewModel)
                {
                    Logger.LogInformation("Tried to switch to other view while processing");
                    return;
                }

                // With a null new value the old view is still hidden, nothing is activated, and
                // IsInfoBarVisible keeps its previous value.
                if (_contents != null)
                {
                    _contents.IsVisible = false;
                }

                Set(ref _contents, value);

                if (_contents != null)
                {
                    _contents.ActivateAsync();
                    _contents.IsVisible = true;
                    IsInfoBarVisible = _contents.IsInfoBarVisible;
                }

                if (_contents == _thumbnailViewModel)
                {
                    AllowDrop = true;
                    InfoBar.IsSortVisible = true;
                    InfoBar.IsThumbnailSizeVisible = true;
                }
                else
                {
                    AllowDrop = false;
                    InfoBar.IsSortVisible = false;
                    InfoBar.IsThumbnailSizeVisible = false;
                }

                // This assignment sets the final AllowDrop: true for the image and thumbnail
                // views, false for every other view.
                AllowDrop = _contents == _imageViewModel || _contents == _thumbnailViewModel;

                NotifyOfPropertyChange(nameof(IsThumbnailViewSelected));
                NotifyOfPropertyChange(nameof(IsImageViewSelected));
                NotifyOfPropertyChange(nameof(IsCameraViewSelected));
                NotifyOfPropertyChange(nameof(IsExpectedCamerasViewSelected));
                NotifyOfPropertyChange(nameof(ThumbnailViewBrush));
                NotifyOfPropertyChange(nameof(ImageViewBrush));
                NotifyOfPropertyChange(nameof(CameraViewBrush));
                NotifyOfPropertyChange(nameof(ExpectedCamerasViewBrush));
                NotifyOfPropertyChange(nameof(ReviewViewBrush));
            }
        }

        public bool AllowDrop
        {
            get => _allowDrop;
            set => Set(ref _allowDrop, value);
        }

        /// <summary>
        /// Setting either processing flag also announces ProcessingInProgress, which is derived
        /// from both.
        /// </summary>
        public bool ProcessingProjectInProgress
        {
            get => _processingProjectInProgress;
            set
            {
                Set(ref _processingProjectInProgress, value);
                NotifyOfPropertyChange(() => ProcessingInProgress);
            }
        }

        public bool ProcessingPreviewsInProgress
        {
            get => _processingPreviewsInProgress;
            set
            {
                Set(ref _processingPreviewsInProgress, value);
                NotifyOfPropertyChange(() => ProcessingInProgress);
            }
        }

        public bool ProcessingInProgress => ProcessingPreviewsInProgress || ProcessingProjectInProgress;

        public bool SideCarStitching
        {
            get => _sideCarStitching;
            set => Set(ref _sideCarStitching, value);
        }

        public bool SideCarStacking
        {
            get => _sideCarStacking;
            set => Set(ref _sideCarStacking, value);
        }

        /// <summary>
        /// A non-empty text starts the clear timer; when it ticks, OnClearStatusBar sets the text
        /// to empty, which stops the timer, and setting empty text directly stops it at once.
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            set
            {
                Set(ref _statusText, value);
                if (!string.IsNullOrEmpty(_statusText))
                {
                    _statusBarTimer.Start();
                }
                else
                {
                    _statusBarTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Each read extracts the icon file next to the executable and converts it into a new
        /// BitmapSource; if the file is missing or unreadable, the error is logged and null is
        /// returned.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource IconImageSource
        {
            get
            {
                try
                {
                    using (var icon =
                           System.Drawing.Icon.ExtractAssociatedIcon(AppDomain.CurrentDomain.BaseDirectory +
                                                                     "/" + _iconName + ".ico"))
                    {
                        return System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                            icon.Handle,
                            System.Windows.Int32Rect.Empty,
                            System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogError("IXTriggerMainViewModel: failed getting the application icon. " + exception.Message);
                    return null;
                }
            }
        }

        #endregion

        public UiStatusBarViewModel StatusBarViewModel { get; private set; }
        /// <summary>
        /// The tooltips are looked up once, when the view model is created.
        /// </summary>
        public string StatusBarToolTip { get; set; } = Strings.Lookup("Generic", "Open Status Bar Window (M)");
        public string SelectThumbnailViewToolTip { get; set; } = Strings.Lookup("Generic", "Show Thumbnails (T)");
        public string SelectImageViewToolTip { get; set; } = Strings.Lookup("Generic", "Show Image (I)");
        public string SelectCameraViewToolTip { get; set; } = Strings.Lookup("Generic", "Show Review (R)");
        public string SelectCameraSettingsViewToolTip { get; set; } = Strings.Lookup("Generic", "Setup Cameras");
        public string SelectExpectedCamerasViewToolTip { get; set; } = Strings.Lookup("Generic", "Setup Expected Cameras");

        /// <summary>
        /// Refreshed through OnImagesChanged; true when at least one image exists.
        /// </summary>
        public bool IsSelectImageViewEnabled => _imageFileManager.Images.Count > 0;
        public bool ShowSelectCameraViewButton { get; private set; }

        /// <summary>
        /// True only when the expected cameras view was requested and a camera manager was given.
        /// </summary>
        public bool ShowExpectedCameraViewButton => _expectedCamerasViewModel != null;

        public bool IsCameraViewSelected => false;

        /// <summary>
        /// The selection flags compare Contents with each view model by reference.
        /// </summary>
        public bool IsExpectedCamerasViewSelected => Contents == _expectedCamerasViewModel;

        public bool IsThumbnailViewSelected => Contents == _thumbnailViewModel;

        public bool IsImageViewSelected => Contents == _imageViewModel;

        public bool IsCameraSettingsViewSelected => Contents == _cameraSettingsViewModel;

        public bool IsReviewViewSelected => Contents == _reviewViewModel;

        #region Alarm flash effect
        public bool IsInfoBarVisible
        {
            get => _isInfoBarVisible;
            set => Set(ref _isInfoBarVisible, value);
        }

        public bool IsAlarmVisible
        {
            get => _isAlarmVisible;
            set => Set(ref _isAlarmVisible, value);
        }

        public bool IsAlarmFlashing
        {
            get => _isAlarmFlashing;
            set => Set(ref _isAlarmFlashing, value);
        }

        public Brush AlarmBrush
        {
            get => _alarmBrush;
            set => Set(ref _alarmBrush, value);
        }
        #endregion
        /// <summary>
        /// The selected view's button gets SelectionBrush and the others ColorGrayBrush; the camera
        /// button follows the camera settings view.
        /// </summary>
        public Brush CameraViewBrush => IsCameraSettingsViewSelected ? _selectedBrush : _unselectedBrush;
        public Brush ReviewViewBrush => IsReviewViewSelected ? _selectedBrush : _unselectedBrush;

        public Brush ExpectedCamerasViewBrush => IsExpectedCamerasViewSelected ? _selectedBrush : _unselectedBrush;

        public Brush ThumbnailViewBrush => IsThumbnailViewSelected ? _selectedBrush : _unselectedBrush;

        public Brush ImageViewBrush => IsImageViewSelected ? _selectedBrush : _unselectedBrush;

        #region Close methods

        public void OnClose()
        {
            CheckBeforeTermination();
        }

        /// <summary>
        /// Copying is checked before processing, so only one reason is shown when both are running;
        /// either way a popup explains and the program keeps running. Otherwise the card monitor is
        /// stopped before the terminate callback runs.
        /// </summary>
        private void CheckBeforeTermination()
        {
            string message = null;
            if (_fileCopyManager?.IsRunning == true)
            {
                message =
                    Strings.Lookup("Message.Message",
                        "Coping is currently running.\nPlease stop it before closing the program.");
            }
            else if (ProcessingProjectInProgress)
            {
                message =
                    Strings.Lookup("Message.Message",
                        "Processing of project is currently running.\nPlease stop it before closing the program.");
            }

            if (message != null)
            {
                var title = Strings.Lookup("Message.Title",
                    "Processing in Progress");
                PopupMessage.Show(-1, title, message);
                return;
            }

            _cardMonitor?.Stop();
            _terminate();
        }

        #endregion

        /// <summary>
        /// Rebuilds the external drive buttons from the card monitor; old buttons are unsubscribed
        /// first, so discarded view models no longer open the copy view. Without a card monitor, or
        /// before the info bar exists, nothing happens.
        /// </summary>
        private void UpdateExternalDrives()
        {
            if (_cardMonitor == null)
            {
                return;
            }

            var externalDrives = _cardMonitor.GetExternalDrives();
            if (InfoBar != null)
            {
                foreach (var drive in InfoBar.ExternalDrives)
                {
                    drive.OpenCardEvent -= OpenCopyWindow;
                }

                InfoBar.ExternalDrives.Clear();
                foreach (var driveInformation in externalDrives)
                {
                    ExternalCardViewModel externalCardViewModel =
                        new ExternalCardViewModel(driveInformation, "External drive");
                    externalCardViewModel.OpenCardEvent += OpenCopyWindow;
                    InfoBar.ExternalDrives.Add(externalCardViewModel);
                }
            }
        }

        /// <summary>
        /// Does nothing when no copy view was created, that is when copying is disabled or no copy
        /// manager was given.
        /// </summary>
        private void OpenCopyWindow(string path)
        {
            if (_copyViewModel != null)
            {
                _copyViewModel.Path = path;
                GoToViewModel(_copyViewModel);
            }
        }

        /// <summary>
        /// Queues the message for the status bar window under a lock on the shared queue, signals
        /// the queue, sets how long the text stays, then posts the localized text to StatusText on
        /// the UI thread.
        /// </summary>
        private void OnStatusBarStart(int id, long startMs, bool isComplete, string message, int seconds)
        {
            lock (_projectEventGroup.StatusBarQueue)
            {
                _projectEventGroup.StatusBarQueue.Enqueue(new StatusMessage(id, startMs, message, isComplete));
            }

            _projectEventGroup.StatusBarQueueUpdated.Signal();
            _statusBarTimer.Interval = TimeSpan.FromSeconds(seconds);
            _uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                StatusText = Strings.Lookup("StatusBar", message);
            }));
        }

        /// <summary>
        /// The finished message is stamped with its end time and keeps its duration; for example a
        /// start of 1000 ms and a duration of 250 ms are queued as 1250 ms. The text goes to
        /// StatusText without localization, and the timer keeps the interval from the last start.
        /// </summary>
        private void OnStatusBarDone(int id, long startMs, string message, long durationMs)
        {
            StatusMessage statusMessage =
                new StatusMessage(id, startMs + durationMs, message, true, durationMs);
            lock (_projectEventGroup.StatusBarQueue)
            {
                _projectEventGroup.StatusBarQueue.Enqueue(statusMessage);
            }

            _projectEventGroup.StatusBarQueueUpdated.Signal();
            _uiDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                StatusText = message;
            }));
        }

        #region View methods

        /// <summary>
        /// Returns to the view on top of the back stack; with an empty stack Back does nothing.
        /// </summary>
        private void OnPreviousView()
        {
            if (_viewModelStack.Count > 0)
            {
                Contents = _viewModelStack.Peek();
                // A switch the Contents setter refused keeps the view on the stack.
                if (Contents == _viewModelStack.Peek())
                {
                    _viewModelStack.Pop();
                }
                if (_goBackMenu != null)
                {
                    _goBackMenu.IsEnabled = _viewModelStack.Count > 0;
                    InfoBar.IsGoBackEnabled = _goBackMenu.IsEnabled;
                }
            }
        }

        #endregion

        private void OnGoToReviewView()
        {
            GoToViewModel(_reviewViewModel);
        }

        /// <summary>
        /// The camera button is shown as soon as any camera in the list is available, and hidden
        /// when none is, including for an empty list.
        /// </summary>
        private void OnCameraListChanged(ConcurrentDictionary<string, CameraProxy> cameraList)
        {
            foreach (var cameraProxy in cameraList)
            {
                if (cameraProxy.Value.Available)
                {
                    InfoBar.ShowCamera = true;
                    return;
                }
            }

            InfoBar.ShowCamera = false;
        }

        /// <summary>
        /// Posts the update to the UI thread and waits 10 ms before reading the count. The text is
        /// empty for 0, "1 Image" for one and "5 Images" for five, with the words looked up in the
        /// Generic strings; the monitored drives are refreshed afterwards.
        /// </summary>
        private void OnImageFileImagesChangedEvent()
        {
            Execute.BeginOnUIThread(async () =>
            {
                await Task.Delay(10);

                var noOfImages = _imageFileManager.Images.Count;
                if (noOfImages == 0)
                {
                    InfoBar.NoOfImagesText = "";
                }
                else
                {
                    var text = Strings.Lookup("Generic", "Images");
                    if (noOfImages == 1)
                    {
                        text = Strings.Lookup("Generic", "Image");
                    }

                    InfoBar.NoOfImagesText = $"{noOfImages} {text}";
                }

                UpdateHarddrivesToMonitor();
            });
        }

        /// <summary>
        /// On the UI thread, locks or unlocks the menu, keyboard handler, shortcuts and image view
        /// together. The flag is set first, and the Contents setter still accepts thumbnails during
        /// processing, so the switch below goes through; an open image view is left as it is.
        /// </summary>
        private void OnProcessingProjectInProgress(bool processingInProgress)
        {
            Execute.OnUIThread(() =>
            {
                ProcessingProjectInProgress = processingInProgress;
                MainMenu.IsEnabled = !processingInProgress;
                _keyboardHandler.IsEnabled = !processingInProgress;
                IsShortcutKeysEnabled = !processingInProgress;
                DisableImageView = processingInProgress;

                if (processingInProgress && (Contents != _thumbnailViewModel && Contents != _imageViewModel))
                {
                    GoToViewModel(_thumbnailViewModel);
                }
            });
        }

        /// <summary>
        /// Null targets are ignored, and choosing the current view pushes nothing. The view being
        /// left goes on the back stack only if its PutOnViewStack allows it, and Back is then
        /// enabled whenever the stack has entries.
        /// </summary>
        private void GoToViewModel(MainWindowContents viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            if (viewModel != Contents)
            {
                var previous = Contents;
                Contents = viewModel;
                // A switch the Contents setter refused leaves nothing on the stack.
                if (Contents == viewModel && previous.PutOnViewStack)
                {
                    _viewModelStack.Push(previous);
                }
            }


            if (_goBackMenu != null)
            {
                _goBackMenu.IsEnabled = _viewModelStack.Count > 0;
                InfoBar.IsGoBackEnabled = _goBackMenu.IsEnabled;
            }
        }

        /// <summary>
        /// Builds the thumbnail view's text for an empty project from the preview settings; the
        /// JPEG line appears only when automatic preview creation is on.
        /// </summary>
        private void UpdateHelpText()
        {
            var helpText = new StringBuilder();

            helpText.AppendLine("Drop image files here...");
            helpText.AppendLine();

            helpText.AppendLine();
            helpText.AppendLine("Settings:");
            if (AutomaticallyCreatePreviews)
            {
                helpText.AppendLine("- Automatically create missing previews");
                if (SaveCreatedPreviewsAsJpegs)
                {
                    helpText.AppendLine("- Save created previews as JPEGs");
                }
            }

            helpText.AppendLine("");

            _thumbnailViewModel.NoImages = helpText.ToString();
        }

        #region SideCar methods

        /// <summary>
        /// Collects the selected images and asks the process manager to create sidecars with the
        /// selected recipe; an empty selection shows a popup instead.
        /// </summary>
        public async void CreateSidecars()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            var imageDataList = new List<ImageData>();
            foreach (var image in _imageFileManager.SelectedImages)
            {
                imageDataList.Add(image.ImageData);
            }

            if (imageDataList.Count == 0)
            {
                await PopupMessage.Show(-1, "Process Selected Images", "No Images Selected");
                return;
            }

            await _processManager.CreateSideCarsAsync(_projectManager.CurrentProject, processRecipe, imageDataList);
        }

        /// <summary>
        /// Copies the stitching and stacking flags from their backing fields into the sidecar
        /// options and processes the current selection with the selected recipe.
        /// </summary>
        public async void ProcessSidecars()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            var imageDataList = new List<ImageData>();
            foreach (var image in _imageFileManager.SelectedImages)
            {
                imageDataList.Add(image.ImageData);
            }

            var sideCarOptions = new SideCarOptions();
            sideCarOptions.Stitch = _sideCarStitching;
            sideCarOptions.Stack = _sideCarStacking;
            await _processManager.ProcessFromSideCarsAsync(_projectManager.CurrentProject, processRecipe, sideCarOptions,
                imageDataList);
        }

        #endregion

        #region Process methods

        /// <summary>
        /// Processes the whole current project with the selected recipe; as async void it cannot be
        /// awaited by its callers, which include the Ctrl+P entry and the process control's
        /// start-all event.
        /// </summary>
        public async void Process()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            await _processManager.ProcessAsync(_projectManager.CurrentProject, processRecipe);
        }

        /// <summary>
        /// Called by the thumbnail view to process a list of images that it chooses, with the
        /// selected recipe.
        /// </summary>
        public async void ProcessImages(List<ImageData> images)
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            await _processManager.ProcessAsync(_projectManager.CurrentProject, processRecipe, images);
        }

        /// <summary>
        /// Processes the current selection with the selected recipe; an empty selection shows a
        /// popup and processes nothing.
        /// </summary>
        public async void ProcessSelected()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            var imageDataList = new List<ImageData>();
            foreach (var image in _imageFileManager.SelectedImages)
            {
                imageDataList.Add(image.ImageData);
            }

            if (imageDataList.Count == 0)
            {
                await PopupMessage.Show(-1, "Process Selected Images", "No Images Selected");
                return;
            }

            await _processManager.ProcessAsync(_projectManager.CurrentProject, processRecipe, imageDataList);
        }

        /// <summary>
        /// The progress bar's maximum is the number of selected images, and the bar is closed in
        /// finally, so it disappears whether distributed processing finishes or throws.
        /// </summary>
        public async void ProcessSelectedDistributed()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            var imageDataList = new List<ImageData>();
            foreach (var image in _imageFileManager.SelectedImages)
            {
                imageDataList.Add(image.ImageData);
            }

            if (imageDataList.Count == 0)
            {
                await PopupMessage.Show(-1, "Process Selected Images", "No Images Selected");
                return;
            }

            var progress = ProgressBar.Create("Distributed Processing");
            progress.SetMax(imageDataList.Count);
            try
            {
                await _distributedProcessManager.ProcessAsync(_projectManager.CurrentProject, processRecipe, imageDataList,
                    progress);
            }
            finally
            {
                progress.Close();
            }
        }

        #endregion

        #region Import methods

        /// <summary>
        /// Lets the user pick a folder and opens the copy view on it; without a copy view the
        /// choice is ignored.
        /// </summary>
        public void ImportFromFileSystem()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                OpenCopyWindow(fbd.SelectedPath);
            }
        }

        /// <summary>
        /// Uses a file dialog that can also pick a folder: name and existence checks are off, and
        /// the name box starts with the title. If the returned name still contains the title, no
        /// file was chosen and the current folder is added, for example "D:\flight\Select Image
        /// Files or a Folder" adds "D:\flight"; otherwise every selected file is added.
        /// </summary>
        public async void AddFromFileSystem()
        {
            var title = "Select Image Files or a Folder";
            var openFileDialog = new OpenFileDialog()
            {
                Multiselect = true,
                CheckFileExists = false,
                CheckPathExists = true,
                ValidateNames = false,
                FileName = title,
                Filter = "IIQ files (*.IIQ)|*.IIQ"
            };

            var result = openFileDialog.ShowDialog();
            if (result == true)
            {
                if (openFileDialog.FileName.Contains(title))
                {
                    var folder = new[] { Path.GetDirectoryName(openFileDialog.FileName) };
                    await _thumbnailViewModel.AddFilesOrFolder(folder);
                }
                else
                {
                    await _thumbnailViewModel.AddFilesOrFolder(openFileDialog.FileNames);
                }
            }
        }

        /// <summary>
        /// Adds the files and folders dropped on the main window.
        /// </summary>
        public async void AddDroppedFiles(string[] paths)
        {
            // The thumbnail view decides how the dropped files and folders are added.
            await _thumbnailViewModel.AddFilesOrFolder(paths);
        }

        #endregion

        #region Preview methods

        /// <summary>
        /// Returns a new config on each call with fixed scale, dehazing, clarity and sharpening
        /// values; nothing here reads the selected recipe.
        /// </summary>
        public ConvertConfig CreateConvertConfig()
        {
            var config = new ConvertConfig();
            config.SetOutputScale(0.1);
            config.SetAerialDehazing(0.8f, 2, 1.0f);
            config.SetClarity(1, 0.5f);
            config.SetSharpening(1.2f, 2, 1, 0);
            return config;
        }
        #endregion

        #region Edit methods

        /// <summary>
        /// Passes on the id of the process recipe currently selected in the configuration group.
        /// </summary>
        private void EditAdjustment()
        {
            var processRecipeId = _uiConfigurationEventGroup.SelectedProcessRecipe.Data;
            EditAdjustment(processRecipeId);
        }

        /// <summary>
        /// Opens the image view with the selected recipe's settings, refusing with a message when
        /// the project has no images or no recipe is selected. Without a current image, the first
        /// image is shown and also selected, so the thumbnail selection matches the image view.
        /// </summary>
        private void EditAdjustment(Guid processRecipeId)
        {
            if (_imageFileManager.Images.Count == 0)
            {
                PopupMessage.Show(-1, Strings.Lookup("Message.Title", "View Image"), Strings.Lookup("Message.Message",
                   "Please add an image before viewing a single image"));
                return;
            }

            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            if (processRecipe == null)
            {
                PopupMessage.Show(-1, Strings.Lookup("Message.Title", "View Image"), Strings.Lookup("Message.Message",
                    "Could not find process recipe"));
                return;
            }

            _imageViewModel.SetConvertConfig(processRecipe, processRecipe.ConvertConfigSerialized, true, false);

            if (_imageFileManager.CurrentSelectedImage != null)
            {
                _imageViewModel.Image = _imageFileManager.CurrentSelectedImage;
            }
            else
            {
                _imageViewModel.Image = _imageFileManager.Images.First();
                _imageFileManager.SelectOne(_imageViewModel.Image);
            }

            GoToViewModel(_imageViewModel);
        }

        /// <summary>
        /// Keeps the image view in step when the recipe list or selection changes; when no recipe
        /// is selected it is left untouched.
        /// </summary>
        private void UpdateAdjustmentsInImageView()
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            if (processRecipe != null)
            {
                _imageViewModel.SetConvertConfig(processRecipe, processRecipe.ConvertConfigSerialized, true, false);
            }
        }

        /// <summary>
        /// Logs every menu item header depth-first, each item's children before the item itself.
        /// </summary>
        private void DumpMenu(ItemCollection menuItems)
        {
            foreach (var item in menuItems)
            {
                if (item is MenuItem menuItem)
                {
                    DumpMenu(menuItem.Items);
                    Logger.LogDebug($"Menu Item {menuItem.Header}");
                }
            }
        }

        /// <summary>
        /// Writes the recipe as indented JSON to the recipe folder, named after the recipe with
        /// ".txt" appended; for example a recipe named "Aerial" is written to "Aerial.txt". Errors,
        /// such as a name that is not a valid file name, are logged rather than thrown.
        /// </summary>
        private void SaveRecipe(ProcessRecipe processRecipe)
        {
            var text = "";
            var options = new JsonSerializerOptions { WriteIndented = true };

            try
            {
                text = JsonSerializer.Serialize(processRecipe, options);
                var filePath = Path.Combine(((IApplicationContext)System.Windows.Application.Current).RecipeFolder, processRecipe.Name);

                File.WriteAllText(filePath + ".txt", text);
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not export process recipe. " + exception.Message);
            }
        }

        /// <summary>
        /// Works as a toggle: a dashboard window that exists and is topmost is closed; otherwise
        /// the capture metrics are hooked up and the window is shown or brought forward. Without a
        /// dashboard view model, OpenWindowWithModel returns at once.
        /// </summary>
        private void ShowPerformanceDashboard()
        {
            if (_performanceDashboardWindow?.Window != null && _performanceDashboardWindow.Window.Topmost)
            {
                _performanceDashboardWindow.TryCloseAsync();
            }
            else
            {
                // Initialize metrics before showing window so data is available immediately
                InitializeDashboardMetrics();
                OpenWindowWithModel(_performanceDashboardWindow);
            }
        }

        /// <summary>
        /// The same toggle for the hardware synchronization window, without any metrics setup.
        /// </summary>
        private void ShowCameraHwSynchronizationWindow()
        {
            if (_cameraHwSynchronizationWindow?.Window != null && _cameraHwSynchronizationWindow.Window.Topmost)
            {
                _cameraHwSynchronizationWindow.TryCloseAsync();
            }
            else
            {
                OpenWindowWithModel(_cameraHwSynchronizationWindow);
            }
        }

        /// <summary>
        /// Subscribes to capture events so the dashboard can receive live data.
        /// </summary>
        private void InitializeDashboardMetrics()
        {
            try
            {
                // Runs on every opening of the dashboard, so the capture manager is handed over
                // again each time.
                if (_performanceDashboardWindow == null)
                {
                    return;
                }

                // Subscribe to capture manager events
                if (_captureManager != null)
                {
                    _performanceDashboardWindow.InitializeCaptureManager(_captureManager);
                    Logger.LogInformation("PerformanceDashboard: Initialized CaptureManager events");
                }

                Logger.LogWarning("PerformanceDashboard: Could not initialize dashboard");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not initialize performance dashboard metrics: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes to camera list changes to track camera connects/disconnects
        /// </summary>
        private void SubscribeToDashboardCameraChanges(AerialAllCameraViewModel allCamerasVm)
        {
            if (allCamerasVm?.CameraViewModelList == null)
            {
                return;
            }

            // Subscribe to camera list changes
            allCamerasVm.CameraViewModelList.CollectionChanged += (sender, e) =>
            {
                // Only Add and Remove actions are forwarded; other collection changes, such as
                // Reset, do nothing here.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (AerialCameraViewModel cam in e.NewItems)
                    {
                        OnDashboardCameraAdded(cam);
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (AerialCameraViewModel cam in e.OldItems)
                    {
                        OnDashboardCameraRemoved(cam);
                    }
                }
            };
        }

        /// <summary>
        /// Refreshes dashboard to show all currently connected cameras
        /// </summary>
        private void RefreshDashboardCameras(AerialAllCameraViewModel allCamerasVm)
        {
            if (allCamerasVm?.CameraViewModelList == null)
            {
                return;
            }

            // Adds each listed camera through the same path as a newly added one.
            foreach (var aerialCamera in allCamerasVm.CameraViewModelList)
            {
                OnDashboardCameraAdded(aerialCamera);
            }
        }

        /// <summary>
        /// Called when a camera is added to the aerial cameras list
        /// </summary>
        private void OnDashboardCameraAdded(AerialCameraViewModel aerialCamera)
        {
            // A camera without an image model or capture metrics is skipped. The name, which falls
            // back to "Unknown Camera", is the key for later status updates and removal, and the
            // connection handler below captures it.
            if (aerialCamera?.ImageModel == null)
            {
                return;
            }

            // Get the camera's CaptureMetrics from ImageModel
            var captureMetrics = aerialCamera.ImageModel.GetCaptureMetrics();
            if (captureMetrics == null)
            {
                return;
            }

            var cameraName = aerialCamera.Name ?? "Unknown Camera";
            bool isConnected = aerialCamera.IsConnected;

            // Add to dashboard
            _performanceDashboardWindow?.AddCamera(cameraName, captureMetrics, isConnected);

            // Subscribe to camera proxy events for real-time performance updates
            var cameraProxy = aerialCamera.CameraProxy;
            if (cameraProxy != null)
            {
                _performanceDashboardWindow?.SubscribeToCameraProxy(cameraProxy, cameraName);
            }

            // Subscribe to connection status changes
            aerialCamera.CameraConnectedEvent += (proxy, isConnectedNow) =>
            {
                _performanceDashboardWindow?.UpdateCameraConnectionStatus(cameraName, isConnectedNow);
            };

            Logger.LogDebug($"Dashboard: Added camera '{cameraName}' (connected: {isConnected})");
        }

        /// <summary>
        /// Called when a camera is removed from the aerial cameras list
        /// </summary>
        private void OnDashboardCameraRemoved(AerialCameraViewModel aerialCamera)
        {
            // Removal goes by name alone, with the same fallback name as when the camera was
            // added.
            var cameraName = aerialCamera.Name ?? "Unknown Camera";
            _performanceDashboardWindow?.RemoveCamera(cameraName);
            Logger.LogDebug($"Dashboard: Removed camera '{cameraName}'");
        }

        #endregion

        /// <summary>
        /// Rebuilds the shortcut list first, so shortcuts registered since the last build are
        /// shown.
        /// </summary>
        private void ShowHelp()
        {
            BuildShortcutHelpText();
            GoToViewModel(_helpViewModel);
        }

        /// <summary>
        /// Gathers the shortcut groups: each menu's dynamic keys, then each view's own key list
        /// under its title. Local shortcuts whose key equals a view title are dropped so those
        /// views are not listed twice, and views that were never created are skipped in both steps.
        /// </summary>
        private void BuildShortcutHelpText()
        {
            var shortcuts = new List<Dictionary<string, List<KeyList>>>();

            foreach (var menu in _menus)
            {
                if (menu.DynamicMenuKeys.Count > 0)
                {
                    shortcuts.Add(menu.DynamicMenuKeys);
                }
            }

            void AddViewShortcutsIfAny(MainWindowContents vm)
            {
                if (vm?.ViewKeyList == null || vm.ViewKeyList.Count == 0)
                {
                    return;
                }

                shortcuts.Add(new Dictionary<string, List<KeyList>>
                {
                    { vm.Title, vm.ViewKeyList }
                });
            }

            foreach (var viewModel in GetShortcutSourceViewModels())
            {
                AddViewShortcutsIfAny(viewModel);
            }

            var viewTitles = GetShortcutSourceViewModels()
                .Where(v => v != null)
                .Select(v => v.Title)
                .ToHashSet();

            var localShortcutsOnly = LocalKeyList
                .Where(kv => !viewTitles.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            _shortCutViewModel.GetShortcutList(_keyboardHandler, localShortcutsOnly, shortcuts);
        }

        /// <summary>
        /// May contain nulls for views that were not created under the current options.
        /// </summary>
        private List<MainWindowContents> GetShortcutSourceViewModels()
        {
            return new List<MainWindowContents>
            {
                _thumbnailViewModel,
                _imageViewModel,
                _testViewModel,
                _protoTypeViewModel,
                _helpViewModel,
                _aboutViewModel,
                _settingsViewModel,
                _expectedCamerasViewModel,
                _cameraSettingsViewModel,
                _reviewViewModel,
                _copyViewModel
            };
        }

        public void OpenStatusBarWindow()
        {
            OpenWindowWithModel(StatusBarViewModel);
        }

        /// <summary>
        /// Works as a toggle: closes the status bar window when it is active, otherwise opens it or
        /// brings it forward.
        /// </summary>
        public void ShowStatusBar()
        {
            if (StatusBarViewModel.IsActive)
            {
                StatusBarViewModel.TryCloseAsync();
            }
            else
            {
                OpenStatusBarWindow();
            }
        }

        public bool AutomaticallyCreatePreviews
        {
            get => _uiConfigurationEventGroup.AutomaticallyCreatePreviews.Data;
            set => _uiConfigurationEventGroup.AutomaticallyCreatePreviews.Data = value;
        }

        public bool SaveCreatedPreviewsAsJpegs
        {
            get => _uiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs.Data;
            set => _uiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs.Data = value;
        }

        /// <summary>
        /// An inactive view model gets a new window through the window manager; for an active one
        /// the existing window is activated and restored if minimized. Null is ignored.
        /// </summary>
        private void OpenWindowWithModel(UiWindow viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            Window window = null;
            if (viewModel.IsActive == false)
            {
                _windowManager.ShowWindowAsync(viewModel);
            }
            else
            {
                window = viewModel.GetView() as Window;
                if (window != null)
                {
                    window.Activate();
                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the text also stops the timer through the StatusText setter.
        /// </summary>
        private void OnClearStatusBar(object sender, EventArgs e)
        {
            StatusText = "";
        }

        /// <summary>
        /// Locks only the main menu and the info bar; keyboard shortcuts stay active.
        /// </summary>
        private void DisableMenus()
        {
            MainMenu.IsEnabled = false;
            InfoBar.IsEnabled = false;
        }

        private void EnableMenus()
        {
            MainMenu.IsEnabled = true;
            InfoBar.IsEnabled = true;
        }

        /// <summary>
        /// Values are numbered implicitly from 0 in declaration order and travel as int client ids;
        /// since both the subscriptions and HandleDataEvent cast from this enum, the two sides stay
        /// consistent if members are reordered.
        /// </summary>
        private enum EventId
        {
            kIsFilesImported,
            kSelectedThumbnailImageId,
            kProcessRecipesChanged,
            kImportRecipeChanged,
            kShowResourceMonitor,
            kAutomaticallyCreatePreviews,
            kSaveCreatedPreviewsAsJpegs,
            kAutoProcessOnDrop,
            kProcessType,
            kUseDistributedProcessing,
            kEnableImageIdLog,
            kEnableExifLog,
            kEnableNoGpsAlarm,
            kGpsTimeIsUTC,
        }
    }
}
