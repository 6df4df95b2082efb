// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: converted bitmaps.
// Samples are kept at 16-bit scale; an 8-bit bitmap holds values quantised to 8 bits.
namespace P1.ImageSdk
{
    public interface IBitmapImage : IDisposable
    {
        int Width { get; }
        int Height { get; }
    }

    public class BitmapImage : IBitmapImage
    {
        internal BitmapImage(int width, int height, int channels, BitmapFormat format, ushort[] samples)
        {
            Width = width;
            Height = height;
            Channels = channels;
            Format = format;
            Samples = samples;
        }

        public int Width { get; }
        public int Height { get; }
        public int Channels { get; }
        public BitmapFormat Format { get; }
        internal ushort[] Samples { get; private set; }

        internal ushort Sample(int x, int y, int channel)
        {
            return Samples[(y * Width + x) * Channels + channel];
        }

        public void Dispose()
        {
            Samples = Array.Empty<ushort>();
        }
    }

    public class HugeBitmapImage : BitmapImage
    {
        internal HugeBitmapImage(int width, int height, int channels, BitmapFormat format, ushort[] samples)
            : base(width, height, channels, format, samples)
        {
        }
    }
}
