/*
 * Builds the whole application at startup from inside a constructor: it checks the license, parses
 * command-line switches into program options, sets up the view locator and skin, then either shows
 * only a license window or wires up persisted settings, camera services, image processing, the
 * image SDK and the main view model. The order matters, because the settings storages and event
 * groups must exist before the camera manager and view model that are handed them. A progress
 * reporter is advanced step by step so a splash screen can track startup. Terminate and
 * OpenRegistrationDialog are passed to the main view model as callbacks, and the process list is
 * checked at the end to warn about a second running instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Caliburn.Micro;
using InSight;
using InSight.Calibrations;
using InSight.Camera;
using InSight.Camera.Alarms;
using InSight.Camera.Services;
using InSight.EventGroups;
using InSight.Preview;
using InSight.Process;
using InSight.Project;
using InSight.Resources.SkinManager;
using InSight.UiLicense;
using InSight.UiMain;
using InSight.UiSplashScreen;
using InSight.UiStatusBar;
using InSight.Utilities;
using iXTrigger.UiMain;
using P1.CameraSdk;
using P1.ImageSdk;
using P1Infrastructure.DataEventStorage;
using P1Infrastructure.DataObjects;
using P1Infrastructure.Localization;
using P1Infrastructure.Logging;
using P1Infrastructure.Utils;
using P1License;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiMessageBox;
using P1WindowsFoundation.UiProgressBar;
using P1WindowsFoundation.Utils;
using Logger = P1Infrastructure.Logging.Logger;
using Sdk = P1.ImageSdk.Sdk;

namespace iXTrigger
{
  /// <summary>
  /// Owns the services created at startup; the readonly camera-related fields are only assigned
  /// when camera support is enabled, and none of the readonly fields are assigned when the
  /// constructor leaves early to show the license window.
  /// </summary>
  internal class IXTriggerConfigurator
  {
    /// <summary>
    /// Holds the preview queue length reported to OnPreviewGeneratorStatusChanged, and is zero
    /// whenever the generator reports it is not running.
    /// </summary>
    private int _noOfFilesInPreviewQueue;

    /// <summary>
    /// Set once by Terminate and never cleared, so it both blocks repeated shutdowns and lets the
    /// constructor skip its last step if shutdown already began.
    /// </summary>
    private bool _isTerminating;
    /// <summary>
    /// Static general settings store, persisted under the name "settings"; Terminate backs it up on
    /// shutdown.
    /// </summary>
    private static DataEventStorage _storage;
    /// <summary>
    /// Separate static store, persisted under "CameraSettings", whose group name "Camera Settings"
    /// is repeated when the camera manager and main view model are built and must match there.
    /// </summary>
    private static DataEventStorage _cameraSettingsStorage;
    private readonly ProjectManager _projectManager;
    private readonly ProcessManager _processManager;
    private readonly CameraManager _cameraManager;
    private readonly AlarmManager _alarmManager;
    private readonly CameraFirmwareService _cameraFirmwareService;
    private readonly CameraTimeSyncService _cameraTimeSyncService;
    private readonly CameraPropertyService _cameraPropertyService;
    private readonly CameraHwTriggerService _cameraHwTriggerService;
    private readonly FocusControlService _focusControlService;
    private readonly ImageLogService _imageLogService;
    private readonly ImageFileCheckService _imageFileCheckService;
    private readonly GeometricCalibrationManager _geometricCalibrationManager;
    private ProgramOptions _programOptions;
    private readonly SkinManager _skinManager;
    private IWindowManager _windowManager;
    private IApplicationContext _applicationContext;

    /// <summary>
    /// Runs every startup step in sequence on the calling thread, apart from copying color profiles
    /// and film curves, which runs on a background task.
    /// </summary>
    public IXTriggerConfigurator(IProgress progress, string applicationName, ApplicationVersion version, StartupEventArgs args)
    {
      // Progress starts at 1, five IncrementProgress calls bring it to 6, and the last step jumps
      // straight to this maximum of 8.
      var maxProgress = 8;
      progress.ProgressText = "Initializing";
      progress.MaxProgress = maxProgress;
      progress.Progress = 1;

      bool installLicenseWindow = false;

      _windowManager = new WindowManager();

      PopupMessage.Init(new MessageBoxService(_windowManager, "Message.Title", "Message.Message"));
      GlobalKeyboardManager keyboardManager = new GlobalKeyboardManager();

      // True only when both the Windows user domain and the DNS domain environment variable equal
      // fixed values; test mode, the metadata dump and the license switch below depend on it.
      bool isIxdeVikEnvironment = Environment.UserDomainName == "CORPDEV" && Environment.GetEnvironmentVariable("USERDNSDOMAIN") == "CORPDEV.EXAMPLE";

      _applicationContext = (IApplicationContext)Application.Current;
      var extraLicenceInfo = string.Empty;

      ProgramArguments programArguments = new ProgramArguments(args.Args);
      // The "-NoLicense" switch is read here, but it only has an effect in the environment
      // detected above.
      bool disableLicense = programArguments.IsNamedParameter("-NoLicense");


      ProgramOptions.ProgramEdition programEdition = _applicationContext.DefaultEdition;

      P1License.Logger.SetLogger(new P1LicenseLogger());
      bool isMoreThanBasicEdition = false;
      List<LicenseManager.Feature> features = new List<LicenseManager.Feature>()
      {
        LicenseManager.Feature.iX_Advanced,
      };
      // Only the advanced feature is requested, so the single availability check below decides
      // whether the full application or just the license window is shown.
      LicenseManager.Setup(LicenseManager.ProductId.iXAdvanced, features);
      LicenseManager.ReInitialize();

      isMoreThanBasicEdition = LicenseManager.IsFeatureAvailable(LicenseManager.Feature.iX_Advanced);
      var Test = LicenseManager.ReadData();
      Logger.LogDebug("License data: {0}", Test);
      // A null date means the feature has no expiry, and only a debug message is logged.
      DateTime? expirationDate = LicenseManager.GetFeatureExpirationDate(LicenseManager.Feature.iX_Advanced);

      if (expirationDate != null)
      {
        var date = (DateTime) expirationDate;
        // TotalDays includes the time of day, so a license that expires later today still counts
        // as not expired; once the moment has passed, no expiry text is built and extraLicenceInfo
        // stays empty.
        TimeSpan expired = date - DateTime.Now;
        if (expired.TotalDays > 0)
        {
          // Counts whole calendar days, ignoring time of day: an expiry at 23:00 today gives 0
          // ("today"), one at 09:00 tomorrow gives 1 ("tomorrow"), and one three dates ahead gives
          // "in 3 days".
          int expireInDays = (int) (date.Date - DateTime.Today).TotalDays;

          if (expireInDays == 0)
          {
            extraLicenceInfo = $" - License will expire today, on {date.ToShortDateString()}";
          }
          else if (expireInDays == 1)
          {
            extraLicenceInfo = $" - License will expire tomorrow, on {date.ToShortDateString()}";
          }
          else
          {
            extraLicenceInfo = $" - License will expire in {expireInDays} days, on {date.ToShortDateString()}";
          }

          Logger.LogDebug(extraLicenceInfo);
        }
      }
      else
      {
        Logger.LogDebug("License expiration date: None");
      }

      // Bypass license check in developer environments
      if (isIxdeVikEnvironment && !isMoreThanBasicEdition)
      {
        // Only an unlicensed start in that environment is affected, and then the outcome is
        // whatever the "-NoLicense" switch says.
        isMoreThanBasicEdition = disableLicense;
      }

      // Without the feature the constructor later shows only the license window and returns before
      // any settings or services exist.
      if (!isMoreThanBasicEdition)
      {
        installLicenseWindow = true;
      }

      #region Setup basic stuff
      _programOptions = new ProgramOptions(programEdition);

      // Forced on, so both the view folder and the skin below always take the touch branch; the
      // desktop resource list is only used if this line changes.
      _programOptions.EnableTouchUI = true;

      // Test mode and the metadata dump are turned on only in the detected environment; elsewhere
      // "-TestMode" passes false to both.
      if (programArguments.IsNamedParameter("-TestMode"))
      {
        _programOptions.SetTestMode(isIxdeVikEnvironment);
        _programOptions.EnableMetaDataDump = isIxdeVikEnvironment;
      }

      if (programArguments.IsNamedParameter("-Dashboard"))
      {
        _programOptions.EnableDashboard = true;
      }
      #endregion

      // Becomes the sub-namespace the view locator looks in first, for example "Touch".
      var viewFolderName = _programOptions.EnableTouchUI ? "Touch" : "Desktop";
      SetupViewLocator(viewFolderName);

      Strings.StringResourceManager = InSight.Resources.Strings.ResourceManager;

      // --------  Load the UI Skin Resources  --------
      var desktopResourcePathList = new List<string>
      {
        "/InSight.Core;component/Resources/Skins/DesktopResources.xaml"
      };

      var touchResourcePathList = new List<string>
      {
        "/InSight.Core;component/Resources/Skins/TouchResources.xaml"
      };

      // only support touch.
      if (_programOptions.EnableTouchUI)
      {
        //touch
        _skinManager = new SkinManager("Touch", touchResourcePathList);
      }
      else
      {
        //desktop
        _skinManager = new SkinManager("Desktop", desktopResourcePathList);
      }

      // Leaves the constructor before storage, services and the main window are built; the popup
      // system is marked ready only once the license window's task finishes.
      if (installLicenseWindow)
      {
        var licenseViewModel = new LicenseViewModel(null, _applicationContext.ProgramName);
        _windowManager.ShowWindowAsync(licenseViewModel).ContinueWith(_ =>
        {
          PopupMessage.AppIsReady = true;
          return true;
        });
        return;
      }

      #region Setup DataEventStorage
      // Both stores take the first-run flag and the config and backup folders from the application
      // context, differing only in the file name and the group they hold.
      _cameraSettingsStorage = new DataEventStorage(_applicationContext.FirstTimeRun, _applicationContext.ConfigFolder, _applicationContext.ConfigBackupFolder, "CameraSettings");
      _cameraSettingsStorage.AddGroup("Camera Settings", "Camera settings");

      _storage = new DataEventStorage(_applicationContext.FirstTimeRun, _applicationContext.ConfigFolder, _applicationContext.ConfigBackupFolder, "settings");
      _storage.AddGroup("Settings", "General settings");

      // ----------------    Event groups    ---------------- //
      UiConfigurationEventGroup uiConfigurationEventGroup = new UiConfigurationEventGroup(_programOptions.EnableSelectRecipes, _programOptions.EnablePlacingOutputfilesNextToSourceFiles, _programOptions.EnableProcessing);

      // Each setting is stored under the given key string, which is what ties saved data to the
      // property; ThumbnailWidth uses the key "ThumbnailSize", so renaming a key would detach
      // previously saved values.
      _storage.RegisterDataEvent(uiConfigurationEventGroup.ResourceMonitorVisibility, "ResourceMonitorVisibility", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.ShowShortCuts, "ShowShortCuts", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.AutoProcessOnDrop, "AutoProcessOnDrop", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.UseDistributedProcessing, "UseDistributedProcessing", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.ImportRecipes, "ImportRecipes", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.ThumbnailWidth, "ThumbnailSize", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.ShowProgressAnimation, "ShowProgressAnimation", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.EstimatedProcessingTimeMs, "EstimatedProcessingTimeMs", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.ShowImageInformation, "ShowImageInformation", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.ShowPixelColor, "ShowPixelColor", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.ProcessType, "ProcessType", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.AutomaticallyCreatePreviews, "AutomaticallyCreatePreviews", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs, "SaveCreatedPreviewsAsJpegs", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.ImageInfoShowThumbnails, "ImageInfoShowThumbnails", "Settings");

      // adjust image - collapes bars
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsImageInfoExpanded, "IsImageInfoExpanded", "Settings");

      // camera properties - collapse bars
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsCameraInfoExpanded, "IsCameraInfoExpanded", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsImagePreviewExpanded, "IsImagePreviewExpanded", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsImageHistogramExpanded, "IsImageHistogramExpanded", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsAdjustmentPreviewExpanded, "IsAdjustmentPreviewExpanded", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsAdjustmentHistogramExpanded, "IsAdjustmentHistogramExpanded", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsAdjustmentsExpanded, "IsAdjustmentsExpanded", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsProfileSettingsExpanded, "IsProfileSettingsExpanded", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.IsFileSettingsExpanded, "IsFileSettingsExpanded", "Settings");

      // The recipe selection settings are only persisted when recipe selection is enabled, so with
      // it off they are never saved in this store.
      if (_programOptions.EnableSelectRecipes)
      {
        _storage.RegisterDataEvent(uiConfigurationEventGroup.SelectedProcessRecipe, "SelectedProcessRecipeId", "Settings");
        _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowProcessRecipe, "InfoBarShowProcessRecipe", "Settings");
      }

      _storage.RegisterDataEvent(uiConfigurationEventGroup.DefaultOutputFileRecipe, "DefaultOutputFileRecipe", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.SelectedImportRecipe, "SelectedImportRecipe", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.AutoCheckForFilesAlreadyCopied, "AutoCheckForFilesAlreadyCopied", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.AddCopiedFilesToProject, "AddCopiedFilesToProject", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowCopyRecipe, "InfoBarShowCopyRecipe", "Settings");


      _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowCards, "InfoBarShowCards", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowCamera, "InfoBarShowCamera", "Settings");
      _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowThumbnailSize, "InfoBarShowThumbnailSize", "Settings");

      _storage.RegisterDataEvent(uiConfigurationEventGroup.InfoBarShowDestinationDirectory, "InfoBarShowDestinationDirectory", "Settings");


      var projectEventGroup = new ProjectEventGroup();

      var adjustmentsEventGroup = new AdjustmentsEventGroup();


      CameraEventGroup cameraEventGroup = null;
      // The camera event group stays null and none of its settings are registered when camera
      // support is off.
      if (_programOptions.EnableCameraSupport)
      {
        cameraEventGroup = new CameraEventGroup();

        _storage.RegisterDataEvent(cameraEventGroup.AddCapturedImagesToProject, "AddCapturedImagesToProject", "Settings");

        _storage.RegisterDataEvent(cameraEventGroup.IpCameraList, "IpCameraList", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.ExpectedCameraList, "ExpectedCameraList", "Settings");

        _storage.RegisterDataEvent(cameraEventGroup.CaptureIntervalMs, "CaptureIntervalMs", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.CaptureIntervalMinMs, "CaptureIntervalMinMs", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.CaptureIntervalMaxMs, "CaptureIntervalMaxMs", "Settings");

        _storage.RegisterDataEvent(cameraEventGroup.AutoExpect, "AutoExpect", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.UiShowAdvancedSettings, "UiShowAdvancedSettings", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.LinkEnabled, "LinkEnabled", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.EnableIntervalTriggering, "EnableIntervalTriggering", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.KeepAutoExposureImages, "KeepAutoExposureImages", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.EnableImageIdLog, "EnableImageIdLog", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.EnableExifLog, "EnableExifLog", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.EnableHwSynchronization, "EnableHwSynchronization", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.Layout, "Layout", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.ShowFocusControls, "ShowFocusControls", "Settings");

        _storage.RegisterDataEvent(cameraEventGroup.LeadCamera, "LeadCamera", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.GpsTimeIsUTC, "GpsTimeIsUTC", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.EnableNoGpsAlarm, "EnableNoGpsAlarm", "Settings");

        // union layout
        _storage.RegisterDataEvent(cameraEventGroup.InvertIsoControl, "InvertIsoControl", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.InvertAvControl, "InvertAvControl", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.InvertTvControl, "InvertTvControl", "Settings");
        _storage.RegisterDataEvent(cameraEventGroup.InvertExposureCompensationControl, "InvertExposureCompensationControl", "Settings");
      }

      // Aerial mode sets these three values after the registrations above, hiding the camera
      // info-bar entry and turning auto-scroll on.
      if (_programOptions.EnableAerial)
      {
        uiConfigurationEventGroup.InfoBarShowCamera.Data = false;
        uiConfigurationEventGroup.InfoBarShowAutoScroll.Data = true;
        uiConfigurationEventGroup.AutoScroll.Data = true;
      }

      #endregion
      // Debug mode in the UI simply mirrors the test-mode option chosen from the command line.
      uiConfigurationEventGroup.IsDebugMode.Data = _programOptions.IsTestMode;
      progress.ProgressText = "Initializing Camera Services";
      progress.IncrementProgress = 1;


      DataObjectBase.Lookup = Strings.Lookup;
      // ----------------    Camera Setup    ----------------
      if (_programOptions.EnableCameraSupport)
      {
        // Camera services come from a factory, and the camera manager is built with the alarm
        // manager, hardware trigger and focus services and the camera settings store.
        _alarmManager = new AlarmManager();

        _cameraFirmwareService = CameraServicesFactory.CreateFirmwareService();
        _cameraTimeSyncService = CameraServicesFactory.CreateTimeSyncService();
        _cameraPropertyService = CameraServicesFactory.CreatePropertyService();
        _cameraHwTriggerService = CameraServicesFactory.CreateHwTriggerService();
        _focusControlService = CameraServicesFactory.CreateFocusControlService();


        _cameraManager = new CameraManager(_alarmManager, _cameraHwTriggerService, _focusControlService, cameraEventGroup, _cameraSettingsStorage, "Camera Settings");
        // Both logs are given their file names here, and whether each is enabled is read from the
        // camera event group once, at construction.
        _imageLogService = new ImageLogService(_cameraManager, "ImageIdLog.txt", "ExifLog.csv")
        {
          EnableImageIdLog = cameraEventGroup.EnableImageIdLog.Data,
          EnableExifLog = cameraEventGroup.EnableExifLog.Data
        };
        _imageFileCheckService = new ImageFileCheckService(_cameraManager)
        {
          EnableNoGpsCheck = cameraEventGroup.EnableNoGpsAlarm.Data
        };
      }

      #region Copy Resource files

      // Recipes are copied synchronously before the recipe manager is built; a failure is only
      // logged and startup carries on.
      if (!FileUtility.CopyApplicationFiles("Recipes", _applicationContext.RecipeFolder, "*.txt"))
      {
        Logger.LogWarning("Could not move process recipes.");
      }

      progress.IncrementProgress = 1;

      // The folder paths are read into locals on this thread so the background task below uses
      // fixed strings and does not touch the application context.
      var colorProfileFolder = _applicationContext.ColorProfileFolder;

      var filmCurveFolder = _applicationContext.FilmCurveFolder;

      // Fire-and-forget: nothing waits for this task, and each failed copy only logs a warning.
      Task.Run(() =>
      {
        if (!FileUtility.CopyApplicationFiles("ColorProfiles", colorProfileFolder, "*.icm"))
        {
          Logger.LogWarning("Could not move Color Profiles.");
        }

        if (!FileUtility.CopyApplicationFiles("FilmCurves", filmCurveFolder, "*.fcrv"))
        {
          Logger.LogWarning("Could not move Film Curves.");
        }
      });
      #endregion

      #region setup recipes


      progress.ProgressText = "Image Adjustment Recipes";
      progress.IncrementProgress = 1;

      var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes");
      // Loads recipes from the "Recipes" folder next to the executable, not from the application
      // context's recipe folder.
      var recipeManager = new ProcessRecipeManager(folder, uiConfigurationEventGroup, _programOptions.EnableSelectRecipes);

      _geometricCalibrationManager = new GeometricCalibrationManager(Path.Combine(_applicationContext.GeometricCalibrationsFolder, "GeometricCalibrations.txt"));

      var distributedProcessManager = new DistributedProcessManager(_geometricCalibrationManager);

      _projectManager = new ProjectManager(_programOptions.EnableAddImages);
      _processManager = new ProcessManager(distributedProcessManager, _geometricCalibrationManager, InSight.UiMain.UiProgressBar.ProgressBar.Create);

      progress.IncrementProgress = 1;

      // The generator's two options are seeded from the saved UI settings as they stand at
      // startup.
      var previewGenerator = new PreviewGenerator(_processManager)
      {
        AutomaticallyCreatePreviews = uiConfigurationEventGroup.AutomaticallyCreatePreviews.Data,
        GenerateJpegs = uiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs.Data
      };

      #endregion

      #region Sdk Initialization

      progress.ProgressText = "Initializing ImageSDK";
      progress.IncrementProgress = 1;

      Logger.LogInformation($"{applicationName} Version: {SemanticVersion.Version} {version.releaseType} - {_programOptions.EditionName}");
      // Called before any other ImageSDK call below: version query, CUDA check, architecture,
      // logging and thread count.
      Sdk.Initalize();

      var imageSdkVersion = Sdk.GetVersion();
      // A zero major number drops the version part, so version 3.2.1 logs as "ImageSDK 3.2.1,
      // #hash" and an unknown version as "ImageSDK #hash".
      var imageSdkMajorVersion = (imageSdkVersion.Major != 0) ? $" {imageSdkVersion.Major}.{imageSdkVersion.Minor}.{imageSdkVersion.Build}," : "";
      Logger.LogInformation($"{applicationName} is using ImageSDK{imageSdkMajorVersion} #{Sdk.GetBuildHash()}, from: {Sdk.GetBuildDate()}");

      //The IsCudaSupported function checks if the computer supports CUDA. If so it checks the driver minimum driver version too.
      var cudaIsSupported = Sdk.IsCudaSupported(out var errorString);
      Logger.LogInformation("Cuda " + (cudaIsSupported ? "" : "not ") + "Supported: " + errorString);

      try
      {
        // The saved process type picks the SDK architecture, and IsCudaUsed records the choice for
        // the UI.
        switch (uiConfigurationEventGroup.ProcessType.Data)
        {
          case UiConfigurationEventGroup.ImageSdkProcessType.CPU:
            Sdk.SetArchitecture(Sdk.Architecture.CPU);
            uiConfigurationEventGroup.IsCudaUsed.Data = false;
            break;
          // Auto is handled exactly like CUDA, so it also ends up in the catch block below if CUDA
          // cannot be selected.
          case UiConfigurationEventGroup.ImageSdkProcessType.Auto:
          case UiConfigurationEventGroup.ImageSdkProcessType.CUDA:
            Sdk.SetArchitecture(Sdk.Architecture.CUDA);
            uiConfigurationEventGroup.IsCudaUsed.Data = true;
            break;
        }
      }
      catch (Exception e)
      {
        // The status-bar hint appears only when CUDA was chosen explicitly; with Auto, a failure
        // is only logged.
        if (uiConfigurationEventGroup.ProcessType.Data == UiConfigurationEventGroup.ImageSdkProcessType.CUDA)
        {
          StatusBar.Status(Strings.Lookup("Generic", "Unable to set ImageSDK to use Cuda - try to upgrade the NVIDIA driver"), 10);
        }

        Logger.LogWarning("Unable to use Cuda. Exception: " + e.Message);

        //If cuda is not supported or not available, then fall back on pure CPU
        uiConfigurationEventGroup.IsCudaUsed.Data = false;
      }


      // Routes ImageSDK messages into the application log by level, and any unknown level is
      // logged as debug.
      Sdk.SetLoggingHandler((level, message) =>
      {
        switch (level)
        {
          case Sdk.LogMessageLevel.Error:
            Logger.LogError("ImageSDK: " + message);
            break;
          case Sdk.LogMessageLevel.Warning:
            Logger.LogWarning("ImageSDK: " + message);
            break;
          case Sdk.LogMessageLevel.Information:
            Logger.LogInformation("ImageSDK: " + message);
            break;
          case Sdk.LogMessageLevel.Debug:
          default:
            Logger.LogDebug("ImageSDK: " + message);
            break;
        }
      });

      // Fixed thread count for the SDK's worker pool.
      Sdk.SetThreadPoolThreadCount(12);

      // CameraSDK version text is built with the same zero-major rule as the ImageSDK line above.
      var cameraSdkVersion = P1.CameraSdk.Sdk.Get.GetVersion();
      var cameraSdkMajorVersion = (cameraSdkVersion.Major != 0) ? $" {cameraSdkVersion.Major}.{cameraSdkVersion.Minor}.{cameraSdkVersion.Build}," : "";
      Logger.LogInformation($"{applicationName} is using CameraSDK{cameraSdkMajorVersion} #{P1.CameraSdk.Sdk.Get.GetBuildHash()}, from: {P1.CameraSdk.Sdk.Get.GetBuildDate()}");

      #endregion

      #region UIMain Init

      // Receives every service and settings group built above, plus Terminate and
      // OpenRegistrationDialog as callbacks, so the UI can shut down or reopen licensing without a
      // reference to this class.
      var model = new IXTriggerMainViewModel(
        applicationName,
        _programOptions,
        keyboardManager,
        _windowManager,
        null,
        null,
        version,
        Terminate,
        uiConfigurationEventGroup,
        cameraEventGroup,
        _cameraSettingsStorage,
        "Camera Settings",
        projectEventGroup,
        adjustmentsEventGroup,
        _projectManager,
        _processManager,
        previewGenerator,
        null, //ConnectionManager
        _cameraManager,
        _cameraManager.CaptureManager,
        _cameraFirmwareService,
        _cameraTimeSyncService,
        _cameraPropertyService,
        _cameraHwTriggerService,
        _imageLogService,
        _imageFileCheckService,
        null, //FileMover
        _geometricCalibrationManager,
        recipeManager,
        programArguments,
        extraLicenceInfo,
        OpenRegistrationDialog,
        _storage);

      // Popups are allowed from here on; in the license-only path this flag is set instead when
      // the license window's task completes.
      PopupMessage.AppIsReady = true;

      #endregion

      // Jumps to the maximum no matter how many increments came before, so the splash shows
      // completion.
      progress.Progress = maxProgress;
      _windowManager.ShowWindowAsync(model);

      // Terminate may already have run through a callback handed to the view model, and then the
      // duplicate-instance warning is skipped.
      if (_isTerminating)
      {
        return;
      }

      // The count includes this process, so a value above 1 means at least one other process
      // shares its name.
      Process proc = Process.GetCurrentProcess();
      int count = Process.GetProcesses().Count(p => p.ProcessName == proc.ProcessName);

      if (count > 1)
      {
        var dialogTitle = "Warning";
        var dialogMessage = $"Another instance of {proc.ProcessName} is already running,\nwhich can lead to highly unpredictable results\n\nIt is strongly recommended to run only one instance.\n\nIf it cannot be terminated, a restart of the computer should help\n\nContinue anyway?";

        // Terminate is given to the dialog next to an empty callback, so one answer carries on and
        // the other shuts the application down.
        PopupMessage.ShowYesNo(-1 /*messageBoxId*/, dialogTitle, dialogMessage, () => { }, Terminate, null, true);
      }
    }

    /// <summary>
    /// Keeps the queue count only while the generator reports running and clears it to zero
    /// otherwise.
    /// </summary>
    private void OnPreviewGeneratorStatusChanged(bool isRunning, int noOfFilesInQueue)
    {
      if (isRunning)
      {
        _noOfFilesInPreviewQueue = noOfFilesInQueue;
      }
      else
      {
        _noOfFilesInPreviewQueue = 0;
      }
    }


    /// <summary>
    /// Logs every call, but only the first one does the shutdown work.
    /// </summary>
    public void Terminate()
    {
      Logger.LogInformation("Terminating application");

      if (_isTerminating)
      {
        return;
      }

      // Set before any shutdown step so a nested call, for example from a window closing, returns
      // at the guard.
      _isTerminating = true;

      Termination.Terminate();

      // Closes every open application window after the termination call above.
      foreach (Window window in Application.Current.Windows)
      {
        window.Close();
      }

      // Backs up the general settings store last, once the windows have closed.
      _storage.CreateBackup(true);
    }

    /// <summary>
    /// Replaces Caliburn.Micro's view lookup: a view model named FooViewModel in namespace N is
    /// matched to type N.&lt;folder&gt;.FooView, and to N.FooView when that does not exist.
    /// </summary>
    private void SetupViewLocator(string viewFolderName)
    {
      ViewLocator.LocateTypeForModelType = ((modelType, displayLocation, context) =>
      {
        string nameSpace = modelType.Namespace;
        string typeName = modelType.Name;

        // Types in the global namespace never get a view.
        if (string.IsNullOrEmpty(nameSpace))
        {
          return null;
        }

        const string viewModelPostFix = "ViewModel";
        var viewName = "";
        // Example: "CameraViewModel" becomes "Camera".
        if (typeName.EndsWith(viewModelPostFix))
        {
          viewName = typeName.Substring(0, typeName.Length - viewModelPostFix.Length);
        }
        else
        {
          //Not a familiar name - accept anything before ViewModel
          var viewModelNameIndex = typeName.IndexOf(viewModelPostFix, StringComparison.Ordinal);
          // An index of 0 means the name starts with ViewModel and has no prefix to use. An index
          // of -1 means the postfix is missing altogether; neither has a view.
          if (viewModelNameIndex <= 0)
          {
            return null;
          }

          // Example: "SettingsViewModelPlugin" gives index 8 and the view name "Settings"; any
          // text after the postfix is dropped.
          viewName = typeName.Substring(0, viewModelNameIndex);
        }


        // Looks only in the view model's own assembly, so a view in another assembly is never
        // found.
        var viewTypeName = nameSpace + "." + viewFolderName + "." + viewName + "View";
        var viewType = modelType.Assembly.GetType(viewTypeName);

        //Fall back to main View - to provide plugins with a generic view
        if (viewType == null)
        {
          // Second attempt without the folder segment; if that also fails, null is returned and no
          // view is resolved.
          viewTypeName = nameSpace + "." + viewName + "View";
          viewType = modelType.Assembly.GetType(viewTypeName);
        }

        return viewType;
      });
    }

    /// <summary>
    /// Shows the same license window as a license-less startup; it is passed to the main view model
    /// so the user can open registration later.
    /// </summary>
    private void OpenRegistrationDialog()
    {
      var licenseViewModel = new LicenseViewModel(null, _applicationContext.ProgramName);
      // The window is not awaited; the continuation only marks the popup system ready once the
      // window's task completes.
      _windowManager.ShowWindowAsync(licenseViewModel).ContinueWith(_=> 
      { 
        PopupMessage.AppIsReady = true; 
        return true;
      });

      return;
    }
  }
}
