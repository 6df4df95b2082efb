/*
 * Builds and starts the desktop application in one constructor. It reports startup over seven
 * progress steps and reads command-line switches, honouring most of them only on one domain. It
 * then sets up the image SDK, views, skins and stored settings, builds the processing services and
 * the registration service, and shows the main window. After that it may prompt for registration
 * and may start a folder import in the background. Terminate is the shared shutdown path: the
 * duplicate-instance popup, the main view model and the registration dialog all call it, and a
 * flag stops its work from running twice.
 */
using InSight;
using InSight.Calibrations;
using InSight.Camera;
using InSight.Camera.Services;
using InSight.CaptureManagement;
using InSight.EventGroups;
using InSight.FileManagement;
using InSight.Preview;
using InSight.Process;
using P1.ImageSdk;
using MiroRen;
using P1Infrastructure.DataEventStorage;
using P1Infrastructure.DataObjects;
using P1Infrastructure.Logging;
using P1Infrastructure.Localization;
using P1Infrastructure.Utils;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiMessageBox;
using P1WindowsFoundation.UiProgressBar;
using P1WindowsFoundation.Utils;
using RestoreWindowPlace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using InSight.Project;
using InSight.Resources;
using InSight.Resources.SkinManager;
using P1WindowsFoundation.UiCommon;
using System.IO;
using System.Threading.Tasks;
using InSight.UiMain;
using InSight.UiMain.UiThumbnailView;
using InSight.UiStatusBar;
using InSight.Utilities;
using InSight.Project.Abstract;
using InSight.Test;
using InSight.CardDetect.Abstract;
using InSight.CardDetect;
using InSight.UiAppRegistration;
using InSight.UiSplashScreen;
using P1WindowsFoundation.Window;
using Caliburn.Micro;
using P1Infrastructure.DataEvents;
using Logger = P1Infrastructure.Logging.Logger;
using Strings = P1Infrastructure.Localization.Strings;

namespace iXView;

class IXViewConfigurator
{
    /// <summary>
    /// Created early because the popup service, the main view model and the registration dialog all
    /// use this same instance.
    /// </summary>
    private readonly WindowManager _windowManager;
    private readonly IApplicationContext _applicationContext;
    /// <summary>
    /// Set inside the constructor before anything reads it; OpenRegistrationDialog is only reached
    /// after the registration service has been assigned.
    /// </summary>
    private RegistrationService _registrationService = null!;
    private ProgramOptions _programOptions = null!;
    private readonly SkinManager _skinManager;
    /// <summary>
    /// Static and nullable, so Terminate can still run before the constructor has created the
    /// storage; in that case no settings backup is written.
    /// </summary>
    private static DataEventStorage? _storage;
    private GeometricCalibrationManager _geometricCalibrationManager = null!;
    private ProjectManager _projectManager = null!;
    private ProcessManager _processManager = null!;
    
    /// <summary>
    /// Set on the first Terminate call; later calls return early.
    /// </summary>
    private bool _isTerminating;

    public IXViewConfigurator(IProgress progress, string applicationName, ApplicationVersion version, StartupEventArgs args)
    {
        Process proc = Process.GetCurrentProcess();
        // The current process is counted too, so a count above one means at least one other
        // process with the same name is running.
        if (Process.GetProcesses().Count(p => p.ProcessName == proc.ProcessName) > 1)
        {
            string message = $"Another instance of {proc.ProcessName} is already running,\nwhich can lead to highly unpredictable results\n\n" +
                             "It is strongly recommended to run only one instance.\n\nIf it cannot be terminated, a restart of the computer should help\n\nContinue anyway?";
            // The No answer runs Terminate, while the Yes action is empty and lets startup go on.
            PopupMessage.ShowYesNo(-1, "Warning", message, () => {}, Terminate, null, true);
        }

        // Progress goes from 1 to 7; the last step is set just before the main window is shown.
        int maxProgress = 7;
        progress.ProgressText = "Initializing";
        progress.MaxProgress = maxProgress;
        progress.Progress = 1;

        _windowManager = new WindowManager();
        
        PopupMessage.Init(new MessageBoxService(_windowManager, "Message.Title", "Message.Message"));
        GlobalKeyboardManager kbm = new GlobalKeyboardManager();
            
        // A direct cast, so an application object that does not implement IApplicationContext
        // throws InvalidCastException here.
        _applicationContext = (IApplicationContext)Application.Current;


        // True only when both the user domain name and the USERDNSDOMAIN environment variable
        // match the expected values.
        bool isP1Domain = Environment.UserDomainName == "IXDEVIK" && Environment.GetEnvironmentVariable("USERDNSDOMAIN") == "IXDEVIK.COM";
        ProgramArguments pArguments = new ProgramArguments(args.Args);
        ProgramOptions.ProgramEdition edition = _applicationContext.DefaultEdition;
        // The edition starts as Basic; only on the matching domain can the -Edition switch change
        // it.
        edition = ProgramOptions.ProgramEdition.Basic;

        if (isP1Domain)
        {
            // Only "Basic" and "Advanced" match, so any other value keeps Basic.
            switch (pArguments.GetNamedParameter("-Edition"))
            {
                case "Basic":
                    edition = ProgramOptions.ProgramEdition.Basic;
                    break;
                
                case "Advanced":
                    edition = ProgramOptions.ProgramEdition.Advanced;
                    break;
            }
        }

        _programOptions = new ProgramOptions(edition);

        // isP1Domain is what gets passed, so the switch only has an effect on the matching domain.
        if (pArguments.IsNamedParameter("-TestMode"))
            _programOptions.SetTestMode(isP1Domain);

        // Off the domain this switch sets the dump flag to false instead of true.
        if (pArguments.IsNamedParameter("-DumpAll"))
            _programOptions.EnableMetaDataDumpAll = isP1Domain;

        Logger.LogInformation($"{applicationName} Version: {SemanticVersion.Version} {version.releaseType} - {_programOptions.EditionName}");

        progress.ProgressText = "Initializing ImageSDK";
        progress.Progress = 2;
        
        Sdk.Initalize();

        Version v = Sdk.GetVersion();
        // A major version of 0 leaves the version text out of the log; version 2.5.100 gives "
        // 2.5.100,".
        string sdkVersion = v.Major == 0 ? "" : $" {v.Major}.{v.Minor}.{v.Build},";
        
        Logger.LogInformation($"{applicationName} is using ImageSDK{sdkVersion} #{Sdk.GetBuildHash()}, from: {Sdk.GetBuildDate()}");
        
        // The error text is logged whether or not Cuda is supported.
        bool cudaSupported = Sdk.IsCudaSupported(out string error);
        Logger.LogInformation($"Cuda {(cudaSupported ? "" : "not ")}Supported: {error}");
        
        string platform = "Desktop";

        // Must run before any view model is shown, because the locator decides which view type
        // each view model gets.
        SetupViewLocator(platform);

        // Set before any Strings.Lookup call, including the DataObjectBase lookup and the Cuda
        // status message below.
        Strings.StringResourceManager = InSight.Resources.Strings.ResourceManager;
        
        List<string> skinHostSkins = new List<string>
        {
            "/InSight.Core;component/Resources/Skins/DesktopResources.xaml",
        };

        _skinManager = new SkinManager("Touch", skinHostSkins);

        progress.ProgressText = "Loading settings";
        progress.Progress = 3;

        _storage = new DataEventStorage(_applicationContext.FirstTimeRun,
                                        _applicationContext.ConfigFolder,
                                        _applicationContext.ConfigBackupFolder,
                                        "settings");
        // The "Settings" group has to exist before the registrations below, since each one names
        // it.
        _storage.AddGroup("Settings", "General settings", true);

        UiConfigurationEventGroup uce = new UiConfigurationEventGroup(_programOptions.EnableSelectRecipes,
                                                                      _programOptions.EnablePlacingOutputfilesNextToSourceFiles,
                                                                      _programOptions.EnableProcessing);

        _storage.RegisterDataEvent(uce.ResourceMonitorVisibility, nameof(uce.ResourceMonitorVisibility), "Settings");
        _storage.RegisterDataEvent(uce.ShowShortCuts, nameof(uce.ShowShortCuts), "Settings");
        _storage.RegisterDataEvent(uce.AutoProcessOnDrop, nameof(uce.AutoProcessOnDrop), "Settings");
        _storage.RegisterDataEvent(uce.UseDistributedProcessing, nameof(uce.UseDistributedProcessing), "Settings");
        _storage.RegisterDataEvent(uce.ImportRecipes, nameof(uce.ImportRecipes), "Settings");
        // The stored key is "ThumbnailSize" and not the property name, so renaming the property
        // does not change the key, but changing this string does.
        _storage.RegisterDataEvent(uce.ThumbnailWidth, "ThumbnailSize", "Settings");
        _storage.RegisterDataEvent(uce.ShowProgressAnimation, nameof(uce.ShowProgressAnimation), "Settings");
        _storage.RegisterDataEvent(uce.EstimatedProcessingTimeMs, nameof(uce.EstimatedProcessingTimeMs), "Settings");
        _storage.RegisterDataEvent(uce.ShowImageInformation, nameof(uce.ShowImageInformation), "Settings");
        _storage.RegisterDataEvent(uce.ShowPixelColor, nameof(UiConfigurationEventGroup.ShowPixelColor), "Settings");
        _storage.RegisterDataEvent(uce.ProcessType, nameof(uce.ProcessType), "Settings");
        _storage.RegisterDataEvent(uce.AutomaticallyCreatePreviews, nameof(UiConfigurationEventGroup.AutomaticallyCreatePreviews), "Settings");
        _storage.RegisterDataEvent(uce.SaveCreatedPreviewsAsJpegs, nameof(UiConfigurationEventGroup.SaveCreatedPreviewsAsJpegs), "Settings");
        _storage.RegisterDataEvent(uce.ImageInfoShowThumbnails, nameof(UiConfigurationEventGroup.ImageInfoShowThumbnails), "Settings");
        
        _storage.RegisterDataEvent(uce.IsImageInfoExpanded, nameof(UiConfigurationEventGroup.IsImageInfoExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsCameraInfoExpanded, nameof(UiConfigurationEventGroup.IsCameraInfoExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsImagePreviewExpanded, nameof(UiConfigurationEventGroup.IsImagePreviewExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsImageHistogramExpanded, nameof(UiConfigurationEventGroup.IsImageHistogramExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsAdjustmentPreviewExpanded, nameof(UiConfigurationEventGroup.IsAdjustmentPreviewExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsAdjustmentHistogramExpanded, nameof(UiConfigurationEventGroup.IsAdjustmentHistogramExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsAdjustmentsExpanded, nameof(UiConfigurationEventGroup.IsAdjustmentsExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsProfileSettingsExpanded, nameof(UiConfigurationEventGroup.IsProfileSettingsExpanded), "Settings");
        _storage.RegisterDataEvent(uce.IsFileSettingsExpanded, nameof(UiConfigurationEventGroup.IsFileSettingsExpanded), "Settings");

        // Recipe selection settings are registered only when recipe selection is enabled;
        // otherwise these two events are not stored.
        if (_programOptions.EnableSelectRecipes)
        {
            // Stored under "SelectedProcessRecipeId", which differs from the property name.
            _storage.RegisterDataEvent(uce.SelectedProcessRecipe, "SelectedProcessRecipeId", "Settings");
            _storage.RegisterDataEvent(uce.InfoBarShowProcessRecipe, nameof(UiConfigurationEventGroup.InfoBarShowProcessRecipe), "Settings");
        }
        
        _storage.RegisterDataEvent(uce.DefaultOutputFileRecipe, nameof(UiConfigurationEventGroup.DefaultOutputFileRecipe), "Settings");
        
        _storage.RegisterDataEvent(uce.SelectedImportRecipe, nameof(UiConfigurationEventGroup.SelectedImportRecipe), "Settings");
       
        _storage.RegisterDataEvent(uce.AutoCheckForFilesAlreadyCopied, nameof(UiConfigurationEventGroup.AutoCheckForFilesAlreadyCopied), "Settings");
        _storage.RegisterDataEvent(uce.AddCopiedFilesToProject, nameof(UiConfigurationEventGroup.AddCopiedFilesToProject), "Settings");
        _storage.RegisterDataEvent(uce.InfoBarShowCopyRecipe, nameof(UiConfigurationEventGroup.InfoBarShowCopyRecipe), "Settings");
        _storage.RegisterDataEvent(uce.InfoBarShowCards, nameof(UiConfigurationEventGroup.InfoBarShowCards), "Settings");
        _storage.RegisterDataEvent(uce.InfoBarShowCamera, nameof(UiConfigurationEventGroup.InfoBarShowCamera), "Settings");
        _storage.RegisterDataEvent(uce.InfoBarShowThumbnailSize, nameof(UiConfigurationEventGroup.InfoBarShowThumbnailSize), "Settings");
        _storage.RegisterDataEvent(uce.InfoBarShowDestinationDirectory, nameof(UiConfigurationEventGroup.InfoBarShowDestinationDirectory), "Settings");
        
        _storage.RegisterDataEvent(uce.ShowAdvancedAdjustments, nameof(UiConfigurationEventGroup.ShowAdvancedAdjustments), "Settings");
        _storage.RegisterDataEvent(uce.ShowAllFilmCurves, nameof(UiConfigurationEventGroup.ShowAllFilmCurves), "Settings");
        _storage.RegisterDataEvent(uce.NormalizeHistogram, nameof(UiConfigurationEventGroup.NormalizeHistogram), "Settings");

        ProjectEventGroup pe = new ProjectEventGroup();
        AdjustmentsEventGroup aeg = new AdjustmentsEventGroup();

        // IsDebugMode is not registered with storage; it is set from test mode on each start.
        uce.IsDebugMode.Data = _programOptions.IsTestMode;
        
        DataObjectBase.Lookup = Strings.Lookup;

        // The two folder paths are read into locals before the background task captures them.
        string colorProfileFolder = _applicationContext.ColorProfileFolder;

        string filmCurveFolder = _applicationContext.FilmCurveFolder;

        // The task is not awaited, so startup goes on while profiles and curves are copied; a
        // failure is only logged as a warning.
        Task.Run(() =>
        {
            if (!FileUtility.CopyApplicationFiles("ColorProfiles", colorProfileFolder, "*.icm", true))
                Logger.LogWarning("Could not move Color Profiles.");
            
            if (!FileUtility.CopyApplicationFiles("FilmCurves", filmCurveFolder, "*.fcrv", true))
                Logger.LogWarning("Could not move Film Curves.");
        });

        try
        {
            // The relational pattern matches P1_Accelerated and every enum value ordered below it.
            // Intel selects SSE2. Any other value sets no architecture and leaves IsCudaUsed as it
            // was.
            switch (uce.ProcessType.Data)
            {
                case <= UiConfigurationEventGroup.ImageSdkProcessType.P1_Accelerated:
                    P1.ImageSdk.Sdk.SetArchitecture(P1.ImageSdk.Sdk.Architecture.Accelerated);
                    uce.IsCudaUsed.Data = true;
                    break;
                
                case UiConfigurationEventGroup.ImageSdkProcessType.Intel:
                    P1.ImageSdk.Sdk.SetArchitecture(P1.ImageSdk.Sdk.Architecture.SSE2);
                    uce.IsCudaUsed.Data = false;
                    break;
            }
        }
        catch (Exception ex)
        {
            // The user sees a status message only when accelerated processing was asked for; the
            // warning is logged and IsCudaUsed is cleared for any failure.
            if (uce.ProcessType.Data == UiConfigurationEventGroup.ImageSdkProcessType.P1_Accelerated)
                StatusBar.Status(Strings.Lookup("Generic", "Unable to set ImageSDK to use Cuda - try to upgrade the NVIDIA driver"), 10);
        
            Logger.LogWarning($"Unable to use Cuda. Exception: {ex.Message}");
            
            uce.IsCudaUsed.Data = false;
        }

        // Maps SDK log levels onto the application logger with an "ImageSDK: " prefix. Debug and
        // any unknown level go to the debug log.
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

                case Sdk.LogMessageLevel.Info:
                    Logger.LogInformation("ImageSDK: " + message);
                    break;

                case Sdk.LogMessageLevel.Debug:
                default:
                    Logger.LogDebug("ImageSDK: " + message);
                    break;
            }
        });

        // The SDK thread pool gets a fixed count of 12 threads whatever the machine.
        Sdk.SetThreadPoolThreadCount(12);

        progress.ProgressText = "Setting up image processing";
        progress.Progress = 4;

        // Recipes are read from a "Recipes" folder next to the executable.
        ProcessRecipeManager processRecipeManager = new ProcessRecipeManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recipes"), uce, _programOptions.EnableSelectRecipes);

        string geometricCalibrationFile = Path.Combine(_applicationContext.GeometricCalibrationsFolder, "GeometricCalibrations.txt");
        // The same calibration manager is passed to the distributed process manager, the process
        // manager and the main view model, so it has to be built before them.
        _geometricCalibrationManager = new GeometricCalibrationManager(geometricCalibrationFile);

        DistributedProcessManager distributedProcessManager = new DistributedProcessManager(_geometricCalibrationManager);
        
        _projectManager = new ProjectManager(_programOptions.EnableAddImages);
        
        _processManager = new ProcessManager(distributedProcessManager, _geometricCalibrationManager, InSight.UiMain.UiProgressBar.ProgressBar.Create);

        // The generator copies the two preview settings as they are at this point.
        PreviewGenerator generator = new PreviewGenerator(_processManager)
        {
            AutomaticallyCreatePreviews = uce.AutomaticallyCreatePreviews.Data,
            GenerateJpegs = uce.SaveCreatedPreviewsAsJpegs.Data
        };

        progress.ProgressText = "Setting up services";
        progress.Progress = 5;

        // The MiroRen logger is set up only when a log named "Main" exists.
        if (ApplicationLog.Logs.TryGetValue("Main", out ApplicationLog? log))
            MiroRen.Logger.Setup(log._mslog);


        // An example: program name "X" and edition "Basic" give "X Basic", and major 1, minor 2
        // with release type "Beta" give "1.2 Beta".
        string applicationID = _programOptions.ProgramName + " " + _programOptions.EditionName;
        string versionId = version.major + "." + version.minor;
        
        if (!string.IsNullOrEmpty(version.releaseType))
            versionId += " " + version.releaseType;

        // Despite the variable name, this is the full path to Registrations.json inside the
        // registration folder.
        string registrationFolder = Path.Combine(((IApplicationContext)Application.Current).RegistrationFolder, "Registrations.json");
        _registrationService = new RegistrationService(registrationFolder, applicationID, versionId);
        
        Logger.LogInformation($"Registration service initialized ApplicationID: {applicationID}, VersionID: {versionId}");
        
        
        // The legal version text is the release type with a leading space, plus " (TestMode)" in
        // test mode, and the main view model receives it.
        string versionLegal = string.Empty;
        if (!string.IsNullOrEmpty(version.releaseType))
            versionLegal = " " + version.releaseType;
        
        if (_programOptions.IsTestMode)
            versionLegal += " (TestMode)";

        // Camera, capture, file copy, firmware, sync, property, trigger and test services are
        // passed as null in this setup. Terminate is passed as the exit callback.
        MainViewModel mainVm = new MainViewModel(applicationName, _programOptions, kbm, _windowManager, monitor: null, driveHelper: null, version, Terminate, uce, null,
                                                 null, null, pe, aeg, _projectManager, _processManager, generator, fileCopyManager: null, cameraManager: null, captureManager: null,
                                                 firmwareService: null, syncService: null, propertyService: null, triggerService: null,
                                                 testManager: null, _geometricCalibrationManager, processRecipeManager,
                                                 pArguments, versionLegal, _registrationService, OpenRegistrationDialog, _storage);
        
        PopupMessage.AppIsReady = true;

        progress.ProgressText = "Setting up main window";
        progress.Progress = 6;

        PopupMessage.AppIsReady = true;
        progress.Progress = maxProgress;

        // Not awaited, so the registration check below runs straight after the window is
        // requested.
        _windowManager.ShowWindowAsync(mainVm);
        
        if (_registrationService != null)
        {
            // IsRegistered is read again after the dialog call; if it is still false, the window
            // title gets " Not Registered".
            if (!_registrationService.IsRegistered) 
                OpenRegistrationDialog();

            if (!_registrationService.IsRegistered)
            {
                Logger.LogInformation("Application is not registered");
                versionLegal += " Not Registered";
                mainVm.TitleBar.WindowTitle += " Not Registered";
            }
            else
            {
                Logger.LogInformation("Application is registered");
            }
        }
        
        if (pArguments.TryGetNamedParameter("-Import", out string? folder))
        {
            // An import happens only when the main content is the thumbnail view and the folder
            // exists; otherwise the switch is ignored.
            if (mainVm.Contents is ThumbnailViewModel thumbnailViewModel && Directory.Exists(folder))
            {
                async Task Import()
                {
                    string[] folders = { folder };
                    // The key from Start is handed to Completed so the status bar can close this
                    // entry once the files are added.
                    int key = StatusBar.Start("Import from folder " + folder);
                    await thumbnailViewModel.AddFilesOrFolder(folders);
                    StatusBar.Completed(key);
                }

                // Runs on a background task that is not awaited, so startup does not wait for the
                // import.
                Task.Run(Import);
            }
        }
    }

    private void SetupViewLocator(string viewFolderName)
    {
        // Looks for the view first in <namespace>.<viewFolderName>, then in the
        // view model's own namespace; returns null when neither exists.
        ViewLocator.LocateTypeForModelType =
            (modelType, displayLocation, context) =>
            {
                string ns = modelType.Namespace!;
                string typeName = modelType.Name;
                if (string.IsNullOrEmpty(ns))
                    return null;

                string abbreviatedName = "";
                if (typeName.EndsWith("ViewModel"))
                {
                    abbreviatedName = typeName.Substring(0, typeName.Length - "ViewModel".Length);
                }
                else
                {
                    // A name with "ViewModel" in the middle, such as "FooViewModelBar", is cut
                    // before it and also becomes "Foo". A name starting with or lacking "ViewModel"
                    // gets no view.
                    int idx = typeName.IndexOf("ViewModel", StringComparison.Ordinal);
                    if (idx <= 0)
                        return null;
                    abbreviatedName = typeName.Substring(0, idx);
                }
                // An example with folder "Desktop": InSight.UiMain.MainViewModel first tries
                // InSight.UiMain.Desktop.MainView, then falls back to InSight.UiMain.MainView.
                string viewTypename = ns + "." + viewFolderName + "." + abbreviatedName + "View";
                // Only the view model's own assembly is searched, so a view in another assembly is
                // not found.
                Type? viewType = modelType.Assembly.GetType(viewTypename);
                if (viewType == null)
                {
                    viewTypename = ns + "." + abbreviatedName + "View";
                    viewType = modelType.Assembly.GetType(viewTypename);
                }
                return viewType;
            };
    }
    
    /// <summary>
    /// Puts the registration view model inside a window view model and links each one to the other;
    /// shortcut keys are off while the dialog is open.
    /// </summary>
    private void OpenRegistrationDialog()
    {
        UiRegistrationViewModel registrationViewModel = new UiRegistrationViewModel(_registrationService);
        UiWindowViewModel window = new UiWindowViewModel(null, "ApplicationRegistration", "Register Application", registrationViewModel);
        window.IsShortcutKeysEnabled = false;
        registrationViewModel.WindowViewModel = window;
        
        // The close callback always closes the window and ends the application only when its flag
        // is true.
        registrationViewModel.OnCloseAction += terminate =>
        {
            window.TryCloseAsync();
            
            if (terminate)
                Terminate();
        };
        
        // The dialog call is not awaited, so this method returns before the dialog closes.
        _windowManager.ShowDialogAsync(window);
    }

    public void Terminate()
    {
        // The log line comes before the guard, so every call writes it, but only the first call
        // does the shutdown work.
        Logger.LogInformation("Terminating application");
        if (_isTerminating)
            return;
        
        _isTerminating = true;
        // Application-wide termination runs first, then every open window is closed.
        Termination.Terminate();

        foreach (Window window in Application.Current.Windows)
        {
            window.Close();
        }

        // A settings backup is written last and is skipped when storage was never created.
        _storage?.CreateBackup();
    }
}
