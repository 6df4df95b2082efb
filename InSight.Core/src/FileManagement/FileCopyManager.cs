using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using P1Infrastructure.Logging;

namespace InSight.FileManagement
{
    /// <summary>
    /// Copies image files from a card or folder into a destination folder, one job at a time.
    /// </summary>
    public class FileCopyManager
    {
        private bool _isRunning;

        public event Action<bool> IsRunningEvent;

        public bool IsRunning
        {
            get => _isRunning;
            private set
            {
                _isRunning = value;
                IsRunningEvent?.Invoke(value);
            }
        }

        /// <summary>
        /// Copies every file under sourceFolder that matches pattern into destinationFolder, keeping
        /// the sub-folder layout. Files already present with the same size are skipped when
        /// skipExisting is set. Returns the paths of the copied files; nothing is copied while
        /// another job runs.
        /// </summary>
        public async Task<List<string>> CopyAsync(string sourceFolder, string destinationFolder, string pattern, bool skipExisting)
        {
            var copied = new List<string>();
            if (IsRunning)
            {
                Logger.LogWarning("File copy already running; request for " + sourceFolder + " ignored");
                return copied;
            }

            IsRunning = true;
            try
            {
                await Task.Run(() =>
                {
                    foreach (var source in Directory.EnumerateFiles(sourceFolder, pattern, SearchOption.AllDirectories))
                    {
                        var target = Path.Combine(destinationFolder, Path.GetRelativePath(sourceFolder, source));
                        if (skipExisting && File.Exists(target) && new FileInfo(target).Length == new FileInfo(source).Length)
                        {
                            continue;
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(source, target, true);
                        copied.Add(target);
                    }
                });
                Logger.LogInformation($"Copied {copied.Count} files from {sourceFolder} to {destinationFolder}");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"File copy from {sourceFolder} stopped after {copied.Count} files: " + e.Message);
            }
            finally
            {
                IsRunning = false;
            }

            return copied;
        }
    }
}
