using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using InSight.Process;
using InSight.Project;

namespace InSight.Preview
{
    /// <summary>
    /// Finds or makes the JPEG preview of each image in the background. A preview is looked for
    /// beside the image ("name_preview.jpg") and in the preview cache in the temp folder; a
    /// missing one is made when AutomaticallyCreatePreviews is on, beside the image when
    /// GenerateJpegs is on, else in the cache.
    /// </summary>
    public class PreviewGenerator
    {
        private readonly ProcessManager _processManager;
        private readonly ConcurrentQueue<ImageData> _queue = new ConcurrentQueue<ImageData>();
        private readonly string _cacheFolder = Path.Combine(Path.GetTempPath(), "InSight", "Previews");
        private int _isRunning;

        public PreviewGenerator(ProcessManager processManager)
        {
            _processManager = processManager;
        }

        public bool AutomaticallyCreatePreviews { get; set; }
        public bool GenerateJpegs { get; set; }

        /// <summary>
        /// Whether previews are being made, and how many images wait for one.
        /// </summary>
        public event Action<bool, int> StatusChangedEvent;

        internal void QueueMissingPreviews(IEnumerable<ImageData> images)
        {
            foreach (var image in images)
            {
                var existing = new[] { SidePreviewPath(image), CachePreviewPath(image) };
                image.PreviewPath = Array.Find(existing, File.Exists);
                if (image.PreviewPath == null && AutomaticallyCreatePreviews)
                {
                    _queue.Enqueue(image);
                }
            }
            if (!_queue.IsEmpty && Interlocked.CompareExchange(ref _isRunning, 1, 0) == 0)
            {
                _ = Task.Run(RunAsync);
            }
        }

        private async Task RunAsync()
        {
            while (true)
            {
                var batch = new List<ImageData>();
                while (_queue.TryDequeue(out var image))
                {
                    batch.Add(image);
                }
                if (batch.Count > 0)
                {
                    StatusChangedEvent?.Invoke(true, batch.Count + _queue.Count);
                    await _processManager.CreatePreviewsAsync(batch, image => GenerateJpegs ? SidePreviewPath(image) : CachePreviewPath(image));
                    continue;
                }
                Interlocked.Exchange(ref _isRunning, 0);
                StatusChangedEvent?.Invoke(false, 0);
                // An image queued after the queue was found empty restarts the loop here, unless
                // a new run has started for it already.
                if (_queue.IsEmpty || Interlocked.CompareExchange(ref _isRunning, 1, 0) != 0)
                {
                    return;
                }
            }
        }

        private static string SidePreviewPath(ImageData image)
        {
            var source = image.AbsoluteRawPath;
            return Path.Combine(Path.GetDirectoryName(source), Path.GetFileNameWithoutExtension(source) + "_preview.jpg");
        }

        private string CachePreviewPath(ImageData image)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(image.AbsoluteRawPath.ToUpperInvariant()));
            return Path.Combine(_cacheFolder, Convert.ToHexString(hash, 0, 16) + ".jpg");
        }
    }
}
