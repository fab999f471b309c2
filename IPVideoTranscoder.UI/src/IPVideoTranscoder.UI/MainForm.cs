/*
 * The main window hosts four pages in one content panel and shows one at a time by toggling
 * visibility. The channels page pairs a list, whose rows are tagged with the channel objects held
 * in _channels, with the editor. A one-second timer redraws rows and metric cards, and manager
 * events are marshalled to the UI thread. OnShown loads channels, detects hardware, reads the
 * licence, then may auto-start channels. Every start path passes CanStart. Closing with active
 * channels offers the tray or an exit that stops everything first.
 */
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Services;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.UI;

/// <summary>The main window: navigation, the channel page with its editor, and the licence gate on every start.</summary>
internal sealed class MainForm : Form
{
    private readonly ITranscodeManager _manager;
    private readonly IChannelRepository _repository;
    private readonly ISettingsService _settings;
    private readonly IHardwareDetectionService _hardware;
    private readonly ILicenseService _license;
    private readonly IAppLog _log;
    private readonly IWindowsStartupService _windowsStartup;
    private readonly ChannelConfigurationPanel _editor = new();
    private readonly SettingsView _settingsView;
    private readonly AboutView _about;
    private readonly ListView _logView = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5F),
    };
    private readonly NotifyIcon _tray = new() { Text = "IP Video Transcoder Pro" };
    private readonly ListView _list = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
        BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10F),
    };
    private readonly MetricCard _runningCard = new("Running channels");
    private readonly MetricCard _cpuCard = new("CPU");
    private readonly MetricCard _gpuCard = new("GPU");
    private readonly MetricCard _bitrateCard = new("Total output bitrate");
    private readonly Panel _content = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Keys must match the navigation button names, because ShowPage looks pages up by the clicked
    /// name.
    /// </summary>
    private readonly Dictionary<string, Control> _pages = [];
    /// <summary>
    /// Multi-channel starts run through this coordinator, so Stop all and exit can cancel a batch
    /// that is still starting channels.
    /// </summary>
    private readonly StartBatchCoordinator _batch = new();
    /// <summary>
    /// Started only at the end of OnShown's set-up, so refreshes never run against an unloaded
    /// list.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refresh = new() { Interval = 1000 };
    private readonly List<TranscodeChannel> _channels = [];
    /// <summary>
    /// Null until the first successful read, and CanStart refuses starts while it is null.
    /// </summary>
    private LicenseStatus? _licenseStatus;
    private TranscodeChannel? _selected;
    /// <summary>
    /// Set while Select changes the row selection in code, so SelectionChangedAsync ignores that
    /// change instead of prompting.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Set by ExitAsync so its final Close passes through OnFormClosing without another prompt.
    /// </summary>
    private bool _exiting;

    public MainForm(ITranscodeManager manager, IChannelRepository repository, ISettingsService settings,
        IHardwareDetectionService hardware, ILicenseService license, IAppLog log, IWindowsStartupService windowsStartup)
    {
        _manager = manager; _repository = repository; _settings = settings; _hardware = hardware; _license = license; _log = log; _windowsStartup = windowsStartup;
        Text = "IP Video Transcoder Pro";
        Icon = Branding.LoadIcon();
        ClientSize = new Size(1400, 860);
        MinimumSize = new Size(1100, 700);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ForeColor = Theme.Text;

        _pages["Channels"] = BuildChannelsPage();
        _settingsView = new SettingsView(settings, windowsStartup, hardware);
        _settingsView.BackupChannelsRequested += async (_, _) => await BackupAsync();
        _settingsView.RestoreChannelsRequested += async (_, _) => await RestoreAsync();
        _pages["Settings"] = _settingsView;
        _about = new AboutView(ActivateAsync, RefreshLicenseAsync);
        _pages["License"] = _about;
        _pages["Log"] = BuildLogPage();
        _tray.Icon = Icon ?? SystemIcons.Application;
        _tray.Click += (_, _) => RestoreFromTray();
        // All pages stay in the panel permanently; ShowPage only flips their Visible flags.
        _content.Controls.AddRange([.. _pages.Values]);
        Controls.Add(_content);
        // Controls added later are docked first, so the left navigation claims its strip before
        // the filled content panel takes the rest.
        Controls.Add(BuildNavigation());
        ShowPage("Channels");

        // Removed again in OnFormClosed, so the manager stops calling into a closed form.
        _manager.ChannelUpdated += OnChannelUpdated;
        _list.SelectedIndexChanged += async (_, _) => await SelectionChangedAsync();
        _refresh.Tick += (_, _) => RefreshView();
    }

    private Control BuildNavigation()
    {
        var navigation = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = Theme.Panel, Padding = new Padding(16, 20, 16, 20) };
        // Top-docked controls stack in reverse order of adding, so this reversed list shows the
        // title first, then Channels, Settings, License and Log from the top down.
        foreach (var name in new[] { "Log", "License", "Settings", "Channels" })
        {
            var button = Theme.Button(name);
            button.Dock = DockStyle.Top;
            button.Height = 44;
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Click += (_, _) => ShowPage(name);
            navigation.Controls.Add(button);
            navigation.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6, BackColor = Theme.Panel });
        }
        var title = Theme.Label("IP Video\nTranscoder Pro");
        title.Font = new Font("Segoe UI Semibold", 15F);
        title.Dock = DockStyle.Top;
        title.Padding = new Padding(0, 0, 0, 20);
        navigation.Controls.Add(title);
        return navigation;
    }

    private void ShowPage(string name)
    {
        // The name must be a key of _pages, otherwise the indexer throws.
        foreach (var page in _pages.Values) page.Visible = page == _pages[name];
    }

    private Control BuildChannelsPage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(20) };
        var metrics = new TableLayoutPanel { Dock = DockStyle.Top, Height = 112, ColumnCount = 4, BackColor = Theme.Background, Padding = new Padding(0, 0, 0, 12) };
        foreach (var card in new[] { _runningCard, _cpuCard, _gpuCard, _bitrateCard })
        {
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            card.Margin = new Padding(0, 0, 12, 0);
            metrics.Controls.Add(card);
        }
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Background, Padding = new Padding(0, 0, 0, 12) };
        // Every toolbar action is wrapped, so an exception is logged and shown in a box instead of
        // escaping an async event handler.
        void Command(string text, Func<Task> action, Color? back = null)
        {
            var button = Theme.Button(text, back);
            button.AutoSize = true;
            button.Click += async (_, _) =>
            {
                try { await action(); }
                catch (Exception ex)
                {
                    _log.Error(ex, $"{text} failed");
                    MessageBox.Show(this, ex.Message, text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            toolbar.Controls.Add(button);
        }
        Command("Add", AddChannelAsync, Theme.Accent);
        Command("Save", async () => await SaveAsync());
        Command("Duplicate", DuplicateAsync);
        Command("Delete", DeleteAsync);
        // Start, Stop and Restart do nothing when no channel is selected.
        Command("Start", () => _selected is null ? Task.CompletedTask : StartChannelAsync(_selected, restart: false));
        Command("Stop", () => _selected is null ? Task.CompletedTask : _manager.StopAsync(_selected.Id));
        Command("Restart", () => _selected is null ? Task.CompletedTask : StartChannelAsync(_selected, restart: true));
        Command("Start all", StartAllAsync);
        Command("Stop all", StopAllAsync);
        Command("Presets", () => { _editor.ShowPresets(); return Task.CompletedTask; });
        Command("Monitor", () => { _editor.ShowMonitor(); return Task.CompletedTask; });
        var more = new ContextMenuStrip();
        more.Items.Add("Stream diagnostics", null, (_, _) => ShowDiagnostics());
        // When clicked, the last toolbar control is this button itself, so the menu opens 36
        // pixels below its top-left corner.
        Command("⋯", () => { more.Show(toolbar, toolbar.Controls[toolbar.Controls.Count - 1].Bounds.Location + new Size(0, 36)); return Task.CompletedTask; });

        // Column order must match the cells array in UpdateRow; the blank 32-pixel column holds
        // the state indicator.
        foreach (var (caption, width) in new[] { ("", 32), ("Name", 170), ("Status", 230), ("Bitrate", 100), ("Resources", 150) })
            _list.Columns.Add(caption, width);
        // The initializer sets Size before SplitterDistance, so the 520-pixel distance applies to
        // a 1200-pixel container. FixedPanel keeps the list width when the window resizes.
        var split = new SplitContainer { Size = new Size(1200, 700), SplitterDistance = 520, FixedPanel = FixedPanel.Panel1, Dock = DockStyle.Fill, BackColor = Theme.Background };
        split.Panel1.Controls.Add(_list);
        split.Panel2.Controls.Add(_editor);
        page.Controls.Add(split);
        page.Controls.Add(toolbar);
        // Added last so it docks first: the metrics sit at the top, the toolbar below them, and
        // the split container fills the rest.
        page.Controls.Add(metrics);
        return page;
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // OnShown is async void, so any start-up failure is caught here, logged and shown, rather
        // than lost.
        try
        {
            await LoadChannelsAsync();
            var accelerations = HardwareAccelerationOptions.For(await _hardware.DetectAsync());
            _editor.SetAvailableAccelerations(accelerations);
            _settingsView.SetAvailableEncoders(accelerations);
            // A licence read failure is logged without aborting start-up; _licenseStatus then
            // stays null and auto-start is refused by CanStart.
            try { await RefreshLicenseAsync(); }
            catch (Exception ex) { _log.Error(ex, "The license status could not be read"); }
            _refresh.Start();
            if (_licenseStatus?.State == LicenseState.Unregistered)
            {
                using var registration = new RegistrationForm(_license);
                if (registration.ShowDialog(this) == DialogResult.OK) await RefreshLicenseAsync();
            }
            var settings = _settings.Current;
            // When the global setting is on, every channel auto-starts; otherwise only channels
            // with their own AutoStart flag do.
            var autoStart = _channels.Where(channel => settings.AutoStartChannels || channel.AutoStart).ToList();
            if (autoStart.Count == 0) return;
            // A refused auto-start is only logged, since no user action caused it.
            if (!CanStart(out var refusal)) _log.Warning($"Channel auto-start skipped. {refusal}");
            else await _batch.RunAsync(async token => { foreach (var channel in autoStart) await _manager.StartAsync(channel, token); });
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Main window start-up failed");
            MessageBox.Show(this, ex.Message, "IP Video Transcoder Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task LoadChannelsAsync()
    {
        // The channel list and the rows are rebuilt from the repository, so this also serves to
        // reload after a restore.
        _channels.Clear();
        _channels.AddRange(await _repository.GetAllAsync());
        _list.Items.Clear();
        foreach (var channel in _channels) UpdateRow(channel);
        // Clearing the selection first makes Select call ShowChannel for the first channel; with
        // no channels, the editor is loaded with null.
        _selected = null;
        if (_channels.Count > 0) Select(_channels[0]);
        else ShowChannel(null);
    }

    private async Task RefreshLicenseAsync()
    {
        _licenseStatus = await _license.GetStatusAsync();
        _about.UpdateLicense(_licenseStatus);
        // A GUI-locked licence turns editing off even for the channel already shown.
        _editor.SetEditingEnabled(!_licenseStatus.GuiLocked);
    }

    private async Task ActivateAsync()
    {
        using var activation = new ActivationForm(_license);
        if (activation.ShowDialog(this) == DialogResult.OK) await RefreshLicenseAsync();
    }

    private bool CanStart(out string refusal)
    {
        // Only Trial or Licensed without a GUI lock passes; for example, Licensed with GuiLocked
        // true is refused with its DisplayText, and an unread status gets the unknown-status
        // wording.
        refusal = _licenseStatus is { State: LicenseState.Trial or LicenseState.Licensed, GuiLocked: false } ? ""
            : $"Channels cannot start: {_licenseStatus?.DisplayText ?? "the license status is unknown"}. Activate a license on the License page.";
        return refusal.Length == 0;
    }

    private async Task StartChannelAsync(TranscodeChannel channel, bool restart)
    {
        if (!CanStart(out var refusal))
        {
            MessageBox.Show(this, refusal, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await (restart ? _manager.RestartAsync(channel) : _manager.StartAsync(channel));
    }

    private async Task StartAllAsync()
    {
        if (!CanStart(out var refusal))
        {
            MessageBox.Show(this, refusal, "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await _batch.RunAsync(async token =>
        {
            // The inactive channels are copied to a list first, so changes to _channels during the
            // awaits cannot break the enumeration; the batch token is passed to each start.
            foreach (var channel in _channels.Where(channel => !IsActive(channel)).ToList()) await _manager.StartAsync(channel, token);
        });
    }

    private async Task StopAllAsync()
    {
        // The batch is cancelled before stopping, so a start loop still in progress does not
        // launch channels after StopAllAsync returns.
        _batch.Cancel();
        await _manager.StopAllAsync();
    }

    /// <summary>
    /// Treats starting and reconnecting channels as active too. This check drives restart-on-save,
    /// stop-before-delete, Start all skipping, the close prompt and the GPU card.
    /// </summary>
    private static bool IsActive(TranscodeChannel channel) => channel.Status is ChannelStatus.Running or ChannelStatus.Starting or ChannelStatus.Reconnecting;

    private async Task AddChannelAsync()
    {
        var settings = _settings.Current;
        // New channels take their reconnect behaviour and encoder from the current settings.
        var channel = new TranscodeChannel { AutoReconnect = settings.AutoReconnect, ReconnectDelaySeconds = settings.ReconnectDelaySeconds };
        channel.Video.HardwareAcceleration = settings.DefaultEncoder;
        await AddAsync(channel);
    }

    private async Task DuplicateAsync()
    {
        if (_selected is not null) await AddAsync(_selected.CreateDuplicate());
    }

    private async Task AddAsync(TranscodeChannel channel)
    {
        // The channel is persisted before it joins the list, so a failed write leaves the list
        // unchanged.
        await _repository.UpsertAsync(channel);
        _channels.Add(channel);
        UpdateRow(channel);
        Select(channel);
        // Select does not show the new channel while another is selected, so this call runs the
        // unsaved-changes prompt and then shows it, or reverts to the previous row on cancel.
        await SelectionChangedAsync();
    }

    /// <summary>
    /// Returns false when nothing was saved, so SelectionChangedAsync can keep the current channel
    /// selected.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_selected is null) return false;
        if (!_editor.TryCreateConfiguration(out var configuration, out var message))
        {
            MessageBox.Show(this, message, "Channel settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        await _repository.UpsertAsync(configuration!);
        // The in-memory object is updated in place, so the row Tag and _channels keep referring to
        // the same instance.
        _selected.ApplyConfiguration(configuration!);
        _editor.MarkClean();
        UpdateRow(_selected);
        // An active channel is restarted so the saved configuration takes effect; this still goes
        // through the licence check.
        if (IsActive(_selected)) await StartChannelAsync(_selected, restart: true);
        return true;
    }

    private async Task DeleteAsync()
    {
        if (_selected is not { } channel) return;
        if (MessageBox.Show(this, $"Delete the channel '{channel.Name}'?", "Delete channel", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // An active channel is stopped before its record is deleted.
        if (IsActive(channel)) await _manager.StopAsync(channel.Id);
        await _repository.DeleteAsync(channel.Id);
        _channels.Remove(channel);
        _list.Items.Remove(Row(channel)!);
        _selected = null;
        if (_channels.Count > 0) Select(_channels[0]);
        else ShowChannel(null);
    }

    private async Task SelectionChangedAsync()
    {
        // The ListView raises this event with an empty selection while moving between rows; that
        // case, programmatic changes and reselecting the same channel are all ignored.
        if (_selecting || _list.SelectedItems.Count == 0 || _list.SelectedItems[0].Tag is not TranscodeChannel next || next == _selected) return;
        if (_selected is { } current && _editor.IsDirty)
        {
            var answer = MessageBox.Show(this, $"Save the changes to '{current.Name}'?", "Unsaved changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            // Cancel, or a Yes whose save fails validation, puts the selection back on the current
            // channel.
            if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !await SaveAsync()))
            {
                Select(current);
                return;
            }
        }
        ShowChannel(next);
    }

    private void ShowChannel(TranscodeChannel? channel)
    {
        _selected = channel;
        _editor.LoadChannel(channel);
        _editor.UpdateMonitor(channel);
        // Editing stays enabled while the licence status is unknown and is disabled only on an
        // explicit GUI lock.
        _editor.SetEditingEnabled(_licenseStatus?.GuiLocked != true);
    }

    private void Select(TranscodeChannel channel)
    {
        _selecting = true;
        // The try/finally clears the guard flag even if selecting the row throws.
        try { if (Row(channel) is { } row) row.Selected = true; }
        finally { _selecting = false; }
        // Only an empty selection is replaced directly; otherwise the caller decides through
        // SelectionChangedAsync.
        if (_selected is null) ShowChannel(channel);
    }

    /// <summary>
    /// Rows are matched by reference to the channel object, scanning every row.
    /// </summary>
    private ListViewItem? Row(TranscodeChannel channel) => _list.Items.Cast<ListViewItem>().FirstOrDefault(item => item.Tag == channel);

    private void OnChannelUpdated(object? sender, TranscodeChannel channel)
    {
        // The event can arrive on another thread, before the handle exists or after disposal; the
        // update is skipped then, and otherwise posted to the UI thread.
        if (!IsHandleCreated || IsDisposed) return;
        BeginInvoke(new Action(() =>
        {
            UpdateRow(channel);
            if (channel == _selected) _editor.UpdateMonitor(channel);
        }));
    }

    private void UpdateRow(TranscodeChannel channel)
    {
        // Updates for channels that are no longer in the list, such as one just deleted, add no
        // row.
        if (!_channels.Contains(channel)) return;
        var row = Row(channel);
        if (row is null)
        {
            row = new ListViewItem(["", "", "", "", ""]) { Tag = channel };
            _list.Items.Add(row);
        }
        string[] cells = [channel.StateIndicator, channel.Name, channel.StatusDisplay, channel.BitrateDisplay, channel.ResourceUsageDisplay];
        // Only changed cells are written, which keeps the per-second refresh from redrawing
        // unchanged text.
        for (var i = 0; i < cells.Length; i++) if (row.SubItems[i].Text != cells[i]) row.SubItems[i].Text = cells[i];
        row.ForeColor = channel.Status switch
        {
            ChannelStatus.Error => Theme.Danger,
            ChannelStatus.Running when channel.HasDeliveryWarning => Color.DarkOrange,
            ChannelStatus.Running => Theme.Success,
            _ => Theme.Text,
        };
    }

    private void RefreshView()
    {
        foreach (var channel in _channels) UpdateRow(channel);
        _editor.UpdateMonitor(_selected);
        var running = _channels.Count(channel => channel.Status == ChannelStatus.Running);
        // The bar fraction is running over total, for example 3 of 4 gives 0.75; an empty list
        // gives 0 instead of dividing by zero.
        _runningCard.Set($"{running}", $"of {_channels.Count} channels", _channels.Count == 0 ? 0 : (double)running / _channels.Count);
        var cpu = _channels.Sum(channel => channel.CpuUsage);
        _cpuCard.Set($"{cpu:N0}%", "FFmpeg processes", cpu / 100);
        var gpuChannels = _channels.Where(channel => channel.UsesGpu && IsActive(channel)).ToList();
        // The GPU card shows the highest usage among active GPU channels, and a dash when there
        // are none.
        var gpu = gpuChannels.Count == 0 ? 0 : gpuChannels.Max(channel => channel.GpuUsage);
        _gpuCard.Set(gpuChannels.Count == 0 ? "—" : $"{gpu:N0}%", $"{gpuChannels.Count} GPU channel(s)", gpu / 100);
        var bitrate = _channels.Sum(channel => channel.CurrentBitrateKbps);
        // Kbps are summed and shown as Mbps, with the bar full at 100,000 kbps; for example,
        // 150,000 kbps shows 150.0 and a full bar.
        _bitrateCard.Set($"{bitrate / 1000:N1}", "Mbps", Math.Min(1, bitrate / 100_000));
    }

    private void ShowDiagnostics()
    {
        if (_selected is not { } c) return;
        MessageBox.Show(this,
            $"{c.Name} · {c.StatusDisplay}\n\n{c.DiagnosticsDisplay}\n{c.ResourceUsageDisplay}\n" +
            $"Errors {c.ErrorCount} · recoveries {c.RecoveryCount} · source failures {c.SourceFailureCount} · decoder errors {c.DecoderErrorCount} · TS warnings {c.TransportWarningCount}\n\n" +
            $"HLS prefetch: {(c.HlsPrefetchEnabled ? "on" : "off")} · buffered {c.HlsBufferedSegments} segments ({c.HlsBufferedSeconds:N1} s) · last download {c.HlsLastDownloadMs:N0} ms at {c.HlsLastDownloadMbps:N1} Mbps · " +
            $"fetch failures {c.HlsFetchFailures} · expired {c.HlsExpiredFetches} · skipped {c.HlsSkippedSegments}\n" +
            $"UDP: input wait {c.UdpInputWaitSeconds:N1} s · pacing wait {c.UdpPacingWaitSeconds:N1} s · send retries {c.UdpSendRetries}",
            "Stream diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task BackupAsync()
    {
        using var dialog = new SaveFileDialog { Title = "Backup channels", Filter = "Channel backup (*.json)|*.json", FileName = $"channels-{DateTime.Now:yyyyMMdd-HHmm}.json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await _repository.ExportAsync(dialog.FileName);
            // The count shown is that of the loaded channel list.
            MessageBox.Show(this, $"{_channels.Count} channel(s) backed up to {dialog.FileName}.", "Backup channels", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Channel backup failed");
            MessageBox.Show(this, ex.Message, "Backup channels", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async Task RestoreAsync()
    {
        using var dialog = new OpenFileDialog { Title = "Restore channels", Filter = "Channel backup (*.json)|*.json|All files|*.*", CheckFileExists = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) await RestoreFromAsync(dialog.FileName);
    }

    /// <summary>Validates the backup, asks, stops the running channels and replaces every channel with the backup's.</summary>
    internal async Task RestoreFromAsync(string path)
    {
        try
        {
            // The backup is validated before the prompt, so an unreadable file fails before any
            // channel is stopped.
            var count = await _repository.ValidateBackupAsync(path);
            if (MessageBox.Show(this, $"Restore {count} channel(s) from {Path.GetFileName(path)}? This replaces all current channels and stops the running ones.",
                    "Restore channels", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Channels are stopped before the repository is replaced, then the list is reloaded
            // from the restored data.
            await StopAllAsync();
            await _repository.RestoreAsync(path);
            await LoadChannelsAsync();
            _log.Information($"Restored {count} channel(s) from {path}.");
        }
        catch (Exception ex)
        {
            _log.Warning($"Channel restore failed: {ex.Message}");
            MessageBox.Show(this, ex.Message, "Restore channels", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private Control BuildLogPage()
    {
        var page = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = new Padding(20) };
        foreach (var (caption, width) in new[] { ("Time", 170), ("Level", 100), ("Message", 1000) }) _logView.Columns.Add(caption, width);
        page.Controls.Add(_logView);
        // Entries can be written from any thread, so each is posted to the UI thread. The view
        // keeps the newest 1000 rows and scrolls to the latest.
        _log.EntryWritten += (_, entry) =>
        {
            if (!IsHandleCreated || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                var row = _logView.Items.Add(new ListViewItem([entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), entry.Level, entry.Message]));
                row.ForeColor = entry.Level switch { "Error" => Theme.Danger, "Warning" => Color.DarkOrange, _ => Theme.Text };
                while (_logView.Items.Count > 1000) _logView.Items.RemoveAt(0);
                row.EnsureVisible();
            }));
        };
        return page;
    }

    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only user-initiated closes with active channels are intercepted; system shutdown, other
        // close reasons and ExitAsync's own Close pass straight through.
        if (_exiting || e.CloseReason != CloseReason.UserClosing || !_channels.Any(IsActive)) return;
        // Cancel is set before any await, because the close decision is taken when this handler
        // first returns.
        e.Cancel = true;
        switch (AskClose())
        {
            case ClosePromptChoice.MinimizeToTray:
                Hide();
                _tray.Visible = true;
                _tray.ShowBalloonTip(3000, "IP Video Transcoder Pro", "Channels keep running. Click the tray icon to open the window.", ToolTipIcon.Info);
                break;
            case ClosePromptChoice.Exit:
                await ExitAsync();
                break;
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Disposing the tray icon removes it from the notification area when the form closes.
        _tray.Dispose();
        _refresh.Dispose();
        _manager.ChannelUpdated -= OnChannelUpdated;
        base.OnFormClosed(e);
    }

    private ClosePromptChoice AskClose()
    {
        using var prompt = new Form
        {
            Text = "Close IP Video Transcoder Pro", ClientSize = new Size(520, 170), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Theme.Panel, ForeColor = Theme.Text, Padding = new Padding(24),
        };
        // Right-to-left flow puts the first button added, Cancel, at the far right.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, BackColor = Theme.Panel };
        // Closing the prompt from its title bar leaves the choice at Cancel, which keeps the
        // window open.
        var choice = ClosePromptChoice.Cancel;
        foreach (var (text, value, back) in new[] { ("Cancel", ClosePromptChoice.Cancel, (Color?)null), ("Exit", ClosePromptChoice.Exit, Theme.Danger), ("Minimize to tray", ClosePromptChoice.MinimizeToTray, Theme.Accent) })
        {
            var button = Theme.Button(text, back);
            button.AutoSize = true;
            button.Click += (_, _) => { choice = value; prompt.Close(); };
            buttons.Controls.Add(button);
        }
        var message = Theme.Label($"{_channels.Count(IsActive)} channel(s) are running. Minimize to the tray to keep them running, or exit to stop them.");
        message.MaximumSize = new Size(470, 0);
        prompt.Controls.Add(message);
        prompt.Controls.Add(buttons);
        prompt.ShowDialog(this);
        return choice;
    }

    private async Task ExitAsync()
    {
        _batch.Cancel();
        // The progress window is shown modelessly and has no control box, so it can update during
        // the await but cannot be closed by the user.
        using var progressForm = new Form
        {
            Text = "Shutting down", ClientSize = new Size(420, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            ControlBox = false, ShowInTaskbar = false, BackColor = Theme.Panel, ForeColor = Theme.Text, Padding = new Padding(20),
        };
        var status = Theme.Label("Stopping channels…");
        status.Dock = DockStyle.Top;
        var bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 12 };
        progressForm.Controls.Add(status);
        progressForm.Controls.Add(bar);
        progressForm.Show(this);
        // The Progress callback runs on the UI thread where the object was created, so it can
        // touch the bar and label directly.
        await _manager.StopAllAsync(new Progress<ShutdownProgress>(progress =>
        {
            // The maximum is at least 1 and the value is clamped to it, because ProgressBar
            // rejects values above its maximum; a Total of 0 gives maximum 1 and value 0.
            bar.Maximum = Math.Max(1, progress.Total);
            bar.Value = Math.Min(bar.Maximum, progress.Completed);
            status.Text = $"{progress.Completed} / {progress.Total} · {progress.Message}";
        }));
        // Set only after every channel has stopped, so the following Close is not cancelled again.
        _exiting = true;
        progressForm.Close();
        Close();
    }

    private void RestoreFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        // The tray icon is hidden again once the window is back.
        _tray.Visible = false;
    }
}
