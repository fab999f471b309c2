/*
 * Shows and edits the application's global settings as a two-column WinForms form. It covers the
 * FFmpeg path, GPU choice and driver link, default encoder, reconnect delay, theme and startup
 * options. The constructor builds the layout, wires the handlers and then calls LoadValues, which
 * fills every control from the settings service's Current value. LoadValues raises _loading so
 * that the GPU selection events fired while the adapter list is rebuilt cannot change the encoder
 * choice. Save_Click builds a new AppSettings from the controls and copies the fields this page
 * does not edit from the current settings. It then persists the settings, syncs the Windows
 * startup state and reapplies the theme. The backup and restore buttons only raise events for the
 * hosting form to handle.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using IPVideoTranscoder.Core;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.UI;

internal sealed class SettingsView : UserControl
{
    /// <summary>
    /// Source of the Current settings, read by LoadValues and Save_Click, and the target of
    /// SaveAsync.
    /// </summary>
    private readonly ISettingsService _service;
    /// <summary>
    /// The check box is seeded from this service's IsEnabled rather than from the saved setting,
    /// and Save_Click calls SetEnabled only when the two differ.
    /// </summary>
    private readonly IWindowsStartupService _windowsStartup;
    private readonly IHardwareDetectionService _hardware;
    private readonly TextBox _ffmpeg = new();
    private readonly Label _ffmpegStatus = new();
    private readonly CheckBox _autoStart = new() { Text = "Start all saved channels when the application opens" };
    private readonly CheckBox _startWithWindows = new() { Text = "Start IP Video Transcoder Pro when I sign in to Windows" };
    private readonly CheckBox _reconnect = new() { Text = "Automatically reconnect interrupted streams" };
    /// <summary>
    /// Delay range is 1 to 300 seconds, and LoadValues clamps stored values into it.
    /// </summary>
    private readonly NumericUpDown _delay = new() { Minimum = 1, Maximum = 300 };
    private readonly ComboBox _encoder = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Index 0 is always the "Auto" entry and index i + 1 shows _adapters[i], so every index maps
    /// to an adapter by subtracting one.
    /// </summary>
    private readonly ComboBox _preferredGpu = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _gpuDetails = new();
    /// <summary>
    /// Tag holds the URL that a click opens, and UpdateGpuDetails rewrites it for the adapter that
    /// applies.
    /// </summary>
    private readonly LinkLabel _driverLink = new();
    /// <summary>Fires when the operator chooses “Backup channels”.</summary>
    public event EventHandler? BackupChannelsRequested;
    /// <summary>Fires when the operator chooses “Restore channels”.</summary>
    public event EventHandler? RestoreChannelsRequested;
    private readonly ComboBox _theme = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _saveStatus = new();
    private readonly Button _save;
    /// <summary>
    /// True only while LoadValues runs. UpdateGpuDetails returns before touching the encoder while
    /// it is set, so the stored DefaultEncoder is not replaced by a GPU suggestion.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Adapters from the last refresh; it starts empty, so any details update before the first
    /// refresh shows the no-adapter text.
    /// </summary>
    private IReadOnlyList<GpuAdapterInfo> _adapters = Array.Empty<GpuAdapterInfo>();

    public SettingsView(ISettingsService service, IWindowsStartupService windowsStartup, IHardwareDetectionService hardware)
    {
        _service = service; _windowsStartup = windowsStartup; _hardware = hardware; Dock = DockStyle.Fill; BackColor = Theme.Background; ForeColor = Theme.Text; Font = new Font("Segoe UI", 10F);
        Padding = new Padding(42, 34, 42, 34);

        var content = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Panel,
            Padding = new Padding(42, 34, 42, 34),
            AutoScroll = true
        };

        var header = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Theme.Panel };
        header.Controls.Add(new Label { Text = "Global settings", AutoSize = true, Location = new(0,0), Font = new Font("Segoe UI Semibold", 21F), ForeColor = Theme.Text });
        header.Controls.Add(new Label { Text = "Configure FFmpeg, GPU / drivers, channel behavior and application defaults", AutoSize = true, Location = new(2,48), Font = new Font("Segoe UI", 10F), ForeColor = Theme.Muted });

        // Fixed height that the twelve table rows below must fit within, with AutoScroll on the
        // outer panel scrolling the whole view.
        var card = new Panel
        {
            Dock = DockStyle.Top,
            Height = 840,
            BackColor = Theme.Panel,
            Padding = new Padding(0, 16, 0, 0)
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = 860,
            ColumnCount = 2,
            RowCount = 12,
            BackColor = Theme.Panel
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 240)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Twelve absolute row heights listed in row order, one for each row 0 to 11 that Add and
        // the actions row fill.
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 74)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 66)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 66)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 72)); table.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));

        // Placeholder encoder list until SetAvailableEncoders supplies the detected encoders.
        _encoder.DataSource = new[] { HardwareAcceleration.Auto, HardwareAcceleration.None };
        ConfigureEncoderDisplay();
        _theme.Items.AddRange(new object[] { "Dark", "Light" });
        // Subscribed before LoadValues runs, so selection changes made while the GPU list is
        // rebuilt reach UpdateGpuDetails.
        _preferredGpu.SelectedIndexChanged += (_, _) => UpdateGpuDetails();
        _driverLink.LinkClicked += DriverLink_LinkClicked;
        _driverLink.AutoSize = true;
        _driverLink.LinkColor = Theme.Accent;
        _driverLink.ActiveLinkColor = Theme.Accent;
        _driverLink.VisitedLinkColor = Theme.Accent;
        _gpuDetails.AutoSize = false;
        _gpuDetails.Height = 44;
        _gpuDetails.ForeColor = Theme.Muted;
        _gpuDetails.Font = new Font("Segoe UI", 9F);

        var ffmpegHost = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 2,
            BackColor = Theme.Panel,
            Margin = new Padding(0, 4, 0, 12)
        };
        ffmpegHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ffmpegHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        ffmpegHost.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 138));
        ffmpegHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        ffmpegHost.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));

        _ffmpeg.Dock = DockStyle.Fill;
        _ffmpeg.Font = new Font("Segoe UI", 10.5F);
        _ffmpeg.BackColor = Theme.Panel2;
        _ffmpeg.ForeColor = Theme.Text;
        _ffmpeg.Margin = new Padding(0, 0, 10, 0);

        var browse = Theme.Button("Browse…");
        browse.Dock = DockStyle.Fill;
        browse.Click += (_, _) => Browse();

        var resetFfmpeg = Theme.Button("Use automatic");
        resetFfmpeg.Dock = DockStyle.Fill;
        resetFfmpeg.Margin = new Padding(8, 0, 0, 0);
        // Clears the path and recomputes the status line, leaving FfmpegLocator to describe an
        // empty path.
        resetFfmpeg.Click += (_, _) =>
        {
            _ffmpeg.Text = "";
            UpdateFfmpegStatus();
        };

        ffmpegHost.Controls.Add(_ffmpeg, 0, 0);
        ffmpegHost.Controls.Add(browse, 1, 0);
        ffmpegHost.Controls.Add(resetFfmpeg, 2, 0);

        _ffmpegStatus.AutoSize = true;
        _ffmpegStatus.ForeColor = Theme.Muted;
        _ffmpegStatus.Font = new Font("Segoe UI", 8.5F);
        _ffmpegStatus.Margin = new Padding(0, 4, 0, 0);
        ffmpegHost.Controls.Add(_ffmpegStatus, 0, 1);
        ffmpegHost.SetColumnSpan(_ffmpegStatus, 3);

        // BuildGpuHost docks _gpuDetails inside its own host before that host is placed in row 1.
        var gpuHost = BuildGpuHost();
        Add(table, "FFmpeg executable", ffmpegHost, 0);
        Add(table, "Installed GPU / driver", gpuHost, 1);
        Add(table, "Preferred GPU", _preferredGpu, 2);
        Add(table, "GPU driver download", _driverLink, 3);
        Add(table, "Default hardware encoder", _encoder, 4);
        Add(table, "Reconnect delay", WithSuffix(_delay, "seconds"), 5);
        Add(table, "Application theme", _theme, 6);
        Add(table, "Windows startup", _startWithWindows, 7);
        Add(table, "Channel startup", _autoStart, 8);
        Add(table, "Stream recovery", _reconnect, 9);

        var portability = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Theme.Panel,
            Margin = Padding.Empty,
            Padding = new Padding(0, 8, 0, 0)
        };
        // These buttons touch no channel data themselves and only raise the events for a
        // subscriber.
        var backup = Theme.IconButton("\uE896", "Backup channels");
        backup.Width = 174; backup.Click += (_, _) => BackupChannelsRequested?.Invoke(this, EventArgs.Empty);
        var restore = Theme.IconButton("\uE8E5", "Restore channels");
        restore.Width = 174; restore.Click += (_, _) => RestoreChannelsRequested?.Invoke(this, EventArgs.Empty);
        portability.Controls.Add(backup); portability.Controls.Add(restore);
        Add(table, "Channel data", portability, 10);

        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Theme.Panel,
            Padding = new Padding(0, 14, 0, 0)
        };
        _save = Theme.IconButton("\uE74E", "Save settings", Theme.Accent);
        _save.Width = 160; _save.Click += Save_Click;
        _saveStatus.AutoSize = true; _saveStatus.ForeColor = Theme.Success; _saveStatus.Margin = new Padding(18, 10, 0, 0);
        actions.Controls.Add(_save); actions.Controls.Add(_saveStatus);
        // An empty label fills column 0 so the save actions line up under the value column.
        table.Controls.Add(new Label(), 0, 11); table.Controls.Add(actions, 1, 11);

        card.Controls.Add(table);
        // With Dock set to Top on both panels, the control added last is docked first, so header
        // ends up above card.
        content.Controls.Add(card);
        content.Controls.Add(header);
        Controls.Add(content);
        // Called last, after every control exists and every handler is wired.
        LoadValues();
    }

    /// <summary>
    /// Builds the "Installed GPU" cell with the adapter summary and a Refresh button side by side,
    /// and a Windows Update settings link beneath spanning both columns. Refresh rebuilds the list
    /// and tries to keep the current choice.
    /// </summary>
    private Control BuildGpuHost()
    {
        var host = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Theme.Panel,
            Margin = new Padding(0, 4, 0, 8)
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        host.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

        _gpuDetails.Dock = DockStyle.Fill;
        var refresh = Theme.Button("Refresh");
        refresh.Dock = DockStyle.Fill;
        refresh.Click += (_, _) => RefreshGpuList(keepSelection: true);
        var updateLink = new LinkLabel
        {
            Text = "Open Windows Update (optional drivers)",
            AutoSize = true,
            LinkColor = Theme.Accent,
            ActiveLinkColor = Theme.Accent,
            VisitedLinkColor = Theme.Accent,
            Margin = new Padding(0, 4, 0, 0)
        };
        updateLink.LinkClicked += (_, _) => OpenUrl("ms-settings:windowsupdate");
        host.Controls.Add(_gpuDetails, 0, 0);
        host.Controls.Add(refresh, 1, 0);
        host.Controls.Add(updateLink, 0, 1);
        host.SetColumnSpan(updateLink, 2);
        return host;
    }

    /// <summary>Populate the dropdown with the given hardware encoders,
    /// preserving the operator's current selection when present.</summary>
    public void SetAvailableEncoders(IReadOnlyList<HardwareAcceleration> options)
    {
        // Remembers the current choice, falling back to Auto when nothing of the enum type is
        // selected.
        var current = _encoder.SelectedItem is HardwareAcceleration a ? a : HardwareAcceleration.Auto;
        // An empty option list falls back to Auto and Software, so the dropdown always offers
        // something.
        var fresh = options.Count == 0
            ? new[] { HardwareAcceleration.Auto, HardwareAcceleration.None }
            : options.ToArray();
        _encoder.DataSource = null;
        _encoder.DataSource = fresh;
        ConfigureEncoderDisplay();
        // Coerce receives the previous choice and the new list and decides which item ends up
        // selected.
        _encoder.SelectedItem = HardwareAccelerationOptions.Coerce(current, fresh);
    }

    /// <summary>
    /// Turns on formatting and attaches Encoder_Format once. Removing the handler before adding it
    /// means repeated calls, as from SetAvailableEncoders, never stack duplicate handlers.
    /// </summary>
    private void ConfigureEncoderDisplay()
    {
        _encoder.FormattingEnabled = true;
        _encoder.Format -= Encoder_Format;
        _encoder.Format += Encoder_Format;
    }

    /// <summary>
    /// Supplies display text for each known HardwareAcceleration value and falls back to ToString
    /// for anything else. The list items stay enum values, so SelectedItem comparisons elsewhere
    /// work on the enum.
    /// </summary>
    private static void Encoder_Format(object? sender, ListControlConvertEventArgs e)
        => e.Value = e.ListItem is HardwareAcceleration a
            ? a switch
            {
                HardwareAcceleration.Auto => "Auto (recommended)",
                HardwareAcceleration.None => "Software",
                HardwareAcceleration.NvidiaNvenc => "NVIDIA NVENC",
                HardwareAcceleration.IntelQuickSync => "Intel Quick Sync",
                HardwareAcceleration.AmdAmf => "AMD AMF",
                HardwareAcceleration.D3D11Va => "D3D11VA decode",
                _ => e.ListItem?.ToString()
            }
            : e.ListItem?.ToString();

    /// <summary>
    /// Copies the current settings into every control under the _loading guard. No encoder is
    /// suggested from the GPU during this, and the save status is cleared.
    /// </summary>
    public void LoadValues()
    {
        var s = _service.Current;
        _loading = true;
        try
        {
            _ffmpeg.Text = s.FfmpegPath;
            UpdateFfmpegStatus();
            _startWithWindows.Checked = _windowsStartup.IsEnabled;
            _autoStart.Checked = s.AutoStartChannels;
            _reconnect.Checked = s.AutoReconnect;
            // Example: a stored 0 shows as 1 and a stored 600 shows as 300, because NumericUpDown
            // requires a value within its range.
            _delay.Value = Math.Clamp(s.ReconnectDelaySeconds, _delay.Minimum, _delay.Maximum);
            _theme.SelectedItem = s.Theme;
            // The stored name is passed explicitly, so an empty name selects the Auto entry
            // instead of keeping any earlier selection.
            RefreshGpuList(keepSelection: false, preferredName: s.PreferredGpuName);
            // The stored encoder is applied only when it is in the current list. A stored NVENC
            // value while only Auto and Software are listed leaves the existing selection.
            if (_encoder.Items.Cast<object>().Contains(s.DefaultEncoder)) _encoder.SelectedItem = s.DefaultEncoder;
            _saveStatus.Text = "";
        }
        finally
        {
            // Resets the guard even if a step above throws, so later GPU changes can suggest
            // encoders again.
            _loading = false;
        }
    }

    /// <summary>
    /// Reloads the adapters from the hardware service and rebuilds the dropdown with Auto first. It
    /// then selects the adapter whose name matches preferredName, or the current name when none is
    /// passed. Details and the driver link are refreshed afterwards.
    /// </summary>
    private void RefreshGpuList(bool keepSelection, string? preferredName = null)
    {
        // The current name is captured before Items.Clear discards the selection. It is empty when
        // Auto is selected.
        preferredName ??= SelectedGpuName();
        _adapters = _hardware.GetInstalledAdapters();

        _preferredGpu.Items.Clear();
        _preferredGpu.Items.Add("Auto (use best available encoder)");
        foreach (var adapter in _adapters)
            _preferredGpu.Items.Add(adapter.Name);

        var index = 0;
        if (!string.IsNullOrWhiteSpace(preferredName))
        {
            for (var i = 0; i < _adapters.Count; i++)
            {
                // Names match case-insensitively and the first match wins. Example: for adapters
                // [A, B] and the name "b", i is 1, so index is 2. An unmatched name leaves index
                // 0, the Auto entry.
                if (string.Equals(_adapters[i].Name, preferredName, StringComparison.OrdinalIgnoreCase))
                {
                    index = i + 1;
                    break;
                }
            }
        }
        else if (keepSelection)
        {
            // Math.Clamp keeps the index within 0 to Count - 1, so a value of -1 becomes 0.
            index = Math.Clamp(_preferredGpu.SelectedIndex, 0, _preferredGpu.Items.Count - 1);
        }

        _preferredGpu.SelectedIndex = _preferredGpu.Items.Count > 0 ? index : -1;
        // Called explicitly so the details reflect the new _adapters even when setting
        // SelectedIndex raised no change event.
        UpdateGpuDetails();
    }

    /// <summary>
    /// Returns an empty string for the Auto entry (index 0) or no selection (-1), and otherwise the
    /// displayed adapter name. This is the value saved as PreferredGpuName.
    /// </summary>
    private string SelectedGpuName()
        => _preferredGpu.SelectedIndex <= 0
            ? ""
            : _preferredGpu.SelectedItem?.ToString() ?? "";

    /// <summary>
    /// Maps the selected name back to the first adapter in _adapters with the same name, ignoring
    /// case. It returns null when Auto is selected.
    /// </summary>
    private GpuAdapterInfo? SelectedAdapter()
    {
        var name = SelectedGpuName();
        if (string.IsNullOrWhiteSpace(name))
            return null;
        return _adapters.FirstOrDefault(adapter => string.Equals(adapter.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Lists every adapter's summary and points the driver link at the selected adapter, or at the
    /// first one under Auto. Outside of loading it also moves the encoder to match the GPU choice.
    /// </summary>
    private void UpdateGpuDetails()
    {
        // With no adapters, the link falls back to Windows Update settings and the encoder is left
        // alone.
        if (_adapters.Count == 0)
        {
            _gpuDetails.Text = "No display adapter was reported by Windows.";
            _driverLink.Text = "Check Windows Update for drivers";
            _driverLink.Tag = "ms-settings:windowsupdate";
            return;
        }

        // Every adapter is listed one per line, whatever the selection.
        _gpuDetails.Text = string.Join(Environment.NewLine, _adapters.Select(adapter => adapter.SummaryLine));

        var target = SelectedAdapter() ?? _adapters[0];
        _driverLink.Text = target.DriverDownloadLabel;
        _driverLink.Tag = target.DriverDownloadUrl;

        if (_loading)
            return;

        var suggestion = SelectedAdapter();
        // An adapter's encoder is suggested only when it is not Software and is present in the
        // dropdown. Picking an adapter whose encoder is None leaves the encoder unchanged.
        if (suggestion is not null && suggestion.Encoder != HardwareAcceleration.None
            && _encoder.Items.Cast<object>().Contains(suggestion.Encoder))
        {
            _encoder.SelectedItem = suggestion.Encoder;
        }
        else if (_preferredGpu.SelectedIndex <= 0
            && _encoder.Items.Cast<object>().Contains(HardwareAcceleration.Auto))
        {
            _encoder.SelectedItem = HardwareAcceleration.Auto;
        }
    }

    /// <summary>
    /// Opens the URL stored in the link's Tag, ignoring a missing or blank value.
    /// </summary>
    private void DriverLink_LinkClicked(object? sender, LinkLabelLinkClickedEventArgs e)
    {
        if (_driverLink.Tag is string url && !string.IsNullOrWhiteSpace(url))
            OpenUrl(url);
    }

    /// <summary>
    /// Passes the URL or ms-settings URI to the shell. UseShellExecute lets the system open it with
    /// its registered handler. Any failure is caught, so a click never throws out of the handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Places a top-left label in column 0 and the control in column 1 of the given row. The
    /// control is docked to the top so it keeps its own height inside the fixed row.
    /// </summary>
    private static void Add(TableLayoutPanel panel, string text, Control control, int row)
    {
        var label = Theme.Label(text);
        label.Dock = DockStyle.Fill;
        label.TextAlign = ContentAlignment.TopLeft;
        label.Padding = new Padding(0, 9, 18, 0);

        control.Dock = DockStyle.Top;

        panel.Controls.Add(label, 0, row);
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Wraps a control in a non-wrapping flow panel with a muted unit label after it, and forces
    /// the control to a width of 130.
    /// </summary>
    private static Control WithSuffix(Control control, string suffix)
    {
        var host = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Theme.Panel,
            Margin = Padding.Empty
        };

        control.Width = 130;
        control.Margin = new Padding(0, 4, 10, 0);

        host.Controls.Add(control);
        host.Controls.Add(new Label
        {
            Text = suffix,
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(0, 10, 0, 0)
        });

        return host;
    }

    private void Browse()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Select FFmpeg executable",
            Filter = "FFmpeg executable (ffmpeg.exe)|ffmpeg.exe|Executable files (*.exe)|*.exe",
            FileName = "ffmpeg.exe",
            CheckFileExists = true,
            CheckPathExists = true,
            RestoreDirectory = true,
            AutoUpgradeEnabled = false,
            DereferenceLinks = true
        };

        // The dialog starts in the folder of the current path only when that folder exists on
        // disk.
        var directory = Path.GetDirectoryName(_ffmpeg.Text);
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            dialog.InitialDirectory = directory;

        // Owned by the containing form so the dialog stays modal to it. The path and status change
        // only when the user confirms.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _ffmpeg.Text = dialog.FileName;
            UpdateFfmpegStatus();
        }
    }

    /// <summary>
    /// Saves the form's values and reports the outcome in _saveStatus. The button stays disabled
    /// until the save either completes or fails.
    /// </summary>
    private async void Save_Click(object? sender, EventArgs e)
    {
        // Disabled while the save is awaited, so repeated clicks cannot start overlapping saves.
        _save.Enabled = false;
        _saveStatus.ForeColor = Theme.Muted;
        _saveStatus.Text = "Saving…";
        try
        {
            // Settings this page does not edit (log level, theme revision, language) are copied
            // from the current settings so saving here keeps them.
            var old = _service.Current;
            var settings = new AppSettings
            {
                FfmpegPath = _ffmpeg.Text.Trim(),
                LaunchAtWindowsStartup = _startWithWindows.Checked,
                AutoStartChannels = _autoStart.Checked,
                AutoReconnect = _reconnect.Checked,
                ReconnectDelaySeconds = (int)_delay.Value,
                DefaultEncoder = _encoder.SelectedItem is HardwareAcceleration a ? a : HardwareAcceleration.Auto,
                PreferredGpuName = SelectedGpuName(),
                MinimumLogLevel = old.MinimumLogLevel,
                Theme = string.IsNullOrWhiteSpace(_theme.Text) ? old.Theme : _theme.Text,
                ThemeRevision = old.ThemeRevision,
                Language = old.Language
            };
            // If the save throws, the startup change and theme application below are skipped and
            // the error message is shown instead.
            await _service.SaveAsync(settings);
            // Windows startup is changed only when the requested state differs from the actual
            // one.
            if (settings.LaunchAtWindowsStartup != _windowsStartup.IsEnabled) _windowsStartup.SetEnabled(settings.LaunchAtWindowsStartup);
            if (FindForm() is { } form) Theme.Apply(form, settings.Theme);
            UpdateFfmpegStatus();
            _saveStatus.ForeColor = Theme.Success;
            _saveStatus.Text = "Settings saved successfully";
        }
        catch (Exception ex)
        {
            _saveStatus.ForeColor = Theme.Danger;
            _saveStatus.Text = "Could not save settings: " + ex.Message;
        }
        finally { _save.Enabled = true; }
    }

    /// <summary>
    /// Shows FfmpegLocator's description of the entered path, coloured red when Resolve finds no
    /// executable and green when it does. It runs on load, after Browse, after "Use automatic" and
    /// after a save.
    /// </summary>
    private void UpdateFfmpegStatus()
    {
        _ffmpegStatus.Text = FfmpegLocator.Describe(_ffmpeg.Text);
        _ffmpegStatus.ForeColor = FfmpegLocator.Resolve(_ffmpeg.Text) is null
            ? Theme.Danger
            : Theme.Success;
    }
}
