// Stand-in for the vendor raw-image SDK (P1.ImageSdk), which can't be had here: the conversion and
// output settings. ConvertConfig's serialized form is the stand-in's own: plain JSON of its
// settings, e.g. {"OutputFormat":"Bit16","GeometricCorrectionEnabled":true,
// "GeometricCorrection":{"c":35.5,"h":0.1}}; every property is optional. The stand-in has no lens
// model, so the geometric correction is carried through, not applied to the pixels; so are the
// output scale, aerial dehazing, clarity and sharpening settings.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace P1.ImageSdk
{
    public class GeometricCorrection
    {
        public double c;
        public double h;
    }

    public class ConvertConfig
    {
        private static readonly JsonSerializerOptions _options = new()
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        [JsonInclude]
        public BitmapFormat OutputFormat { get; private set; } = BitmapFormat.Bit16;

        [JsonInclude]
        public bool GeometricCorrectionEnabled { get; private set; } = true;

        [JsonInclude]
        public GeometricCorrection GeometricCorrection { get; private set; } = new();

        public static ConvertConfig Deserialize(string serialized)
        {
            return JsonSerializer.Deserialize<ConvertConfig>(serialized, _options)
                ?? throw new ArgumentException("ConvertConfig is null", nameof(serialized));
        }

        public string Serialize()
        {
            return JsonSerializer.Serialize(this, _options);
        }

        public void SetOutputFormat(BitmapFormat format)
        {
            OutputFormat = format;
        }

        public void SetGeometricCorrectionEnabled(bool enabled)
        {
            GeometricCorrectionEnabled = enabled;
        }

        [JsonInclude]
        public double OutputScale { get; private set; } = 1.0;

        [JsonInclude]
        public float[]? AerialDehazing { get; private set; }

        [JsonInclude]
        public float[]? Clarity { get; private set; }

        [JsonInclude]
        public float[]? Sharpening { get; private set; }

        public void SetOutputScale(double scale)
        {
            OutputScale = scale;
        }

        public void SetAerialDehazing(float strength, int mode, float amount)
        {
            AerialDehazing = new[] { strength, mode, amount };
        }

        public void SetClarity(int mode, float amount)
        {
            Clarity = new[] { mode, amount };
        }

        public void SetSharpening(float amount, int radius, int threshold, int haloSuppression)
        {
            Sharpening = new[] { amount, radius, threshold, haloSuppression };
        }
    }

    public class CommonConfig
    {
        // 0 keeps the input's focal length in the output's EXIF.
        public double overWriteOutputFocalLength;
        public bool includeMetricCalibration = true;
        public DistortionParamType includeDistortionParameters = DistortionParamType.Off;
        // null writes the bitmap's own bit depth.
        public BitDepth? outputBitDepth;
    }

    public class JpegConfig
    {
        public int quality = 90;
        public CommonConfig commonConfig = new();
    }

    public class TiffConfig
    {
        public TiffTileSize tileSize = TiffTileSize.SIZE_0;
        public TiffCompressionScheme compression = TiffCompressionScheme.None;
        public CommonConfig commonConfig = new();
    }
}
