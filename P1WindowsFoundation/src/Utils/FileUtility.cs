using System;
using System.IO;
using P1Infrastructure.Logging;

namespace P1WindowsFoundation.Utils
{
    public static class FileUtility
    {
        /// <summary>
        /// Copies the files matching the pattern from the sub folder beside the executable into the
        /// target folder; without overwrite, files already there are kept. False when the sub folder
        /// is missing or a copy fails.
        /// </summary>
        public static bool CopyApplicationFiles(string sourceSubfolder, string targetFolder, string pattern, bool overwrite = false)
        {
            var sourceFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sourceSubfolder);
            try
            {
                if (!Directory.Exists(sourceFolder))
                {
                    Logger.LogWarning("No application files in " + sourceFolder);
                    return false;
                }

                Directory.CreateDirectory(targetFolder);
                foreach (var file in Directory.GetFiles(sourceFolder, pattern))
                {
                    var target = Path.Combine(targetFolder, Path.GetFileName(file));
                    if (overwrite || !File.Exists(target))
                    {
                        File.Copy(file, target, true);
                    }
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.LogWarning($"Could not copy {pattern} from {sourceFolder} to {targetFolder}: {ex.Message}");
                return false;
            }
        }
    }
}
