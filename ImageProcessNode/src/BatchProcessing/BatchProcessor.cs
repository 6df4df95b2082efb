/*
 * Converts the raw images listed in a JSON capture file into TIFF or JPEG outputs with the imaging
 * SDK. Run reads the command-line switches into fields and builds optional line and point filters.
 * ReadFile then passes each capture point to ProcessCapturePoint, which can convert oblique files
 * singly, stitch nadir two-head pairs, and stack RGB with NIR into CIR3, CIR4 and NDVI outputs.
 * _currentResult holds the point being processed, so Print and PrintError attach log lines to it.
 * The fine calibration from the last good stitch is kept and fed to the next one, so stitch order
 * matters; PrintResult summarises everything at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using P1.ImageSdk;
using P1Infrastructure.Utils;


namespace ImageProcessNode.BatchProcessing
{
    /// <summary>
    /// Holds one run's settings and the state shared across capture points. Run appends to the
    /// filter lists and the result list and never clears them, so one instance serves one Run call.
    /// </summary>
    class BatchProcessor
    {
        // this class contain the result of processing a single CapturePoint
        private ProcessResult _currentResult = null;

        /// <summary>
        /// Source of every switch; read only in Run.
        /// </summary>
        private ProgramArguments _arguments;
        private string _outputFolder = string.Empty;
        private BitDepth _bitDepth = BitDepth.BitDepth16;
        private bool _overwrite = false;
        private bool _splitInFolders = false;
        /// <summary>
        /// Only ProcessSingleFile honours this. Stitching always converts without correction, and
        /// stacking always corrects the RGB master, which is what the warning in Run tells the
        /// user.
        /// </summary>
        private bool _distortionCorrected = true;
        /// <summary>
        /// Stays at 80 when -Quality lies outside 0..100.
        /// </summary>
        private int _jpegQuality = 80;
        private TiffCompressionScheme _tiffCompression = TiffCompressionScheme.None;
        private TiffTileSize _tiffTileSize = TiffTileSize.SIZE_0;
        /// <summary>
        /// These true initialisers are replaced in Run by the parsed switches, which pass false as
        /// their default.
        /// </summary>
        private bool _oblique = true;
        private bool _nadir = true;
        private bool _rgb = true;
        private bool _nir = true;
        private bool _cir3 = false;
        private bool _cir4 = false;
        private bool _ndvi = false;

        /// <summary>
        /// _fileType is compared against "TIF" to pick the TIFF writer, and any other value writes
        /// JPEG; _ext is the matching extension used for output paths.
        /// </summary>
        private string _fileType = "TIF";
        private string _ext = ".tiff";

        // list of lines to process
        private List<int> _lineList = new();
        // list of tuples with line and point to process
        private List<Tuple<int, int>> _capturePointList = new();
        /// <summary>
        /// One entry per capture point read from the file, skipped ones included, in processing
        /// order; PrintResult reports from it.
        /// </summary>
        private List<ProcessResult> _processResultList = new();
        /// <summary>
        /// Taken from the input file; in GetStitchedBitMap it decides whether StitchPasPanaImages
        /// or StitchImages is used.
        /// </summary>
        private bool _isPasPana = false;

        // the fine calibration from the latest successful stitching is reused for the following stitchings.
        // This speeds up the stitching significantly
        private byte[] _latestStitchingFineCalibration = null;

        // group digits for RegEx
        static readonly Regex cRegex = new Regex("<metriccalibration:C>(.+)<\\/metriccalibration:C>", RegexOptions.Compiled);
        /// <summary>
        /// The capture group is greedy and, without the Singleline option, cannot cross a line
        /// break, so the value must sit on one line between the opening and closing tags.
        /// </summary>
        static readonly Regex hRegex = new Regex("<metriccalibration:H>(.+)<\\/metriccalibration:H>", RegexOptions.Compiled);

        public BatchProcessor(ProgramArguments arguments)
        {
            _arguments = arguments;
        }

        /// <summary>
        /// All settings and filters are parsed before ReadFile, because ProcessCapturePoint reads
        /// them for every point. The summary and total time are printed even when ReadFile fails.
        /// </summary>
        public void Run()
        {
            var stopWatch = Stopwatch.StartNew();

            Print("Batch Processor Running...");

            var file = _arguments.GetNamedParameter("-File");
            // remove occasional quotes around the path
            file = file.Replace("\"", "").Trim();

            _outputFolder = _arguments.GetNamedParameter("-OutputFolder");
            // remove occasional quotes around the path
            _outputFolder = _outputFolder.Replace("\"", "").Trim();

            _overwrite = _arguments.GetNamedParameterAsBool("-Overwrite", false);
            _splitInFolders = _arguments.GetNamedParameterAsBool("-SplitInFolders", false);
            _oblique = _arguments.GetNamedParameterAsBool("-Oblique", false);
            _nadir = _arguments.GetNamedParameterAsBool("-Nadir", false);
            _rgb = _arguments.GetNamedParameterAsBool("-RGB", false);
            _nir = _arguments.GetNamedParameterAsBool("-NIR", false);
            _cir3 = _arguments.GetNamedParameterAsBool("-CIR3", false);
            _cir4 = _arguments.GetNamedParameterAsBool("-CIR4", false);
            _ndvi = _arguments.GetNamedParameterAsBool("-NDVI", false);
            // Only this switch defaults to true, so correction stays on unless it is turned off
            // explicitly.
            _distortionCorrected = _arguments.GetNamedParameterAsBool("-DistortionCorrection", true);

            var bitDepth = _arguments.GetNamedParameterAsInt("-BitDepth", 16);
            // Any value other than 8, including 12 or a missing switch, gives 16-bit output.
            if(bitDepth == 8)
            {
                _bitDepth = BitDepth.BitDepth8;
            }
            else
            {
                _bitDepth = BitDepth.BitDepth16;
            }

            var fileType = _arguments.GetNamedParameter("-FileType");
            // Matching is case-sensitive: "jpg" in lower case falls to the default and produces
            // TIFF.
            switch(fileType)
            {
                case "TIF":
                case "TIFF":
                    _fileType = "TIF";
                    _ext = ".tiff";
                    break;
                case "JPG":
                case "JPEG":
                    _fileType = "JPG";
                    _ext = ".jpg";
                    break;
                default:
                    _fileType = "TIF";
                    _ext = ".tiff";
                    break;
            }

            // An unsupported size such as 300 falls back to SIZE_0 instead of failing.
            var tileSize = _arguments.GetNamedParameterAsInt("-TileSize", 0);
            switch(tileSize)
            {
                case 0: _tiffTileSize = TiffTileSize.SIZE_0; break;
                case 256: _tiffTileSize = TiffTileSize.SIZE_256; break;
                case 512: _tiffTileSize = TiffTileSize.SIZE_512; break;
                case 1024: _tiffTileSize = TiffTileSize.SIZE_1024; break;
                case 2048: _tiffTileSize = TiffTileSize.SIZE_2048; break;
                default: _tiffTileSize = TiffTileSize.SIZE_0; break;
            }

            var compression = _arguments.GetNamedParameter("-Compression");
            switch(compression)
            {
                case "None":
                    _tiffCompression = TiffCompressionScheme.None; break;
                case "LZW":
                    _tiffCompression = TiffCompressionScheme.LZW; break;
                default:
                    _tiffCompression = TiffCompressionScheme.None; break;
            }

            // Example: -Quality 150 fails the range test and leaves the field at 80.
            var quality = _arguments.GetNamedParameterAsInt("-Quality", 80);
            if(quality >= 0 && quality <= 100)
            {
                _jpegQuality = quality;
            }

            Print($"File: {file}");
            Print($"Folder: {_outputFolder}");

            // This is only a warning and the run continues; the stacked outputs still use
            // geometric correction taken from the RGB master.
            if(!_distortionCorrected)
            {
                if(_cir3 || _cir4|| _ndvi)
                {
                    Print("Distortion Correction can only be disabled on RGB/NIR images." +
                    "\nStitched and stacked will always be corrected if the calibration is present");
                }
            }

            if(_arguments.TryGetNamedParameter("-Lines", out string linesString))
            {
                var lines = linesString.Split(",");
                foreach(var linetxt in lines)
                {
                    if(int.TryParse(linetxt, out int lineno))
                    {
                        _lineList.Add(lineno);
                    }
                }
            }

            // Each entry is line.point or line.from-to. For example, "4.2-4,7.1" adds (4,2),
            // (4,3), (4,4) and (7,1). When from is greater than to, the loop adds nothing, and
            // entries without exactly one dot are ignored.
            if(_arguments.TryGetNamedParameter("-Points", out string pointsString))
            {
                var points = pointsString.Split(",");
                foreach(var pointtext in points)
                {
                    var pointparameter = pointtext.Split(".");
                    if(pointparameter.Length == 2)
                    {
                        if(int.TryParse(pointparameter[0], out int lineno))
                        {
                            if(pointparameter[1].Contains("-"))
                            {
                                var fromTo = pointparameter[1].Split("-");
                                if(fromTo.Length == 2 && int.TryParse(fromTo[0], out int from) && int.TryParse(fromTo[1], out int to))
                                {
                                    for(int i = from; i <= to; i++)
                                    {
                                        // Tuple<int,int> compares by value, which lets
                                        // ProcessCapturePoint find a point with List.Contains on a
                                        // freshly built tuple.
                                        var tuple = new Tuple<int, int>(lineno, i);
                                        _capturePointList.Add(tuple);
                                    }
                                }
                            }
                            else if(int.TryParse(pointparameter[1], out int pointno))
                            {
                                var tuple = new Tuple<int, int>(lineno, pointno);
                                _capturePointList.Add(tuple);
                            }
                        }
                    }
                }
            }

            // The return value is not used, because ReadFile logs its own failures.
            ReadFile(file);

            PrintResult();

            stopWatch.Stop();
            var timespan = stopWatch.Elapsed;
            Print($"Total time: {timespan:hh\\:mm\\:ss} {_processResultList.Count} CapturePoints");
        }

        /// <summary>
        /// Deserialises the capture list and runs every capture point in file order. It returns
        /// true once all points have been attempted, even if some failed, because
        /// ProcessCapturePoint catches its own exceptions.
        /// </summary>
        private bool ReadFile(string fileName)
        {
            // A missing input file is reported and returns false. Run prints the summary even so.
            if(!File.Exists(fileName)) { PrintError($"Cannot find file {fileName}"); return false; }

            try
            {
                var json = File.ReadAllText(fileName);
                var iiqFileList = IIQFileList.Deserialize(json);

                if(iiqFileList != null)
                {
                    // Must be set before the loop, since every nadir stitch consults it.
                    _isPasPana = iiqFileList.IsPasPana;
                    string pana = _isPasPana ? " PasPana" : "";
                    Print($"Number of capture Points: {iiqFileList.CapturePoints.Count}{pana}");
                    // The base folder is created up front; GetOutputPath creates the per-position
                    // subfolders later.
                    CreateDirectoryIfItDoesNotExist(_outputFolder);
                    foreach(var cp in iiqFileList.CapturePoints)
                    {
                        ProcessCapturePoint(cp);
                    }

                    return true;
                }
                else
                {
                    PrintError($"Cannot understand the JSON file {fileName}");
                }
            }
            catch(Exception ex)
            {
                PrintError($"Unable to open file {fileName}. Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Runs after _currentResult has been cleared, so these lines go only to the console and
        /// are not added to any result's messages. Skipped points are counted, not listed.
        /// </summary>
        private void PrintResult()
        {
            Print("==============================================================================================");

            int skip = 0;

            foreach(var res in _processResultList)
            {
                if(res.Skipped) { skip++; continue; }

                var successString = res.Success ? "success" : "failed";
                Print($"{res.CapturePoint.Line}.{res.CapturePoint.Number} {successString} Time={res.ProcessTime:hh\\:mm\\:ss}");
                foreach(var msg in res.Messages)
                {
                    Print($" - {msg}");
                }
            }

            if(skip > 0)
            {
                Print($"Skipped {skip} capture points due to line/point filtering");
            }

            Print("==============================================================================================");
        }

        /// <summary>
        /// Registers the result before any work, so every message logged for this point is
        /// collected on it. The three stages are combined with non-short-circuit &amp;=, so a
        /// failed nadir stage still lets oblique and stacking run.
        /// </summary>
        private void ProcessCapturePoint(CapturePoint capturePoint)
        {
            var stopWatch = Stopwatch.StartNew();
            _currentResult = new ProcessResult(capturePoint);
            _processResultList.Add(_currentResult);
            var success = true;
            try
            {
                var skip = false;
                // When no filter is given, every capture point is processed. Otherwise a point
                // passes if its line is listed or the point itself is listed.
                if(_lineList.Count > 0 || _capturePointList.Count > 0)
                {
                    if(!_lineList.Contains(capturePoint.Line))
                    {
                        var tuple = new Tuple<int, int>(capturePoint.Line, capturePoint.Number);
                        if(!_capturePointList.Contains(tuple))
                        {
                            skip = true;
                        }
                    }
                }

                if(!skip)
                {
                    if(_nadir)
                    {
                        success &= ProcessNadir(capturePoint);
                    }

                    if(_oblique)
                    {
                        success &= ProcessOblique(capturePoint);
                    }

                    if(_cir3 || _cir4 || _ndvi)
                    {
                        success &= ProcessStack(capturePoint);
                    }
                }
                else
                {
                    if(_currentResult != null)
                    {
                        _currentResult.Skipped = true;
                    }
                }
            }
            catch(Exception ex)
            {
                // An exception from any stage marks the whole point as failed, and the stopwatch
                // still records the time spent.
                PrintError($"Unable to process {capturePoint.Line}#{capturePoint.Number}. Exception: {ex.Message}");
                success = false;
            }
            stopWatch.Stop();

            if(_currentResult != null)
            {
                _currentResult.Success = success;
                _currentResult.ProcessTime = stopWatch.Elapsed;
            }

            // Cleared so that messages logged outside a capture point, such as the final summary,
            // are not attached to the last result.
            _currentResult = null;
        }

        /// <summary>
        /// Converts every non-nadir file one by one, RGB first and then NIR, each only when its
        /// colour switch is on. No stitching or stacking is done for obliques.
        /// </summary>
        private bool ProcessOblique(CapturePoint capturePoint)
        {
            bool success = true;

            if(_rgb)
            {
                var rgbRightFiles = capturePoint.IIQFiles
                    .Where(f => f.Position != IIQFile.kNadir && f.ColorType == IIQFile.kRGB)
                    .ToList();
                success &= ProcessSingleFile(rgbRightFiles);
            }

            if(_nir)
            {
                var nirRightFiles = capturePoint.IIQFiles
                    .Where(f => f.Position != IIQFile.kNadir && f.ColorType == IIQFile.kNIR)
                    .ToList();
                success &= ProcessSingleFile(nirRightFiles);
            }

            return success;
        }

        // nadir with multiple files needs to be stitched
        private bool ProcessNadir(CapturePoint capturePoint)
        {
            bool success = true;
            // The outer key is the stitching group and the inner SortedDictionary is keyed by head
            // number. Within a pair, the lower head therefore comes first and is used as the left,
            // master image.
            var groupRgbFiles = new Dictionary<int, SortedDictionary<int, IIQFile>>();
            var groupNirFiles = new Dictionary<int, SortedDictionary<int, IIQFile>>();
            var noStitchingRgbFiles = new List<IIQFile>();
            var noStitchingNirFiles = new List<IIQFile>();

            // Files are grouped whatever the values of _rgb and _nir; those switches only decide
            // what gets written below.
            foreach(var f in capturePoint.IIQFiles.Where(f => f.IsNadir))
            {
                var stitchingGroup = f.StitchingGroup;
                var head = f.HeadNo;
                if(f.ColorType == IIQFile.kRGB)
                {
                    if(stitchingGroup > 0)
                    {
                        if(!groupRgbFiles.ContainsKey(stitchingGroup))
                        {
                            groupRgbFiles.Add(stitchingGroup, new SortedDictionary<int, IIQFile>());
                        }

                        // A second file with the same head is converted alone, while the first one
                        // stays in the group. For heads 0, 0 and 1, the pair 0 and 1 is stitched
                        // and the extra head-0 file becomes a single output.
                        if(!groupRgbFiles[stitchingGroup].TryAdd(head, f))
                        {
                            PrintError($"Stitching group {stitchingGroup} does not have images with unique headNo");
                            noStitchingRgbFiles.Add(f);
                        }
                    }
                    else
                    {
                        // A stitching group of 0 or less means the file is converted on its own.
                        noStitchingRgbFiles.Add(f);
                    }
                }
                else //NIR
                {
                    if(stitchingGroup > 0)
                    {
                        if(!groupNirFiles.ContainsKey(stitchingGroup))
                        {
                            groupNirFiles.Add(stitchingGroup, new SortedDictionary<int, IIQFile>());
                        }

                        if(!groupNirFiles[stitchingGroup].TryAdd(head, f))
                        {
                            PrintError($"Stitching group {stitchingGroup} does not have images with unique headNo");
                            noStitchingNirFiles.Add(f);
                        }
                    }
                    else
                    {
                        noStitchingNirFiles.Add(f);
                    }
                }
            }

            // for stitching we always need two images. Remove anything without two, and add the single files to the list
            foreach(var group in groupRgbFiles.Values)
            {
                // A group of one or three files is dissolved and its files are converted
                // individually; the message is logged once per file.
                if(group.Count != 2)
                {
                    foreach(var iiqFile in group.Values)
                    {
                        PrintError($"Stitching Group contains {group.Count} files, and will not be stitched");
                        noStitchingRgbFiles.Add(iiqFile);
                    }
                }
            }
            foreach(var group in groupNirFiles.Values)
            {
                if(group.Count != 2)
                {
                    foreach(var iiqFile in group.Values)
                    {
                        PrintError($"Stitching Group contains {group.Count} files, and will not be stitched");
                        noStitchingNirFiles.Add(iiqFile);
                    }
                }
            }

            // Do stitching on the pairs
            if(_rgb)
            {
                // ElementAt(0) and ElementAt(1) follow the SortedDictionary order, so the lower
                // head number becomes fileL. Its raw image is the master whose metadata is
                // written.
                foreach(var group in groupRgbFiles.Values.Where(l => l.Count == 2))
                {
                    var fileL = group.Values.ElementAt(0);
                    var fileR = group.Values.ElementAt(1);
                    success &= ProcessStitch(fileL, fileR);
                }

                // process the remaining files
                success &= ProcessSingleFile(noStitchingRgbFiles);
            }

            if(_nir)
            {
                foreach(var group in groupNirFiles.Values.Where(l => l.Count == 2))
                {
                    var fileL = group.Values.ElementAt(0);
                    var fileR = group.Values.ElementAt(1);
                    success &= ProcessStitch(fileL, fileR);
                }

                // process the remaining files
                success &= ProcessSingleFile(noStitchingNirFiles);
            }

            return success;
        }

        /// <summary>
        /// Stitches one pair into a single output named after the left file. Missing inputs fail
        /// the pair. An existing output without -Overwrite is logged and returns true, so it does
        /// not count as a failure.
        /// </summary>
        private bool ProcessStitch(IIQFile fileL, IIQFile fileR)
        {
            bool success = true;
            string path = string.Empty;
            try
            {
                var fail = false;
                if(!File.Exists(fileL.FullPath))
                {
                    PrintError($"Cannot find file {fileL.FullPath}");
                    fail = true;
                }
                if(!File.Exists(fileR.FullPath))
                {
                    PrintError($"Cannot find file {fileR.FullPath}");
                    fail = true;
                }

                if(fail) { return false; }

                path = GetOutputPath(fileL);
                if(File.Exists(path))
                {
                    if(!_overwrite)
                    {
                        PrintError($"Output file already exists \"{path}\"");
                        return success;
                    }
                }

                // The master raw image returned here is the left file's, opened inside
                // GetStitchedBitMap. From here on this method disposes it, and the output is
                // written through it so that it carries its metadata.
                var stitchedBitmap = GetStitchedBitMap(fileL, fileR, out var masterRawImage, out var outputFocalLength);
                if(stitchedBitmap != null && masterRawImage != null)
                {
                    if(_fileType == "TIF")
                    {
                        var tiffConfig = new TiffConfig();
                        tiffConfig.tileSize = _tiffTileSize;
                        tiffConfig.compression = _tiffCompression;
                        tiffConfig.commonConfig.outputBitDepth = _bitDepth;
                        masterRawImage.WriteAsTiff(path, stitchedBitmap, tiffConfig);
                    }
                    else
                    {
                        var jpegConfig = new JpegConfig();
                        jpegConfig.quality = _jpegQuality;
                        masterRawImage.WriteAsJpeg(path, stitchedBitmap, jpegConfig);
                    }

                    masterRawImage?.Dispose();
                    stitchedBitmap?.Dispose();
                    Print($"Successfully created {path}");
                }
                else
                {
                    // The stitch can fail while the master is still open, so it is released here.
                    // When both are null, GetStitchedBitMap has already released everything.
                    masterRawImage?.Dispose();
                    success = false;
                }
            }
            catch(Exception ex)
            {
                // Any exception, from the file checks to the write, fails the pair.
                PrintError($"Unable to write tiff file {path}. Exception: {ex.Message}");
                return false;
            }

            return success;
        }

        /// <summary>
        /// Stacking group 0 marks files that take part in no stack, so it is removed; for groups 0,
        /// 1 and 2, only 1 and 2 are stacked. Each group is attempted even if an earlier one
        /// failed.
        /// </summary>
        private bool ProcessStack(CapturePoint capturePoint)
        {
            bool success = true;
            // find all relevant StackGroups
            var stackingGroups = capturePoint.IIQFiles.Select(f => f.StackingGroup).Distinct().ToList();
            stackingGroups.Remove(0);

            foreach(var stackingGroup in stackingGroups)
            {
                success &= ProcessStackGroup(capturePoint, stackingGroup);
            }

            return success;
        }

        /// <summary>
        /// Stacks one group's nadir RGB and NIR files into up to three outputs. The scenario number
        /// is the RGB count followed by the NIR count: 21 stitches the RGB pair, 12 stitches the
        /// NIR pair, and 11 uses one file of each. Any other mix fails the group.
        /// </summary>
        private bool ProcessStackGroup(CapturePoint capturePoint, int group)
        {
            bool success = true;
            try
            {
                var allRgb = capturePoint.IIQFiles
                    .Where(f => f.Position == IIQFile.kNadir && f.ColorType == IIQFile.kRGB && f.StackingGroup == group)
                    .ToList();
                var allNir = capturePoint.IIQFiles
                    .Where(f => f.Position == IIQFile.kNadir && f.ColorType == IIQFile.kNIR && f.StackingGroup == group)
                    .ToList();

                // In the two stitched scenarios, head 0 is the master and head 1 the slave; files
                // with other head numbers are left out of these lists.
                var allRgbMaster = allRgb.Where(f => f.HeadNo == 0).ToList();
                var allRgbSlave = allRgb.Where(f => f.HeadNo == 1).ToList();
                var allNirMaster = allNir.Where(f => f.HeadNo == 0).ToList();
                var allNirSlave = allNir.Where(f => f.HeadNo == 1).ToList();

                int stitchScenario = 0;
                if(allRgb.Count == 2 && allNir.Count == 1) { stitchScenario = 21; }
                else if(allRgb.Count == 1 && allNir.Count == 1) { stitchScenario = 11; }
                else if(allRgb.Count == 1 && allNir.Count == 2) { stitchScenario = 12; }
                else
                {
                    PrintError($"Wrong number of files for stacking {allRgb.Count} RGB files and {allNir.Count} NIR files");
                    return false;
                }

                // All three paths are named after the first RGB file, with the suffixes _Cir3,
                // _Cir4 and _Ndvi.
                var irgPath = GetOutputPath(allRgb[0], _ext, "_Cir3");
                // CIR4 always gets a .tiff path, because WriteStackedFile is called with allowJpeg
                // false for it.
                var rgbiPath = GetOutputPath(allRgb[0], ".tiff", "_Cir4");
                var ndviPath = GetOutputPath(allRgb[0], _ext, "_Ndvi");

                // Each output flag starts from its switch and is turned off when its file already
                // exists and overwriting is off.
                var irgResult = _cir3;
                var rgbiResult = _cir4;
                var ndviResult = _ndvi;

                if(!_overwrite)
                {
                    if(File.Exists(irgPath))
                    {
                        PrintError($"Output file already exists \"{irgPath}\"");
                        irgResult = false;
                    }
                    if(File.Exists(rgbiPath))
                    {
                        PrintError($"Output file already exists \"{rgbiPath}\"");
                        rgbiResult = false;
                    }
                    if(File.Exists(ndviPath))
                    {
                        PrintError($"Output file already exists \"{ndviPath}\"");
                        ndviResult = false;
                    }
                }

                // Nothing is left to write, either because no output was requested or because all
                // of them exist. The group then counts as a success without loading any image.
                if(!irgResult && !rgbiResult && !ndviResult)
                {
                    return true;
                }

                // We need to do stitching prior to stacking
                IBitmapImage stitchedRgbBitmap = null;
                IBitmapImage stitchedNirBitmap = null;
                RawImage masterRawImage = null;
                double focal = 0;
                // Filled from the RGB master in every scenario and passed to stacking for both the
                // RGB and the NIR bitmap, so the NIR image is stacked onto the RGB geometry.
                var masterlensCorrection = new GeometricCorrection();
                switch(stitchScenario)
                {
                    // Only the RGB master is converted with geometric correction; the NIR file is
                    // converted without it.
                    case 11:
                        // No stitching - RGB is master
                        try
                        {
                            var rgb = allRgb[0];
                            var nir = allNir[0];

                            // load the RGB file with geometric correction enabled
                            var masterConvertConfig = ConvertConfig.Deserialize(rgb.SerializedConvertConfig);
                            masterConvertConfig.SetGeometricCorrectionEnabled(true);
                            if(Is8Bit()) { masterConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                            masterRawImage = new RawImage(rgb.FullPath);

                            stitchedRgbBitmap = masterRawImage.Convert(masterConvertConfig, ref focal, null, false);
                            masterlensCorrection = masterConvertConfig.GeometricCorrection;

                            if(stitchedRgbBitmap != null)
                            {
                                // load the NIR file with geometric correction disabled
                                var nirConvertConfig = ConvertConfig.Deserialize(nir.SerializedConvertConfig);
                                nirConvertConfig.SetGeometricCorrectionEnabled(false);
                                if(Is8Bit()) { nirConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                                using var nirRawImage = new RawImage(nir.FullPath);

                                double nirFocal = 0;
                                stitchedNirBitmap = nirRawImage.Convert(nirConvertConfig, ref nirFocal, null, false);
                            }
                        }
                        catch(Exception ex)
                        {
                            PrintError($"Unable to stitch prior to stacking {capturePoint.Line}.{capturePoint.Number}. Exception: {ex.Message}");
                            return false;
                        }
                        break;
                    case 12:
                        // Stitch the NIR pair, RGB is master
                        try
                        {
                            var nirMaster = allNirMaster[0];
                            var nirSlave = allNirSlave[0];
                            // GetStitchedBitMap opens the NIR head-0 file as the master; below it
                            // is swapped for the RGB file.
                            stitchedNirBitmap = GetStitchedBitMap(nirMaster, nirSlave, out masterRawImage, out focal);

                            if(stitchedNirBitmap != null && masterRawImage != null)
                            {
                                // reload the RGB file with geometric correction enabled as master
                                var masterIIQFile = allRgb[0];
                                var masterConvertConfig = ConvertConfig.Deserialize(masterIIQFile.SerializedConvertConfig);
                                masterConvertConfig.SetGeometricCorrectionEnabled(true);
                                if(Is8Bit()) { masterConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                                // This replaces the NIR master raw image from GetStitchedBitMap,
                                // released first, with the RGB image, so the stacked files are
                                // written with the RGB file's metadata.
                                masterRawImage.Dispose();
                                masterRawImage = new RawImage(masterIIQFile.FullPath);

                                // focal is overwritten here by the RGB conversion.
                                stitchedRgbBitmap = masterRawImage.Convert(masterConvertConfig, ref focal, null, false);
                                masterlensCorrection = masterConvertConfig.GeometricCorrection;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch(Exception ex)
                        {
                            PrintError($"Unable to stitch prior to stacking {capturePoint.Line}.{capturePoint.Number}. Exception: {ex.Message}");
                            return false;
                        }
                        break;
                    // The stitched RGB pair supplies the master raw image. Its correction is set
                    // by hand from the stitch's output focal length and from the H value read from
                    // the master's XMP packet.
                    case 21:
                        // Stitch with RGB as master
                        try
                        {
                            var rgbMaster = allRgbMaster[0];
                            var rgbSlave = allRgbSlave[0];
                            stitchedRgbBitmap = GetStitchedBitMap(rgbMaster, rgbSlave, out masterRawImage, out focal);

                            if(stitchedRgbBitmap != null && masterRawImage != null)
                            {
                                // load the NIR file with geometric correction disabled
                                var nir = allNir[0];
                                var nirConvertConfig = ConvertConfig.Deserialize(nir.SerializedConvertConfig);
                                nirConvertConfig.SetGeometricCorrectionEnabled(false);
                                if(Is8Bit()) { nirConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                                using var nirRawImage = new RawImage(nir.FullPath);

                                double nirFocal = 0;
                                stitchedNirBitmap = nirRawImage.Convert(nirConvertConfig, ref nirFocal, null, false);
                                // Throws MissingAustralisCalibrationData when the XMP lacks either
                                // value. The first catch below reports that with the master file
                                // path.
                                var (C, H) = GetAustralisCAndH(masterRawImage);
                                masterlensCorrection.c = focal;
                                masterlensCorrection.h = H;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        catch(MissingAustralisCalibrationData ex)
                        {
                            PrintError($"Unable to get Australis calibration from {allRgbMaster[0].FullPath}: {ex.Message}");
                            return false;
                        }
                        catch(Exception ex)
                        {
                            PrintError($"Unable to stitch prior to stacking {capturePoint.Line}.{capturePoint.Number}. Exception: {ex.Message}");
                            return false;
                        }
                        break;
                }

                // All three must be present. In scenario 11, a failed RGB conversion leaves the
                // NIR bitmap null, and the point lands in the else branch.
                if(stitchedRgbBitmap != null && stitchedNirBitmap != null && masterRawImage != null)
                {
                    var stacking = new Stacking();
                    var stackingOutput = new StackingOutput();
                    // Bitmaps are requested according to the switches, not the existing-file
                    // checks above, so an output skipped because it already exists is still
                    // computed.
                    stackingOutput.hasIrgBitmap = _cir3; //generate the CIR3
                    stackingOutput.hasRgbiBitmap = _cir4; // generate the CIr4
                    stackingOutput.hasNdviBitmap = _ndvi; // generate the NDVI                    
                    try
                    {
                        stacking.DoStacking(stitchedRgbBitmap, masterlensCorrection, stitchedNirBitmap, masterlensCorrection, stackingOutput);
                        var stackingResult = stacking.GetLastResult();
                        if(stackingResult != StackerResult.OK)
                        {
                            PrintError($"Stacking failed with code {stackingResult}");
                            return false;
                        }

                        // Every stacked output is written with the same master raw image as its
                        // metadata source. Each requested write is attempted, and their results
                        // are combined.
                        if(irgResult)
                        {
                            success &= WriteStackedFile(masterRawImage, irgPath, stackingOutput.hasIrgBitmap, stackingOutput.IrgBitmap, true);
                        }

                        if(rgbiResult)
                        {
                            // allowJpeg is false for CIR4, so it is always written as TIFF,
                            // matching the .tiff path chosen above.
                            success &= WriteStackedFile(masterRawImage, rgbiPath, stackingOutput.hasRgbiBitmap, stackingOutput.RgbiBitmap, false);
                        }

                        if(ndviResult)
                        {
                            success &= WriteStackedFile(masterRawImage, ndviPath, stackingOutput.hasNdviBitmap, stackingOutput.NdviBitmap, true);
                        }

                        return success;
                    }
                    catch(Exception e)
                    {
                        PrintError($"Stacking failed with code exception: {e.Message}");
                        return false;
                    }
                    finally
                    {
                        // Dispose the bitmap once used, or once stacking failed
                        stitchedRgbBitmap?.Dispose();
                        stitchedNirBitmap?.Dispose();
                        masterRawImage?.Dispose();
                    }
                    
                }
                else
                {
                    PrintError($"Unable to stack {capturePoint.Line}.{capturePoint.Number} - stitching failed");
                    return false;
                }

            }
            catch(Exception ex)
            {
                PrintError($"Unable to stack {capturePoint.Line}.{capturePoint.Number}. Exception: {ex.Message}");
            }
            // Reached only when an exception escapes the inner handlers.
            return false;
        }

        /// <summary>
        /// Writes one stacked bitmap with the master raw image's metadata. hasBitmap mirrors the
        /// flag requested from stacking; when it is false there is nothing to write, and the output
        /// fails. allowJpeg set to false forces TIFF even when JPEG output was chosen.
        /// </summary>
        private bool WriteStackedFile(RawImage rawImage, string outputPath, bool hasBitmap, HugeBitmapImage bitmap, bool allowJpeg)
        {
            if(!hasBitmap)
            {
                PrintError($"Stacking failed - no bitmap returned - cannot write {outputPath}");
                return false;
            }

            try
            {
                if(_fileType == "TIF" || !allowJpeg)
                {
                    var tiffConfig = new TiffConfig();
                    tiffConfig.tileSize = _tiffTileSize;
                    tiffConfig.compression = _tiffCompression;
                    tiffConfig.commonConfig.outputBitDepth = _bitDepth;
                    rawImage.WriteAsTiff(outputPath, bitmap, tiffConfig);
                }
                else
                {
                    var jpegConfig = new JpegConfig();
                    jpegConfig.quality = _jpegQuality;
                    rawImage.WriteAsJpeg(outputPath, bitmap, jpegConfig);
                }

                // The caller passes the same master raw image for up to three outputs and disposes
                // it afterwards, so only the written bitmap is released here.
                bitmap?.Dispose();
                Print($"Successfully created {outputPath}");
                return true;
            }
            catch(Exception ex)
            {
                PrintError($"Stacking failed - cannot write {outputPath}. Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Converts both raw files without geometric correction, stitches them, and returns the
        /// stitched bitmap or null. On a normal return, masterRawImage is the left raw image, still
        /// open, and the caller must dispose it. The right raw image and both unstitched bitmaps
        /// are released here, and outputFocalLength stays 0 unless an image was produced.
        /// </summary>
        private IBitmapImage GetStitchedBitMap(IIQFile fileL, IIQFile fileR, out RawImage masterRawImage, out double outputFocalLength)
        {
            outputFocalLength = 0;
            RawImage leftIiq = null, rightIiq = null;
            IBitmapImage left = null, right = null;
            try
            {
                var leftFile = fileL.FullPath;
                var rightFile = fileR.FullPath;

                IBitmapImage stitchedBitmap = null;

                var leftConvertConfig = ConvertConfig.Deserialize(fileL.SerializedConvertConfig);
                var rightConvertConfig = ConvertConfig.Deserialize(fileR.SerializedConvertConfig);
                leftIiq = new RawImage(leftFile);
                rightIiq = new RawImage(rightFile);
                leftConvertConfig.SetGeometricCorrectionEnabled(false);
                rightConvertConfig.SetGeometricCorrectionEnabled(false);
                // Both halves get the same pixel format, so JPEG or 8-bit output switches both of
                // them to 8-bit BGR.
                if(Is8Bit()) { leftConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); rightConvertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                double leftFocal = 0;
                left = leftIiq.Convert(leftConvertConfig, ref leftFocal, null, false);
                double rightFocal = 0;
                right = rightIiq.Convert(rightConvertConfig, ref rightFocal, null, false);

                StitchingResult stiRes;
                if(_isPasPana)
                {
                    // leftFocal starts as the left conversion's focal length and is updated by the
                    // stitcher through ref.
                    stiRes = StitchPasPanaImages(leftIiq, left, leftConvertConfig, rightIiq, right, rightConvertConfig, ref leftFocal);
                }
                else
                {
                    stiRes = StitchImages(leftIiq, left, rightIiq, right, ref leftFocal);
                }


                // parse the result
                string msg = stiRes.ErrorMessage.Replace("\n", "");
                if(string.IsNullOrEmpty(msg)) { msg = ""; }
                else { msg = $" ({msg})"; }

                string resMsg = "";
                // Example: a result of OK with no image logs "No Image Created", and a listed
                // failure code replaces that text with its own. OK with an image leaves resMsg
                // empty, so nothing is logged.
                if(stiRes.Image == null) { resMsg = "No Image Created"; }
                switch(stiRes.Result)
                {
                    case StitcherResult.Aborted: resMsg = "Aborted"; break;
                    case StitcherResult.AccuracyNotReached: resMsg = "Accuracy Not Reached"; break;
                    case StitcherResult.InvalidCalibration: resMsg = "Invalid Calibration"; break;
                    case StitcherResult.InvalidParameter: resMsg = "Invalid Parameter"; break;
                    case StitcherResult.NoAccuracy: resMsg = "No Accuracy"; break;
                    case StitcherResult.NoResult: resMsg = "No Result"; break;
                    case StitcherResult.NotEnoughFinePoints: resMsg = "Not Enough Fine Points"; break;
                    case StitcherResult.NotEnoughTiePoints: resMsg = "Not Enough Tie Points"; break;
                    case StitcherResult.ProcessingError: resMsg = "Processing Error"; break;
                    case StitcherResult.ReducedAccuracy: resMsg = "Reduced Accuracy"; break;
                }
                if(!string.IsNullOrEmpty(resMsg))
                {
                    PrintError($"Stitching Error: {resMsg}{msg}");
                }

                if(stiRes.Image != null)
                {
                    outputFocalLength = leftFocal;
                    stitchedBitmap = stiRes.Image;
                }

                // Handed out even when stitching produced no image, so callers check both the
                // bitmap and the master before using them.
                masterRawImage = leftIiq;

                rightIiq?.Dispose();
                left?.Dispose();
                right?.Dispose();
                return stitchedBitmap;
            }
            catch(Exception ex)
            {
                PrintError($"Unable to stitch image {fileL.FullPath}+{fileR.FullPath}. Exception: {ex.Message}");
                // On an exception the left raw image is not returned, so the caller sees null and
                // treats the stitch as failed; both raw images and bitmaps are released here.
                leftIiq?.Dispose();
                rightIiq?.Dispose();
                left?.Dispose();
                right?.Dispose();
                masterRawImage = null;
                return null;
            }
        }

        /// <summary>
        /// Converts each file on its own, applying _distortionCorrected and the 8-bit switch to its
        /// stored convert config. An existing output without -Overwrite is skipped and does not
        /// count as a failure. An exception fails only that file, and the loop goes on with the
        /// next.
        /// </summary>
        private bool ProcessSingleFile(List<IIQFile> fileList)
        {
            bool success = true;

            foreach(var iiqFile in fileList)
            {
                var filePath = iiqFile.FullPath;
                try
                {
                    var convertConfig = ConvertConfig.Deserialize(iiqFile.SerializedConvertConfig);

                    if(Is8Bit()) { convertConfig.SetOutputFormat(BitmapFormat.FORMAT_8BIT_BGR); }
                    if(!_distortionCorrected) { convertConfig.SetGeometricCorrectionEnabled(false); }
                    string path = GetOutputPath(iiqFile);

                    if(File.Exists(path) && !_overwrite)
                    {
                        Print($"Output file already exists \"{path}\"");
                        continue;
                    }

                    var rawImage = new RawImage(filePath);
                    double focal = 0;
                    var bitmap = rawImage.Convert(convertConfig, ref focal, null, false);

                    if(_fileType == "TIF")
                    {
                        var tiffConfig = new TiffConfig();
                        tiffConfig.tileSize = _tiffTileSize;
                        tiffConfig.compression = _tiffCompression;
                        tiffConfig.commonConfig.outputBitDepth = _bitDepth;
                        rawImage.WriteAsTiff(path, bitmap, tiffConfig);
                    }
                    else
                    {
                        var jpegConfig = new JpegConfig();
                        jpegConfig.quality = _jpegQuality;
                        rawImage.WriteAsJpeg(path, bitmap, jpegConfig);
                    }
                    bitmap.Dispose();
                    rawImage.Dispose();
                    Print($"Successfully created {path}");
                }
                catch(Exception ex)
                {
                    PrintError($"Unable to process file {filePath}. Exception: {ex.Message}");
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Runs one stitch, seeded with the fine calibration from the last good stitch. OK stores
        /// the new calibration for the next pair, InvalidCalibration clears it, and any other
        /// result keeps the previous one. The image is returned only for OK.
        /// </summary>
        private StitchingResult StitchImages(RawImage leftIiq, IBitmapImage leftBitmap, RawImage rightIiq, IBitmapImage rightBitmap, ref double outputFocalLength)
        {
            using(var stitching = new Stitching())
            {
                try
                {
                    if(_latestStitchingFineCalibration != null)
                    {
                        stitching.SetFineCalibration(_latestStitchingFineCalibration);
                    }

                    var metrics = new StitchingMetrics();
                    var stitchedBitmap = stitching.DoStitching(leftIiq, leftBitmap, rightIiq, rightBitmap, ref metrics, ref outputFocalLength);

                    if(stitching.GetLastResult() == StitcherResult.OK)
                    {
                        _latestStitchingFineCalibration = stitching.GetFineCalibration();
                    }
                    else if(stitching.GetLastResult() == StitcherResult.InvalidCalibration)
                    {
                        // If the calibration is invalid it will not be used - and then we want to clear it out
                        _latestStitchingFineCalibration = null;
                    }

                    var stitchingResult = new StitchingResult()
                    {
                        Result = stitching.GetLastResult(),
                        Calibration = stitching.GetFineCalibration()
                    };

                    if(stitchingResult.Result != StitcherResult.OK)
                    {
                        stitchingResult.Image = null;
                    }
                    else
                    {
                        // Example: 180 accepted and 20 rejected tie points print "180 out of 200".
                        Print($"Stitching Quality: {metrics.acceptedTiePoints} out of {metrics.rejectedTiePoints + metrics.acceptedTiePoints} tie points accepted");
                        stitchingResult.Image = stitchedBitmap;
                    }

                    return stitchingResult;
                }
                catch(Exception ex)
                {
                    // Exceptions become a result, so GetStitchedBitMap can log the message
                    // together with the last stitcher status.
                    return new StitchingResult()
                    {
                        Image = null,
                        Result = stitching.GetLastResult(),
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Handles the calibration and maps the result the same way as StitchImages, but calls the
        /// PasPana stitch, which also takes both convert configs.
        /// </summary>
        private StitchingResult StitchPasPanaImages(RawImage leftIiq, IBitmapImage leftBitmap, ConvertConfig leftConvertConfig, RawImage rightIiq, IBitmapImage rightBitmap, ConvertConfig rightConvertConfig, ref double outputFocalLength)
        {
            using(var stitching = new Stitching())
            {
                try
                {
                    if(_latestStitchingFineCalibration != null)
                    {
                        stitching.SetFineCalibration(_latestStitchingFineCalibration);
                    }

                    var metrics = new StitchingMetrics();
                    var stitchedBitmap = stitching.DoPasPanaStitching(leftIiq, leftBitmap, leftConvertConfig, rightIiq, rightBitmap, rightConvertConfig, true, ref metrics, ref outputFocalLength);

                    if(stitching.GetLastResult() == StitcherResult.OK)
                    {
                        _latestStitchingFineCalibration = stitching.GetFineCalibration();
                    }
                    else if(stitching.GetLastResult() == StitcherResult.InvalidCalibration)
                    {
                        // If the calibration is invalid it will not be used - and then we want to clear it out
                        _latestStitchingFineCalibration = null;
                    }

                    var stitchingResult = new StitchingResult()
                    {
                        Result = stitching.GetLastResult(),
                        Calibration = stitching.GetFineCalibration()
                    };

                    if(stitchingResult.Result != StitcherResult.OK)
                    {
                        stitchingResult.Image = null;
                    }
                    else
                    {
                        Print($"Stitching Quality: {metrics.acceptedTiePoints} out of {metrics.rejectedTiePoints + metrics.acceptedTiePoints} tie points accepted");
                        stitchingResult.Image = stitchedBitmap;
                    }

                    return stitchingResult;
                }
                catch(Exception ex)
                {
                    return new StitchingResult()
                    {
                        Image = null,
                        Result = stitching.GetLastResult(),
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Extracts the C and H values from the image's XMP packet. If either tag is missing, it
        /// logs the whole packet and throws. Values are parsed with the invariant culture, so 12.5
        /// reads the same under any locale, and a parse failure is rethrown as the same exception
        /// type.
        /// </summary>
        private (double C, double H) GetAustralisCAndH(RawImage rawImage)
        {
            var xmp = rawImage.GetXmpPacket();
            var cMatch = cRegex.Match(xmp);
            var hMatch = hRegex.Match(xmp);

            if(!cMatch.Success || !hMatch.Success)
            {
                PrintError($"Regex to extract australis cal. from XMP, failed: C: {cMatch.Success}, H: {hMatch.Success}");
                Print($"XMP content:\n{xmp}\n");
                throw new MissingAustralisCalibrationData("Failed to extract australis calibration (C or H) from XMP data");
            }

            try
            {
                double C = double.Parse(cMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                double H = double.Parse(hMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                return (C, H);
            }
            catch(Exception ex)
            {
                throw new MissingAustralisCalibrationData($"Failed to convert australis calibration C or H from XMP into double values: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds an output path from the input file name. The folder is the output folder, plus
        /// the file's Position when -SplitInFolders is set. The extension defaults to _ext and gets
        /// a leading dot if it lacks one: input a.IIQ with postfix _Ndvi and extension "tiff" gives
        /// a_Ndvi.tiff. The folder is created as a side effect.
        /// </summary>
        private string GetOutputPath(IIQFile iiqFile, string extension = "", string postfix = "")
        {
            var folder = _outputFolder;
            if(_splitInFolders)
            {
                folder = Path.Combine(folder, iiqFile.Position);
            }

            if(String.IsNullOrEmpty(extension)) { extension = _ext; }
            else if(extension[0] != '.') { extension = $".{extension}"; }

            CreateDirectoryIfItDoesNotExist(folder);

            return Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(iiqFile.FullPath)}{postfix}{extension}");
        }

        /// <summary>
        /// Returns true when the folder exists afterwards or the name is empty, and false if
        /// creation threw. Callers ignore the result.
        /// </summary>
        private bool CreateDirectoryIfItDoesNotExist(string folder)
        {
            try
            {
                if(!Directory.Exists(folder))
                {
                    if(!String.IsNullOrEmpty(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
                return true;
            }
            catch(Exception ex)
            {
                PrintError($"Unable to create folder {folder}. Exception: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// JPEG output is always 8-bit, so conversions switch to 8-bit BGR for JPEG as well as for
        /// -BitDepth 8.
        /// </summary>
        private bool Is8Bit()
        {
            return _fileType == "JPG" || _bitDepth == BitDepth.BitDepth8;
        }

        #region Logging

        /// <summary>
        /// Sends the message to the console through Program. While a capture point is being
        /// processed, it also stores the message on that point's result for the final summary.
        /// </summary>
        private void Print(string msg)
        {
            if(_currentResult != null)
            {
                _currentResult.Messages.Add(msg);
            }
            Program.PrintMessage(msg);
        }

        private void PrintError(string msg)
        {
            if(_currentResult != null)
            {
                _currentResult.Messages.Add(msg);
            }
            Program.PrintError(msg);
        }

        #endregion
    }
}
