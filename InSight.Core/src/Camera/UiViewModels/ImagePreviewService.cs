/*
 * Renders a raw file to a thumbnail at most 1024 pixels wide and measures its exposure as the log2
 * ratio of its mean linear luminance to mid grey. The thumbnail is converted to 8-bit grey, each
 * level is mapped back to linear light, and the results are averaged.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InSight.ImageFiles;
using InSight.Preview;
using P1Infrastructure.Logging;
using ConvertConfig = P1.ImageSdk.ConvertConfig;

namespace InSight.Camera.UiViewModels
{
    /// <summary>
    /// The preview of a raw file as the image SDK renders it, with its exposure measured against
    /// mid grey, and the file's metadata.
    /// </summary>
    public static class ImagePreviewService
    {
        private const int MaxThumbnailWidth = 1024;
        /// <summary>
        /// Linear mid grey: a mean of 0.36 gives +1 EV and a mean of 0.09 gives -1 EV.
        /// </summary>
        private const double MidGrey = 0.18;

        /// <summary>
        /// Null (logged) when the file can't be read or rendered.
        /// </summary>
        public static ImagePreviewResult ExtractPreview(string fullPath)
        {
            try
            {
                var thumbnail = PreviewImage.Render(fullPath, new ConvertConfig(), MaxThumbnailWidth);
                var meanLuminance = MeanLinearLuminance(thumbnail);
                // A mean of 0, from an all-black image or one with no pixels, has no logarithm, so
                // the deviation is marked invalid.
                var valid = meanLuminance > 0;
                var deviation = valid ? (float)Math.Log2(meanLuminance / MidGrey) : 0f;
                return new ImagePreviewResult(thumbnail, deviation, valid, new ImageMetaData(fullPath));
            }
            catch (Exception ex)
            {
                Logger.LogWarning("No preview of {0}: {1}", fullPath, ex.Message);
                return null;
            }
        }

        private static double MeanLinearLuminance(BitmapSource image)
        {
            var gray = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
            var pixels = new byte[gray.PixelWidth * gray.PixelHeight];
            // Gray8 has one byte per pixel, so the stride equals the width.
            gray.CopyPixels(pixels, gray.PixelWidth, 0);
            if (pixels.Length == 0)
            {
                return 0;
            }
            // A lookup table holding the linear value of each of the 256 grey levels.
            var toLinear = Enumerable.Range(0, 256).Select(v => SrgbToLinear(v / 255.0)).ToArray();
            return pixels.Sum(p => toLinear[p]) / pixels.Length;
        }

        private static double SrgbToLinear(double value)
        {
            // sRGB decoding: level 128 (0.502) becomes about 0.216, while level 10 (0.039) falls
            // in the linear segment and becomes about 0.003.
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
    }
}
