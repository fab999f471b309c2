/*
 * Drives the real WinForms windows on the test thread. Pump processes messages until a condition
 * holds, All and Find locate controls by type and text, and MainWindow wires a MainForm to real
 * settings, repository, license, hardware and manager services inside a test folder.
 * DialogAnswerer runs alongside each form and clicks a chosen button in any other visible window,
 * recording each title and message so tests can assert which prompts appeared. The tests cover the
 * channel editor's validation, theme colours, saving, selection, restore from backup, the close
 * prompt with running channels, and the splash screen's preflight result.
 */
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

    /// <summary>
    /// Calls Application.DoEvents every 20 ms, so timers and async continuations queued on the
    /// form's message loop run while the test waits. It throws TimeoutException after `seconds`.
    /// </summary>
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

    /// <summary>
    /// Recursive and depth-first: each child comes before its own descendants, so First picks the
    /// shallowest match in control order.
    /// </summary>
    internal static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Matches the current Text exactly and throws if nothing matches. Tests therefore find a
    /// TextBox by the value it holds at that moment.
    /// </summary>
    internal static T Find<T>(Control parent, string text) where T : Control => All(parent).OfType<T>().First(control => control.Text == text);

    internal static MainForm MainWindow(string folder, out SqliteChannelRepository repository, out TranscodeManager manager, string ffmpeg = "")
    {
        var log = new AppLog(Path.Combine(folder, "Logs"));
        var settings = new SettingsService(folder);
        // Blocking on the async calls keeps setup synchronous, because the tests run on the thread
        // that also pumps the forms.
        settings.SaveAsync(new AppSettings { FfmpegPath = ffmpeg }).GetAwaiter().GetResult();
        repository = new SqliteChannelRepository(folder);
        repository.InitializeAsync().GetAwaiter().GetResult();
        // The license client's HttpClient uses LicenseServiceTests.RefusingHandler, set up with
        // ServiceUnavailable. The tests expect the main window to treat the trial as not
        // registered.
        var license = new LicenseService(folder, new HttpClient(new LicenseServiceTests.RefusingHandler(HttpStatusCode.ServiceUnavailable, "")) { BaseAddress = new Uri("https://licensing.invalid") }, Convert.ToBase64String(new byte[32]), "test");
        var hardware = new HardwareDetectionService(() => []);
        manager = TranscodeManagerTests.Manager(settings, log);
        return new MainForm(manager, repository, settings, hardware, license, log, new WindowsStartupService(Path.Combine(folder, "app.exe")));
    }

    [Fact]
    public void TheEditorRefusesAnEmptyNameAndAnInvalidUdpDestination()
    {
        using var form = new Form();
        var editor = new ChannelConfigurationPanel();
        form.Controls.Add(editor);
        form.Show();
        editor.LoadChannel(new TranscodeChannel { Name = "Cam 1", SourceUrl = "rtsp://cam/1", OutputType = OutputType.Udp, DestinationUrl = "udp://239.1.1.1:1234" });
        // Whitespace only must fail, so the name check covers blank names as well as empty ones.
        Find<TextBox>(editor, "Cam 1").Text = " ";
        Assert.False(editor.TryCreateConfiguration(out _, out var message));
        Assert.Equal("Channel name is required.", message);
        // The name box is found by its current text " ", which was set just above.
        Find<TextBox>(editor, " ").Text = "Cam 1";
        Find<TextBox>(editor, "udp://239.1.1.1:1234").Text = "udp://240.1.1.1:1234";
        Assert.False(editor.TryCreateConfiguration(out _, out message));
        Assert.StartsWith("240.1.1.1 is a reserved IPv4 address", message);
        // A multicast address with no port must be rejected as a UDP destination.
        Find<TextBox>(editor, "udp://240.1.1.1:1234").Text = "udp://239.1.1.1";
        Assert.False(editor.TryCreateConfiguration(out _, out message));
        Assert.StartsWith("Enter a valid UDP destination", message);
    }

    [Fact]
    public void TheEditorKeepsASampleRateAndChannelCountOutsideItsLists()
    {
        using var form = new Form();
        var editor = new ChannelConfigurationPanel();
        form.Controls.Add(editor);
        form.Show();
        // Loading a standard channel first fills the lists. The second load checks that values
        // missing from those lists survive the round trip and are not replaced by a list entry.
        editor.LoadChannel(Channel("Standard"));
        var odd = Channel("Odd");
        odd.Audio.SampleRate = 22_050;
        odd.Audio.Channels = 4;
        editor.LoadChannel(odd);
        Assert.True(editor.TryCreateConfiguration(out var configuration, out _));
        Assert.Equal((22_050, 4), (configuration!.Audio.SampleRate, configuration.Audio.Channels));
    }

    [Fact]
    public void SavingTheDarkThemeKeepsWhiteTextOnAccentButtonsAndRecoloursBorders()
    {
        using var form = MainWindow(_folder, out _, out _);
        using var dialogs = new DialogAnswerer(form, "OK");
        // No names are given, so this waits until the channel list is empty.
        Shown(form);
        try
        {
            Find<Button>(form, "Settings").PerformClick();
            All(form).OfType<ComboBox>().First(combo => combo.Items.Contains("Dark")).SelectedItem = "Dark";
            var save = All(form).OfType<Button>().First(button => button.Text.EndsWith("Save settings"));
            save.PerformClick();
            Pump(() => All(form).OfType<Label>().Any(label => label.Text == "Settings saved successfully"));
            Assert.Equal((System.Drawing.Color.White.ToArgb(), Theme.Accent, Theme.Accent), (save.ForeColor.ToArgb(), save.BackColor, save.FlatAppearance.BorderColor));
            Assert.Equal(Theme.Border, Find<Button>(form, "Channels").FlatAppearance.BorderColor);
            Assert.Equal((System.Drawing.Color.White.ToArgb(), Theme.Accent), (Find<Button>(form, "Add").ForeColor.ToArgb(), Find<Button>(form, "Add").BackColor));
        }
        finally { Theme.SetMode("Light"); }
    }

    private static TranscodeChannel Channel(string name) =>
        new() { Name = name, SourceUrl = "rtsp://cam/" + name, OutputType = OutputType.Rtmp, DestinationUrl = "rtmp://server/live/" + name };

    /// <summary>
    /// Column 1 of the first ListView holds each channel's name.
    /// </summary>
    private static string[] Names(MainForm form) => All(form).OfType<ListView>().First().Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray();

    private static MainForm Shown(MainForm form, params string[] names)
    {
        form.Show();
        // Waits until the list shows exactly these names in this order. The repository is loaded
        // asynchronously after Show.
        Pump(() => Names(form).SequenceEqual(names));
        return form;
    }

    [Fact]
    public void ASavedEditReachesTheRepositoryAndStartsWaitForALicense()
    {
        using var form = MainWindow(_folder, out var repository, out _);
        repository.UpsertAsync(Channel("Lobby")).GetAwaiter().GetResult();
        using var dialogs = new DialogAnswerer(form, "OK");
        Shown(form, "Lobby");
        Find<TextBox>(form, "Lobby").Text = "Lobby camera";
        Find<Button>(form, "Save").PerformClick();
        Pump(() => repository.GetAllAsync().GetAwaiter().GetResult().Single().Name == "Lobby camera");
        Assert.Equal(["Lobby camera"], Names(form));
        // The activation prompt is expected on its own. Waiting for it keeps it from being taken
        // for the license dialog below.
        Pump(() => dialogs.Seen.Any(text => text.StartsWith("Activate IP Video Transcoder Pro")));
        Find<Button>(form, "Start").PerformClick();
        Pump(() => dialogs.Seen.Any(text => text.StartsWith("License: Channels cannot start: Trial not registered")));
        // Start was refused, so the channel behind the first row is still Stopped.
        Assert.Equal(ChannelStatus.Stopped, ((TranscodeChannel)All(form).OfType<ListView>().First().Items[0].Tag).Status);
    }

    [Fact]
    public void SelectingAnotherUneditedChannelAsksNothing()
    {
        using var form = MainWindow(_folder, out var repository, out _);
        foreach (var name in new[] { "North", "South" }) repository.UpsertAsync(Channel(name)).GetAwaiter().GetResult();
        // "No" would be the answer to any prompt. The test only checks that no unsaved-changes
        // prompt appears when switching rows without an edit.
        using var dialogs = new DialogAnswerer(form, "No");
        Shown(form, "North", "South");
        Pump(() => dialogs.Seen.Any(text => text.StartsWith("Activate IP Video Transcoder Pro")));
        All(form).OfType<ListView>().First().Items[1].Selected = true;
        Pump(() => All(form).OfType<TextBox>().Any(box => box.Text == "South"));
        Assert.DoesNotContain(dialogs.Seen, text => text.StartsWith("Unsaved changes"));
    }

    [Fact]
    public void ARestoreReplacesTheListAndABadFileShowsItsMessage()
    {
        // The backup comes from a separate repository in a subfolder, so its channels differ from
        // the main window's "Old".
        var backupSource = new SqliteChannelRepository(Path.Combine(_folder, "other"));
        backupSource.InitializeAsync().GetAwaiter().GetResult();
        foreach (var name in new[] { "North", "South" }) backupSource.UpsertAsync(Channel(name)).GetAwaiter().GetResult();
        var backup = Path.Combine(_folder, "backup.json");
        backupSource.ExportAsync(backup).GetAwaiter().GetResult();
        File.WriteAllText(Path.Combine(_folder, "bad.json"), "{ broken");

        using var form = MainWindow(_folder, out var repository, out _);
        repository.UpsertAsync(Channel("Old")).GetAwaiter().GetResult();
        using var dialogs = new DialogAnswerer(form, "Yes");
        Shown(form, "Old");
        // "Yes" confirms the restore prompt. Pump waits for both the task and the refreshed list.
        var restore = form.RestoreFromAsync(backup);
        Pump(() => restore.IsCompleted && Names(form).SequenceEqual(["North", "South"]));
        Assert.Contains(dialogs.Seen, text => text.StartsWith("Restore channels: Restore 2 channel(s) from backup.json?"));
        Assert.Equal(["North", "South"], repository.GetAllAsync().GetAwaiter().GetResult().Select(c => c.Name));

        restore = form.RestoreFromAsync(Path.Combine(_folder, "bad.json"));
        Pump(() => restore.IsCompleted);
        Assert.Contains(dialogs.Seen, text => text.StartsWith("Restore channels: The file is not a readable channel backup"));
        // A file that cannot be read leaves the list as it was.
        Assert.Equal(["North", "South"], Names(form));
    }

    [Fact]
    public void ClosingWithRunningChannelsOffersCancelTrayOrExit()
    {
        var ffmpeg = Path.Combine(_folder, "ffmpeg");
        // The stub script only sleeps 60 seconds, so the channel stays in Starting for the whole
        // test.
        File.WriteAllText(ffmpeg, "#!/bin/bash\nsleep 60\n");
        Process.Start("chmod", $"+x \"{ffmpeg}\"")!.WaitForExit();
        // Not in a using block: the Exit answer disposes the form, which Pump checks below.
        var form = MainWindow(_folder, out var repository, out var manager, ffmpeg);
        repository.UpsertAsync(Channel("Live")).GetAwaiter().GetResult();
        using var dialogs = new DialogAnswerer(form, "Cancel");
        Shown(form, "Live");
        var channel = (TranscodeChannel)All(form).OfType<ListView>().First().Items[0].Tag;
        var start = manager.StartAsync(channel);
        Pump(() => start.IsCompleted);

        form.Close();
        // Cancel keeps the window open.
        Assert.True(form.Visible);
        dialogs.Answer = "Minimize to tray";
        form.Close();
        Assert.False(form.Visible);
        // Minimising to the tray hides the window but leaves the channel as it was.
        Assert.Equal(ChannelStatus.Starting, channel.Status);
        dialogs.Answer = "Exit";
        form.Close();
        Pump(() => form.IsDisposed);
        // Exit stops running channels before the form is disposed. The same close prompt was shown
        // for all three attempts.
        Assert.Equal(ChannelStatus.Stopped, channel.Status);
        Assert.Equal(3, dialogs.Seen.Count(text => text.StartsWith("Close IP Video Transcoder Pro: 1 channel(s) are running")));
    }

    [Fact]
    public void TheSplashClosesWithOkOrOffersCloseAfterAFailedCheck()
    {
        using (var splash = new SplashForm(Preflight(_folder)))
        {
            splash.Show();
            Pump(() => splash.DialogResult == DialogResult.OK);
        }
        // A settings file cut off mid-value makes preflight fail, so the splash shows a failure
        // and a Close button.
        File.WriteAllText(Path.Combine(_folder, "settings.json"), "{\"theme\": \"Dark\", \"reconnectDelaySeconds\": ");
        using (var splash = new SplashForm(Preflight(_folder)))
        {
            splash.Show();
            Pump(() => Find<Button>(splash, "Close").Visible && All(splash).OfType<Label>().Any(label => label.Text.StartsWith("Failed:")));
            var close = Find<Button>(splash, "Close");
            // The Close button must sit below the layout panel and fit inside the splash's client
            // area.
            Assert.True(close.Top >= All(splash).OfType<TableLayoutPanel>().Single().Bottom && close.Bottom <= splash.ClientSize.Height);
            close.PerformClick();
            Assert.Equal(DialogResult.Cancel, splash.DialogResult);
        }
    }

    private static PreflightService Preflight(string folder) =>
        new(new SettingsService(folder), new SqliteChannelRepository(folder), new HardwareDetectionService(() => []), new AppLog(Path.Combine(folder, "Logs")));
}

/// <summary>Answers the dialogs a window opens, from a timer that keeps ticking inside their modal loops, and notes what each said.</summary>
internal sealed class DialogAnswerer : IDisposable
{
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 100 };

    public DialogAnswerer(Form owner, string answer)
    {
        Answer = answer;
        _timer.Tick += (_, _) =>
        {
            // ToList takes a snapshot, because clicking a button can close a form and change
            // Application.OpenForms during the loop.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != owner && form.Visible).ToList())
            {
                // If the dialog has a non-public instance field msgbox_text, its value is used as
                // the message. Otherwise the texts of all its labels are joined.
                var message = dialog.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(dialog)
                    ?? string.Join(" ", UiTests.All(dialog).OfType<Label>().Select(label => label.Text));
                Seen.Add($"{dialog.Text}: {message}");
                var buttons = UiTests.All(dialog).OfType<Button>().ToList();
                // Ampersands are stripped so mnemonic markers do not stop a match. If no button
                // matches Answer, OK is clicked; a dialog with neither is closed.
                var button = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == Answer) ?? buttons.FirstOrDefault(b => b.Text.Replace("&", "") == "OK");
                if (button is null) dialog.Close();
                else button.PerformClick();
            }
        };
        _timer.Start();
    }

    /// <summary>
    /// Settable, so one test can give different answers to the same prompt over time.
    /// </summary>
    public string Answer { get; set; }
    /// <summary>
    /// Entries take the form "title: message", which is why tests match with StartsWith.
    /// </summary>
    public List<string> Seen { get; } = [];

    public void Dispose() => _timer.Dispose();
}
