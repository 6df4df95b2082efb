/*
 * Tests DataEvent notification and DataEventStorage persistence. Settings registers four typed
 * events in one group of a storage that writes settings.json under Config, with backups in
 * Config/Backup. A second Settings registered over the same folders reads the values back.
 * Recorder logs each handler call with the id passed at Subscribe.
 */
using System.Text.Json.Nodes;
using P1Infrastructure.DataEvents;
using P1Infrastructure.DataEventStorage;
using Xunit;

namespace Infrastructure.Tests;

public sealed class DataEventTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("p1settings").FullName;
    private string Config => Path.Combine(_folder, "Config");
    private string Backup => Path.Combine(_folder, "Config", "Backup");

    public void Dispose() => Directory.Delete(_folder, true);

    private sealed class Recorder : IDataEventHandler
    {
        public List<(int, DataEventBase)> Calls { get; } = new();
        public void HandleDataEvent(int clientId, DataEventBase dataEvent) => Calls.Add((clientId, dataEvent));
    }

    private sealed class Settings
    {
        public DataEvent<int> ThumbnailWidth { get; } = new(100);
        public DataEvent<DayOfWeek> ProcessType { get; } = new(DayOfWeek.Monday);
        public DataEvent<Guid> SelectedProcessRecipe { get; } = new();
        public DataEvent<List<string>> ExpectedCameraList { get; } = new(new List<string>());

        public DataEventStorage Register(bool firstTimeRun, string config, string backup)
        {
            var storage = new DataEventStorage(firstTimeRun, config, backup, "settings");
            storage.AddGroup("Settings", "General settings", true);
            // The stored key may differ from the property: ThumbnailWidth is stored as
            // ThumbnailSize and SelectedProcessRecipe as SelectedProcessRecipeId. These keys are
            // what a later run looks up.
            storage.RegisterDataEvent(ThumbnailWidth, "ThumbnailSize", "Settings");
            storage.RegisterDataEvent(ProcessType, nameof(ProcessType), "Settings");
            storage.RegisterDataEvent(SelectedProcessRecipe, "SelectedProcessRecipeId", "Settings");
            storage.RegisterDataEvent(ExpectedCameraList, nameof(ExpectedCameraList), "Settings");
            return storage;
        }
    }

    [Fact]
    public void DataEvent_NotifiesSubscribersWithTheirIds_OnChangeAndSignal()
    {
        var evt = new DataEvent<bool>();
        var first = new Recorder();
        var second = new Recorder();
        evt.Subscribe(first, 7);
        evt.Subscribe(second, 9);

        // The two equal assignments notify once, and Signal notifies again with no change. So each
        // subscriber sees two calls, each with its own id.
        evt.Data = true;
        evt.Data = true;
        evt.Signal();

        Assert.Equal(new[] { (7, (DataEventBase)evt), (7, evt) }, first.Calls);
        Assert.Equal(new[] { (9, (DataEventBase)evt), (9, evt) }, second.Calls);
    }

    [Fact]
    public void DataEvent_ListIsHandedOutAsCopy_SoReadEditAssignNotifies()
    {
        var evt = new DataEvent<List<string>>(new List<string> { "a", "b" });
        var recorder = new Recorder();
        evt.Subscribe(recorder, 1);

        // Data hands out a copy, so removing from list while enumerating another read doesn't
        // break the loop. The event keeps a, b until list is assigned back, and that assignment is
        // the only notification.
        var list = evt.Data;
        foreach (var id in evt.Data)
        {
            list.Remove(id);
        }
        Assert.Equal(new[] { "a", "b" }, evt.Data);
        evt.Data = list;

        Assert.Empty(evt.Data);
        Assert.Single(recorder.Calls);
    }

    [Fact]
    public void Storage_ValuesWrittenByOneAreReadBackByANewOneUnderTheGivenKeys()
    {
        var written = new Settings();
        var storage = written.Register(true, Config, Backup);
        var recipe = Guid.NewGuid();
        written.ThumbnailWidth.Data = 250;
        written.ProcessType.Data = DayOfWeek.Friday;
        written.SelectedProcessRecipe.Data = recipe;
        written.ExpectedCameraList.Data = new List<string> { "cam1" };

        // Values sit under the group name, then Values, in registration order with the given keys.
        var values = JsonNode.Parse(File.ReadAllText(Path.Combine(Config, "settings.json")))!["Settings"]!["Values"]!.AsObject();
        Assert.Equal(new[] { "ThumbnailSize", "ProcessType", "SelectedProcessRecipeId", "ExpectedCameraList" }, values.Select(v => v.Key));

        var read = new Settings();
        read.Register(false, Config, Backup);
        Assert.Equal(250, read.ThumbnailWidth.Data);
        Assert.Equal(DayOfWeek.Friday, read.ProcessType.Data);
        Assert.Equal(recipe, read.SelectedProcessRecipe.Data);
        Assert.Equal(new[] { "cam1" }, read.ExpectedCameraList.Data);

        // After CreateBackup(true), Backup holds a copy identical to settings.json plus one more
        // settings*.json file.
        storage.CreateBackup(true);
        Assert.Equal(File.ReadAllText(Path.Combine(Config, "settings.json")), File.ReadAllText(Path.Combine(Backup, "settings.json")));
        Assert.Equal(2, Directory.GetFiles(Backup, "settings*.json").Length);
    }

    [Theory]
    [InlineData(false, 250)]
    [InlineData(true, 100)]
    public void Storage_MissingFileIsRestoredFromBackupUnlessFirstRun(bool firstTimeRun, int expected)
    {
        var written = new Settings();
        var storage = written.Register(true, Config, Backup);
        written.ThumbnailWidth.Data = 250;
        storage.CreateBackup();
        // With settings.json gone, a non-first run reads 250 from the backup. A first run ignores
        // the backup and keeps the default 100.
        File.Delete(Path.Combine(Config, "settings.json"));

        var read = new Settings();
        read.Register(firstTimeRun, Config, Backup);

        Assert.Equal(expected, read.ThumbnailWidth.Data);
    }

    [Fact]
    public void Storage_UnreadableValueKeepsDefault_AndUnknownGroupThrows()
    {
        Directory.CreateDirectory(Config);
        // ThumbnailSize holds a string where an int is expected, and Old is a key that no event
        // registers.
        File.WriteAllText(Path.Combine(Config, "settings.json"), "{\"Settings\":{\"Values\":{\"ThumbnailSize\":\"wide\",\"Old\":5}}}");

        var read = new Settings();
        var storage = read.Register(false, Config, Backup);
        // This change rewrites the file, and the unregistered Old key must survive that write. The
        // unreadable value leaves ThumbnailWidth at its default 100.
        read.ProcessType.Data = DayOfWeek.Sunday;

        Assert.Equal(100, read.ThumbnailWidth.Data);
        Assert.Equal(5, (int)JsonNode.Parse(File.ReadAllText(Path.Combine(Config, "settings.json")))!["Settings"]!["Values"]!["Old"]!);
        // Registering into a group that was never added throws ArgumentException.
        Assert.Throws<ArgumentException>(() => storage.RegisterDataEvent(new DataEvent<bool>(), "X", "Camera Settings"));
    }
}
