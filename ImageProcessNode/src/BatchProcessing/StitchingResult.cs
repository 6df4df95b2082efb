/*
 * Bundles the outcome of a stitching step: an optional image and stitcher result, error and
 * warning flags, calibration bytes and message text, with the byte array and strings defaulting to
 * empty rather than null.
 */
using System;
using P1.ImageSdk;

namespace ImageProcessNode.BatchProcessing
{
    public class StitchingResult
    {
        public IBitmapImage? Image { get; set; }
        public StitcherResult? Result { get; set; }
        public bool HasError { get; set; }
        public bool HasWarning { get; set; }
        public byte[] Calibration { get; set; } = Array.Empty<byte>();
        public string ErrorMessage { get; set; } = string.Empty;
        public string GetMessageFromResult { get; set; } = string.Empty;
    }
}
