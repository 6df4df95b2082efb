/*
 * Mirrors the current project's images for the views. The ImagesAdded handler only enqueues;
 * FlushQueuedImagesAsync then drains the queue, adds ImageFile wrappers to _images on the UI
 * thread, optionally re-sorts them, queues missing previews and raises ImagesChangedEvent. The
 * selection lives in _selected next to CurrentSelectedImage, and clearing the project empties the
 * queue, the list and the selection together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using InSight.EventGroups;
using InSight.Preview;
using InSight.Project;
using InSight.Undo;

namespace InSight.ImageFiles
{
    /// <summary>
    /// The images of the current project as the views show them, and the selection. Images the
    /// project adds are queued and moved into Images on the UI thread by FlushQueuedImagesAsync,
    /// which runs on its own after each addition.
    /// </summary>
    public class ImageFileManager
    {
        private readonly ProjectManager _projectManager;
        private readonly PreviewGenerator _previewGenerator;
        /// <summary>
        /// Hands images from the ImagesAdded handler to the flush; images that arrive while a flush
        /// is running wait here for a later flush.
        /// </summary>
        private readonly ConcurrentQueue<ImageData> _queue = new ConcurrentQueue<ImageData>();
        /// <summary>
        /// A SemaphoreSlim rather than lock, because the flush awaits the UI thread while holding
        /// it; only one flush runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _flushLock = new SemaphoreSlim(1, 1);
        private readonly List<ImageFile> _images = new List<ImageFile>();
        private readonly HashSet<ImageFile> _selected = new HashSet<ImageFile>();

        public ImageFileManager(ProjectManager projectManager, PreviewGenerator previewGenerator, UndoManager undoManager,
                                UiConfigurationEventGroup uiConfigurationEventGroup, bool sortImagesWhenAdded)
        {
            _projectManager = projectManager;
            _previewGenerator = previewGenerator;
            SortImagesWhenAdded = sortImagesWhenAdded;

            _projectManager.CurrentProject.ImagesAdded += OnImagesAdded;
            _projectManager.CurrentProject.Cleared += OnProjectCleared;
        }

        public event Action ImagesChangedEvent;
        public event Action<List<ImageData>> ImagesRemovedEvent;
        public event Action ImagesClearedEvent;
        public event Action SelectionChangedEvent;

        public bool SortImagesWhenAdded { get; set; }

        public IList<ImageFile> Images => _images;

        public ImageFile CurrentSelectedImage { get; private set; }

        /// <summary>
        /// Returned in list order, not selection order, and only for files still in _images.
        /// </summary>
        public IEnumerable<ImageFile> SelectedImages => _images.Where(_selected.Contains).ToList();

        public void SelectOne(ImageFile imageFile)
        {
            _selected.Clear();
            if (imageFile != null)
            {
                _selected.Add(imageFile);
            }
            CurrentSelectedImage = imageFile;
            SelectionChangedEvent?.Invoke();
        }

        public void Select(IEnumerable<ImageFile> imageFiles)
        {
            _selected.Clear();
            _selected.UnionWith(imageFiles);
            // The first selected file in list order, not the first one passed in; null when none
            // of them is in _images.
            CurrentSelectedImage = _images.FirstOrDefault(_selected.Contains);
            SelectionChangedEvent?.Invoke();
        }

        public ImageFile GetImageFile(string path)
        {
            return _images.FirstOrDefault(i => string.Equals(i.ScpRawPath, path, StringComparison.OrdinalIgnoreCase));
        }

        public ImageFile SelectNext()
        {
            return SelectRelative(1);
        }

        public ImageFile SelectPrevious()
        {
            return SelectRelative(-1);
        }

        public async Task FlushQueuedImagesAsync()
        {
            await _flushLock.WaitAsync();
            try
            {
                var added = new List<ImageData>();
                // Drains everything queued up to this point; an addition whose own flush later
                // finds the queue empty returns at the Count check.
                while (_queue.TryDequeue(out var imageData))
                {
                    added.Add(imageData);
                }
                if (added.Count == 0)
                {
                    return;
                }
                await Execute.OnUIThreadAsync(() =>
                {
                    _images.AddRange(added.Select(a => new ImageFile(a)));
                    if (SortImagesWhenAdded)
                    {
                        // The whole list is re-sorted by path on every flush, so new images land
                        // among the existing ones rather than at the end.
                        _images.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.ScpRawPath, b.ScpRawPath));
                    }
                    return Task.CompletedTask;
                });
                // Runs after the UI update, so previews are queued only for images already in
                // Images.
                _previewGenerator.QueueMissingPreviews(added);
                ImagesChangedEvent?.Invoke();
            }
            finally
            {
                _flushLock.Release();
            }
        }

        private ImageFile SelectRelative(int step)
        {
            if (_images.Count == 0)
            {
                return null;
            }
            // With no current image, or one no longer in the list, the index is -1 and the first
            // image is selected whichever the direction.
            int index = CurrentSelectedImage == null ? -1 : _images.IndexOf(CurrentSelectedImage);
            // Clamped at the ends: with 5 images and the last one selected, SelectNext reselects
            // index 4 and still raises SelectionChangedEvent.
            int next = index < 0 ? 0 : Math.Clamp(index + step, 0, _images.Count - 1);
            SelectOne(_images[next]);
            return CurrentSelectedImage;
        }

        private void OnImagesAdded(List<ImageData> images)
        {
            foreach (var image in images)
            {
                _queue.Enqueue(image);
            }
            // Started without awaiting, so the handler returns before the images reach Images.
            _ = FlushQueuedImagesAsync();
        }

        private void OnProjectCleared()
        {
            // Emptied first, so images queued but not yet flushed are dropped.
            _queue.Clear();
            Execute.OnUIThread(() =>
            {
                _images.Clear();
                _selected.Clear();
                CurrentSelectedImage = null;
            });
            ImagesClearedEvent?.Invoke();
            ImagesChangedEvent?.Invoke();
        }
    }
}
