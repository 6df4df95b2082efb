using System;
using System.IO;
using System.Windows.Media.Imaging;
using P1.ImageSdk;
using P1Infrastructure.Logging;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;

namespace InSight.Preview
{
    /// <summary>
    /// Preview bitmaps for the views: frozen, so any thread may hand them on, and with their file
    /// already read and released.
    /// </summary>
    internal static class PreviewImage
    {
        public static BitmapImage Load(string path, int decodeWidth)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = decodeWidth;
            bitmap.UriSource = new Uri(path);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Renders a raw file through the image SDK as an 8-bit JPEG in the temp folder and loads
        /// it at most maxWidth wide; the JPEG is deleted again. Throws when the file can't be read
        /// or rendered.
        /// </summary>
        public static BitmapImage Render(string rawPath, ConvertConfig config, int maxWidth)
        {
            var jpegPath = Path.Combine(Path.GetTempPath(), $"InSight-preview-{Guid.NewGuid():N}.jpg");
            try
            {
                config.SetOutputFormat(BitmapFormat.Bit8);
                int width;
                using (var rawImage = new RawImage(rawPath))
                {
                    double focalLength = 0;
                    using var bitmap = rawImage.Convert(config, ref focalLength);
                    width = bitmap.Width;
                    rawImage.WriteAsJpeg(jpegPath, bitmap, new JpegConfig());
                }
                return Load(jpegPath, Math.Min(width, maxWidth));
            }
            finally
            {
                try
                {
                    File.Delete(jpegPath);
                }
                catch (IOException ex)
                {
                    Logger.LogDebug("Preview file {0} not deleted: {1}", jpegPath, ex.Message);
                }
            }
        }
    }
}
