/*
 * Command-line entry point that converts one raw image into a JPEG or TIFF, or hands off to batch
 * processing. When a -File argument is present, BatchProcessor gets the parsed arguments and the
 * run ends with code 0. Otherwise the first argument is read as a JSON ProcessNodeParameters
 * object. The parameters are validated in a fixed order, each failure printing an ERROR line and
 * returning its own exit code. Then the output bit depth is chosen, the raw file is converted
 * once, and the bitmap is written in the requested format; any exception ends the run with code 9.
 */
using P1.ImageSdk;
using P1Infrastructure.Utils;

namespace ImageProcessNode
{
    internal class Program
    {
        /// <summary>
        /// Process exit codes. Each validation step below returns its own value, so the caller can
        /// tell which check failed.
        /// </summary>
        private const int kSuccess = 0;
        private const int kInvalidParameters = 1;
        private const int kNoInputFile = 2;
        private const int kNoOutputFile = 3;
        private const int kNoConvertConfig = 4;
        private const int kNoFileType = 5;
        private const int kInvalidFileType = 6;
        private const int kInputFileNotFound = 7;
        private const int kOutputFileExists = 8;
        private const int kException = 9;

        static int Main(string[] args)
        {
            try
            {
                var programArguments = new ProgramArguments(args);
                if (programArguments.IsNamedParameter("-File"))
                {
                    var processor = new BatchProcessing.BatchProcessor(programArguments);
                    processor.Run();
                    return kSuccess;
                }

                var parameters = new ProcessNodeParameters();
                // The JSON comes from args[0] as given, not from the @file-expanded list that
                // ProgramArguments builds. With no arguments at all, the indexing throws and the
                // catch returns kException.
                if (!parameters.Deserialize(args[0]))
                {
                    PrintError($"Error - cannot understand parameters: {args[0]}");
                    return kInvalidParameters;
                }

                if (parameters.InputFile == null)
                {
                    PrintError("No input file specified");
                    return kNoInputFile;
                }

                if (parameters.OutputFile == null)
                {
                    PrintError("No output file specified");
                    return kNoOutputFile;
                }

                if (parameters.ConvertConfigSerialized == null)
                {
                    PrintError("No ConvertConfig specified");
                    return kNoConvertConfig;
                }

                if (parameters.FileType == null)
                {
                    PrintError("No filetype specified");
                    return kNoFileType;
                }

                // Matching is case-sensitive, so "jpg" fails with kInvalidFileType. "None" runs
                // the conversion but writes no file.
                switch (parameters.FileType)
                {
                    case "TIF":
                    case "JPG":
                    case "None":
                        break;
                    default:
                        PrintError($"Invalid filetype specified {parameters.FileType}");
                        return kInvalidFileType;
                }

                var inputFile = parameters.InputFile;

                var convertConfig = ConvertConfig.Deserialize(parameters.ConvertConfigSerialized);

                if (!File.Exists(inputFile))
                {
                    PrintError($"Cannot find input file \"{inputFile}\"");
                    return kInputFileNotFound;
                }

                string outputFile = parameters.OutputFile;
                // An existing output file is accepted only when Overwrite is true, and the writer
                // below then replaces it.
                if (File.Exists(outputFile))
                {
                    if (!parameters.Overwrite)
                    {
                        PrintError($"Output file already exists \"{outputFile}\"");
                        return kOutputFileExists;
                    }
                }

                // JPG is always 8-bit. TIF and None follow TiffOutputFormat, where only 1 selects
                // 16-bit; 0 and any other value, for example 2, fall back to 8-bit.
                switch (parameters.FileType)
                {
                    case "JPG":
                        convertConfig.SetOutputFormat(BitmapFormat.Bit8);
                        Print("8-bit");
                        break;
                    default:
                        switch (parameters.TiffOutputFormat)
                        {
                            case 0: // 8-bit
                                convertConfig.SetOutputFormat(BitmapFormat.Bit8);
                                Print("8-bit");
                                break;
                            case 1: // 16-bit
                                convertConfig.SetOutputFormat(BitmapFormat.Bit16);
                                Print("16-bit");
                                break;
                            default:
                                convertConfig.SetOutputFormat(BitmapFormat.Bit8);
                                Print("8-bit");
                                break;
                        }
                        break;
                }

                var rawFile = new RawImage(inputFile);
                // Passed by ref to Convert. The value it holds afterwards is printed and, when
                // JpegOverwriteFocalLength is set, copied into the JPEG settings.
                double outputFocalLengthInMm = 0;
                var bitmap = rawFile.Convert(convertConfig, ref outputFocalLengthInMm);

                switch (parameters.FileType)
                {
                    case "JPG":
                        var jpegConfig = new JpegConfig();
                        // A quality outside 0 to 100, for example 150, is not applied, and
                        // JpegConfig keeps its own quality.
                        if (parameters.JpegQuality >= 0 && parameters.JpegQuality <= 100)
                        {
                            jpegConfig.quality = parameters.JpegQuality;
                        }
                        if (parameters.JpegOverwriteFocalLength)
                        {
                            jpegConfig.commonConfig.overWriteOutputFocalLength = outputFocalLengthInMm;
                        }
                        // Only 0 and 1 are mapped; any other number leaves
                        // includeDistortionParameters as JpegConfig set it.
                        switch (parameters.JpegIncludeDistortionParameters)
                        {
                            case 0:
                                jpegConfig.commonConfig.includeDistortionParameters = DistortionParamType.Off;
                                break;
                            case 1:
                                jpegConfig.commonConfig.includeDistortionParameters = DistortionParamType.On;
                                break;
                        }
                        jpegConfig.commonConfig.includeMetricCalibration = parameters.JpegIncludeMetricCalibration;
                        Print($"Jpeg quality: {jpegConfig.quality}");
                        Print($"Jpeg incl. metric calibration: {jpegConfig.commonConfig.includeMetricCalibration}");
                        Print($"Jpeg incl. distortion parameters: {jpegConfig.commonConfig.includeDistortionParameters}");
                        Print($"Jpeg focal length: {outputFocalLengthInMm:F2} Overwrite: {parameters.JpegOverwriteFocalLength} ");
                        rawFile.WriteAsJpeg(outputFile, bitmap, jpegConfig);
                        break;
                    case "TIF":
                        // TIFF output uses a default TiffConfig, since the bit depth was already
                        // fixed on convertConfig before conversion.
                        var tiffConfig = new TiffConfig();
                        rawFile.WriteAsTiff(outputFile, bitmap, tiffConfig);
                        break;
                    default:
                        Print("Skip file writing (for test)");
                        break;
                }

                // The bitmap is released before the RawImage that produced it.
                bitmap.Dispose();
                rawFile.Dispose();

                Print($"Successfully processed {inputFile}");
                return kSuccess;
            }
            catch (Exception e)
            {
                // Written with an "Exception:" prefix rather than through PrintError.
                Console.WriteLine($"Exception: {e.Message}");
                return kException;
            }
        }

        private static void Print(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// The MSG and ERROR prefixes mark the kind of line, while Print writes without a prefix.
        /// </summary>
        public static void PrintMessage(string message)
        {
            Console.WriteLine("MSG: " + message);
        }

        public static void PrintError(string message)
        {
            Console.WriteLine("ERROR: " + message);
        }
    }
}
