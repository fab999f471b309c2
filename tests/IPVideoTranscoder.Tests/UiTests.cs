using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using IPVideoTranscoder.Data;
using IPVideoTranscoder.Licensing;
using IPVideoTranscoder.Logging;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.UI;

namespace IPVideoTranscoder.Tests;

/// <summary>The real forms under Xvfb, pumped on the test thread.</summary>
public sealed class UiTests : IDisposable
{
    private readonly string _folder = TestFolder.Create();

    public void Dispose() => TestFolder.Delete(_folder);

    internal static void Pump(Func<bool> done, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("The form did not reach the expected state.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    internal static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    internal static T Find<T>(Control parent, string text) where T : Control => All(parent).OfType<T>().First(control => control.Text == text);

    internal static MainForm MainWindow(string folder, out SqliteChannelRepository repository)
    {
        var log = new AppLog(Path.Combine(folder, "Logs"));
        var settings = new SettingsService(folder);
        settings.LoadAsync().GetAwaiter().GetResult();
        repository = new SqliteChannelRepository(folder);
        repository.InitializeAsync().GetAwaiter().GetResult();
        var license = new LicenseService(folder, new HttpClient(new LicenseServiceTests.RefusingHandler(HttpStatusCode.ServiceUnavailable, "")) { BaseAddress = new Uri("https://licensing.invalid") }, Convert.ToBase64String(new byte[32]), "test");
        var hardware = new HardwareDetectionService(() => []);
        return new MainForm(TranscodeManagerTests.Manager(settings, log), repository, settings, hardware, license, log);
    }

    [Fact]
    public void TheEditorRefusesAnEmptyNameAndAnInvalidUdpDestination()
    {
        using var form = new Form();
        var editor = new ChannelConfigurationPanel();
        form.Controls.Add(editor);
        form.Show();
        editor.LoadChannel(new TranscodeChannel { Name = "Cam 1", SourceUrl = "rtsp://cam/1", OutputType = OutputType.Udp, DestinationUrl = "udp://239.1.1.1:1234" });
        Find<TextBox>(editor, "Cam 1").Text = " ";
        Assert.False(editor.TryCreateConfiguration(out _, out var message));
        Assert.Equal("Channel name is required.", message);
        Find<TextBox>(editor, " ").Text = "Cam 1";
        Find<TextBox>(editor, "udp://239.1.1.1:1234").Text = "udp://240.1.1.1:1234";
        Assert.False(editor.TryCreateConfiguration(out _, out message));
        Assert.StartsWith("240.1.1.1 is a reserved IPv4 address", message);
        Find<TextBox>(editor, "udp://240.1.1.1:1234").Text = "udp://239.1.1.1";
        Assert.False(editor.TryCreateConfiguration(out _, out message));
        Assert.StartsWith("Enter a valid UDP destination", message);
    }

    [Fact]
    public void ASavedEditReachesTheRepository()
    {
        var channel = new TranscodeChannel { Name = "Lobby", SourceUrl = "rtsp://cam/lobby", OutputType = OutputType.Rtmp, DestinationUrl = "rtmp://server/live/lobby" };
        using var form = MainWindow(_folder, out var repository);
        repository.UpsertAsync(channel).GetAwaiter().GetResult();
        form.Show();
        Pump(() => All(form).OfType<TextBox>().Any(box => box.Text == "Lobby"));
        Find<TextBox>(form, "Lobby").Text = "Lobby camera";
        Find<Button>(form, "Save").PerformClick();
        Pump(() => repository.GetAllAsync().GetAwaiter().GetResult().Single().Name == "Lobby camera");
        Assert.Contains("Lobby camera", All(form).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
    }

    [Fact]
    public void TheSplashClosesWithOkOrOffersCloseAfterAFailedCheck()
    {
        using (var splash = new SplashForm(Preflight(_folder)))
        {
            splash.Show();
            Pump(() => splash.DialogResult == DialogResult.OK);
        }
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{ broken");
        using (var splash = new SplashForm(Preflight(_folder)))
        {
            splash.Show();
            Pump(() => Find<Button>(splash, "Close").Visible);
            Assert.Contains(All(splash).OfType<Label>(), label => label.Text.StartsWith("Failed:"));
            Find<Button>(splash, "Close").PerformClick();
            Assert.Equal(DialogResult.Cancel, splash.DialogResult);
        }
    }

    private static PreflightService Preflight(string folder) =>
        new(new SettingsService(folder), new SqliteChannelRepository(folder), new HardwareDetectionService(() => []), new AppLog(Path.Combine(folder, "Logs")));
}
