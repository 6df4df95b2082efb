// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: the enums its
// callers name. Members spelled differently by different callers are aliases of one value.
namespace P1.ImageSdk
{
    public enum BitmapFormat
    {
        FORMAT_8BIT_BGR,
        FORMAT_16BIT_BGR,
        Bit8 = FORMAT_8BIT_BGR,
        Bit16 = FORMAT_16BIT_BGR
    }

    public enum BitDepth
    {
        BitDepth8,
        BitDepth16
    }

    public enum TiffTileSize
    {
        SIZE_0,
        SIZE_256,
        SIZE_512,
        SIZE_1024,
        SIZE_2048
    }

    public enum TiffCompressionScheme
    {
        None,
        LZW
    }

    public enum DistortionParamType
    {
        Off,
        On
    }

    public enum StitcherResult
    {
        OK,
        Aborted,
        AccuracyNotReached,
        InvalidCalibration,
        InvalidParameter,
        NoAccuracy,
        NoResult,
        NotEnoughFinePoints,
        NotEnoughTiePoints,
        ProcessingError,
        ReducedAccuracy
    }

    public enum StackerResult
    {
        OK,
        InvalidParameter,
        NoResult
    }
}
