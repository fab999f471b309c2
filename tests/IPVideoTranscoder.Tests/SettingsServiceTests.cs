/*
 * Tests SettingsService on a temporary folder. Loading with no settings.json writes one with
 * defaults, saved values survive a reload, and a blank theme comes back as Light. A file with an
 * older themeRevision is rewritten with theme Light and revision 21 while its other keys are kept.
 * TestFolder creates and removes the per-test folders used by several test classes.
 */
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;

namespace IPVideoTranscoder.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private readonly string _folder = TestFolder.Create();

    public void Dispose() => TestFolder.Delete(_folder);

    [Fact]
    public async Task ColdStartWritesDefaultsAndSaveRoundTrips()
    {
        var service = new SettingsService(_folder);
        await service.LoadAsync();
        Assert.Equal("Light", service.Current.Theme);
        Assert.True(File.Exists(Path.Combine(_folder, "settings.json")));

        // Theme is saved blank and reads back as Light, while the other two values come back
        // exactly as given.
        await service.SaveAsync(new AppSettings { FfmpegPath = "/opt/ffmpeg", Theme = "", ReconnectDelaySeconds = 9 });
        var reloaded = new SettingsService(_folder);
        await reloaded.LoadAsync();
        Assert.Equal(("/opt/ffmpeg", "Light", 9), (reloaded.Current.FfmpegPath, reloaded.Current.Theme, reloaded.Current.ReconnectDelaySeconds));
    }

    [Fact]
    public async Task AnOlderThemeRevisionIsMigratedToLight()
    {
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{\"theme\":\"Dark\",\"themeRevision\":3,\"autoStartChannels\":true}");
        var service = new SettingsService(_folder);
        await service.LoadAsync();
        Assert.Equal("Light", service.Current.Theme);
        Assert.True(service.Current.AutoStartChannels);
        // The file on disk is rewritten during load with the newer revision, so the migration does
        // not run again.
        Assert.Contains("\"themeRevision\": 21", File.ReadAllText(Path.Combine(_folder, "settings.json")));
    }
}

internal static class TestFolder
{
    public static string Create()
    {
        // Each folder sits under ipvt-tests in the system temp directory, with a GUID name so
        // parallel test classes never share one.
        var folder = Path.Combine(Path.GetTempPath(), "ipvt-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Delete(string folder)
    {
        // An IOException during cleanup, such as a file still held open, is swallowed so it does
        // not fail the test.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }
}
