/*
 * Gives each test a temporary folder and writes small PNG images there under the names the
 * converter is told to read. It runs the converter's non-public static Main through reflection
 * with Console.Out redirected, so the exit code and printed text come back as values. Decode reads
 * back size and bits per pixel, and Dispose deletes the folder. Parallel test runs are off for the
 * assembly, since the capture swaps the process-wide Console.Out.
 */
using System.Reflection;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Xmp;
using SixLabors.ImageSharp.PixelFormats;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests.ImageProcessNode;

/// <summary>Runs the converter's Main in-process with its console captured, in a temp folder of test images.</summary>
public sealed class NodeRunner : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("node").FullName;

    public string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>Writes a PNG under a raw file's name; with calibration, its XMP holds the C and H tags.</summary>
    public string MakeImage(string name, int width, int height, bool calibration = true)
    {
        using var image = new Image<Rgb24>(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Each pixel follows its coordinates, so (2, 3) gives (14, 15, 5). The byte casts
                // wrap, so red restarts after x = 36.
                image[x, y] = new Rgb24((byte)(x * 7), (byte)(y * 5), (byte)(x + y));
            }
        }
        if (calibration)
        {
            image.Metadata.XmpProfile = new XmpProfile(Encoding.UTF8.GetBytes(
                "<x:xmpmeta xmlns:x='adobe:ns:meta/'><metriccalibration:C>35.5</metriccalibration:C><metriccalibration:H>0.25</metriccalibration:H></x:xmpmeta>"));
        }
        image.SaveAsPng(Path(name));
        return Path(name);
    }

    public (int Code, string Output) Run(params string[] args)
    {
        // Main is found by name in the assembly of ProcessNodeParameters. It must stay static and
        // non-public, take one string[] and return an int. Otherwise the null-forgiven lookup or
        // the int cast fails.
        var main = typeof(global::ImageProcessNode.ProcessNodeParameters).Assembly
            .GetType("ImageProcessNode.Program")!
            .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        int code = 0;
        var output = CaptureConsole(() => code = (int)main.Invoke(null, new object[] { args })!);
        return (code, output);
    }

    /// <summary>Runs the action and returns what it printed.</summary>
    public static string CaptureConsole(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // The old writer is restored in finally, so a throwing action still leaves the console as
        // it was. The captured text is then lost with the exception.
        try
        {
            action();
            return output.ToString();
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    public static (int Width, int Height, int Bits) Decode(string path)
    {
        // Identify reads only the header. BitsPerPixel is 24 for 8-bit RGB and 48 for 16-bit RGB.
        var info = Image.Identify(path);
        return (info.Width, info.Height, info.PixelType.BitsPerPixel);
    }

    public void Dispose()
    {
        Directory.Delete(Folder, true);
    }
}
