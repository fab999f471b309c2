/*
 * Exercises the SQLite channel repository and the file logger, each test working in its own
 * temporary folder that Dispose removes. Channels are upserted, renamed, deleted and then reloaded
 * through a second repository opened on the same folder, which proves the data reached disk.
 * Export writes a JSON backup that is validated and restored into a different folder, and
 * malformed backups must be refused without touching the channels already stored. The log test
 * reads the daily file and the EntryWritten events side by side.
 */
using IPVideoTranscoder.Data;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Models;

namespace IPVideoTranscoder.Tests;

public sealed class DataAndLogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh folder and none sees
    /// another's database.
    /// </summary>
    private readonly string _folder = TestFolder.Create();

    public void Dispose() => TestFolder.Delete(_folder);

    /// <summary>
    /// InitializeAsync runs before any other call on every repository here, including the second
    /// one opened later on the same folder.
    /// </summary>
    private async Task<SqliteChannelRepository> RepositoryAsync(string folder)
    {
        var repository = new SqliteChannelRepository(folder);
        await repository.InitializeAsync();
        return repository;
    }

    /// <summary>
    /// Every option group holds a non-default value, so a round trip that dropped or defaulted a
    /// column would change a field the asserts read.
    /// </summary>
    private static TranscodeChannel Channel(string name) => new()
    {
        Name = name, InputType = InputType.Srt, SourceUrl = "srt://src:9000", OutputType = OutputType.Udp, DestinationUrl = "udp://239.1.1.1:1234",
        Video = new VideoOptions { Codec = VideoCodec.H265, BitrateKbps = 2500, Width = 1280, Height = 720, Preset = "fast" },
        Audio = new AudioOptions { Codec = AudioCodec.Mp2, BitrateKbps = 192, Channels = 1 },
    };

    [Fact]
    public async Task ChannelsRoundTripInTheOrderAddedAndUpdateInPlace()
    {
        var repository = await RepositoryAsync(_folder);
        var first = Channel("First"); var second = Channel("Second"); var third = Channel("Third");
        // After these three inserts, upserting first again must update its existing row rather
        // than add a fourth, and it must keep its place in the order.
        foreach (var channel in new[] { first, second, third }) await repository.UpsertAsync(channel);
        first.Name = "First renamed"; first.Video.Codec = VideoCodec.Av1;
        await repository.UpsertAsync(first);
        await repository.DeleteAsync(second.Id);

        // This is a new repository on the same folder, so it can only return what the first one
        // persisted.
        var loaded = await (await RepositoryAsync(_folder)).GetAllAsync();
        // The order is the order of insertion: the updated first channel still comes before third,
        // and deleted second is gone.
        Assert.Equal(["First renamed", "Third"], loaded.Select(c => c.Name));
        Assert.Equal((first.Id, InputType.Srt, VideoCodec.Av1, 1280, "fast"), (loaded[0].Id, loaded[0].InputType, loaded[0].Video.Codec, loaded[0].Video.Width, loaded[0].Video.Preset));
        Assert.Equal((AudioCodec.Mp2, 192, 1), (loaded[1].Audio.Codec, loaded[1].Audio.BitrateKbps, loaded[1].Audio.Channels));
    }

    [Fact]
    public async Task ExportThenRestoreIntoAFreshFolderGivesTheSameChannels()
    {
        var source = await RepositoryAsync(_folder);
        await source.UpsertAsync(Channel("A"));
        await source.UpsertAsync(Channel("B"));
        var backup = Path.Combine(_folder, "backup.json");
        await source.ExportAsync(backup);

        // The target starts with its own channel, Replaced, which is absent after the restore
        // below, so a restore replaces the stored set rather than merging into it.
        var target = await RepositoryAsync(Path.Combine(_folder, "fresh"));
        await target.UpsertAsync(Channel("Replaced"));
        Assert.Equal(2, await target.ValidateBackupAsync(backup));
        var restored = await target.RestoreAsync(backup);
        var expected = await source.GetAllAsync();
        // Ids are compared as well as names, so the restored channels keep the ids they were
        // exported with.
        Assert.Equal(expected.Select(c => (c.Id, c.Name, c.Video.Codec)), (await target.GetAllAsync()).Select(c => (c.Id, c.Name, c.Video.Codec)));
        Assert.Equal(2, restored.Count);
    }

    /// <summary>
    /// Each row pairs bad backup content with a fragment of the expected message: text that is not
    /// JSON, JSON without the backup shape, schema version 7, one id used twice, and a blank name.
    /// </summary>
    [Theory]
    [InlineData("not json at all", "not a readable channel backup")]
    [InlineData("{\"name\":\"x\"}", "not an IP Video Transcoder Pro channel backup")]
    [InlineData("{\"schemaVersion\":7,\"channels\":[]}", "schema version 7")]
    [InlineData("{\"schemaVersion\":1,\"channels\":[{\"id\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"name\":\"a\"},{\"id\":\"6f9619ff-8b86-d011-b42d-00cf4fc964ff\",\"name\":\"b\"}]}", "more than once")]
    [InlineData("{\"schemaVersion\":1,\"channels\":[{\"name\":\" \"}]}", "no id or name")]
    public async Task ValidateRejectsWhatCannotBeRestored(string content, string message)
    {
        var repository = await RepositoryAsync(_folder);
        await repository.UpsertAsync(Channel("Kept"));
        var path = Path.Combine(_folder, "bad.json");
        File.WriteAllText(path, content);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => repository.ValidateBackupAsync(path));
        Assert.Contains(message, error.Message);
        await Assert.ThrowsAsync<InvalidDataException>(() => repository.RestoreAsync(path));
        // The one channel stored before the failed restore is still the only one, so a rejected
        // restore leaves storage as it was.
        Assert.Equal("Kept", Assert.Single(await repository.GetAllAsync()).Name);
    }

    [Fact]
    public void AppLogWritesADailyFileAndRaisesEachEntry()
    {
        var log = new AppLog(Path.Combine(_folder, "Logs"));
        var entries = new List<LogEntry>();
        log.EntryWritten += (_, entry) => entries.Add(entry);
        log.Information("Started");
        log.Error(new InvalidOperationException("boom"), "Channel failed");
        // The file is read straight after the two calls and only one file may match app-*.log, so
        // both entries must already be on disk in the same daily file.
        var text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Logs"), "app-*.log")));
        Assert.Contains("[Information] Started", text);
        Assert.Contains("[Error] Channel failed: System.InvalidOperationException: boom", text);
        Assert.Equal(["Information", "Error"], entries.Select(e => e.Level));
        // The event message carries only the exception's Message, while the file line also names
        // the exception type.
        Assert.Equal("Channel failed: boom", entries[1].Message);
    }
}
