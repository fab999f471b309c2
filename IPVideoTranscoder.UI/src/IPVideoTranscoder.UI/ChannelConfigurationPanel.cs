/*
 * Edits one TranscodeChannel through a set of themed field controls. LoadChannel copies the model
 * into the controls with _loading set, so change handlers neither rewrite fields nor mark the
 * panel dirty; later user edits raise DirtyStateChanged through handlers that WireDirtyTracking
 * attaches to every field. Codec lists, profiles and which fields are enabled are recomputed from
 * the chosen input and output transports whenever those or a codec change. ApplyToChannel
 * validates all fields before writing any of them back, and TryCreateConfiguration runs it against
 * a duplicate so the loaded channel keeps its values.
 */
using System.Drawing;
using System.Windows.Forms;
using IPVideoTranscoder.Data;
using IPVideoTranscoder.Models;
using IPVideoTranscoder.Utilities;

namespace IPVideoTranscoder.UI;

internal sealed partial class ChannelConfigurationPanel : UserControl
{
    /// <summary>
    /// The factories give every field the same theme colours, font and 36-pixel height; the padded
    /// text box subclass adds inner margins on top.
    /// </summary>
    private static TextBox FieldText() => new PaddedTextBox
    {
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.Input,
        ForeColor = Theme.Text,
        Font = new Font("Segoe UI", 11.88f),
        Height = 36
    };
    private static ComboBox FieldCombo() => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        BackColor = Theme.Input,
        ForeColor = Theme.Text,
        Font = new Font("Segoe UI", 11.88f),
        Height = 36
    };
    /// <summary>
    /// Minimum and Maximum are assigned before Value because NumericUpDown rejects a Value outside
    /// its current range, so each declaration below must pass a starting value within its bounds,
    /// such as 30 within 1–240.
    /// </summary>
    private static NumericUpDown FieldNumber(decimal min, decimal max, decimal value) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = value,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Theme.Input,
        ForeColor = Theme.Text,
        Font = new Font("Segoe UI", 11.88f),
        Height = 36,
        Padding = new Padding(6, 0, 4, 0),
        ThousandsSeparator = true
    };
    private static CheckBox FieldCheck(string text, bool isChecked = false) => new()
    {
        Text = text,
        Checked = isChecked,
        AutoSize = true,
        ForeColor = Theme.Text,
        Font = new Font("Segoe UI Semibold", 11.88f),
        FlatStyle = FlatStyle.Flat
    };

    private readonly TextBox _name = FieldText();
    private readonly ComboBox _inputType = FieldCombo();
    private readonly TextBox _sourceUrl = FieldText();
    private readonly ComboBox _outputType = FieldCombo();
    private readonly TextBox _targetUrl = FieldText();
    /// <summary>
    /// The 128-pixel left padding matches the label column of the two-column Group layout, so the
    /// hint lines up under the target field.
    /// </summary>
    private readonly Label _targetHint = new()
    {
        AutoSize = true,
        ForeColor = Theme.Muted,
        Font = new Font("Segoe UI", 8.5f),
        Padding = new Padding(128, 0, 0, 6)
    };
    private readonly CheckBox _enableVideo = FieldCheck("Enable video", true);
    private readonly ComboBox _videoCodec = FieldCombo();
    private readonly ComboBox _hardware = FieldCombo();
    private readonly ComboBox _frameSize = FieldCombo();
    private readonly NumericUpDown _frameRate = FieldNumber(1, 240, 30);
    private readonly NumericUpDown _videoBitrate = FieldNumber(100, 200_000, 4000);
    private readonly NumericUpDown _quality = FieldNumber(0, 63, 23);
    private readonly NumericUpDown _gop = FieldNumber(1, 1000, 60);
    private readonly ComboBox _preset = FieldCombo();
    private readonly ComboBox _profile = FieldCombo();
    private readonly CheckBox _deinterlace = FieldCheck("Deinterlace");
    private readonly CheckBox _constantBitrate = FieldCheck("TS constant bitrate (UDP paced)", true);
    /// <summary>
    /// A value of 0 means the total TS rate is chosen automatically; ApplyToChannel rejects 1–499
    /// while this field is enabled.
    /// </summary>
    private readonly NumericUpDown _passThroughMuxrate = FieldNumber(0, 200_000, 0);
    private readonly CheckBox _enableAudio = FieldCheck("Enable audio", true);
    private readonly ComboBox _audioCodec = FieldCombo();
    private readonly ComboBox _sampleRate = FieldCombo();
    private readonly NumericUpDown _audioBitrate = FieldNumber(16, 1024, 128);
    private readonly ComboBox _channels = FieldCombo();
    private readonly CheckBox _autoStart = FieldCheck("Auto-start this channel");
    private readonly CheckBox _autoReconnect = FieldCheck("Auto reconnect", true);
    private readonly NumericUpDown _reconnectDelay = FieldNumber(1, 300, 5);
    private readonly CheckBox _retryForever = FieldCheck("Retry forever", true);
    private readonly ToolTip _tips = new();
    /// <summary>
    /// The channel being edited; null keeps the whole panel disabled. TryCreateConfiguration swaps
    /// in a duplicate here for the duration of one ApplyToChannel call.
    /// </summary>
    private TranscodeChannel? _channel;
    /// <summary>
    /// Set while code writes into the controls, so ConfigurationChanged, SuggestTargetDestination,
    /// SynchronizeInputTypeWithSource and the preset handler skip their work.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Re-entrance guard: rebinding the codec lists fires their change handlers, which call back
    /// into UpdateCodecLists.
    /// </summary>
    private bool _updatingCodecs;

    public bool IsDirty { get; private set; }
    public event EventHandler? DirtyStateChanged;

    public ChannelConfigurationPanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Panel;
        ForeColor = Theme.Text;
        AutoScroll = true;
        Padding = new Padding(2, 6, 2, 14);

        // NDI is left out of the input choices, while the output combo offers every OutputType
        // value.
        _inputType.DataSource = Enum.GetValues<InputType>()
            .Where(value => value != InputType.Ndi).ToArray();
        _outputType.DataSource = Enum.GetValues<OutputType>();
        _videoCodec.DataSource = Enum.GetValues<VideoCodec>();
        _hardware.DataSource = new[] { HardwareAcceleration.Auto, HardwareAcceleration.None };
        _audioCodec.DataSource = Enum.GetValues<AudioCodec>();
        ConfigureEnumDisplay(_inputType);
        ConfigureEnumDisplay(_outputType);
        ConfigureEnumDisplay(_videoCodec);
        ConfigureEnumDisplay(_hardware);
        ConfigureEnumDisplay(_audioCodec);
        // Picking pass-through video also switches audio to pass-through when the transports allow
        // it, but not during a load, where the stored audio codec must be kept.
        _videoCodec.SelectedIndexChanged += (_, _) =>
        {
            UpdateProfiles();
            if (!_loading && _videoCodec.SelectedItem is VideoCodec.PassThrough &&
                CurrentAudioCodecOptions().Contains(AudioCodec.PassThrough))
                _audioCodec.SelectedItem = AudioCodec.PassThrough;
            UpdateVideoModeControls();
        };
        _audioCodec.SelectedIndexChanged += (_, _) => UpdateVideoModeControls();
        _constantBitrate.CheckedChanged += (_, _) => UpdateVideoModeControls();
        // A new output type first proposes a fresh destination (skipped while loading), then
        // refreshes codec locks for the new transport.
        _outputType.SelectedIndexChanged += (_, _) =>
        {
            SuggestTargetDestination();
            UpdateVideoModeControls();
        };
        _inputType.SelectedIndexChanged += (_, _) => UpdateVideoModeControls();
        // Validated fires after focus leaves the URL box, so the input type follows the URL only
        // once editing of it ends.
        _sourceUrl.Validated += (_, _) => SynchronizeInputTypeWithSource();
        _frameSize.Items.AddRange(["3840 × 2160", "2560 × 1440", "1920 × 1080",
            "1280 × 720", "854 × 480", "640 × 360"]);
        _preset.Items.AddRange(["ultrafast", "superfast", "veryfast", "faster", "fast",
            "medium", "slow", "slower"]);
        _profile.Items.AddRange(["baseline", "main", "high", "high10"]);
        _sampleRate.Items.AddRange(["32000", "44100", "48000", "96000"]);
        _channels.Items.AddRange(["1", "2", "6", "8"]);
        // Must run before WireDirtyTracking, which hooks only controls already in the tree.
        BuildTabbedEditor();
        WireDirtyTracking(this);
    }

    /// <summary>
    /// Rebinding the list fires selection changes that can mark the panel dirty. When the earlier
    /// choice is still selected afterwards, the previous dirty state is restored, so a pure refresh
    /// is not an edit; when it had to be coerced to another option, the panel stays dirty. An empty
    /// list falls back to Auto and Software.
    /// </summary>
    public void SetAvailableAccelerations(IReadOnlyList<HardwareAcceleration> options)
    {
        var selected = _hardware.SelectedItem is HardwareAcceleration selectedItem
            ? selectedItem : HardwareAcceleration.Auto;
        var dirty = IsDirty;
        var values = options.Count == 0
            ? new[] { HardwareAcceleration.Auto, HardwareAcceleration.None }
            : options.ToArray();
        // Clearing DataSource first forces a rebind even if an equal array comes back.
        _hardware.DataSource = null;
        _hardware.DataSource = values;
        SelectHardwareAcceleration(selected);
        if (Equals(_hardware.SelectedItem, selected)) SetDirty(dirty);
    }

    /// <summary>
    /// With an array bound, the request is coerced to one of its entries; otherwise the value is
    /// assigned as is.
    /// </summary>
    private void SelectHardwareAcceleration(HardwareAcceleration requested)
    {
        if (_hardware.DataSource is not HardwareAcceleration[] available)
        {
            _hardware.SelectedItem = requested;
            return;
        }

        _hardware.SelectedItem = HardwareAccelerationOptions.Coerce(requested, available);
    }

    /// <summary>
    /// A null channel disables the panel and clears the dirty flag. Otherwise the order matters:
    /// input and output types are set before the codec lists are rebuilt from them, and the codec
    /// is chosen before profiles are derived from it. The finally block clears _loading and dirty
    /// even if a step throws.
    /// </summary>
    public void LoadChannel(TranscodeChannel? channel)
    {
        _loading = true;
        _channel = channel;
        Enabled = channel is not null;
        if (channel is null)
        {
            SetDirty(false);
            _loading = false;
            return;
        }

        try
        {
            _name.Text = channel.Name;
            // Index 3 is the pass-through preset and 0 the custom entry; the preset handler does
            // nothing here because _loading is set.
            _encodingPreset.SelectedIndex = channel.Video.Codec == VideoCodec.PassThrough ? 3 : 0;
            _inputType.SelectedItem = channel.InputType;
            _sourceUrl.Text = channel.SourceUrl;
            _outputType.SelectedItem = channel.OutputType;
            _targetUrl.Text = channel.DestinationUrl;
            // A stored HLS URL on the default port under /hls/ is replaced with one built from the
            // preferred LAN address, or loopback if none, and the channel name; any other
            // destination is shown as stored.
            if (channel.OutputType == OutputType.Hls &&
                Uri.TryCreate(channel.DestinationUrl, UriKind.Absolute, out var uri) &&
                uri.IsDefaultPort && uri.AbsolutePath.StartsWith("/hls/", StringComparison.OrdinalIgnoreCase))
                _targetUrl.Text = HlsOutputPaths.BuildPublicUrl(
                    GetPreferredLanAddress() ?? System.Net.IPAddress.Loopback.ToString(), channel.Name);
            UpdateTargetHint();
            _enableVideo.Checked = channel.Video.Enabled;
            UpdateCodecLists();
            // The stored codec is coerced to what the current transports allow, so the combo never
            // shows an unavailable codec.
            _videoCodec.SelectedItem = TransportCodecConstraints.Coerce(
                channel.Video.Codec, CurrentVideoCodecOptions());
            SelectHardwareAcceleration(channel.Video.HardwareAcceleration);
            // A size missing from the list, such as 1024 × 576, is appended and selected so it
            // round-trips through ApplyToChannel.
            _frameSize.SelectedItem = $"{channel.Video.Width} × {channel.Video.Height}";
            if (!Equals(_frameSize.SelectedItem, $"{channel.Video.Width} × {channel.Video.Height}"))
            {
                var custom = $"{channel.Video.Width} × {channel.Video.Height}";
                _frameSize.Items.Add(custom);
                _frameSize.SelectedItem = custom;
            }
            // Clamping keeps out-of-range stored numbers from throwing: an Fps of 500 becomes 240,
            // and a reconnect delay of 0 becomes 1.
            _frameRate.Value = Clamp(channel.Video.Fps, _frameRate);
            _videoBitrate.Value = Clamp(channel.Video.BitrateKbps, _videoBitrate);
            _quality.Value = Clamp(channel.Video.Quality, _quality);
            _gop.Value = Clamp(channel.Video.Gop, _gop);
            _deinterlace.Checked = channel.Video.Deinterlace;
            _preset.SelectedItem = channel.Video.Preset;
            if (!Equals(_preset.SelectedItem, channel.Video.Preset))
            {
                _preset.Items.Add(channel.Video.Preset);
                _preset.SelectedItem = channel.Video.Preset;
            }
            // UpdateProfiles below rebuilds the list for the selected codec and keeps the stored
            // profile only if that codec offers it; otherwise its first option wins.
            _profile.SelectedItem = channel.Video.Profile;
            if (_profile.SelectedIndex < 0) _profile.Text = channel.Video.Profile;
            UpdateProfiles(channel.Video.Profile);
            _constantBitrate.Checked = channel.Video.ConstantBitrate;
            _passThroughMuxrate.Value = Clamp(channel.Video.PassThroughMuxrateKbps, _passThroughMuxrate);
            UpdateVideoModeControls();
            _enableAudio.Checked = channel.Audio.Enabled;
            _audioCodec.SelectedItem = TransportCodecConstraints.Coerce(
                channel.Audio.Codec, CurrentAudioCodecOptions());
            // Sample rate and channel count are stored as integers but matched as list strings; an
            // unlisted value such as 22050 is appended and selected.
            _sampleRate.SelectedItem = channel.Audio.SampleRate.ToString();
            if (!Equals(_sampleRate.SelectedItem, channel.Audio.SampleRate.ToString()))
                _sampleRate.SelectedIndex = _sampleRate.Items.Add(channel.Audio.SampleRate.ToString());
            _audioBitrate.Value = Clamp(channel.Audio.BitrateKbps, _audioBitrate);
            _channels.SelectedItem = channel.Audio.Channels.ToString();
            if (!Equals(_channels.SelectedItem, channel.Audio.Channels.ToString()))
                _channels.SelectedIndex = _channels.Items.Add(channel.Audio.Channels.ToString());
            _autoStart.Checked = channel.AutoStart;
            _autoReconnect.Checked = channel.AutoReconnect;
            _reconnectDelay.Value = Clamp(channel.ReconnectDelaySeconds, _reconnectDelay);
            _retryForever.Checked = channel.RetryForever;
        }
        finally
        {
            _loading = false;
            SetDirty(false);
        }
    }

    /// <summary>
    /// With no channel the whole panel stays disabled whatever is passed. Otherwise only the source
    /// strip and the first three pages follow the flag, leaving the Monitor page usable.
    /// </summary>
    public void SetEditingEnabled(bool enabled)
    {
        Enabled = _channel is not null;
        _sourceFields.Enabled = enabled && _channel is not null;
        for (var i = 0; i < 3; i++) _editorTabs.TabPages[i].Enabled = enabled && _channel is not null;
    }

    public void MarkClean() => SetDirty(false);

    public void MarkDirty() => SetDirty(true);

    /// <summary>
    /// The duplicate gets the original's Id and Name, then ApplyToChannel writes the controls into
    /// it; the finally block restores the loaded channel whether validation passes, fails or
    /// throws. Control-side effects remain, such as the normalized source URL and any input type
    /// switched to match it.
    /// </summary>
    public bool TryCreateConfiguration(out TranscodeChannel? configuration, out string validationMessage)
    {
        configuration = null;
        if (_channel is null) { validationMessage = "Select a channel first."; return false; }
        var original = _channel;
        var candidate = original.CreateDuplicate();
        candidate.Id = original.Id;
        candidate.Name = original.Name;
        try
        {
            _channel = candidate;
            if (!ApplyToChannel(out validationMessage)) return false;
            configuration = candidate;
            return true;
        }
        finally { _channel = original; }
    }

    /// <summary>
    /// Every check runs before the first assignment, so a false result leaves the channel's fields
    /// unchanged and validationMessage says why.
    /// </summary>
    public bool ApplyToChannel(out string validationMessage)
    {
        validationMessage = "";
        if (_channel is null) { validationMessage = "Select a channel first."; return false; }
        if (string.IsNullOrWhiteSpace(_name.Text))
        { validationMessage = "Channel name is required."; return false; }
        // Screen capture is the only input type allowed an empty source.
        if (string.IsNullOrWhiteSpace(_sourceUrl.Text) &&
            _inputType.SelectedItem is not InputType.ScreenCapture)
        { validationMessage = "Source URL or device name is required."; return false; }
        if (string.IsNullOrWhiteSpace(_targetUrl.Text))
        { validationMessage = "Target URL or output file is required."; return false; }
        // Applies only while the rate field is enabled, i.e. video pass-through to a TS transport
        // with CBR on: 0 and 500–200000 pass, 300 fails. A disabled field's value is still saved
        // below.
        if (_passThroughMuxrate.Enabled && _passThroughMuxrate.Value > 0 && _passThroughMuxrate.Value < 500)
        { validationMessage = "TS CBR rate must be 0 (automatic) or at least 500 kbps."; return false; }
        if (_outputType.SelectedItem is OutputType.Udp &&
            !ValidateUdpDestination(_targetUrl.Text, out validationMessage)) return false;
        if (_outputType.SelectedItem is OutputType.MpegTs &&
            _targetUrl.Text.Trim().StartsWith("udp://", StringComparison.OrdinalIgnoreCase) &&
            !ValidateUdpDestination(_targetUrl.Text, out validationMessage)) return false;
        // May switch the input type to match the URL before the RIST and WebRTC checks read it;
        // that switch happens even if a later check fails.
        SynchronizeInputTypeWithSource();
        if (_inputType.SelectedItem is InputType.Rist &&
            !ValidateScheme(_sourceUrl.Text, "rist", "RIST source", out validationMessage)) return false;
        if (_outputType.SelectedItem is OutputType.Rist &&
            !ValidateScheme(_targetUrl.Text, "rist", "RIST destination", out validationMessage)) return false;
        if (_inputType.SelectedItem is InputType.WebRtc &&
            !ValidateWebRtcGateway(_sourceUrl.Text, out validationMessage)) return false;
        if (_outputType.SelectedItem is OutputType.WebRtc &&
            !ValidateWebRtcGateway(_targetUrl.Text, out validationMessage)) return false;

        _channel.Name = _name.Text.Trim();
        // The fallbacks apply only when a combo has no selection.
        _channel.InputType = (InputType)(_inputType.SelectedItem ?? InputType.Rtsp);
        _channel.SourceUrl = InputTypeResolver.NormalizeSourceUrl(_sourceUrl.Text);
        // Writes the normalized URL back so the box shows what was saved.
        _sourceUrl.Text = _channel.SourceUrl;
        _channel.OutputType = (OutputType)(_outputType.SelectedItem ?? OutputType.Rtmp);
        _channel.DestinationUrl = _targetUrl.Text.Trim();
        _channel.Video.Enabled = _enableVideo.Checked;
        _channel.Video.Codec = TransportCodecConstraints.Coerce(
            (VideoCodec)(_videoCodec.SelectedItem ?? VideoCodec.H264), CurrentVideoCodecOptions());
        _channel.Video.HardwareAcceleration =
            (HardwareAcceleration)(_hardware.SelectedItem ?? HardwareAcceleration.Auto);
        // Splitting "1920 × 1080" on '×' gives "1920 " and " 1080", which parse after trimming;
        // text that does not yield two integers leaves the stored width and height unchanged.
        var size = _frameSize.Text.Split('×', 'x');
        if (size.Length == 2 && int.TryParse(size[0].Trim(), out var width) &&
            int.TryParse(size[1].Trim(), out var height))
        { _channel.Video.Width = width; _channel.Video.Height = height; }
        _channel.Video.Fps = (int)_frameRate.Value;
        _channel.Video.BitrateKbps = (int)_videoBitrate.Value;
        _channel.Video.Quality = (int)_quality.Value;
        _channel.Video.Gop = (int)_gop.Value;
        _channel.Video.Deinterlace = _deinterlace.Checked;
        // Empty preset and profile texts fall back to "medium" and "high".
        _channel.Video.Preset = string.IsNullOrWhiteSpace(_preset.Text) ? "medium" : _preset.Text;
        _channel.Video.Profile = string.IsNullOrWhiteSpace(_profile.Text) ? "high" : _profile.Text;
        _channel.Video.ConstantBitrate = _constantBitrate.Checked;
        _channel.Video.PassThroughMuxrateKbps = (int)_passThroughMuxrate.Value;
        _channel.Audio.Enabled = _enableAudio.Checked;
        _channel.Audio.Codec = TransportCodecConstraints.Coerce(
            (AudioCodec)(_audioCodec.SelectedItem ?? AudioCodec.Aac), CurrentAudioCodecOptions());
        // Unparsable sample rate and channel texts fall back to 48000 and 2.
        _channel.Audio.SampleRate = int.TryParse(_sampleRate.Text, out var sampleRate) ? sampleRate : 48_000;
        _channel.Audio.BitrateKbps = (int)_audioBitrate.Value;
        _channel.Audio.Channels = int.TryParse(_channels.Text, out var channels) ? channels : 2;
        _channel.AutoStart = _autoStart.Checked;
        _channel.AutoReconnect = _autoReconnect.Checked;
        _channel.ReconnectDelaySeconds = (int)_reconnectDelay.Value;
        _channel.RetryForever = _retryForever.Checked;
        return true;
    }

    /// <summary>
    /// Skipped during loads so the stored input type survives; choosing a different type raises the
    /// input-type handler, which recomputes codec options.
    /// </summary>
    private void SynchronizeInputTypeWithSource()
    {
        if (_loading || _inputType.SelectedItem is not InputType selectedInput) return;
        var resolvedInput = InputTypeResolver.Resolve(selectedInput, _sourceUrl.Text);
        if (resolvedInput != selectedInput) _inputType.SelectedItem = resolvedInput;
    }

    /// <summary>
    /// Group returns its inner grid; the grid's Parent is the outer section panel with header and
    /// bottom rule, which is what each Build method hands to the layout.
    /// </summary>
    private Control BuildGeneral()
    {
        var grid = Group("Stream route", "\uE968");
        AddRow(grid, "Target format", _outputType);
        AddRow(grid, "Target URL", WithBrowse(_targetUrl, BrowseTarget));
        AddWide(grid, _targetHint);
        return grid.Parent!;
    }
    private Control BuildVideo()
    {
        var grid = Group("Video", "\uE714", true);
        AddWide(grid, _enableVideo);
        AddPair(grid, "Encoding", _videoCodec, "Acceleration", _hardware);
        AddPair(grid, "Frame size", _frameSize, "Frame rate", WithSuffix(_frameRate, "fps"));
        AddPair(grid, "Bit rate", WithSuffix(_videoBitrate, "kbps"), "Quality / CRF", _quality);
        AddPair(grid, "Key frame dist.", _gop, "Preset", _preset);
        AddPair(grid, "Profile", _profile, "Processing", _deinterlace);
        AddWide(grid, _constantBitrate);
        AddPair(grid, "TS CBR rate", WithSuffix(_passThroughMuxrate, "kbps"),
            "0 = automatic", new Label { Text = "Total video + audio + TS", AutoSize = true, ForeColor = Theme.Text });
        return grid.Parent!;
    }
    private Control BuildAudio()
    {
        var grid = Group("Audio", "\uE8D6", true);
        AddWide(grid, _enableAudio);
        AddPair(grid, "Encoding", _audioCodec, "Sample rate", WithSuffix(_sampleRate, "Hz"));
        AddPair(grid, "Bit rate", WithSuffix(_audioBitrate, "kbps"), "Channels", _channels);
        return grid.Parent!;
    }
    private Control BuildReliability()
    {
        var grid = Group("Startup & reconnect", "\uE895");
        AddWide(grid, _autoStart);
        AddWide(grid, _autoReconnect);
        AddRow(grid, "Reconnect after", WithSuffix(_reconnectDelay, "seconds"));
        AddWide(grid, _retryForever);
        return grid.Parent!;
    }

    /// <summary>
    /// Builds a titled section: a header row with a glyph label and title above a grid. The compact
    /// form has four columns for two label/control pairs per row with 112-pixel label columns; the
    /// plain form has one 128-pixel label column and one filling column.
    /// </summary>
    private static TableLayoutPanel Group(string title, string glyph, bool compact = false)
    {
        var outer = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = Theme.Panel,
            Margin = new Padding(0, 0, 0, 18),
            Padding = new Padding(0, 0, 0, 10)
        };
        // Draws a one-pixel rule along the bottom edge as the section separator.
        outer.Paint += (_, e) =>
        {
            using var line = new Pen(Theme.Border);
            e.Graphics.DrawLine(line, 0, outer.Height - 1, outer.Width, outer.Height - 1);
        };
        var header = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Theme.Panel };
        header.Controls.Add(new Label
        {
            Text = glyph, AutoSize = true, Location = new Point(0, 7),
            Font = new Font("Segoe MDL2 Assets", 12), ForeColor = Theme.Accent
        });
        header.Controls.Add(new Label
        {
            Text = title, AutoSize = true, Location = new Point(28, 6),
            Font = new Font("Segoe UI Semibold", 11), ForeColor = Theme.Text
        });
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = compact ? 4 : 2,
            BackColor = Theme.Panel
        };
        if (compact)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        }
        else
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }
        outer.Controls.Add(grid);
        outer.Controls.Add(header);
        // Docking follows reverse z-order, so keeping the grid in front lets the header dock to
        // the top first and the grid sit below it.
        grid.BringToFront();
        return grid;
    }

    private static void AddRow(TableLayoutPanel grid, string label, Control control)
    {
        // The post-increment yields the old count as the new row index, so the first row added to
        // an empty grid lands in row 0.
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var name = new Label
        {
            Text = label, AutoSize = true, ForeColor = Theme.Muted,
            Font = new Font("Segoe UI", 9.9f), Margin = new Padding(0, 10, 12, 4)
        };
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 5, 0, 8);
        grid.Controls.Add(name, 0, row);
        grid.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Spans all columns of the grid; unlike AddRow it adds no RowStyle for the new row.
    /// </summary>
    private static void AddWide(TableLayoutPanel grid, Control control)
    {
        var row = grid.RowCount++;
        control.Margin = new Padding(0, 5, 0, 6);
        grid.Controls.Add(control, 0, row);
        grid.SetColumnSpan(control, grid.ColumnCount);
    }

    private static void AddPair(
        TableLayoutPanel grid,
        string leftLabel,
        Control leftControl,
        string rightLabel,
        Control rightControl)
    {
        var row = grid.RowCount++;
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        AddCompactField(grid, leftLabel, leftControl, 0, row);
        AddCompactField(grid, rightLabel, rightControl, 2, row);
    }

    /// <summary>
    /// Puts the label in the given column and the control in the next, so column 0 fills columns
    /// 0–1 and column 2 fills 2–3. The left control gets a 14-pixel right margin and the right
    /// label a 16-pixel left indent to keep the pairs apart.
    /// </summary>
    private static void AddCompactField(
        TableLayoutPanel grid, string text, Control control, int column, int row)
    {
        var label = new Label
        {
            Text = text, AutoSize = true, ForeColor = Theme.Muted,
            Font = new Font("Segoe UI", 9.5f),
            Margin = new Padding(column == 0 ? 0 : 16, 10, 8, 4)
        };
        control.Dock = DockStyle.Top;
        control.Margin = new Padding(0, 5, column == 0 ? 14 : 0, 8);
        grid.Controls.Add(label, column, row);
        grid.Controls.Add(control, column + 1, row);
    }

    /// <summary>
    /// The unit label's width grows with its text: "kbps" gives 4 × 8 + 14 = 46 pixels. It is added
    /// after the fill-docked field, so it docks to the right first and the field takes the
    /// remaining width.
    /// </summary>
    private static Control WithSuffix(Control field, string suffix)
    {
        var panel = new Panel { Height = 31, BackColor = Theme.Panel };
        field.Dock = DockStyle.Fill;
        var unit = new Label
        {
            Text = suffix, Dock = DockStyle.Right, Width = suffix.Length * 8 + 14,
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted
        };
        panel.Controls.Add(field);
        panel.Controls.Add(unit);
        return panel;
    }

    /// <summary>
    /// Same layout as WithSuffix with a 34-pixel button on the right that runs the given browse
    /// action.
    /// </summary>
    private static Control WithBrowse(TextBox field, Action browse)
    {
        var panel = new Panel { Height = 31, BackColor = Theme.Panel };
        field.Dock = DockStyle.Fill;
        var button = new Button
        {
            Text = "…", Dock = DockStyle.Right, Width = 34,
            FlatStyle = FlatStyle.Flat, BackColor = Theme.Panel,
            ForeColor = Theme.Accent, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 10)
        };
        button.FlatAppearance.BorderColor = Theme.Border;
        button.Click += (_, _) => browse();
        panel.Controls.Add(field);
        panel.Controls.Add(button);
        return panel;
    }

    /// <summary>
    /// Choosing a file also selects the local-file input type, which refreshes codec options;
    /// _loading is not set, so both writes mark the panel dirty through the normal handlers.
    /// </summary>
    private void BrowseSource()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Select input media",
            Filter = "Video files|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts;*.m3u8|All files|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            RestoreDirectory = true,
            AutoUpgradeEnabled = false,
            DereferenceLinks = true
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        _sourceUrl.Text = dialog.FileName;
        _inputType.SelectedItem = InputType.LocalFile;
    }

    /// <summary>
    /// The output type follows the file extension: .mp4 selects MP4, .m3u8 selects HLS, and
    /// anything else, including .ts, selects MPEG-TS. _loading keeps SuggestTargetDestination from
    /// replacing the chosen path and suppresses dirty marking, so the finally block sets dirty
    /// itself.
    /// </summary>
    private void BrowseTarget()
    {
        using SaveFileDialog dialog = new()
        {
            Title = "Select output file",
            Filter = "MP4 recording|*.mp4|MPEG-TS file|*.ts|HLS playlist|*.m3u8|All files|*.*",
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
            RestoreDirectory = true,
            AutoUpgradeEnabled = false,
            DereferenceLinks = true
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        _loading = true;
        try
        {
            _outputType.SelectedItem = Path.GetExtension(dialog.FileName)
                .Equals(".mp4", StringComparison.OrdinalIgnoreCase) ? OutputType.Mp4 :
                Path.GetExtension(dialog.FileName)
                    .Equals(".m3u8", StringComparison.OrdinalIgnoreCase) ? OutputType.Hls : OutputType.MpegTs;
            _targetUrl.Text = dialog.FileName;
        }
        finally { _loading = false; SetDirty(true); }
    }

    /// <summary>
    /// Replaces the target text with a template for the new output type, built from the preferred
    /// LAN address or loopback. File recordings go to a subfolder of the user's Videos folder, HLS
    /// and NDI use the stream name, and WebRTC uses a slug of it. Skipped during loads and browsing
    /// so a stored or chosen destination is kept.
    /// </summary>
    private void SuggestTargetDestination()
    {
        if (_loading || _channel is null || _outputType.SelectedItem is not OutputType output) return;
        var host = GetPreferredLanAddress() ?? System.Net.IPAddress.Loopback.ToString();
        var fileDirectory = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyVideos), "IP Video Transcoder Pro");
        _targetUrl.Text = output switch
        {
            OutputType.Rtmp => $"rtmp://{host}/live/key",
            OutputType.Rtsp => $"rtsp://{host}:8554/key",
            OutputType.Udp => "udp://239.1.1.1:1234",
            OutputType.Srt => $"srt://{host}:9000?mode=listener",
            OutputType.Hls => HlsOutputPaths.BuildPublicUrl(host, _name.Text),
            OutputType.MpegTs => "udp://239.1.1.1:1234",
            OutputType.Mp4 => Path.Combine(fileDirectory, "recording.mp4"),
            OutputType.Rist => $"rist://{host}:1968",
            OutputType.Ndi => string.IsNullOrWhiteSpace(_name.Text) ? "IP Transcoder Output" : _name.Text.Trim(),
            OutputType.WebRtc => $"http://{host}:8889/{Slug(_name.Text)}",
            _ => $"http://{host}/stream"
        };
        UpdateTargetHint();
    }

    private void UpdateTargetHint()
    {
        _targetHint.Text = _outputType.SelectedItem switch
        {
            OutputType.Rtmp => "Requires an RTMP publishing server on port 1935 (MediaMTX, nginx-rtmp, SRS, …). Codecs: H.264/H.265 video · AAC/MP3 audio.",
            OutputType.Rtsp => "Requires an RTSP server that accepts publishing at this address. Most video/audio codecs are allowed.",
            OutputType.Hls => $"Hosted by this application on HTTP port {HlsOutputPaths.HttpPort}. Codecs: H.264/H.265/AV1 · AAC/Opus/MP3.",
            OutputType.Mp4 => "Records to an MP4 file. Codecs: H.264/H.265/AV1 (or pass-through) · AAC/Opus/MP3.",
            OutputType.Udp or OutputType.MpegTs => "MPEG-TS over UDP/file. Omit localaddr for Automatic routing, or bind a fixed NIC with udp://NIC_IP@multicast:port. Codecs: H.264/H.265/MPEG-2/AV1 · AAC/MP2/MP3/Opus.",
            OutputType.Srt => "MPEG-TS over SRT (remote endpoint must use complementary caller/listener). Codecs: H.264/H.265/MPEG-2/AV1 · AAC/MP2/MP3/Opus.",
            OutputType.Rist => "Native RIST over MPEG-TS. Codecs: H.264/H.265/MPEG-2/AV1 · AAC/MP2/MP3/Opus.",
            OutputType.Ndi => "Development output only. Enter the NDI source name; requires the locally installed NDI 6 Runtime. The runtime is not bundled.",
            OutputType.WebRtc => "Open this URL in Chrome (MediaMTX player). WHEP clients need the same path + /whep. Codecs locked to H.264/H.265/AV1 · Opus. Local MediaMTX auto-starts (RTSP 8554 / WebRTC 8889).",
            _ => ""
        };
        // Output types without a hint leave the text empty, which hides the label.
        _targetHint.Visible = !string.IsNullOrEmpty(_targetHint.Text);
    }

    private static string? GetPreferredLanAddress() => LanAddressHelper.GetPreferredLanAddress();

    /// <summary>
    /// Returns the value limited to the field's own range, e.g. a bitrate of 50 in the 100–200000
    /// field becomes 100.
    /// </summary>
    private static decimal Clamp(int value, NumericUpDown field) => Math.Clamp(value, field.Minimum, field.Maximum);

    /// <summary>
    /// Parses the target into a normalized URL and an optional local interface, then applies three
    /// rules: an IPv4 destination whose first octet is 240 or more is refused, a local interface
    /// must be a non-loopback IPv4 address, and it must be active on this machine. A host name that
    /// is not an IP literal skips the range check.
    /// </summary>
    private static bool ValidateUdpDestination(string value, out string message)
    {
        message = "";
        if (!UdpDestinationUrl.TryParse(value, out var normalized, out var localAddress,
                out var parameters))
        {
            message = "Enter a valid UDP destination such as udp://192.168.1.50:1234, udp://239.1.1.1:1234, or udp://203.0.113.2@224.2.2.2:1234 to bind a NIC.";
            return false;
        }

        var host = new Uri(normalized).Host;
        if (System.Net.IPAddress.TryParse(host, out var address) &&
            address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
            address.GetAddressBytes()[0] >= 240)
        {
            message = $"{host} is a reserved IPv4 address and cannot be used as a UDP destination. Use a reachable unicast address or multicast range 224.0.0.0–239.255.255.255.";
            return false;
        }

        if (!string.IsNullOrWhiteSpace(localAddress))
        {
            if (!System.Net.IPAddress.TryParse(localAddress, out var interfaceAddress) ||
                interfaceAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork ||
                System.Net.IPAddress.IsLoopback(interfaceAddress))
            {
                message = $"Invalid local interface address '{localAddress}'. Use the IPv4 of the NIC that should send the UDP stream, for example udp://203.0.113.2@224.2.2.2:1234 or udp://224.2.2.2:1234?localaddr=203.0.113.2.";
                return false;
            }
        }

        // The active list is read even without a local address because the message below lists it
        // for the user.
        var activeLocalAddresses = LanAddressHelper.GetAllLanAddresses();
        if (!string.IsNullOrWhiteSpace(localAddress) &&
            !LanAddressHelper.IsActiveLocalAddress(localAddress, activeLocalAddresses))
        {
            message = $"The local interface address '{localAddress}' is not active on this PC. " +
                      $"Active IPv4 interfaces: {(activeLocalAddresses.Count == 0 ? "none" : string.Join(", ", activeLocalAddresses))}. " +
                      "Select an active address, or remove localaddr for Automatic routing.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Uri.Port is -1 when the URL gives no port and the scheme has no default one, so a RIST URL
    /// without an explicit port fails here while one with a port in 1–65535 passes.
    /// </summary>
    private static bool ValidateScheme(string value, string scheme, string label, out string message)
    {
        message = "";
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme.Equals(scheme, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(uri.Host) && uri.Port is > 0 and <= 65_535)
            return true;

        message = $"Enter a valid {label}, for example {scheme}://192.168.1.10:1968.";
        return false;
    }

    /// <summary>
    /// Uri stores the scheme in lower case, so an upper-case HTTP URL still matches; http, https
    /// and rtsp are the only schemes accepted.
    /// </summary>
    private static bool ValidateWebRtcGateway(string value, out string message)
    {
        message = "";
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" or "rtsp" &&
            !string.IsNullOrWhiteSpace(uri.Host))
            return true;

        message = "Enter a MediaMTX WebRTC URL such as http://192.168.1.10:8889/channel.";
        return false;
    }

    /// <summary>
    /// Lower-cases the trimmed name, turns each non-alphanumeric character into a hyphen and trims
    /// hyphens from the ends: "My Cam 1" gives "my-cam-1", and "!!!" leaves nothing, so "stream" is
    /// returned. Runs of separators are not collapsed.
    /// </summary>
    private static string Slug(string value)
    {
        var slug = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) ? character : '-')
            .ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "stream" : slug;
    }

    /// <summary>
    /// Keeps the preferred profile, or else the current text, when the selected codec offers it;
    /// otherwise it selects the codec's first option. Example: "high" with H.265 is not offered, so
    /// "main" is chosen. Codecs without their own list, including pass-through, get only "auto".
    /// </summary>
    private void UpdateProfiles(string? preferred = null)
    {
        var current = preferred ?? _profile.Text;
        var options = _videoCodec.SelectedItem switch
        {
            VideoCodec.H264 => new[] { "baseline", "main", "high", "high10" },
            VideoCodec.H265 => new[] { "main", "main10", "rext" },
            VideoCodec.Mpeg2 => new[] { "main", "simple", "422" },
            _ => new[] { "auto" }
        };
        _profile.BeginUpdate();
        _profile.Items.Clear();
        _profile.Items.AddRange(options);
        _profile.EndUpdate();
        _profile.SelectedItem = options.Contains(current, StringComparer.OrdinalIgnoreCase)
            ? current : options[0];
    }

    /// <summary>
    /// Recomputes which fields can be edited. Video pass-through first disables the encoder fields.
    /// An NDI target then disables the codec and bitrate fields and enables the size, rate and
    /// audio layout fields. Any other target rebuilds the codec lists, locks single-option codec
    /// combos and disables sample rate, audio bitrate and channels for audio pass-through. Tooltips
    /// are reset on every call.
    /// </summary>
    private void UpdateVideoModeControls()
    {
        var passThrough = _videoCodec.SelectedItem is VideoCodec.PassThrough;
        var audioPassThrough = _audioCodec.SelectedItem is AudioCodec.PassThrough;
        var ndiDestination = _outputType.SelectedItem is OutputType.Ndi;
        foreach (Control control in new Control[] { _hardware, _frameSize, _frameRate,
            _videoBitrate, _quality, _gop, _preset, _profile, _deinterlace })
            control.Enabled = !passThrough;
        if (ndiDestination)
        {
            foreach (Control control in new Control[] { _videoCodec, _hardware, _videoBitrate, _quality,
                         _gop, _preset, _profile, _audioCodec, _audioBitrate })
                control.Enabled = false;
            foreach (Control control in new Control[] { _frameSize, _frameRate, _deinterlace,
                         _enableAudio, _sampleRate, _channels })
                control.Enabled = true;
        }
        else
        {
            // Rebuilding the lists can change the selected codec and re-enter this method through
            // its change handler; the guard in UpdateCodecLists stops that from looping.
            UpdateCodecLists();
            ApplyCodecFieldLocks(passThrough);
            _enableAudio.Enabled = true;
            var audioOptions = CurrentAudioCodecOptions();
            _audioCodec.Enabled = audioOptions.Length > 1;
            _sampleRate.Enabled = !audioPassThrough;
            _audioBitrate.Enabled = !audioPassThrough;
            _channels.Enabled = !audioPassThrough;
        }
        // Only video pass-through to UDP, SRT, MPEG-TS or RIST allows CBR: pass-through to RTMP,
        // or encoding to UDP, leaves it disabled, which in turn disables the rate field.
        _constantBitrate.Enabled = passThrough && !ndiDestination && _outputType.SelectedItem is
            OutputType.Udp or OutputType.Srt or OutputType.MpegTs or OutputType.Rist;
        _passThroughMuxrate.Enabled = _constantBitrate.Enabled && _constantBitrate.Checked;
        _tips.SetToolTip(_constantBitrate, "On: constant MPEG-TS padding, plus packet pacing for UDP. Video is copied without re-encoding. CBR requires sufficient source data; it cannot fill source outages. Off: no CBR padding or UDP rate limit.");
        _tips.SetToolTip(_passThroughMuxrate, "Total TS rate, not video bitrate. 500–200000 kbps, above peak source plus audio/TS overhead. 0 uses advertised source bandwidth + 20% headroom. If unknown, output stays unpadded and logs a warning; set an explicit rate for RTMP or media playlists without BANDWIDTH.");
        _tips.SetToolTip(_videoBitrate, passThrough ? "Not used in pass-through. Use TS CBR rate for transport padding and UDP pacing." : "Target video encoder bitrate.");
        _tips.SetToolTip(_audioCodec, "Audio can be copied or re-encoded independently of video pass-through.");
    }

    /// <summary>
    /// With nothing selected these fall back to the enum's zero value.
    /// </summary>
    private OutputType CurrentOutput() => _outputType.SelectedItem is OutputType output ? output : default;
    private InputType CurrentInput() => _inputType.SelectedItem is InputType input ? input : default;
    private AudioCodec[] CurrentAudioCodecOptions() =>
        TransportCodecConstraints.AudioFor(CurrentOutput(), CurrentInput());
    private VideoCodec[] CurrentVideoCodecOptions() =>
        TransportCodecConstraints.VideoFor(CurrentOutput(), CurrentInput());

    /// <summary>
    /// Rebuilds both codec lists for the current transports, keeping each selection when allowed
    /// and coercing it otherwise; defaults of AAC and H.264 stand in when nothing is selected.
    /// Profiles are refreshed last because they depend on the final video codec.
    /// </summary>
    private void UpdateCodecLists()
    {
        if (_updatingCodecs) return;
        _updatingCodecs = true;
        try
        {
            var audioOptions = CurrentAudioCodecOptions();
            var videoOptions = CurrentVideoCodecOptions();
            var currentAudio = _audioCodec.SelectedItem is AudioCodec audio ? audio : AudioCodec.Aac;
            var currentVideo = _videoCodec.SelectedItem is VideoCodec video ? video : VideoCodec.H264;
            ReplaceEnumList(_audioCodec, audioOptions,
                TransportCodecConstraints.Coerce(currentAudio, audioOptions));
            ReplaceEnumList(_videoCodec, videoOptions,
                TransportCodecConstraints.Coerce(currentVideo, videoOptions));
            UpdateProfiles();
        }
        finally
        {
            _updatingCodecs = false;
        }
    }

    /// <summary>
    /// Leaves the combo alone when it is already bound to the same options in the same order with
    /// the wanted value selected, avoiding a rebind that would fire SelectedIndexChanged. Otherwise
    /// clearing and re-binding resets the list, and the value is selected afresh.
    /// </summary>
    private static void ReplaceEnumList<T>(ComboBox combo, T[] options, T selected) where T : struct
    {
        if (combo.DataSource is T[] current && current.Length == options.Length &&
            current.Zip(options).All(pair => EqualityComparer<T>.Default.Equals(pair.First, pair.Second)) &&
            combo.SelectedItem is T currentSelection &&
            EqualityComparer<T>.Default.Equals(currentSelection, selected))
            return;
        combo.DataSource = null;
        combo.DataSource = options;
        combo.SelectedItem = selected;
    }

    /// <summary>
    /// A codec combo is locked whenever the transports allow only one codec, as there is nothing to
    /// choose.
    /// </summary>
    private void ApplyCodecFieldLocks(bool passThrough)
    {
        var audioOptions = CurrentAudioCodecOptions();
        var videoOptions = CurrentVideoCodecOptions();
        _audioCodec.Enabled = audioOptions.Length > 1;
        _videoCodec.Enabled = videoOptions.Length > 1;
    }

    /// <summary>
    /// The combos stay bound to enum values, so SelectedItem pattern checks keep working; this
    /// Format handler only changes the shown text. One handler serves all five enum types, and any
    /// unmatched value is shown through ToString.
    /// </summary>
    private static void ConfigureEnumDisplay(ComboBox combo)
    {
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FormattingEnabled = true;
        combo.Format += (_, e) => e.Value = e.ListItem switch
        {
            InputType.Rtsp => "RTSP",
            InputType.Rtmp => "RTMP",
            InputType.Udp => "UDP",
            InputType.Http => "HTTP",
            InputType.Hls => "HLS",
            InputType.LocalFile => "Local MP4 / file",
            InputType.MpegTs => "MPEG-TS",
            InputType.Webcam => "Webcam",
            InputType.ScreenCapture => "Screen capture",
            InputType.Rist => "RIST",
            InputType.Ndi => "NDI",
            InputType.WebRtc => "WebRTC (MediaMTX/WHEP)",
            OutputType.Rtmp => "RTMP",
            OutputType.Rtsp => "RTSP",
            OutputType.Udp => "UDP",
            OutputType.Srt => "SRT",
            OutputType.Hls => "HLS",
            OutputType.MpegTs => "MPEG-TS",
            OutputType.Mp4 => "MP4 recording",
            OutputType.Rist => "RIST",
            OutputType.Ndi => "NDI",
            OutputType.WebRtc => "WebRTC (MediaMTX)",
            VideoCodec.H264 => "H.264 / AVC",
            VideoCodec.H265 => "H.265 / HEVC",
            VideoCodec.Av1 => "AV1",
            VideoCodec.Mpeg2 => "MPEG-2 Video",
            VideoCodec.PassThrough => "Pass-through (no transcoding)",
            AudioCodec.Aac => "AAC",
            AudioCodec.Mp3 => "MP3",
            AudioCodec.Opus => "Opus",
            AudioCodec.Mp2 => "MP2",
            AudioCodec.PassThrough => "Pass-through (copy)",
            HardwareAcceleration.Auto => "Auto (recommended)",
            HardwareAcceleration.None => "Software",
            HardwareAcceleration.NvidiaNvenc => "NVIDIA NVENC",
            HardwareAcceleration.IntelQuickSync => "Intel Quick Sync",
            HardwareAcceleration.AmdAmf => "AMD AMF",
            HardwareAcceleration.D3D11Va => "D3D11VA decode",
            _ => e.ListItem?.ToString()
        };
    }

    /// <summary>
    /// Walks the control tree recursively and hooks the change event of each text box, combo,
    /// numeric field and check box; controls added after this call are not tracked. Combos hook
    /// both selection and text changes.
    /// </summary>
    private void WireDirtyTracking(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            switch (child)
            {
                case TextBox textBox: textBox.TextChanged += ConfigurationChanged; break;
                case ComboBox comboBox:
                    comboBox.SelectedIndexChanged += ConfigurationChanged;
                    comboBox.TextChanged += ConfigurationChanged;
                    break;
                case NumericUpDown numeric: numeric.ValueChanged += ConfigurationChanged; break;
                case CheckBox checkBox: checkBox.CheckedChanged += ConfigurationChanged; break;
            }
            if (child.HasChildren) WireDirtyTracking(child);
        }
    }

    private void ConfigurationChanged(object? sender, EventArgs e)
    {
        // Edits during loads, and changes made while no channel is loaded, do not count as unsaved
        // changes.
        if (!_loading && _channel is not null) SetDirty(true);
    }

    private void SetDirty(bool dirty)
    {
        // The event fires only when the flag actually flips, so repeated calls with the same value
        // stay silent.
        if (IsDirty == dirty) return;
        IsDirty = dirty;
        DirtyStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
