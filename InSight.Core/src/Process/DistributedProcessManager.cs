/*
 * Runs image conversions out of process. ProcessAsync builds one ProcessNodeParameters per image,
 * serializes it and hands it to RunNodeAsync. RunNodeAsync finds ImageProcessNode through
 * CreateNodeStartInfo, starts it with both output streams redirected, and returns its exit code.
 * All per-image tasks are created at once, and a semaphore sized from MaxNoOfParallelJobs limits
 * how many nodes run at the same time. ForwardOutputAsync drains the node's output into the log,
 * and ProcessManager also calls RunNodeAsync directly for side-car batch runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageProcessNode;
using InSight.Calibrations;
using InSight.Project;
using InSight.Project.Abstract;
using InSight.UiStatusBar;
using P1Infrastructure.Logging;
using P1WindowsFoundation.UiProgressBar;

namespace InSight.Process
{
    /// <summary>
    /// Converts images in ImageProcessNode child processes (found beside this application), one
    /// per image with its ProcessNodeParameters JSON as the only argument, at most
    /// MaxNoOfParallelJobs at a time.
    /// </summary>
    public class DistributedProcessManager
    {
        /// <summary>
        /// Used for the executable name, the dll name and every log prefix, so the node binaries
        /// must carry exactly this name.
        /// </summary>
        private const string NodeName = "ImageProcessNode";
        private readonly GeometricCalibrationManager _geometricCalibrationManager;

        public DistributedProcessManager(GeometricCalibrationManager geometricCalibrationManager)
        {
            _geometricCalibrationManager = geometricCalibrationManager;
        }

        /// <summary>
        /// Half the logical processors, but never below one: 8 processors give 4 jobs, and 1
        /// processor gives 1/2 = 0, which is raised to 1.
        /// </summary>
        public int MaxNoOfParallelJobs { get; set; } = Math.Max(1, Environment.ProcessorCount / 2);

        /// <summary>
        /// Logs everything the nodes print; errors are logged either way.
        /// </summary>
        public bool EnableImageSdkLogging { get; set; }

        public async Task ProcessAsync(IProject project, ProcessRecipe processRecipe, List<ImageData> images, IProgressBar progress)
        {
            progress.SetMax(images.Count);
            int done = 0;
            int failed = 0;
            // The Math.Max is applied again because the property can be set to 0 or less; a
            // semaphore with no slots would leave every WaitAsync waiting forever.
            using var throttle = new SemaphoreSlim(Math.Max(1, MaxNoOfParallelJobs));
            // ToList below starts every image's task at once, and each one waits here for a free
            // slot.
            var jobs = images.Select(async image =>
            {
                await throttle.WaitAsync();
                try
                {
                    var parameters = new ProcessNodeParameters
                    {
                        InputFile = image.AbsoluteRawPath,
                        OutputFile = ProcessManager.GetOutputPath(processRecipe, image),
                        Overwrite = true,
                        FileType = ProcessManager.IsTiff(processRecipe) ? "TIF" : "JPG",
                        ConvertConfigSerialized = _geometricCalibrationManager.ApplyCalibration(processRecipe.ConvertConfigSerialized, image.MetaData?.SerialNumber),
                        JpegQuality = processRecipe.JpegQuality,
                        TiffOutputFormat = processRecipe.TiffOutputFormat
                    };
                    // The destination root may not exist yet, and the node is given only the file
                    // path.
                    Directory.CreateDirectory(Path.GetDirectoryName(parameters.OutputFile));
                    // A node that cannot be started returns -1, so it counts as a failure like any
                    // other non-zero exit code.
                    int exitCode = await RunNodeAsync(new[] { parameters.Serialize() });
                    if (exitCode != 0)
                    {
                        // Jobs finish concurrently on pool threads, so the shared counters are
                        // changed only through Interlocked.
                        Interlocked.Increment(ref failed);
                        Logger.LogWarning("{0} failed on {1} with exit code {2}", NodeName, image.AbsoluteRawPath, exitCode);
                    }
                }
                finally
                {
                    // This runs in finally, so an exception such as one from CreateDirectory still
                    // frees the slot and advances the progress bar. That exception then surfaces
                    // from WhenAll, and the status line is skipped.
                    throttle.Release();
                    progress.SetProgress(Interlocked.Increment(ref done));
                }
            }).ToList();
            await Task.WhenAll(jobs);
            StatusBar.Status($"Processed {images.Count - failed} of {images.Count} images in {NodeName}", 10);
        }

        /// <summary>
        /// Runs ImageProcessNode with the arguments and returns its exit code; -1 when it could not
        /// be started.
        /// </summary>
        internal async Task<int> RunNodeAsync(IEnumerable<string> arguments)
        {
            ProcessStartInfo startInfo;
            try
            {
                startInfo = CreateNodeStartInfo();
            }
            catch (FileNotFoundException ex)
            {
                Logger.LogError(ex.Message);
                return -1;
            }
            foreach (var argument in arguments)
            {
                // ArgumentList passes each item as a separate argument, so serialized JSON
                // containing spaces or quotes arrives as a single argument.
                startInfo.ArgumentList.Add(argument);
            }
            // Redirecting the streams requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            try
            {
                using var node = System.Diagnostics.Process.Start(startInfo);
                // Both streams are read while the node runs. Otherwise a full pipe buffer could
                // block the child, and WaitForExitAsync would never complete.
                var output = ForwardOutputAsync(node.StandardOutput);
                var errors = ForwardOutputAsync(node.StandardError);
                await node.WaitForExitAsync();
                // Waits for the readers to reach the end of each stream, so the last lines are
                // logged before the exit code is returned.
                await Task.WhenAll(output, errors);
                return node.ExitCode;
            }
            catch (Win32Exception ex)
            {
                Logger.LogError($"{NodeName} could not be started: {ex.Message}");
                return -1;
            }
        }

        private async Task ForwardOutputAsync(StreamReader reader)
        {
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                // Lines starting with these prefixes are always logged, as warnings; every other
                // line is logged at debug level only when EnableImageSdkLogging is on.
                if (line.StartsWith("ERROR:") || line.StartsWith("Exception:"))
                {
                    Logger.LogWarning($"{NodeName}: {line}");
                }
                else if (EnableImageSdkLogging)
                {
                    Logger.LogDebug($"{NodeName}: {line}");
                }
            }
        }

        /// <summary>
        /// The node's own executable when it was built with one, else its dll run through dotnet.
        /// </summary>
        private static ProcessStartInfo CreateNodeStartInfo()
        {
            var folder = AppContext.BaseDirectory;
            // On Windows the apphost is ImageProcessNode.exe; on other systems it has no
            // extension.
            var executable = Path.Combine(folder, OperatingSystem.IsWindows() ? NodeName + ".exe" : NodeName);
            if (File.Exists(executable))
            {
                return new ProcessStartInfo(executable);
            }
            var dll = Path.Combine(folder, NodeName + ".dll");
            if (!File.Exists(dll))
            {
                // RunNodeAsync catches this exception and returns -1.
                throw new FileNotFoundException($"{NodeName} not found in {folder}", dll);
            }
            // dotnet is found through PATH. The dll comes first, and the caller's arguments are
            // appended after it in RunNodeAsync.
            var startInfo = new ProcessStartInfo("dotnet");
            startInfo.ArgumentList.Add(dll);
            return startInfo;
        }
    }
}
