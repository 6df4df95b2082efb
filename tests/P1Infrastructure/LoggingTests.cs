/*
 * Checks the static Logger facade and the log export. After MainLogSetup, messages from the facade
 * and from the Microsoft.Extensions.Logging logger kept in ApplicationLog.Logs under "Main" must
 * land in one file. ExportLogs must zip the log and config folders plus named extra folders. Each
 * test works in its own temp folder.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using P1Infrastructure.Diagnostics;
using P1Infrastructure.Logging;
using Xunit;
using Logger = P1Infrastructure.Logging.Logger;

namespace Infrastructure.Tests;

public sealed class LoggingTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("p1log").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private static string ReadShared(string path)
    {
        // The logger may still hold the file open for writing, so the read shares ReadWrite
        // access. A read allowing only shared reading would fail with a sharing violation.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    [Fact]
    public void MainLogSetup_FileGetsMessagesOfFacadeAndMsLogger()
    {
        var logFolder = Path.Combine(_folder, "Logs");
        Logger.MainLogSetup(logFolder, "", "MainLog test.txt");

        // Arguments fill the numbered placeholders. A named placeholder with no arguments is
        // written with its braces as they are.
        Logger.LogDebug("debug {0} {1}", 1, "two");
        Logger.LogInformation("braces {kept}");
        Logger.LogWarning("warning");
        // The exception's message must appear in the file along with the error line.
        Logger.LogError("failed", new InvalidOperationException("boom"));
        Assert.True(ApplicationLog.Logs.TryGetValue("Main", out var log));
        log._mslog.LogInformation("from MiroRen");

        var text = ReadShared(Path.Combine(logFolder, "MainLog test.txt"));
        Assert.Contains("[DBG] debug 1 two", text);
        Assert.Contains("[INF] braces {kept}", text);
        Assert.Contains("[WRN] warning", text);
        Assert.Contains("[ERR] failed", text);
        Assert.Contains("boom", text);
        Assert.Contains("from MiroRen", text);
    }

    [Fact]
    public void ExportLogs_ZipHoldsLogsConfigAndExtraFolders()
    {
        void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        Write(Path.Combine(_folder, "Logs", "MainLog 1.txt"), "log");
        Write(Path.Combine(_folder, "Config", "Backup", "settings.json"), "{}");
        Write(Path.Combine(_folder, "Recipes", "r.json"), "recipe");
        // The zip is written into the log folder itself here, so it must not pack itself.
        var extra = new Dictionary<string, string> { ["Recipe"] = Path.Combine(_folder, "Recipes"), ["Camera Logs"] = Path.Combine(_folder, "none") };

        // The missing Camera Logs folder adds no entries. Files from each extra folder go under
        // its dictionary key.
        DiagnosticLogsExport.ExportLogs(Path.Combine(_folder, "Logs"), Path.Combine(_folder, "Config"), Path.Combine(_folder, "Logs"), extra);

        var zip = Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Logs"), "*.zip"));
        using var archive = ZipFile.OpenRead(zip);
        // Entries are sorted and use forward slashes, so the archive's own order doesn't matter.
        Assert.Equal(new[] { "Config/Backup/settings.json", "Logs/MainLog 1.txt", "Recipe/r.json" },
            archive.Entries.Select(e => e.FullName).Order());
        using var reader = new StreamReader(archive.GetEntry("Recipe/r.json")!.Open());
        Assert.Equal("recipe", reader.ReadToEnd());
    }
}
