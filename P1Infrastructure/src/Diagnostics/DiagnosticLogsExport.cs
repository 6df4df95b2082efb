/*
 * Collects the log folder, the config folder and any caller-named folders into one new zip in the
 * target folder. Each file becomes one entry, named by its folder's label and its path relative to
 * that folder. Folders that do not exist are logged and skipped, while other I/O errors reach the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using P1Infrastructure.Logging;

namespace P1Infrastructure.Diagnostics
{
    public static class DiagnosticLogsExport
    {
        /// <summary>
        /// Writes targetPath/Diagnostics yyyy-MM-dd HH.mm.ss.zip holding the log folder under "Logs",
        /// the config folder under "Config" and each extra folder under its name. Files still open
        /// for writing (the current log) are read as they are.
        /// </summary>
        public static void ExportLogs(string logFolder, string configFolder, string targetPath, Dictionary<string, string> extraFolders)
        {
            var folders = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Logs", logFolder),
                new KeyValuePair<string, string>("Config", configFolder)
            };
            if (extraFolders != null)
            {
                // Each key of extraFolders becomes a top-level folder name inside the archive.
                folders.AddRange(extraFolders);
            }

            var zipPath = Path.Combine(targetPath, $"Diagnostics {DateTime.Now:yyyy-MM-dd HH.mm.ss}.zip");
            // Create mode makes a new file, so a second export to the same target within the same
            // second fails because the name already exists.
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var folder in folders)
                {
                    if (!Directory.Exists(folder.Value))
                    {
                        Logger.LogWarning("Diagnostics: folder {0} ({1}) not found", folder.Key, folder.Value);
                        continue;
                    }
                    foreach (var file in Directory.GetFiles(folder.Value, "*", SearchOption.AllDirectories))
                    {
                        // Skips the archive being written when the target folder lies inside one
                        // of the collected folders.
                        if (Path.GetFullPath(file) == Path.GetFullPath(zipPath))
                        {
                            continue;
                        }
                        // The relative path gets forward slashes, as zip entry names use, so
                        // Logs\sub\app.log is stored as Logs/sub/app.log.
                        var entryName = folder.Key + "/" + Path.GetRelativePath(folder.Value, file).Replace('\\', '/');
                        // Sharing ReadWrite and Delete lets the export open files that another
                        // writer still holds open.
                        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        using (var target = archive.CreateEntry(entryName).Open())
                        {
                            source.CopyTo(target);
                        }
                    }
                }
            }
            Logger.LogInformation("Diagnostics written to {0}", zipPath);
        }
    }
}
