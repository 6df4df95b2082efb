// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: stacking of a
// colour (RGB) and a near-infrared (NIR) bitmap of the same size into CIR3 (NIR, R, G), CIR4
// (R, G, B, NIR) and NDVI ((NIR - R) / (NIR + R), scaled from -1..1 to grey). The NIR value is
// the NIR bitmap's first channel. The lens corrections are carried for the callers' sake; the
// stand-in has no lens model.
namespace P1.ImageSdk
{
    public class StackingOutput
    {
        public bool hasIrgBitmap;
        public bool hasRgbiBitmap;
        public bool hasNdviBitmap;
        public HugeBitmapImage? IrgBitmap;
        public HugeBitmapImage? RgbiBitmap;
        public HugeBitmapImage? NdviBitmap;
    }

    public class Stacking
    {
        private StackerResult _lastResult = StackerResult.NoResult;

        public void DoStacking(IBitmapImage rgbBitmap, GeometricCorrection rgbCorrection, IBitmapImage nirBitmap, GeometricCorrection nirCorrection, StackingOutput output)
        {
            var rgb = (BitmapImage)rgbBitmap;
            var nir = (BitmapImage)nirBitmap;
            if (rgb.Width != nir.Width || rgb.Height != nir.Height)
            {
                output.hasIrgBitmap = output.hasRgbiBitmap = output.hasNdviBitmap = false;
                _lastResult = StackerResult.InvalidParameter;
                return;
            }

            if (output.hasIrgBitmap)
            {
                output.IrgBitmap = Compose(rgb, nir, 3, (r, g, b, n) => new[] { n, r, g });
            }
            if (output.hasRgbiBitmap)
            {
                output.RgbiBitmap = Compose(rgb, nir, 4, (r, g, b, n) => new[] { r, g, b, n });
            }
            if (output.hasNdviBitmap)
            {
                output.NdviBitmap = Compose(rgb, nir, 3, (r, g, b, n) =>
                {
                    double ndvi = n + r == 0 ? 0 : (n - (double)r) / (n + r);
                    var grey = (ushort)Math.Round((ndvi + 1) / 2 * ushort.MaxValue);
                    return new[] { grey, grey, grey };
                });
            }
            _lastResult = StackerResult.OK;
        }

        public StackerResult GetLastResult()
        {
            return _lastResult;
        }

        private static HugeBitmapImage Compose(BitmapImage rgb, BitmapImage nir, int channels, Func<ushort, ushort, ushort, ushort, ushort[]> pixel)
        {
            var samples = new ushort[rgb.Width * rgb.Height * channels];
            for (int y = 0; y < rgb.Height; y++)
            {
                for (int x = 0; x < rgb.Width; x++)
                {
                    var values = pixel(rgb.Sample(x, y, 0), rgb.Sample(x, y, 1), rgb.Sample(x, y, 2), nir.Sample(x, y, 0));
                    values.CopyTo(samples, (y * rgb.Width + x) * channels);
                }
            }
            return new HugeBitmapImage(rgb.Width, rgb.Height, channels, rgb.Format, samples);
        }
    }
}
