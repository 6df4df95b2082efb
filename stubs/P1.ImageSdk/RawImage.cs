// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: a "raw" file is
// any image that ImageSharp decodes (PNG, TIFF, ...), whatever its extension. Its XMP packet and
// EXIF focal length are read from the image's metadata. TIFFs are written untiled, whatever
// tileSize says.
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.PixelFormats;

namespace P1.ImageSdk
{
    public class RawImage : IDisposable
    {
        private Image<Rgb48>? _image;
        private readonly string _xmp;
        private readonly double _focalLength;

        public RawImage(string path)
        {
            _image = Image.Load<Rgb48>(path);
            var xmp = _image.Metadata.XmpProfile;
            _xmp = xmp == null ? string.Empty : Encoding.UTF8.GetString(xmp.ToByteArray());
            var focal = _image.Metadata.ExifProfile?.GetValue(ExifTag.FocalLength);
            _focalLength = focal == null ? 0 : focal.Value.ToDouble();
        }

        public string GetXmpPacket()
        {
            return _xmp;
        }

        public IBitmapImage Convert(ConvertConfig config, ref double outputFocalLength)
        {
            return Convert(config, ref outputFocalLength, null, false);
        }

        /// <summary>
        /// progress gets the share done (0..1) row by row; abortOnError is accepted for the
        /// callers' sake, the stand-in has no partial results to keep.
        /// </summary>
        public IBitmapImage Convert(ConvertConfig config, ref double outputFocalLength, Action<double>? progress, bool abortOnError)
        {
            var image = _image ?? throw new ObjectDisposedException(nameof(RawImage));
            bool eightBit = config.OutputFormat == BitmapFormat.Bit8;
            var samples = new ushort[image.Width * image.Height * 3];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    var pixel = image[x, y];
                    int i = (y * image.Width + x) * 3;
                    samples[i] = Quantise(pixel.R, eightBit);
                    samples[i + 1] = Quantise(pixel.G, eightBit);
                    samples[i + 2] = Quantise(pixel.B, eightBit);
                }
                progress?.Invoke((y + 1) / (double)image.Height);
            }
            outputFocalLength = _focalLength;
            return new BitmapImage(image.Width, image.Height, 3, config.OutputFormat, samples);
        }

        public void WriteAsTiff(string path, IBitmapImage bitmap, TiffConfig config)
        {
            ObjectDisposedException.ThrowIf(_image == null, this);
            var source = (BitmapImage)bitmap;
            bool sixteenBit = config.commonConfig.outputBitDepth == null
                ? source.Format == BitmapFormat.Bit16
                : config.commonConfig.outputBitDepth == BitDepth.BitDepth16;
            TiffWriter.Write(path, source, sixteenBit, config.compression == TiffCompressionScheme.LZW);
        }

        public void WriteAsJpeg(string path, IBitmapImage bitmap, JpegConfig config)
        {
            ObjectDisposedException.ThrowIf(_image == null, this);
            var source = (BitmapImage)bitmap;
            using var image = new Image<Rgb24>(source.Width, source.Height);
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    image[x, y] = new Rgb24((byte)(source.Sample(x, y, 0) >> 8), (byte)(source.Sample(x, y, 1) >> 8), (byte)(source.Sample(x, y, 2) >> 8));
                }
            }

            var common = config.commonConfig;
            double focal = common.overWriteOutputFocalLength > 0 ? common.overWriteOutputFocalLength : _focalLength;
            if (focal > 0)
            {
                image.Metadata.ExifProfile = new ExifProfile();
                image.Metadata.ExifProfile.SetValue(ExifTag.FocalLength, new Rational(focal));
            }
            if (_xmp.Length > 0 && (common.includeMetricCalibration || common.includeDistortionParameters == DistortionParamType.On))
            {
                image.Metadata.XmpProfile = new XmpProfile(Encoding.UTF8.GetBytes(_xmp));
            }
            image.SaveAsJpeg(path, new JpegEncoder { Quality = config.quality });
        }

        private static ushort Quantise(ushort value, bool eightBit)
        {
            return eightBit ? (ushort)((value >> 8) * 257) : value;
        }

        public void Dispose()
        {
            _image?.Dispose();
            _image = null;
        }
    }
}
