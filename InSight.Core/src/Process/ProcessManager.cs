/*
 * ProcessAsync converts the images one by one with ConvertImage, or hands them to
 * DistributedProcessManager. CreateSideCarsAsync and ProcessFromSideCarsAsync build IIQFileList
 * side cars with CreateFileList and run the node's batch mode through RunNodeAsync.
 * CreatePreviewsAsync renders previews for PreviewGenerator. GetOutputPath, GetOutputFolder and
 * IsTiff decide names, folders and formats for both in-process and distributed runs. Before every
 * conversion, the geometric calibration for the image's serial number is applied to the recipe's
 * config. ProcessProjectEvent brackets each processing run so listeners such as ProcessController
 * can follow it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageProcessNode.BatchProcessing;
using InSight.Calibrations;
using InSight.Process.SideCar;
using InSight.Project;
using InSight.Project.Abstract;
using InSight.UiStatusBar;
using P1.ImageSdk;
using P1Infrastructure.Logging;
using P1WindowsFoundation.UiProgressBar;

namespace InSight.Process
{
    /// <summary>
    /// Converts images with a process recipe: here through P1.ImageSdk, or in ImageProcessNode
    /// child processes when distributed processing is on. Outputs are named after the source
    /// (.jpg or .tif) and written beside it or into the recipe's destination folder, replacing
    /// older outputs. Also makes previews and the side-car files of ImageProcessNode's batch mode.
    /// </summary>
    public class ProcessManager
    {
        /// <summary>
        /// Written into every source folder, so one side car describes all images of that folder.
        /// </summary>
        public const string SideCarFileName = "SideCar.json";

        private readonly GeometricCalibrationManager _geometricCalibrationManager;
        /// <summary>
        /// Takes a title and a cancel action; null is passed where a run cannot be cancelled.
        /// </summary>
        private readonly Func<string, Action, IProgressBar> _createProgressBar;

        public ProcessManager(DistributedProcessManager distributedProcessManager, GeometricCalibrationManager geometricCalibrationManager,
                              Func<string, Action, IProgressBar> createProgressBar)
        {
            DistributedProcessManager = distributedProcessManager;
            _geometricCalibrationManager = geometricCalibrationManager;
            _createProgressBar = createProgressBar;
        }

        /// <summary>
        /// true when processing starts, false when it ends.
        /// </summary>
        public event Action<bool> ProcessProjectEvent;
        public event Action<bool> ProcessPreviewsEvent;

        public DistributedProcessManager DistributedProcessManager { get; }

        public bool EnableDistributedProcessing { get; set; }

        public Task ProcessAsync(IProject project, ProcessRecipe processRecipe)
        {
            return ProcessAsync(project, processRecipe, project.GetImages(true).ToList());
        }

        public async Task ProcessAsync(IProject project, ProcessRecipe processRecipe, List<ImageData> images)
        {
            // Checked before the start event, so an empty request raises no start and end pair.
            if (!CanProcess(processRecipe, images, "No images to process"))
            {
                return;
            }
            ProcessProjectEvent?.Invoke(true);
            try
            {
                if (EnableDistributedProcessing)
                {
                    // The distributed path gets no cancel action.
                    var distributedProgress = _createProgressBar("Distributed Processing", null);
                    await DistributedProcessManager.ProcessAsync(project, processRecipe, images, distributedProgress);
                    distributedProgress.Close();
                    return;
                }

                // Cancel becomes the progress bar's cancel action. TakeWhile checks it before each
                // image, so the image being converted finishes and the remaining ones are skipped.
                var cancellation = new CancellationTokenSource();
                var progress = _createProgressBar("Processing", cancellation.Cancel);
                progress.SetMax(images.Count);
                int done = 0;
                // The conversions run one at a time on a pool thread, keeping the calling thread
                // free.
                int failed = await Task.Run(() =>
                {
                    int failures = 0;
                    foreach (var image in images.TakeWhile(_ => !cancellation.IsCancellationRequested))
                    {
                        var config = _geometricCalibrationManager.ApplyCalibration(processRecipe.ConvertConfigSerialized, image.MetaData?.SerialNumber);
                        if (!ConvertImage(image.AbsoluteRawPath, GetOutputPath(processRecipe, image), config, IsTiff(processRecipe),
                                          processRecipe.JpegQuality, processRecipe.TiffOutputFormat))
                        {
                            failures++;
                        }
                        // done counts the images attempted. After cancelling, for example 7 of 10
                        // with 2 failures, the status reads "Processed 5 of 10 images".
                        progress.SetProgress(++done);
                    }
                    return failures;
                });
                progress.Close();
                StatusBar.Status($"Processed {done - failed} of {images.Count} images", 10);
            }
            finally
            {
                // Raised in finally, so listeners always see the run end, even when a conversion
                // step throws.
                ProcessProjectEvent?.Invoke(false);
            }
        }

        /// <summary>
        /// Writes one side-car file (an IIQFileList) per source folder. Images with the same
        /// capture number make one capture point; two images of one colour there are a stitching
        /// pair, and RGB with NIR (a name containing "NIR") a stacking group.
        /// </summary>
        public async Task CreateSideCarsAsync(IProject project, ProcessRecipe processRecipe, List<ImageData> images)
        {
            if (!CanProcess(processRecipe, images, "No images selected"))
            {
                return;
            }
            try
            {
                await Task.Run(() =>
                {
                    // Every run replaces an existing side car with one built only from the given
                    // images of that folder.
                    foreach (var folder in images.GroupBy(i => Path.GetDirectoryName(i.AbsoluteRawPath)))
                    {
                        File.WriteAllText(Path.Combine(folder.Key, SideCarFileName), CreateFileList(processRecipe, folder).Serialize());
                    }
                });
                StatusBar.Status($"Side cars written for {images.Count} images", 10);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.LogWarning("Side cars could not be written: {0}", ex.Message);
                StatusBar.Status("Side cars could not be written", 10);
            }
        }

        /// <summary>
        /// Runs ImageProcessNode's batch mode on the side cars of the images' folders (written
        /// first where missing), limited to these images.
        /// </summary>
        public async Task ProcessFromSideCarsAsync(IProject project, ProcessRecipe processRecipe, SideCarOptions sideCarOptions, List<ImageData> images)
        {
            if (!CanProcess(processRecipe, images, "No images selected"))
            {
                return;
            }
            // Raised before the try, so its matching false is raised in the finally below.
            ProcessProjectEvent?.Invoke(true);
            var folders = images.GroupBy(i => Path.GetDirectoryName(i.AbsoluteRawPath)).ToList();
            var progress = _createProgressBar("Processing side cars", null);
            progress.SetMax(folders.Count);
            int done = 0;
            int failed = 0;
            try
            {
                foreach (var folder in folders)
                {
                    // Folders run one after another, with one node process each.
                    if (!await ProcessSideCarAsync(processRecipe, sideCarOptions, folder.Key, folder))
                    {
                        failed++;
                    }
                    progress.SetProgress(++done);
                }
            }
            finally
            {
                progress.Close();
                ProcessProjectEvent?.Invoke(false);
            }
            StatusBar.Status($"Processed side cars of {folders.Count - failed} of {folders.Count} folders", 10);
        }

        private async Task<bool> ProcessSideCarAsync(ProcessRecipe processRecipe, SideCarOptions sideCarOptions, string folder, IEnumerable<ImageData> images)
        {
            // An existing side car is used as it is, so edits made to it are kept. Only a missing
            // one is written, from the selected images of this folder.
            var sideCarPath = Path.Combine(folder, SideCarFileName);
            // The filtered list goes to a unique temp file, so the side car itself is never
            // changed by the selection below.
            var listPath = Path.Combine(Path.GetTempPath(), $"InSight-{Guid.NewGuid():N}.json");
            try
            {
                if (!File.Exists(sideCarPath))
                {
                    File.WriteAllText(sideCarPath, CreateFileList(processRecipe, images).Serialize());
                }
                var fileList = IIQFileList.Deserialize(File.ReadAllText(sideCarPath));
                if (fileList == null)
                {
                    return false;
                }
                // Compared case-insensitively against FullPath, matching how Windows paths
                // compare.
                var selected = new HashSet<string>(images.Select(i => i.AbsoluteRawPath), StringComparer.OrdinalIgnoreCase);
                foreach (var capturePoint in fileList.CapturePoints)
                {
                    capturePoint.IIQFiles.RemoveAll(f => !selected.Contains(f.FullPath));
                    // With stitching off, every file gets group 0; otherwise the group from the
                    // side car is kept.
                    capturePoint.IIQFiles.ForEach(f => f.StitchingGroup = sideCarOptions.Stitch ? f.StitchingGroup : 0);
                }
                // Capture points with no selected file left are dropped.
                fileList.CapturePoints.RemoveAll(c => c.IIQFiles.Count == 0);
                File.WriteAllText(listPath, fileList.Serialize());

                // The stacking flag switches the CIR3, CIR4 and NDVI outputs together.
                var stack = sideCarOptions.Stack ? "1" : "0";
                var outputFolder = GetOutputFolder(processRecipe, folder);
                Directory.CreateDirectory(outputFolder);
                int exitCode = await DistributedProcessManager.RunNodeAsync(new[]
                {
                    "-File", listPath, "-OutputFolder", outputFolder, "-Overwrite", "1",
                    "-Nadir", "1", "-Oblique", "1", "-RGB", "1", "-NIR", "1", "-CIR3", stack, "-CIR4", stack, "-NDVI", stack,
                    "-FileType", IsTiff(processRecipe) ? "TIF" : "JPG", "-BitDepth", processRecipe.TiffOutputFormat == 1 ? "16" : "8",
                    "-Quality", processRecipe.JpegQuality.ToString()
                });
                if (exitCode != 0)
                {
                    Logger.LogWarning("Processing side car {0} failed with exit code {1}", sideCarPath, exitCode);
                }
                // True only on exit code 0; a node that could not be started gives -1 and counts
                // as failed.
                return exitCode == 0;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.LogWarning("Side car {0} could not be processed: {1}", sideCarPath, ex.Message);
                return false;
            }
            finally
            {
                // File.Delete does nothing for a missing file, so this is harmless when the method
                // stopped before writing the list.
                File.Delete(listPath);
            }
        }

        /// <summary>
        /// Writes an 8-bit JPEG preview of each image at the path previewPath gives and sets the
        /// image's PreviewPath when it succeeds.
        /// </summary>
        internal async Task CreatePreviewsAsync(IReadOnlyList<ImageData> images, Func<ImageData, string> previewPath)
        {
            ProcessPreviewsEvent?.Invoke(true);
            try
            {
                await Task.Run(() =>
                {
                    foreach (var image in images)
                    {
                        // PreviewGenerator passes the path beside the image or the cache path,
                        // depending on GenerateJpegs.
                        var path = previewPath(image);
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        // Uses an empty JSON config, JPEG output at quality 80 and 8-bit. A failed
                        // image keeps its previous PreviewPath, so it is tried again only when
                        // queued again.
                        if (ConvertImage(image.AbsoluteRawPath, path, "{}", false, 80, 0))
                        {
                            image.PreviewPath = path;
                        }
                    }
                });
            }
            finally
            {
                ProcessPreviewsEvent?.Invoke(false);
            }
        }

        /// <summary>
        /// False, with the reason in the status bar, when there is no recipe or no image.
        /// </summary>
        private static bool CanProcess(ProcessRecipe processRecipe, List<ImageData> images, string noImagesMessage)
        {
            if (processRecipe == null || images.Count == 0)
            {
                StatusBar.Status(processRecipe == null ? "No process recipe selected" : noImagesMessage, 10);
                return false;
            }
            return true;
        }

        internal static bool IsTiff(ProcessRecipe processRecipe)
        {
            // Either spelling is accepted, case-insensitively; any other value, null included,
            // means JPEG.
            return string.Equals(processRecipe.FileType, "TIF", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(processRecipe.FileType, "TIFF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The output file for an image; never the source file itself.
        /// </summary>
        internal static string GetOutputPath(ProcessRecipe processRecipe, ImageData image)
        {
            var source = image.AbsoluteRawPath;
            var folder = GetOutputFolder(processRecipe, Path.GetDirectoryName(source));
            var extension = IsTiff(processRecipe) ? ".tif" : ".jpg";
            var output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + extension);
            // Example: for a JPEG recipe, C:\a\img.jpg placed with its source would overwrite
            // itself, so it becomes C:\a\img_processed.jpg instead.
            if (string.Equals(Path.GetFullPath(output), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            {
                output = Path.Combine(folder, Path.GetFileNameWithoutExtension(source) + "_processed" + extension);
            }
            return output;
        }

        private static string GetOutputFolder(ProcessRecipe processRecipe, string sourceFolder)
        {
            // With a destination root, every source folder maps to that one folder, so images of
            // the same name from different folders get the same output path.
            return processRecipe.PlaceOutputFilesWithSourceFiles || string.IsNullOrEmpty(processRecipe.DestinationRootDirectory)
                ? sourceFolder
                : processRecipe.DestinationRootDirectory;
        }

        private IIQFileList CreateFileList(ProcessRecipe processRecipe, IEnumerable<ImageData> images)
        {
            var fileList = new IIQFileList { Format = 1 };
            int number = 0;
            // Images with a capture number above 0 are grouped by that number as a boxed uint. Any
            // other image is keyed by its own path, so it forms a capture point of its own.
            foreach (var point in images.GroupBy(i => i.MetaData != null && i.MetaData.CaptureNumber > 0 ? (object)i.MetaData.CaptureNumber : i.AbsoluteRawPath))
            {
                // Path-keyed points are numbered 1, 2, 3 in the order they are met.
                var capturePoint = new CapturePoint { Line = 1, Number = point.Key is uint captureNumber ? (int)captureNumber : ++number };
                // A file name containing NIR, in any case, marks a NIR file; every other file is
                // RGB.
                var colours = point.GroupBy(i => Path.GetFileName(i.AbsoluteRawPath).Contains("NIR", StringComparison.OrdinalIgnoreCase) ? IIQFile.kNIR : IIQFile.kRGB).ToList();
                foreach (var colour in colours)
                {
                    // Sorting by path gives stable head numbers 0, 1 and so on within each colour.
                    var files = colour.OrderBy(i => i.AbsoluteRawPath, StringComparer.OrdinalIgnoreCase).ToList();
                    for (int head = 0; head < files.Count; head++)
                    {
                        capturePoint.IIQFiles.Add(new IIQFile
                        {
                            IsNadir = true,
                            ColorType = colour.Key,
                            Position = IIQFile.kNadir,
                            HeadNo = head,
                            StitchingGroup = files.Count == 2 ? 1 : 0,
                            StackingGroup = colours.Count == 2 ? 1 : 0,
                            FileName = Path.GetFileName(files[head].AbsoluteRawPath),
                            FullPath = files[head].AbsoluteRawPath,
                            UniqueId = Path.GetFileNameWithoutExtension(files[head].AbsoluteRawPath),
                            SerializedConvertConfig = _geometricCalibrationManager.ApplyCalibration(processRecipe.ConvertConfigSerialized, files[head].MetaData?.SerialNumber)
                        });
                    }
                }
                fileList.CapturePoints.Add(capturePoint);
            }
            return fileList;
        }

        /// <summary>
        /// Converts one image as ImageProcessNode does; false (logged) when it fails.
        /// </summary>
        private static bool ConvertImage(string inputFile, string outputFile, string convertConfigSerialized, bool tiff, int jpegQuality, int tiffOutputFormat)
        {
            try
            {
                // Per-image failures, a bad config included, end up in the catch below.
                var config = ConvertConfig.Deserialize(convertConfigSerialized);
                // 16-bit output only for TIFF with format 1; JPEG is always 8-bit.
                config.SetOutputFormat(!tiff || tiffOutputFormat != 1 ? BitmapFormat.Bit8 : BitmapFormat.Bit16);
                using var rawImage = new RawImage(inputFile);
                double focalLength = 0;
                using var bitmap = rawImage.Convert(config, ref focalLength);
                // Created here as well, because the in-process path of ProcessAsync does not
                // create the output folder beforehand.
                Directory.CreateDirectory(Path.GetDirectoryName(outputFile));
                if (tiff)
                {
                    rawImage.WriteAsTiff(outputFile, bitmap, new TiffConfig());
                }
                else
                {
                    var jpegConfig = new JpegConfig();
                    // A quality outside 0 to 100 leaves the JpegConfig default in place.
                    if (jpegQuality >= 0 && jpegQuality <= 100)
                    {
                        jpegConfig.quality = jpegQuality;
                    }
                    rawImage.WriteAsJpeg(outputFile, bitmap, jpegConfig);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not convert {0} to {1}: {2}", inputFile, outputFile, ex.Message);
                return false;
            }
        }
    }
}
