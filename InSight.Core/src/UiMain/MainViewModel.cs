/*
 * Wires the main window's two pages together. One ImageFileManager with its own UndoManager is
 * shared by the thumbnail page and the image page, so both work on the same selection. Both pages
 * reach the window through callbacks for shortcuts, choosing an image and processing. The image
 * page's back, next and previous callbacks also lead back here. ShowPage hides the current page
 * before showing the next, and the menu bar follows whichever page is Contents. Background jobs
 * get their progress bars through AddProgressBar, and each bar stays in ProgressBarList until it
 * closes.
 */
using System;
using System.Collections.Generic;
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
using InSight.UiMain.UiImageInfoView;
using InSight.UiMain.UiProgressBar;
using InSight.UiMain.UiThumbnailView;
using InSight.Undo;
using MiroRen;
using P1Infrastructure.Utils;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.UiCommon;
using P1WindowsFoundation.UiProgressBar;
using P1WindowsFoundation.UiTitleBar;
using P1WindowsFoundation.Window;
using P1WindowsFoundation.UiMessageBox;
using P1Infrastructure.Localization;
using DataEventStorage = P1Infrastructure.DataEventStorage.DataEventStorage;

namespace InSight.UiMain
{
    /// <summary>
    /// The iXView main window: a title bar and a menu bar (the page's menu and Help) over the
    /// thumbnail or image page, and the progress bars of running jobs. Closing the window ends
    /// the application. The camera, card, copy and test services are iXTrigger's and come in null.
    /// </summary>
    public class MainViewModel : UiWindow, IMenuViewModel
    {
        /// <summary>
        /// Runs when the window closes, and is also handed to the title bar once the view has
        /// loaded.
        /// </summary>
        private readonly Action _terminate;
        private readonly ProjectManager _projectManager;
        private readonly ProcessManager _processManager;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly ImageFileManager _imageFileManager;
        private readonly ThumbnailViewModel _thumbnailViewModel;
        private readonly ImageInfoViewModel _imageViewModel;
        private readonly Menu _helpMenu;
        private MainWindowContents _contents;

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
            _projectManager = projectManager;
            _processManager = processManager;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            // Created here and passed to both pages, so a selection made on one page is the
            // selection the other sees.
            _imageFileManager = new ImageFileManager(projectManager, previewGenerator, new UndoManager(), uiConfigurationEventGroup, true);
            // Makes AddProgressBar the way ProgressBar creates new bars, so every bar created
            // through it lands in ProgressBarList.
            ProgressBar.Initialize(AddProgressBar);
            // The thumbnail page gets ProcessImages to start a run and SelectImageForViewing to
            // choose an image; it can pass true as the second argument to force the image page
            // open.
            _thumbnailViewModel = new ThumbnailViewModel("Images", projectManager, processManager, null, previewGenerator, _imageFileManager, ProcessImages,
                                                         AddLocalShortcut, RemoveLocalShortcut, SelectImageForViewing, uiConfigurationEventGroup, null,
                                                         programOptions, null, null);
            // Back returns to the thumbnail page. Next and previous select the file manager's
            // neighbouring image without forcing, and because the image page is visible the new
            // image opens there. When SelectNext or SelectPrevious gives null,
            // SelectImageForViewing returns at once and the current image stays.
            _imageViewModel = new ImageInfoViewModel("Image", AddLocalShortcut, RemoveLocalShortcut, projectManager, processManager, previewGenerator,
                                                     _imageFileManager, calibrationManager, () => ShowPage(_thumbnailViewModel),
                                                     () => SelectImageForViewing(_imageFileManager.SelectNext(), false),
                                                     () => SelectImageForViewing(_imageFileManager.SelectPrevious(), false), null,
                                                     uiConfigurationEventGroup, adjustmentsEventGroup, keyboardHandler, windowManager,
                                                     processRecipeManager, programOptions);
            // Belongs to the window rather than a page, so it stays in the menu bar after every
            // page's own menu.
            _helpMenu = new Menu("Help", this);
            _helpMenu.AddActionMenu("Registration...", openRegistrationDialog);
            // Runs last, after both pages exist; on this first call Contents is still null.
            ShowPage(_thumbnailViewModel);
        }

        public MainWindowContents Contents
        {
            get => _contents;
            private set
            {
                // Set raises the change for Contents itself; MenuBar is computed from
                // Contents.Menu, so its change must be raised by hand or the menu bar would keep
                // the old page's menu.
                Set(ref _contents, value);
                NotifyOfPropertyChange(nameof(MenuBar));
            }
        }

        /// <summary>
        /// The shown page's menu, then Help.
        /// </summary>
        public IEnumerable<System.Windows.Controls.MenuItem> MenuBar => new[] { Contents.Menu.MenuItem, _helpMenu.MenuItem };

        /// <summary>
        /// Filled by AddProgressBar and emptied bar by bar as each raises CloseEvent.
        /// </summary>
        public BindableCollection<ProgressBarViewModel> ProgressBarList { get; } = new BindableCollection<ProgressBarViewModel>();

        public TitleBarViewModel TitleBar { get; private set; }

        protected override void OnViewLoaded(object view)
        {
            // Created only once the view has loaded, so the change is raised for bindings that
            // already read TitleBar as null.
            TitleBar = new TitleBarViewModel(this, _terminate, true);
            NotifyOfPropertyChange(nameof(TitleBar));
            base.OnViewLoaded(view);
        }

        protected override async Task OnDeactivateAsync(bool close, CancellationToken cancellationToken)
        {
            await base.OnDeactivateAsync(close, cancellationToken);
            // A deactivation that is not a close leaves the application running.
            if (close)
            {
                _terminate();
            }
        }

        private void ShowPage(MainWindowContents page)
        {
            // Null only on the constructor's first call.
            if (Contents != null)
            {
                // Hiding a page removes its local shortcut group, so the old page's keys are gone
                // before the new page adds its own.
                Contents.IsVisible = false;
            }
            Contents = page;
            // Contents is set before the page becomes visible, so the menu bar already shows this
            // page's menu when its shortcuts are added.
            page.IsVisible = true;
        }

        /// <summary>
        /// Makes the image the selected one; the image page shows it when it is open or forced.
        /// </summary>
        private void SelectImageForViewing(ImageFile imageFile, bool forceOpenImageViewer)
        {
            if (imageFile == null)
            {
                return;
            }
            _imageFileManager.SelectOne(imageFile);
            // Example: from the thumbnail page with force false, only the selection changes. From
            // the image page's next callback, the page is visible, so the new image opens.
            if (_imageViewModel.IsVisible || forceOpenImageViewer)
            {
                OpenImage(imageFile);
            }
        }

        /// <summary>
        /// Shows the image on the image page, rendered with the selected process recipe.
        /// </summary>
        private void OpenImage(ImageFile imageFile)
        {
            var processRecipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
            if (processRecipe == null)
            {
                // Without a selected recipe the image is not opened and the current page stays
                // shown.
                PopupMessage.Show(-1, Strings.Lookup("Message.Title", "View Image"), Strings.Lookup("Message.Message", "Could not find process recipe"));
                return;
            }
            // The recipe's convert settings are applied before the image is assigned, so the image
            // page renders the new image with them.
            _imageViewModel.SetConvertConfig(processRecipe, processRecipe.ConvertConfigSerialized, false, false);
            _imageViewModel.Image = imageFile;
            ShowPage(_imageViewModel);
        }

        private async void ProcessImages(List<ImageData> images)
        {
            // Processes the given images in the current project with the recipe selected at the
            // time of the call. The caller does not wait for the run to finish.
            await _processManager.ProcessAsync(_projectManager.CurrentProject, _uiConfigurationEventGroup.GetSelectedProcessRecipe(), images);
        }

        private IProgressBar AddProgressBar(string title, Action cancelAction)
        {
            var progress = new ProgressBarViewModel(title, cancelAction);
            // A bar removes itself from the list when it closes, and the list then updates the
            // bound view.
            progress.CloseEvent += closed => ProgressBarList.Remove(closed);
            ProgressBarList.Add(progress);
            return progress;
        }
    }
}
