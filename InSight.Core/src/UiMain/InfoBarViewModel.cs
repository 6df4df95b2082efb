/*
 * Backs the bar above the pages. Each visibility property combines a flag set by the owning page
 * with a user setting from UiConfigurationEventGroup, and the recipe text is worked out from the
 * selected recipe each time it is read. The constructor subscribes to eight configuration events,
 * and every one of them, whatever its kind, calls Refresh so every binding reads its value again;
 * this is how setting changes reach the bar. The buttons only raise GoBackEvent or GoToCameraEvent
 * or call the browse action, leaving navigation to the owner.
 */
using System;
using Caliburn.Micro;
using InSight.EventGroups;
using InSight.ImageFiles;
using InSight.Process;
using InSight.UiMain.UiExternalDrive;
using P1Infrastructure.DataEvents;
using P1WindowsFoundation.KeyboardManager;

namespace InSight.UiMain
{
    /// <summary>
    /// The bar above the pages: back and camera buttons, external drives, the image count, the
    /// process recipe and its destination, sorting and thumbnail size, and the preview and process
    /// controls.
    /// </summary>
    public class InfoBarViewModel : PropertyChangedBase, IDataEventHandler
    {
        private readonly ProgramOptions _programOptions;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly ImageFileManager _imageFileManager;
        /// <summary>
        /// Supplied by the creator; when null, the browse button does nothing.
        /// </summary>
        private readonly Action _browseTokens;
        private PreviewControlViewModel _previewControlViewModel;
        private ProcessControlViewModel _processControlViewModel;
        private bool _showExternalDrives;
        private bool _showCamera;
        private bool _isGoBackEnabled;
        private bool _isGoBackVisible;
        private bool _isSortVisible;
        private bool _isThumbnailSizeVisible;
        /// <summary>
        /// Starts enabled until the owner turns it off.
        /// </summary>
        private bool _isEnabled = true;
        private string _noOfImagesText = string.Empty;

        public InfoBarViewModel(IWindowManager windowManager, GlobalKeyboardManager keyboardManager, ProgramOptions programOptions,
                                UiConfigurationEventGroup uiConfigurationEventGroup, ProcessRecipeManager processRecipeManager,
                                ImageFileManager imageFileManager, Action browseTokens)
        {
            _programOptions = programOptions;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            _imageFileManager = imageFileManager;
            _browseTokens = browseTokens;

            // Every subscription uses client id 0; HandleDataEvent ignores both the id and the
            // event, so one handler serves all eight.
            _uiConfigurationEventGroup.SelectedProcessRecipe.Subscribe(this, 0);
            _uiConfigurationEventGroup.ProcessRecipeListChanged.Subscribe(this, 0);
            _uiConfigurationEventGroup.ThumbnailWidth.Subscribe(this, 0);
            _uiConfigurationEventGroup.InfoBarShowProcessRecipe.Subscribe(this, 0);
            _uiConfigurationEventGroup.InfoBarShowDestinationDirectory.Subscribe(this, 0);
            _uiConfigurationEventGroup.InfoBarShowThumbnailSize.Subscribe(this, 0);
            _uiConfigurationEventGroup.InfoBarShowCards.Subscribe(this, 0);
            _uiConfigurationEventGroup.InfoBarShowCamera.Subscribe(this, 0);
        }

        public event Action GoBackEvent;
        public event Action GoToCameraEvent;

        public PreviewControlViewModel PreviewControlViewModel
        {
            get => _previewControlViewModel;
            set => Set(ref _previewControlViewModel, value);
        }

        public ProcessControlViewModel ProcessControlViewModel
        {
            get => _processControlViewModel;
            set => Set(ref _processControlViewModel, value);
        }

        public BindableCollection<ExternalCardViewModel> ExternalDrives { get; } = new BindableCollection<ExternalCardViewModel>();

        public bool ShowExternalDrives
        {
            // True only when the page sets the flag and the InfoBarShowCards setting is on; Set
            // notifies only for the flag, so a change of the setting reaches the binding through
            // Refresh.
            get => _showExternalDrives && _uiConfigurationEventGroup.InfoBarShowCards.Data;
            set => Set(ref _showExternalDrives, value);
        }

        public bool ShowCamera
        {
            // Same rule as ShowExternalDrives, using the InfoBarShowCamera setting.
            get => _showCamera && _uiConfigurationEventGroup.InfoBarShowCamera.Data;
            set => Set(ref _showCamera, value);
        }

        public bool IsGoBackEnabled
        {
            get => _isGoBackEnabled;
            set => Set(ref _isGoBackEnabled, value);
        }

        public bool IsGoBackVisible
        {
            get => _isGoBackVisible;
            set => Set(ref _isGoBackVisible, value);
        }

        public bool IsSortVisible
        {
            get => _isSortVisible;
            set => Set(ref _isSortVisible, value);
        }

        public bool IsThumbnailSizeVisible
        {
            // Same rule again, using the InfoBarShowThumbnailSize setting.
            get => _isThumbnailSizeVisible && _uiConfigurationEventGroup.InfoBarShowThumbnailSize.Data;
            set => Set(ref _isThumbnailSizeVisible, value);
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => Set(ref _isEnabled, value);
        }

        public string NoOfImagesText
        {
            get => _noOfImagesText;
            set => Set(ref _noOfImagesText, value);
        }

        /// <summary>
        /// Has no backing field; its binding is updated only by Refresh.
        /// </summary>
        public bool ShowProcessRecipe => _programOptions.EnableProcessing && _uiConfigurationEventGroup.InfoBarShowProcessRecipe.Data;

        public string ProcessRecipeText
        {
            get
            {
                // When no recipe is selected, a fixed text is shown instead.
                var recipe = _uiConfigurationEventGroup.GetSelectedProcessRecipe();
                if (recipe == null)
                {
                    return "No process recipe";
                }

                // The destination falls back to "next to the source files" both when the recipe
                // places outputs there and when its root directory is empty; for example, a recipe
                // Scan with the flag false and the directory Out reads "Recipe: Scan -> Out" while
                // the destination setting is on, and "Recipe: Scan" when it is off.
                var destination = recipe.PlaceOutputFilesWithSourceFiles || string.IsNullOrEmpty(recipe.DestinationRootDirectory)
                    ? "next to the source files"
                    : recipe.DestinationRootDirectory;
                return _uiConfigurationEventGroup.InfoBarShowDestinationDirectory.Data
                    ? $"Recipe: {recipe.Name} -> {destination}"
                    : $"Recipe: {recipe.Name}";
            }
        }

        public bool SortImages
        {
            // The value is stored on ImageFileManager, not in this class; the setter notifies by
            // hand because Set has no field to update.
            get => _imageFileManager.SortImagesWhenAdded;
            set
            {
                _imageFileManager.SortImagesWhenAdded = value;
                NotifyOfPropertyChange();
            }
        }

        public int ThumbnailSize
        {
            get => _uiConfigurationEventGroup.ThumbnailWidth.Data;
            // This setter raises no notification itself; the binding is refreshed when a
            // ThumbnailWidth event reaches HandleDataEvent.
            set => _uiConfigurationEventGroup.ThumbnailWidth.Data = value;
        }

        public void GoBack()
        {
            GoBackEvent?.Invoke();
        }

        public void GoToCamera()
        {
            GoToCameraEvent?.Invoke();
        }

        public void BrowseTokens()
        {
            _browseTokens?.Invoke();
        }

        /// <summary>
        /// Refresh notifies every property at once, so computed ones such as ShowProcessRecipe and
        /// ProcessRecipeText are read again after any subscribed setting changes.
        /// </summary>
        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            Refresh();
        }
    }
}
