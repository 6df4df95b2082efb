/*
 * Holds the project's image list behind a single lock and adds files to it. Add keeps only paths
 * that exist, makes each one absolute and skips any already in the list, ignoring case. It reads
 * metadata only when asked and raises ImagesAdded once for the whole batch. TryAddImages runs Add
 * on a worker task, while TryAddImage runs it on the caller's thread and always reads metadata.
 * GetImages and Clear take the same lock, so callers always get a snapshot instead of the live
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InSight.ImageFiles;
using InSight.Project.Abstract;
using P1Infrastructure.Logging;

namespace InSight.Project
{
    public class Project : IProject
    {
        private readonly object _lock = new object();
        private readonly List<ImageData> _images = new List<ImageData>();
        private readonly bool _enableAddImages;

        public Project(bool enableAddImages)
        {
            _enableAddImages = enableAddImages;
        }

        public event Action<List<ImageData>> ImagesAdded;
        public event Action Cleared;

        public IEnumerable<ImageData> GetImages(bool sorted)
        {
            lock (_lock)
            {
                // ToList copies inside the lock, so callers can enumerate the result while other
                // threads add or clear images.
                return sorted ? _images.OrderBy(i => i.AbsoluteRawPath, StringComparer.OrdinalIgnoreCase).ToList() : _images.ToList();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _images.Clear();
            }
            // Raised after the lock is released, so handlers run without holding it.
            Cleared?.Invoke();
        }

        public Task<int> TryAddImages(List<string> paths, bool readMetaData)
        {
            // Runs on a thread-pool thread so slow metadata reads do not block the caller;
            // ImagesAdded is then raised on that thread too.
            return Task.Run(() => Add(paths, readMetaData));
        }

        public bool TryAddImage(string path)
        {
            // Returns true only when the one path exists and is not in the project yet.
            return Add(new List<string> { path }, true) == 1;
        }

        private int Add(List<string> paths, bool readMetaData)
        {
            // When the edition disables adding, nothing is added and ImagesAdded is not raised.
            if (!_enableAddImages)
            {
                Logger.LogWarning("Adding images is not available in this edition");
                return 0;
            }
            var added = new List<ImageData>();
            // Existence is checked on the path as given, then GetFullPath turns it absolute so a
            // relative and an absolute form of the same file compare equal.
            foreach (var path in paths.Where(File.Exists).Select(Path.GetFullPath))
            {
                lock (_lock)
                {
                    if (_images.Any(i => string.Equals(i.AbsoluteRawPath, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                }
                // Metadata is read outside the lock so a slow read does not block GetImages or
                // Clear.
                var image = new ImageData(path, readMetaData ? new ImageMetaData(path) : null);
                lock (_lock)
                {
                    _images.Add(image);
                }
                added.Add(image);
            }
            // Listeners are not called for a batch in which every path was skipped.
            if (added.Count > 0)
            {
                ImagesAdded?.Invoke(added);
            }
            return added.Count;
        }
    }
}
