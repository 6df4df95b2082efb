/*
 * Tests ProgramArguments parsing of named values, flags, name=value forms and @ argument files. It
 * also tests the fallback of Strings.Lookup when no resource matches.
 */
using System.Globalization;
using System.Resources;
using P1Infrastructure.Localization;
using P1Infrastructure.Utils;
using Xunit;

namespace Infrastructure.Tests;

public sealed class UtilsTests
{
    /// <summary>
    /// The rows cover a separate value, a split at the first '=' only, and a quoted value with its
    /// quotes removed. A flag followed by another name, or at the end, reads as empty. A repeated
    /// name keeps its last value.
    /// </summary>
    [Theory]
    [InlineData(new[] { "-File", "list.json", "-Nadir", "1" }, "-File", "list.json")]
    [InlineData(new[] { "-File=a=b.json" }, "-File", "a=b.json")]
    [InlineData(new[] { "-File=\"a b.json\"" }, "-File", "a b.json")]
    [InlineData(new[] { "-Debug", "-File", "x" }, "-Debug", "")]
    [InlineData(new[] { "-File", "x", "-Debug" }, "-Debug", "")]
    [InlineData(new[] { "-File", "x", "-File", "y" }, "-File", "y")]
    public void ProgramArguments_ParsesValuesAndFlags(string[] args, string name, string expected)
    {
        var arguments = new ProgramArguments(args);

        Assert.True(arguments.IsNamedParameter(name));
        Assert.True(arguments.TryGetNamedParameter(name, out var value));
        Assert.Equal(expected, value);
        Assert.False(arguments.TryGetNamedParameter("-Missing", out _));
    }

    [Fact]
    public void ProgramArguments_ReadsAtFileSkippingCommentsAndMissingFiles()
    {
        var file = Path.GetTempFileName();
        // The @ file holds one argument per line. The # line and the empty line are skipped, so
        // -OutputFolder takes "out dir" with its space.
        File.WriteAllLines(file, new[] { "# comment", "-OutputFolder", "", "out dir", "-Nadir=1" });
        try
        {
            // The missing @ file is ignored, and -RGB 0 reads false over the default true.
            var arguments = new ProgramArguments(new[] { "@" + file, "@/no/such/file", "-RGB", "0" });

            Assert.Equal("out dir", arguments.GetNamedParameter("-OutputFolder"));
            Assert.True(arguments.GetNamedParameterAsBool("-Nadir", false));
            Assert.False(arguments.GetNamedParameterAsBool("-RGB", true));
            Assert.False(arguments.IsNamedParameter("# comment"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    private sealed class TableResources : ResourceManager
    {
        /// <summary>
        /// Only Generic.Close resolves, so the key is the category and the text joined by a dot.
        /// </summary>
        public override string? GetString(string name, CultureInfo? culture) => name == "Generic.Close" ? "Schließen" : null;
    }

    [Theory]
    [InlineData(true, "Generic", "Close", "Schließen")]
    [InlineData(true, "StatusBar", "Close", "Close")]
    [InlineData(false, "Generic", "Close", "Close")]
    public void Strings_Lookup_FindsEntryOrFallsBackToText(bool withResources, string category, string text, string expected)
    {
        // StringResourceManager is static and is set by every row. A missing key or no manager
        // returns the text itself.
        Strings.StringResourceManager = withResources ? new TableResources() : null;

        Assert.Equal(expected, Strings.Lookup(category, text));
    }
}
