/*
 * Keeps the thumbnail page in step with ImageFileManager. Its images-changed and selection-changed
 * events rebuild or re-highlight the Thumbnails collection on the UI thread, and a selection made
 * by clicking flows back either as the image to view or as the manager's selection. Thumbnail
 * objects are reused across rebuilds, matched by their ImageFile, so they keep loaded previews and
 * selection state, and missing previews are retried each time a preview processing run stops.
 * AddFilesOrFolder expands folders into sorted file lists before handing them to the current
 * project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Caliburn.Micro;
using InSight.EventGroups;
using InSight.ImageFiles;
using InSight.Preview;
using InSight.Process;
using InSight.Project;
using InSight.UiMain.UiHelpView;
using P1Infrastructure.DataEvents;
using P1Infrastructure.Logging;
using P1WindowsFoundation.KeyboardManager;
using P1WindowsFoundation.Window;

namespace InSight.UiMain.UiThumbnailView
{
    /// <summary>
    /// The thumbnail page: one thumbnail per image of the current project, with its preview once
    /// PreviewGenerator has found or made it.
    /// </summary>
    public class ThumbnailViewModel : MainWindowContents, IDataEventHandler
    {
        /// <summary>
        /// Matching ignores case, so "*.iiq" also finds .IIQ files, and the search goes through
        /// every subfolder.
        /// </summary>
        private static readonly EnumerationOptions _imageSearchOptions = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true };

        private readonly ProjectManager _projectManager;
        private readonly ImageFileManager _imageFileManager;
        private readonly UiConfigurationEventGroup _uiConfigurationEventGroup;
        private readonly Action<ImageFile, bool> _selectImageForViewing;
        private readonly Action<List<ImageData>> _processImages;
        private string _noImages = string.Empty;
        /// <summary>
        /// Set only while ShowSelection writes the thumbnails' flags.
        /// </summary>
        private bool _isShowingSelection;

        public ThumbnailViewModel(string title, ProjectManager projectManager, ProcessManager processManager, ProcessControlViewModel processControlViewModel,
                                  PreviewGenerator previewGenerator, ImageFileManager imageFileManager, Action<List<ImageData>> processImages,
                                  Action<string, List<KeyList>> addLocalKeys, Action<string> removeLocalKeys, Action<ImageFile, bool> selectImageForViewing,
                                  UiConfigurationEventGroup uiConfigurationEventGroup, Action setFocus, ProgramOptions programOptions,
                                  Action addFromFileSystem, Action generateLogs)
            : base(title, null, addLocalKeys, removeLocalKeys)
        {
            _projectManager = projectManager;
            _imageFileManager = imageFileManager;
            _uiConfigurationEventGroup = uiConfigurationEventGroup;
            _selectImageForViewing = selectImageForViewing;
            _processImages = processImages;
            Menu = new Menu(title, this);
            // addFromFileSystem and generateLogs are optional; when null, their menu entry, and
            // the separator, are left out.
            if (addFromFileSystem != null)
            {
                Menu.AddActionMenu("Add Images...", addFromFileSystem);
            }
            // The menu forces the viewer open, while a selection made by clicking passes false.
            Menu.AddActionMenu("Open Image", () => OpenSelected(true));
            Menu.AddActionMenu("Process Selected", ProcessSelected);
            if (generateLogs != null)
            {
                Menu.AddMenuSeparator();
                Menu.AddActionMenu("Generate Logs...", generateLogs);
            }
            // Both handlers change the bound collection or its flags, so they run through
            // Execute.OnUIThread whatever thread raised the event.
            _imageFileManager.ImagesChangedEvent += () => Execute.OnUIThread(ShowImages);
            _imageFileManager.SelectionChangedEvent += () => Execute.OnUIThread(ShowSelection);
            // Both subscriptions arrive at HandleDataEvent, which raises both dependent properties
            // whichever event changed.
            _uiConfigurationEventGroup.ThumbnailWidth.Subscribe(this, 0);
            _uiConfigurationEventGroup.ShowShortCuts.Subscribe(this, 0);
            processManager.ProcessPreviewsEvent += isRunning =>
            {
                // Previews are looked for again only when a run reports that it has stopped.
                if (!isRunning)
                {
                    Execute.OnUIThread(UpdatePreviews);
                }
            };
        }

        public BindableCollection<Thumbnail> Thumbnails { get; } = new BindableCollection<Thumbnail>();

        public int ThumbnailWidth => _uiConfigurationEventGroup.ThumbnailWidth.Data;

        /// <summary>
        /// The keyboard shortcut list, shown on the empty page when the shortcuts setting is on.
        /// </summary>
        public ShortCutViewModel ShortCutView { get; set; }

        /// <summary>
        /// Recomputed only when ShowImages or HandleDataEvent raises it.
        /// </summary>
        public bool IsShortCutViewVisible => Thumbnails.Count == 0 && _uiConfigurationEventGroup.ShowShortCuts.Data;

        /// <summary>
        /// The help text shown while there are no images.
        /// </summary>
        public string NoImages
        {
            // The text is kept while thumbnails exist but hidden; it comes back once the list is
            // empty.
            get => Thumbnails.Count == 0 ? _noImages : string.Empty;
            set
            {
                _noImages = value;
                // With no argument, Caliburn's caller-member-name parameter raises NoImages.
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// Adds the given image files and the image files (*.IIQ) in and below the given folders to
        /// the current project; returns when the page shows them.
        /// </summary>
        public async Task AddFilesOrFolder(string[] paths)
        {
            var files = new List<string>();
            foreach (var path in paths)
            {
                if (Directory.Exists(path))
                {
                    // Files are sorted within each folder, ordinal and ignoring case, and folders
                    // are taken in the order of paths. Example: x\b.IIQ and x\A.iiq give A.iiq
                    // first.
                    files.AddRange(Directory.EnumerateFiles(path, "*.iiq", _imageSearchOptions).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                }
                else if (File.Exists(path))
                {
                    // A file given directly is added without checking its extension; paths that
                    // are neither a file nor a folder are dropped.
                    files.Add(path);
                }
            }
            int added = await _projectManager.CurrentProject.TryAddImages(files, true);
            await _imageFileManager.FlushQueuedImagesAsync();
            // Compares the count TryAddImages reports with the number of files found, for example
            // "Added 3 of 5".
            Logger.LogInformation($"Added {added} of {files.Count} image files from {string.Join(", ", paths)}");
        }

        /// <summary>
        /// One selected thumbnail is the image to view; more are selected together, e.g. for
        /// Process Selected.
        /// </summary>
        private void OnThumbnailSelectionChanged()
        {
            // Without this guard, every flag written by ShowSelection would call back here and
            // feed a partial selection to Select.
            if (_isShowingSelection)
            {
                return;
            }
            var selected = Thumbnails.Where(t => t.IsSelected).Select(t => t.ImageFile).ToList();
            // With exactly one selected, OpenSelected opens it without forcing the viewer; zero or
            // several go to the manager, so clearing the selection selects an empty list.
            if (selected.Count == 1)
            {
                OpenSelected(false);
            }
            else
            {
                _imageFileManager.Select(selected);
            }
        }

        private void OpenSelected(bool forceOpenImageViewer)
        {
            // The first selected thumbnail in display order.
            var selected = Thumbnails.FirstOrDefault(t => t.IsSelected);
            if (selected != null)
            {
                _selectImageForViewing?.Invoke(selected.ImageFile, forceOpenImageViewer);
            }
        }

        private void ProcessSelected()
        {
            // Uses ImageFileManager's selection, not the thumbnails' flags; an empty selection
            // does nothing.
            var images = _imageFileManager.SelectedImages.Select(i => i.ImageData).ToList();
            if (images.Count > 0)
            {
                _processImages?.Invoke(images);
            }
        }

        private void ShowImages()
        {
            // Current thumbnails keyed by ImageFile, so a rebuild reuses them with their preview
            // and selection, and only new images get a new Thumbnail, which loads its preview at
            // once.
            var shown = Thumbnails.ToDictionary(t => t.ImageFile);
            Thumbnails.Clear();
            // The order follows the manager's Images; thumbnails of images no longer listed are
            // dropped.
            Thumbnails.AddRange(_imageFileManager.Images.Select(i => shown.TryGetValue(i, out var thumbnail) ? thumbnail : new Thumbnail(i, OnThumbnailSelectionChanged)));
            // Both properties depend on Thumbnails.Count.
            NotifyOfPropertyChange(nameof(NoImages));
            NotifyOfPropertyChange(nameof(IsShortCutViewVisible));
        }

        /// <summary>
        /// Highlights the images ImageFileManager has selected.
        /// </summary>
        private void ShowSelection()
        {
            var selected = _imageFileManager.SelectedImages.ToHashSet();
            _isShowingSelection = true;
            foreach (var thumbnail in Thumbnails)
            {
                // Each change calls OnThumbnailSelectionChanged, which returns at once while the
                // flag is set.
                thumbnail.IsSelected = selected.Contains(thumbnail.ImageFile);
            }
            _isShowingSelection = false;
        }

        public void HandleDataEvent(int clientId, DataEventBase dataEvent)
        {
            NotifyOfPropertyChange(nameof(ThumbnailWidth));
            NotifyOfPropertyChange(nameof(IsShortCutViewVisible));
        }

        private void UpdatePreviews()
        {
            // Thumbnails that already have a preview are left as they are.
            foreach (var thumbnail in Thumbnails.Where(t => t.Preview == null))
            {
                thumbnail.UpdatePreview();
            }
        }
    }

    /// <summary>
    /// One image on the thumbnail page.
    /// </summary>
    public class Thumbnail : PropertyChangedBase
    {
        private readonly Action _selectionChanged;
        private ImageSource _preview;
        private bool _isSelected;

        public Thumbnail(ImageFile imageFile, Action selectionChanged)
        {
            ImageFile = imageFile;
            _selectionChanged = selectionChanged;
            // Loads on the thread building the thumbnail; in ShowImages that is the UI thread.
            UpdatePreview();
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Set returns true only on an actual change, so assigning the same value does not
                // call back.
                if (Set(ref _isSelected, value))
                {
                    _selectionChanged();
                }
            }
        }

        public ImageFile ImageFile { get; }

        public string Name => Path.GetFileName(ImageFile.ScpRawPath);

        public ImageSource Preview
        {
            get => _preview;
            private set => Set(ref _preview, value);
        }

        /// <summary>
        /// Loads the preview when the image has one.
        /// </summary>
        public void UpdatePreview()
        {
            var previewPath = ImageFile.ImageData.PreviewPath;
            // Returns without touching Preview, so a preview that is already shown stays.
            if (previewPath == null || !File.Exists(previewPath))
            {
                return;
            }
            try
            {
                Preview = PreviewImage.Load(previewPath, 400);
            }
            catch (Exception ex)
            {
                // Preview stays as it was, null on a new thumbnail, so UpdatePreviews tries it
                // again after the next processing run.
                Logger.LogWarning($"Could not load preview {previewPath}: {ex.Message}");
            }
        }
    }
}
