// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: stitching joins
// the left and right bitmaps side by side. Tie points are the rows where the two halves meet:
// a row whose edge pixels agree within a tolerance is accepted, any other rejected. The fine
// calibration record is the geometry of the last stitch (widths and height); a record that does
// not fit the next pair is not used.
namespace P1.ImageSdk
{
    public struct StitchingMetrics
    {
        public int acceptedTiePoints;
        public int rejectedTiePoints;
    }

    public class Stitching : IDisposable
    {
        private const int kTiePointTolerance = 4096;

        private StitcherResult _lastResult = StitcherResult.NoResult;
        private byte[] _fineCalibration = Array.Empty<byte>();

        public IBitmapImage? DoStitching(RawImage leftImage, IBitmapImage leftBitmap, RawImage rightImage, IBitmapImage rightBitmap, ref StitchingMetrics metrics, ref double outputFocalLength)
        {
            return Join((BitmapImage)leftBitmap, (BitmapImage)rightBitmap, ref metrics);
        }

        public IBitmapImage? DoPasPanaStitching(RawImage leftImage, IBitmapImage leftBitmap, ConvertConfig leftConfig, RawImage rightImage, IBitmapImage rightBitmap, ConvertConfig rightConfig, bool useFineCalibration, ref StitchingMetrics metrics, ref double outputFocalLength)
        {
            if (!useFineCalibration)
            {
                _fineCalibration = Array.Empty<byte>();
            }
            return Join((BitmapImage)leftBitmap, (BitmapImage)rightBitmap, ref metrics);
        }

        public StitcherResult GetLastResult()
        {
            return _lastResult;
        }

        public byte[] GetFineCalibration()
        {
            return _fineCalibration;
        }

        public void SetFineCalibration(byte[] calibration)
        {
            _fineCalibration = calibration;
        }

        public void Dispose()
        {
            _fineCalibration = Array.Empty<byte>();
        }

        private IBitmapImage? Join(BitmapImage left, BitmapImage right, ref StitchingMetrics metrics)
        {
            if (left.Height != right.Height || left.Channels != right.Channels || left.Format != right.Format)
            {
                _lastResult = StitcherResult.InvalidParameter;
                return null;
            }

            int width = left.Width + right.Width;
            int channels = left.Channels;
            var samples = new ushort[width * left.Height * channels];
            metrics = new StitchingMetrics();
            for (int y = 0; y < left.Height; y++)
            {
                Array.Copy(left.Samples, y * left.Width * channels, samples, y * width * channels, left.Width * channels);
                Array.Copy(right.Samples, y * right.Width * channels, samples, (y * width + left.Width) * channels, right.Width * channels);
                bool agrees = Enumerable.Range(0, channels)
                    .All(c => Math.Abs(left.Sample(left.Width - 1, y, c) - right.Sample(0, y, c)) <= kTiePointTolerance);
                if (agrees)
                {
                    metrics.acceptedTiePoints++;
                }
                else
                {
                    metrics.rejectedTiePoints++;
                }
            }

            _fineCalibration = new[] { left.Width, right.Width, left.Height }.SelectMany(BitConverter.GetBytes).ToArray();
            _lastResult = StitcherResult.OK;
            return new BitmapImage(width, left.Height, channels, left.Format, samples);
        }
    }
}
