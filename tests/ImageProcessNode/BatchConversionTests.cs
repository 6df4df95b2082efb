/*
 * Runs the batch converter end to end. Each test writes images with NodeRunner and wraps IIQFile
 * entries into CapturePoints. It writes them to list.json as an IIQFileList and runs Main with
 * -File and -OutputFolder. It then checks the printed status lines, plus the width, height and
 * bits per pixel of the TIFFs in the out folder. File and RunList carry the shared setup, and Out
 * names an output file.
 */
using global::ImageProcessNode.BatchProcessing;

namespace Program.Tests.ImageProcessNode;

public class BatchConversionTests
{
    /// <summary>
    /// Builds one list entry with an empty-object convert config. Position follows nadir: a nadir
    /// file gets kNadir and any other file gets kFront. FullPath points into the runner's folder,
    /// so the converter reads the image MakeImage wrote. Groups default to 0, which the tests keep
    /// on files meant to convert alone.
    /// </summary>
    private static IIQFile File(NodeRunner node, string name, string color = "RGB", bool nadir = true, int head = 0, int stitching = 0, int stacking = 0)
    {
        return new IIQFile
        {
            IsNadir = nadir,
            ColorType = color,
            Position = nadir ? IIQFile.kNadir : IIQFile.kFront,
            HeadNo = head,
            StitchingGroup = stitching,
            StackingGroup = stacking,
            FileName = name,
            FullPath = node.Path(name),
            SerializedConvertConfig = "{}"
        };
    }

    /// <summary>
    /// Writes the list as format 1, then runs Main with the list and out folder first and the extra
    /// switches after them. It returns the exit code and all printed text.
    /// </summary>
    private static (int Code, string Output) RunList(NodeRunner node, IEnumerable<CapturePoint> points, params string[] switches)
    {
        var list = new IIQFileList { Format = 1, CapturePoints = points.ToList() };
        System.IO.File.WriteAllText(node.Path("list.json"), list.Serialize());
        return node.Run(new[] { "-File", node.Path("list.json"), "-OutputFolder", node.Path("out") }.Concat(switches).ToArray());
    }

    private static string Out(NodeRunner node, string name) => System.IO.Path.Combine(node.Path("out"), name);

    [Fact]
    public void ConvertsObliquesStitchesNadirPairAndStacks()
    {
        using var node = new NodeRunner();
        node.MakeImage("rgb0.IIQ", 20, 10);
        node.MakeImage("rgb1.IIQ", 20, 10);
        node.MakeImage("nir.IIQ", 40, 10);
        node.MakeImage("front.IIQ", 12, 8);
        var point = new CapturePoint
        {
            Line = 1,
            Number = 1,
            IIQFiles =
            {
                File(node, "rgb0.IIQ", head: 0, stitching: 1, stacking: 1),
                File(node, "rgb1.IIQ", head: 1, stitching: 1, stacking: 1),
                File(node, "nir.IIQ", "NIR", stacking: 1),
                File(node, "front.IIQ", nadir: false)
            }
        };

        // All product switches are on, with -BitDepth 8. The two RGB heads share stitching group
        // 1, so rgb0.tiff is one 40 x 10 image made from 20 + 20. The front file converts alone at
        // its own 12 x 8. The stacked products share stacking group 1 with the 40-wide NIR file
        // and are named after the first RGB file.
        var (code, output) = RunList(node, new[] { point }, "-Nadir", "1", "-Oblique", "1", "-RGB", "1", "-NIR", "1", "-CIR3", "1", "-CIR4", "1", "-NDVI", "1", "-BitDepth", "8");

        Assert.Equal(0, code);
        Assert.Contains("1.1 success", output);
        Assert.Equal((40, 10, 24), NodeRunner.Decode(Out(node, "rgb0.tiff")));
        Assert.Equal((12, 8, 24), NodeRunner.Decode(Out(node, "front.tiff")));
        Assert.Equal((40, 10, 24), NodeRunner.Decode(Out(node, "rgb0_Cir3.tiff")));
        // At 8 bits, three channels give 24 bits per pixel, while the _Cir4 output decodes at 32.
        Assert.Equal((40, 10, 32), NodeRunner.Decode(Out(node, "rgb0_Cir4.tiff")));
        Assert.Equal((40, 10, 24), NodeRunner.Decode(Out(node, "rgb0_Ndvi.tiff")));
    }

    /// <summary>
    /// The five points are 1.1, 1.2, 2.1, 2.2 and 2.3. -Points takes single points and ranges such
    /// as 2.1-2. In the third row no entry picks an existing point, 1.3-2 included, so all five are
    /// skipped. With both switches the selections add up. An unusable entry like y is passed over.
    /// </summary>
    [Theory]
    [InlineData(new[] { "-Lines", "2" }, "2.1 2.2 2.3", 2)]
    [InlineData(new[] { "-Points", "1.2,2.1-2" }, "1.2 2.1 2.2", 2)]
    [InlineData(new[] { "-Points", "12.3-5,x.1,1.x,1.3-2" }, "", 5)]
    [InlineData(new[] { "-Lines", "1,y", "-Points", "2.3" }, "1.1 1.2 2.3", 2)]
    [InlineData(new string[0], "1.1 1.2 2.1 2.2 2.3", 0)]
    public void LinesAndPointsFilterCapturePoints(string[] filter, string expected, int skipped)
    {
        using var node = new NodeRunner();
        var points = new List<CapturePoint>();
        foreach (var (line, number) in new[] { (1, 1), (1, 2), (2, 1), (2, 2), (2, 3) })
        {
            node.MakeImage($"p{line}_{number}.IIQ", 4, 4);
            points.Add(new CapturePoint { Line = line, Number = number, IIQFiles = { File(node, $"p{line}_{number}.IIQ", nadir: false) } });
        }

        var (_, output) = RunList(node, points, new[] { "-Oblique", "1", "-RGB", "1" }.Concat(filter).ToArray());

        // A point counts as converted only if its own TIFF exists, listed in the list's order.
        var converted = points.Where(p => System.IO.File.Exists(Out(node, $"p{p.Line}_{p.Number}.tiff"))).Select(p => $"{p.Line}.{p.Number}");
        Assert.Equal(expected, string.Join(" ", converted));
        // With skipped 0, the text "Skipped 0 capture points" must not appear at all.
        Assert.Equal(skipped > 0, output.Contains($"Skipped {skipped} capture points"));
    }

    [Fact]
    public void StitchingGroupOfOneHeadFallsBackToSingleConversion()
    {
        using var node = new NodeRunner();
        node.MakeImage("alone.IIQ", 20, 10);
        // Stitching group 4 holds only this head, so the expected result is a note and a plain
        // conversion at 20 x 10. With no -BitDepth switch, the output decodes at 48 bits per
        // pixel.
        var point = new CapturePoint { Line = 1, Number = 1, IIQFiles = { File(node, "alone.IIQ", head: 0, stitching: 4) } };

        var (_, output) = RunList(node, new[] { point }, "-Nadir", "1", "-RGB", "1");

        Assert.Contains("Stitching Group contains 1 files, and will not be stitched", output);
        Assert.Contains("1.1 success", output);
        Assert.Equal((20, 10, 48), NodeRunner.Decode(Out(node, "alone.tiff")));
    }

    [Theory]
    [InlineData(1, 1, 20, "success")]
    [InlineData(1, 2, 40, "success")]
    [InlineData(2, 1, 40, "success")]
    [InlineData(2, 2, 0, "Wrong number of files for stacking 2 RGB files and 2 NIR files")]
    [InlineData(0, 1, 0, "Wrong number of files for stacking 0 RGB files and 1 NIR files")]
    public void StackingScenarioFollowsTheFileCounts(int rgbCount, int nirCount, int width, string expected)
    {
        using var node = new NodeRunner();
        var files = new List<IIQFile>();
        // This is the width a lone file needs to match a stitched pair. If either colour has two
        // 20-wide heads, the other colour's single file is 40 wide and the output is 40. With one
        // file of each colour, both files are 20 wide.
        int pairWidth = rgbCount == 2 || nirCount == 2 ? 40 : 20;
        for (int head = 0; head < rgbCount; head++)
        {
            node.MakeImage($"rgb{head}.IIQ", rgbCount == 2 ? 20 : pairWidth, 10);
            // Only a two-head RGB set gets stitching group 1, and a NIR pair gets group 2, so the
            // colours never stitch together. Every file shares stacking group 1.
            files.Add(File(node, $"rgb{head}.IIQ", head: head, stitching: rgbCount == 2 ? 1 : 0, stacking: 1));
        }
        for (int head = 0; head < nirCount; head++)
        {
            node.MakeImage($"nir{head}.IIQ", nirCount == 2 ? 20 : pairWidth, 10);
            files.Add(File(node, $"nir{head}.IIQ", "NIR", head: head, stitching: nirCount == 2 ? 2 : 0, stacking: 1));
        }

        var (_, output) = RunList(node, new[] { new CapturePoint { Line = 1, Number = 1, IIQFiles = files } }, "-NDVI", "1");

        Assert.Contains(expected, output);
        Assert.Equal(width > 0, System.IO.File.Exists(Out(node, "rgb0_Ndvi.tiff")));
        // The failing rows expect the printed error and no file, so width 0 never reaches Decode.
        if (width > 0)
        {
            Assert.Equal((width, 10, 48), NodeRunner.Decode(Out(node, "rgb0_Ndvi.tiff")));
        }
    }

    [Fact]
    public void StackingWithoutCalibrationReportsIt()
    {
        using var node = new NodeRunner();
        // Both RGB heads lack the XMP calibration block while the NIR file keeps it. The -CIR3
        // stacking is expected to fail and to be reported by line and number as 3.7.
        node.MakeImage("rgb0.IIQ", 20, 10, calibration: false);
        node.MakeImage("rgb1.IIQ", 20, 10, calibration: false);
        node.MakeImage("nir.IIQ", 40, 10);
        var point = new CapturePoint
        {
            Line = 3,
            Number = 7,
            IIQFiles =
            {
                File(node, "rgb0.IIQ", head: 0, stitching: 1, stacking: 1),
                File(node, "rgb1.IIQ", head: 1, stitching: 1, stacking: 1),
                File(node, "nir.IIQ", "NIR", stacking: 1)
            }
        };

        var (_, output) = RunList(node, new[] { point }, "-CIR3", "1");

        Assert.Contains("Unable to get Australis calibration", output);
        Assert.Contains("3.7 failed", output);
    }

    [Fact]
    public void ExistingOutputsAreKeptWithoutOverwrite()
    {
        using var node = new NodeRunner();
        node.MakeImage("single.IIQ", 8, 8);
        node.MakeImage("left.IIQ", 8, 8);
        node.MakeImage("right.IIQ", 8, 8);
        // Text files take the output names of the lone oblique and the stitched pair before the
        // run. The pair's output is named after its first head.
        Directory.CreateDirectory(node.Path("out"));
        System.IO.File.WriteAllText(Out(node, "single.tiff"), "old");
        System.IO.File.WriteAllText(Out(node, "left.tiff"), "old");
        var point = new CapturePoint
        {
            Line = 1,
            Number = 1,
            IIQFiles = { File(node, "single.IIQ", nadir: false), File(node, "left.IIQ", head: 0, stitching: 1), File(node, "right.IIQ", head: 1, stitching: 1) }
        };

        // Without -Overwrite, the point still reports success and both files keep their text.
        var kept = RunList(node, new[] { point }, "-Nadir", "1", "-Oblique", "1", "-RGB", "1");
        Assert.Contains("1.1 success", kept.Output);
        Assert.Equal("old", System.IO.File.ReadAllText(Out(node, "single.tiff")));
        Assert.Equal("old", System.IO.File.ReadAllText(Out(node, "left.tiff")));

        RunList(node, new[] { point }, "-Nadir", "1", "-Oblique", "1", "-RGB", "1", "-Overwrite", "1");
        // Two 8-wide heads give 16 x 8 at the default 48 bits per pixel.
        Assert.Equal((16, 8, 48), NodeRunner.Decode(Out(node, "left.tiff")));
    }

    [Fact]
    public void FileListRoundTripsAndReportsBadJson()
    {
        var list = new IIQFileList { Format = 2, IsPasPana = true, iXProcessVersion = "1.2" };
        list.CapturePoints.Add(new CapturePoint { Line = 4, Number = 9, IIQFiles = { new IIQFile { ColorType = "NIR", HeadNo = 1, StitchingGroup = 2, StackingGroup = 3, UniqueId = "u", SerializedConvertConfig = "{}" } } });

        var copy = IIQFileList.Deserialize(list.Serialize())!;
        // An unknown property holding nested names that real types also use is spliced in before
        // Format, Line and IsNadir. That way the list, the point and the file each meet it once.
        // Serializing again must match the original, so the extras are dropped without touching
        // real fields.
        var extra = "\"Extra\":{\"Number\":8,\"x\":[1,{\"HeadNo\":2}]},";
        var withExtras = IIQFileList.Deserialize(list.Serialize().Replace("\"Format\"", extra + "\"Format\"").Replace("\"Line\"", extra + "\"Line\"").Replace("\"IsNadir\"", extra + "\"IsNadir\""))!;
        IIQFileList? broken = null;
        // Truncated JSON must print an error and return null rather than throw.
        var output = NodeRunner.CaptureConsole(() => broken = IIQFileList.Deserialize("{\"Format\":1,\"CapturePoints\":[{\"Line\":1"));
        using var node = new NodeRunner();
        var missing = node.Run("-File", node.Path("missing.json"), "-OutputFolder", node.Path("out"));

        Assert.Equal(list.Serialize(), copy.Serialize());
        Assert.Equal(list.Serialize(), withExtras.Serialize());
        Assert.Equal(3, copy.CapturePoints[0].IIQFiles[0].StackingGroup);
        Assert.Null(broken);
        Assert.StartsWith("ERROR: Cannot deserialize IIQFileList. Exception:", output);
        Assert.Contains($"ERROR: Cannot find file {node.Path("missing.json")}", missing.Output);
    }
}
