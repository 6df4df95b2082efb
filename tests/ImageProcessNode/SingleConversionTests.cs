/*
 * Covers the single-file mode, where Main takes one JSON argument naming input, output, file type
 * and a serialized convert config. The tests check exit codes, printed lines and decoded outputs.
 * Every test runs in its own NodeRunner folder.
 */
namespace Program.Tests.ImageProcessNode;

public class SingleConversionTests
{
    [Fact]
    public void ConvertsRawFileToSixteenBitTiffAndJpeg()
    {
        using var node = new NodeRunner();
        var input = node.MakeImage("in.IIQ", 40, 30);

        // The doubled braces are literal braces in the interpolated JSON. TiffOutputFormat 1 is
        // expected to give a 16-bit TIFF of 48 bits per pixel, while the JPEG decodes at 24.
        var tiff = node.Run($"{{\"InputFile\":\"{input}\",\"OutputFile\":\"{node.Path("out.tif")}\",\"FileType\":\"TIF\",\"ConvertConfigSerialized\":\"{{}}\",\"TiffOutputFormat\":1}}");
        var jpeg = node.Run($"{{\"InputFile\":\"{input}\",\"OutputFile\":\"{node.Path("out.jpg")}\",\"FileType\":\"JPG\",\"ConvertConfigSerialized\":\"{{}}\",\"JpegQuality\":90}}");

        Assert.Equal(0, tiff.Code);
        Assert.Contains("16-bit", tiff.Output);
        Assert.Equal((40, 30, 48), NodeRunner.Decode(node.Path("out.tif")));
        Assert.Equal(0, jpeg.Code);
        Assert.Contains("Jpeg quality: 90", jpeg.Output);
        Assert.Equal((40, 30, 24), NodeRunner.Decode(node.Path("out.jpg")));
    }

    /// <summary>
    /// Malformed JSON and an unparsable convert config both give 9, and the JSON literal null gives
    /// 1. Rows with InputFile, OutputFile, ConvertConfigSerialized or FileType null give 2 to 5 in
    /// that order. Lower-case tif gives 6, a missing input 7, and an existing output file 8.
    /// </summary>
    [Theory]
    [InlineData("{bad", 9)]
    [InlineData("null", 1)]
    [InlineData("{\"InputFile\":null}", 2)]
    [InlineData("{\"OutputFile\":null}", 3)]
    [InlineData("{\"ConvertConfigSerialized\":null}", 4)]
    [InlineData("{\"FileType\":null}", 5)]
    [InlineData("{\"FileType\":\"tif\"}", 6)]
    [InlineData("{\"InputFile\":\"missing.IIQ\",\"FileType\":\"TIF\",\"ConvertConfigSerialized\":\"{}\"}", 7)]
    [InlineData("{\"InputFile\":\"IN\",\"OutputFile\":\"OUT\",\"FileType\":\"TIF\",\"ConvertConfigSerialized\":\"{}\"}", 8)]
    [InlineData("{\"InputFile\":\"IN\",\"OutputFile\":\"new.tif\",\"FileType\":\"TIF\",\"ConvertConfigSerialized\":\"not json\"}", 9)]
    public void ErrorPathsReturnTheirCodes(string json, int expected)
    {
        using var node = new NodeRunner();
        var input = node.MakeImage("in.IIQ", 8, 8);
        File.WriteAllText(node.Path("exists.tif"), "old");

        // IN and OUT become the real input and the pre-written exists.tif. No row may change that
        // file's text.
        var (code, _) = node.Run(json.Replace("IN", input).Replace("OUT", node.Path("exists.tif")));

        Assert.Equal(expected, code);
        Assert.Equal("old", File.ReadAllText(node.Path("exists.tif")));
    }

    [Fact]
    public void FileTypeNoneConvertsAndWritesNothing()
    {
        using var node = new NodeRunner();
        var input = node.MakeImage("in.IIQ", 8, 8);

        var (code, output) = node.Run($"{{\"InputFile\":\"{input}\",\"OutputFile\":\"{node.Path("none.tif")}\",\"FileType\":\"None\",\"ConvertConfigSerialized\":\"{{}}\"}}");

        // FileType None still converts and exits 0, but prints that it skips writing and leaves no
        // file.
        Assert.Equal(0, code);
        Assert.Contains("Skip file writing", output);
        Assert.False(File.Exists(node.Path("none.tif")));
    }
}
